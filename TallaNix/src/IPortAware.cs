/*
 * Exposes the one read-only port belonging to an implementing object.
 */
using Northwoods.Go;

namespace TallaNix
{
    public interface IPortAware
    {
        GoPort Port { get; }
    }
}
