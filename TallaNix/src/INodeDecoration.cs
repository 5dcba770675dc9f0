/*
 * Two settable display flags, highlighted and marked, for a node.
 */
namespace TallaNix
{
    public interface INodeDecoration
    {
        bool Highlit { get; set; }
        bool Marked { get; set; }
    }
}
