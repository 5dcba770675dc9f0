// Stand-in for GoDiagram (Northwoods.Go): the interfaces, small collections and enums.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Northwoods.Go
{
    /// <summary>
    /// Graph interfaces that tie nodes, ports and links to a GoObject, plus list snapshots and
    /// enums. GoReadOnlyList copies its items into its own list when built, so later changes to the
    /// source do not show, and GoLinkList.First is null for an empty list.
    /// </summary>
    public interface IGoGraphPart
    {
        GoObject GoObject { get; }
    }

    public interface IGoPort : IGoGraphPart
    {
        IGoNode Node { get; }
        GoLinkList Links { get; }
    }

    public interface IGoLink : IGoGraphPart
    {
        IGoPort FromPort { get; set; }
        IGoPort ToPort { get; set; }
        IGoNode FromNode { get; }
        IGoNode ToNode { get; }
    }

    public interface IGoNode : IGoGraphPart
    {
        GoLinkList Links { get; }
        GoPortList Ports { get; }
    }

    public interface IGoRoutable
    {
        void CalculateRoute();
    }

    public interface IGoCollection : IEnumerable<GoObject>
    {
        int Count { get; }
    }

    public interface IGoHandle
    {
        GoObject SelectedObject { get; }
    }

    public interface IGoUndoableEdit
    {
        string PresentationName { get; }
        void Undo();
        void Redo();
    }

    public interface IGoTool
    {
        bool CanStart();
    }

    /// <summary>
    /// A snapshot of some items, in order.
    /// </summary>
    public class GoReadOnlyList<T> : IEnumerable<T>
    {
        private readonly List<T> _items;

        internal GoReadOnlyList(IEnumerable<T> items)
        {
            _items = items.ToList();
        }

        public int Count
        {
            get { return _items.Count; }
        }

        protected T this[int index]
        {
            get { return _items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The links at a port or node, in the order they were attached.
    /// </summary>
    public class GoLinkList : GoReadOnlyList<IGoLink>
    {
        internal GoLinkList(IEnumerable<IGoLink> links)
            : base(links)
        {
        }

        /// <summary>
        /// The earliest attached link, or null.
        /// </summary>
        public IGoLink First
        {
            get { return Count > 0 ? this[0] : null; }
        }
    }

    /// <summary>
    /// A node's ports in child order.
    /// </summary>
    public class GoPortList : GoReadOnlyList<IGoPort>
    {
        internal GoPortList(IEnumerable<IGoPort> ports)
            : base(ports)
        {
        }
    }

    public enum GoStrokeStyle
    {
        Line,
        RoundedLine,
        RoundedLineWithJumpOvers,
    }

    public enum GoPortStyle
    {
        None,
        Ellipse,
        Rectangle,
    }

    public enum GoViewGridStyle
    {
        None,
        Dot,
        Cross,
        Line,
    }

    public enum GoViewSnapStyle
    {
        None,
        Jump,
    }

    [System.Flags]
    public enum GoViewDisableKeys
    {
        None = 0,
        Page = 1,
        Home = 2,
        End = 4,
        ArrowScroll = 8,
    }
}
