namespace TallaNix
{
    /// <summary>
    /// 模型元素类型编码
    /// </summary>
    public static class ModelItemTypeIds
    {
        /// <summary>
        /// 连接点
        /// </summary>
        public const int ConnectivityNode = 65001;

        /// <summary>
        /// 连接线
        /// </summary>
        public const int Link = 65002;

        /// <summary>
        /// 电源
        /// </summary>
        public const int Source = 65010;

        /// <summary>
        /// 图形拐点
        /// </summary>
        public const int PointNode = 65020;

        /// <summary>
        /// 虚拟点
        /// </summary>
        public const int PinNode = 65021;
    }
}
