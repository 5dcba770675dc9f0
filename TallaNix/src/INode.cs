/*
 * Graph node contract adding a settable voltage and a single-voltage flag.
 */
using Northwoods.Go;

namespace TallaNix
{
    public interface INode : IGoNode, IGoGraphPart
    {
        bool IsSingleVoltage
        {
            get;
        }

        int VoltageInVolts
        {
            get;
            set;
        }
    }
}
