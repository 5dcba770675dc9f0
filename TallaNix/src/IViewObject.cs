namespace TallaNix
{
    /// <summary>
    /// Implemented by objects that can refresh the information shown in their view.
    /// </summary>
    public interface IViewObject
    {
        /// <summary>
        /// 刷新视窗中的信息
        /// </summary>
        void RefreshView();
    }
}
