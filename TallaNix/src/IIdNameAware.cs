/*
 * Exposes a read-only integer identifier and a name for an object.
 */
namespace TallaNix
{
    public interface IIdNameAware
    {
        int Id { get; }

        string Name { get; }
    }
}
