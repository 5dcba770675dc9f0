namespace TallaNix
{
    /// <summary>
    /// 连接线类别
    /// </summary>
    public enum LineType : int
    {
        /// <summary>
        /// None is zero, and Air and Cable take 1 and 2 implicitly, so keep this order if values
        /// are stored.
        /// </summary>
        None = 0,

        Air,

        Cable
    }

    /// <summary>
    /// 已被使用的数据状态
    /// </summary>
    public enum UsedDataStatus : int
    {
        /// <summary>
        /// 未知
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// 未被使用
        /// </summary>
        NoUsed = 1,

        /// <summary>
        /// 与视图中的数据一致
        /// </summary>
        TheSame = 2,

        /// <summary>
        /// 视图中的数据需要更新
        /// </summary>
        NeedUpdate = 3
    }
}
