using Northwoods.Go;

namespace TallaNix
{
    /// <summary>
    /// 服务器端对应的模型元素
    /// </summary>
    public interface IServerModelItem
    {
        /// <summary>
        /// 类型编码
        /// </summary>
        int ItemType { get; }

        /// <summary>
        /// Id
        /// </summary>
        int ItemId { get; }

        /// <summary>
        /// 对象是否有效
        /// </summary>
        /// <returns></returns>
        bool IsValid();

        /// <summary>
        /// 属性标题
        /// </summary>
        /// <returns></returns>
        string[] GetProperties();

        /// <summary>
        /// 获取端点的别名
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        string GetPortAlias(IGoPort port);
    }
}
