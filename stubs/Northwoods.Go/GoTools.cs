// Stand-in for GoDiagram (Northwoods.Go): selection, input and the tools of a view.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Northwoods.Go
{
    /// <summary>
    /// What the last mouse or key event of a view was.
    /// </summary>
    public class GoInputEventArgs : EventArgs
    {
        public MouseButtons Buttons { get; set; }
        public Point ViewPoint { get; set; }
        public PointF DocPoint { get; set; }
        public bool Alt { get; set; }
        public bool Control { get; set; }
        public bool Shift { get; set; }
        public Keys Key { get; set; }
        public int Delta { get; set; }
    }

    /// <summary>
    /// The selected objects of a view; the first selected is the primary one.
    /// </summary>
    public class GoSelection : IGoCollection
    {
        private readonly List<GoObject> _objects = new List<GoObject>();
        private readonly Dictionary<GoObject, List<IGoHandle>> _handles = new Dictionary<GoObject, List<IGoHandle>>();

        public GoSelection(GoView view)
        {
            View = view;
        }

        public GoView View { get; private set; }

        public int Count
        {
            get { return _objects.Count; }
        }

        public GoObject Primary
        {
            get { return _objects.Count > 0 ? _objects[0] : null; }
        }

        public bool Contains(GoObject obj)
        {
            return _objects.Contains(obj);
        }

        /// <summary>
        /// Makes obj the only selected object.
        /// </summary>
        public void Select(GoObject obj)
        {
            Clear();
            Add(obj);
        }

        public void Add(GoObject obj)
        {
            if (obj == null || _objects.Contains(obj))
                return;
            _objects.Add(obj);
            obj.AddSelectionHandles(this, obj);
            View.Invalidate();
        }

        public void Remove(GoObject obj)
        {
            if (_objects.Remove(obj))
            {
                obj.RemoveSelectionHandles(this);
                View.Invalidate();
            }
        }

        public void Clear()
        {
            foreach (var obj in _objects.ToList())
                Remove(obj);
        }

        public virtual IGoHandle CreateBoundingHandle(GoObject obj, GoObject selectedObj)
        {
            return new GoHandle(selectedObj);
        }

        internal void AddHandle(GoObject obj, IGoHandle handle)
        {
            if (handle == null)
                return;
            if (!_handles.ContainsKey(obj))
                _handles[obj] = new List<IGoHandle>();
            _handles[obj].Add(handle);
            View.Invalidate();
        }

        internal void RemoveHandle(GoObject obj)
        {
            _handles.Remove(obj);
        }

        /// <summary>
        /// Each handle with the object it belongs to.
        /// </summary>
        internal IEnumerable<KeyValuePair<GoObject, IGoHandle>> Handles
        {
            get { return _handles.SelectMany(h => h.Value.Select(v => new KeyValuePair<GoObject, IGoHandle>(h.Key, v))).ToList(); }
        }

        /// <summary>
        /// Where a stroke's handle sits, or null for a bounding handle.
        /// </summary>
        internal static PointF? HandlePoint(GoObject obj, IGoHandle handle)
        {
            var stroke = obj as GoStroke;
            var goHandle = handle as GoHandle;
            return stroke != null && goHandle != null && goHandle.SelectedObject == stroke ? stroke.GetHandlePoint(goHandle.HandleID) : null;
        }

        public IEnumerator<GoObject> GetEnumerator()
        {
            return _objects.ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Handles the input of a view while it is the view's current tool.
    /// </summary>
    [Serializable]
    public class GoTool : IGoTool
    {
        [NonSerialized] private readonly GoView _view;

        protected GoTool(GoView view)
        {
            _view = view;
        }

        public GoView View
        {
            get { return _view; }
        }

        public GoInputEventArgs LastInput
        {
            get { return _view.LastInput; }
        }

        public bool Started { get; set; }

        public GoSelection Selection
        {
            get { return _view.Selection; }
        }

        /// <summary>
        /// Hands the view back to its default tool.
        /// </summary>
        public void StopTool()
        {
            if (_view.Tool == this && _view.DefaultTool != this)
                _view.Tool = null;
        }

        public virtual bool CanStart()
        {
            return true;
        }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        public virtual void DoMouseDown()
        {
        }

        public virtual void DoMouseMove()
        {
        }

        public virtual void DoMouseUp()
        {
        }

        public virtual void DoMouseWheel()
        {
            _view.DoWheel(LastInput);
        }

        public virtual void DoKeyDown()
        {
        }

        public virtual bool DoClick(GoInputEventArgs evt)
        {
            return false;
        }
    }

    /// <summary>
    /// The default tool: it starts the first mouse-down tool that can start, selects what is
    /// clicked, and handles Delete, Ctrl+Z, Ctrl+Y and the scrolling keys.
    /// </summary>
    [Serializable]
    public class GoToolManager : GoTool
    {
        public GoToolManager(GoView view)
            : base(view)
        {
        }

        public override void DoMouseDown()
        {
            foreach (var tool in View.MouseDownTools.OfType<GoTool>())
            {
                if (tool.CanStart())
                {
                    View.Tool = tool;
                    tool.DoMouseDown();
                    return;
                }
            }
            var picked = View.PickObject(true, false, LastInput.DocPoint, true);
            if (picked == null)
                Selection.Clear();
            else
                Selection.Select(picked);
        }

        public override void DoKeyDown()
        {
            var e = LastInput;
            var undoManager = View.Document.UndoManager;
            // This stub handles only Delete, Ctrl+Z, Ctrl+Y, Escape, the arrow keys, Page Up and
            // Page Down. GoDiagram's GoToolManager also handles the clipboard keys Ctrl+C, Ctrl+X
            // and Ctrl+V, and Ctrl+A to select everything.
            if (e.Key == Keys.Delete)
                View.EditDelete();
            else if (e.Control && e.Key == Keys.Z && undoManager != null)
                undoManager.Undo();
            else if (e.Control && e.Key == Keys.Y && undoManager != null)
                undoManager.Redo();
            else if (e.Key == Keys.Escape)
                Selection.Clear();
            else if (e.Key == Keys.Left) View.ScrollLine(-1, 0);
            else if (e.Key == Keys.Right) View.ScrollLine(1, 0);
            else if (e.Key == Keys.Up) View.ScrollLine(0, -1);
            else if (e.Key == Keys.Down) View.ScrollLine(0, 1);
            else if (e.Key == Keys.PageUp) View.ScrollPage(0, -1);
            else if (e.Key == Keys.PageDown) View.ScrollPage(0, 1);
            View.Invalidate();
        }
    }

    /// <summary>
    /// A right click shows the clicked object's context menu, asking the object and then its
    /// parents.
    /// </summary>
    internal class GoToolContext : GoTool
    {
        public GoToolContext(GoView view)
            : base(view)
        {
        }

        public override bool CanStart()
        {
            return LastInput.Buttons == MouseButtons.Right;
        }

        public override void DoMouseUp()
        {
            var picked = View.PickObject(true, false, LastInput.DocPoint, false);
            StopTool();
            for (var o = picked; o != null; o = o.Parent)
            {
                var menu = View.GetContextMenu(o);
                if (menu != null)
                {
                    View.Selection.Select(GoView.SelectableAncestor(o));
                    menu.Show(View, LastInput.ViewPoint);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Dragging from a port that starts links to another port draws a new link of the view's
    /// link class, when the first port accepts the second.
    /// </summary>
    internal class GoToolLinkingNew : GoToolDraggingLine
    {
        private GoPort _from;

        public GoToolLinkingNew(GoView view)
            : base(view)
        {
        }

        public override PointF? AnchorPoint
        {
            get { return _from != null ? _from.Center : (PointF?)null; }
        }

        public override bool CanStart()
        {
            if (LastInput.Buttons != MouseButtons.Left || LastInput.Alt)
                return false;
            var port = View.PickPort(LastInput.DocPoint);
            return port != null && port.IsValidFrom;
        }

        public override void Start()
        {
            _from = View.PickPort(LastInput.DocPoint);
            base.Start();
        }

        public override void DoMouseUp()
        {
            var from = _from;
            var to = from != null ? View.PickPortAccepting(LastInput.DocPoint, from.IsValidLink) : null;
            StopTool();
            if (to == null)
                return;
            var link = (GoLabeledLink)Activator.CreateInstance(View.NewLinkClass);
            View.StartTransaction();
            link.FromPort = from;
            link.ToPort = to;
            View.Document.Add(link);
            link.CalculateRoute();
            View.FinishTransaction("New Link");
            View.Selection.Select(link);
        }
    }

    /// <summary>
    /// A tool that draws a line from its anchor to the pointer while the mouse is dragged.
    /// </summary>
    internal abstract class GoToolDraggingLine : GoTool
    {
        protected GoToolDraggingLine(GoView view)
            : base(view)
        {
        }

        public PointF? CurrentPoint { get; private set; }

        public abstract PointF? AnchorPoint { get; }

        public override void Start()
        {
            CurrentPoint = LastInput.DocPoint;
        }

        public override void DoMouseMove()
        {
            CurrentPoint = LastInput.DocPoint;
            View.Invalidate();
        }

        public override void Stop()
        {
            CurrentPoint = null;
            View.Invalidate();
        }
    }

    /// <summary>
    /// Dragging an end handle of a selected link: dropped on a port that the link may go to, it
    /// relinks that end, as one undo step.
    /// </summary>
    internal class GoToolHandle : GoToolDraggingLine
    {
        private GoStroke _stroke;
        private int _handleId;

        public GoToolHandle(GoView view)
            : base(view)
        {
        }

        /// <summary>
        /// The point the dragged line starts from: the fixed end.
        /// </summary>
        public override PointF? AnchorPoint
        {
            get
            {
                if (_stroke == null)
                    return null;
                return _stroke.GetHandlePoint(_handleId == GoStroke.RelinkableFromHandle ? GoStroke.RelinkableToHandle : GoStroke.RelinkableFromHandle);
            }
        }

        private KeyValuePair<GoObject, IGoHandle> HandleAt(PointF p)
        {
            float reach = 4 / View.DocScale;
            return Selection.Handles.FirstOrDefault(h =>
            {
                var at = GoSelection.HandlePoint(h.Key, h.Value);
                return at.HasValue && Math.Abs(at.Value.X - p.X) <= reach && Math.Abs(at.Value.Y - p.Y) <= reach;
            });
        }

        public override bool CanStart()
        {
            return LastInput.Buttons == MouseButtons.Left && !LastInput.Alt && HandleAt(LastInput.DocPoint).Key != null;
        }

        public override void Start()
        {
            var handle = HandleAt(LastInput.DocPoint);
            _stroke = handle.Key as GoStroke;
            _handleId = ((GoHandle)handle.Value).HandleID;
            base.Start();
        }

        public override void DoMouseUp()
        {
            var link = _stroke != null ? _stroke.Parent as GoLabeledLink : null;
            StopTool();
            if (link != null && (_handleId == GoStroke.RelinkableFromHandle || _handleId == GoStroke.RelinkableToHandle))
                Relink(link, _handleId == GoStroke.RelinkableFromHandle, LastInput.DocPoint);
        }

        /// <summary>
        /// Checks the new end against the other with the link off both ports, so the link itself
        /// does not count.
        /// </summary>
        private void Relink(GoLabeledLink link, bool fromEnd, PointF p)
        {
            var port = link.WhileDetached(() => View.PickPortAccepting(p, candidate => fromEnd
                ? candidate.IsValidLink(link.ToPort)
                : link.FromPort is GoPort && ((GoPort)link.FromPort).IsValidLink(candidate)));
            if (port == null || port == (fromEnd ? link.FromPort : link.ToPort))
                return;
            View.StartTransaction();
            if (fromEnd)
                link.FromPort = port;
            else
                link.ToPort = port;
            View.FinishTransaction("Relink");
        }
    }

    /// <summary>
    /// Pressing on a selectable object selects it; dragging moves the selected nodes, and then
    /// the document reroutes the links they now lie on.
    /// </summary>
    internal class GoToolDragging : GoTool
    {
        private PointF _last;
        private bool _moved;

        public GoToolDragging(GoView view)
            : base(view)
        {
        }

        public override bool CanStart()
        {
            return LastInput.Buttons == MouseButtons.Left && View.PickObject(true, false, LastInput.DocPoint, true) != null;
        }

        public override void Start()
        {
            var picked = View.PickObject(true, false, LastInput.DocPoint, true);
            if (!Selection.Contains(picked))
            {
                if (LastInput.Control) Selection.Add(picked);
                else Selection.Select(picked);
            }
            _last = LastInput.DocPoint;
            _moved = false;
        }

        public override void DoMouseMove()
        {
            var p = LastInput.DocPoint;
            float dx = p.X - _last.X, dy = p.Y - _last.Y;
            var primary = Selection.Primary;
            var grid = View.BackgroundGrid;
            if (primary != null && grid.SnapDrag == GoViewSnapStyle.Jump && grid.CellSize.Width > 0 && grid.CellSize.Height > 0)
            {
                var target = new PointF(primary.Position.X + dx, primary.Position.Y + dy);
                var snapped = grid.Snap(target);
                dx = snapped.X - primary.Position.X;
                dy = snapped.Y - primary.Position.Y;
            }
            if (dx == 0 && dy == 0)
                return;
            if (!_moved)
            {
                View.StartTransaction();
                _moved = true;
            }
            foreach (var obj in Selection.Where(o => !(o is IGoLink)).ToList())
                obj.Position = new PointF(obj.Position.X + dx, obj.Position.Y + dy);
            _last = new PointF(_last.X + dx, _last.Y + dy);
            View.Invalidate();
        }

        public override void DoMouseUp()
        {
            if (_moved)
            {
                View.Document.DoDelayedRouting(Selection);
                View.FinishTransaction("Move Selection");
            }
            _moved = false;
            StopTool();
        }
    }
}
