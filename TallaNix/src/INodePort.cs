/*
 * Graph port exposing its owning node and a voltage in volts.
 */
using Northwoods.Go;
namespace TallaNix
{
    public interface INodePort : IGoPort
    {
        INode Node { get; }

        int GetVoltageInVolts();
    }
}
