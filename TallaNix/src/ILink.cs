using Northwoods.Go;

namespace TallaNix
{
    /// <summary>
    /// A GoDiagram link that also carries a settable voltage in volts.
    /// </summary>
    public interface ILink : IGoLink
    {
        /// <summary>
        /// 电压等级, 0表示未定义
        /// </summary>
        int VoltageInVolts { get; set; }
    }
}
