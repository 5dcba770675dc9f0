// Stand-in for GoDiagram (Northwoods.Go): the view control, its grid, the overview and the palette.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Northwoods.Go
{
    /// <summary>
    /// The background grid of a view; a change of how it looks repaints the view.
    /// </summary>
    public class GoGrid
    {
        private readonly GoView _view;
        private GoViewGridStyle _style;
        private PointF _origin;
        private SizeF _cellSize;
        private Color _color;

        internal GoGrid(GoView view)
        {
            _view = view;
            CellSize = new SizeF(20, 20);
            Color = Color.LightGray;
        }

        public GoViewSnapStyle SnapDrag { get; set; }

        public GoViewGridStyle Style
        {
            get { return _style; }
            set { _style = value; _view.Invalidate(); }
        }

        public PointF Origin
        {
            get { return _origin; }
            set { _origin = value; _view.Invalidate(); }
        }

        public SizeF CellSize
        {
            get { return _cellSize; }
            set { _cellSize = value; _view.Invalidate(); }
        }

        public Color Color
        {
            get { return _color; }
            set { _color = value; _view.Invalidate(); }
        }

        /// <summary>
        /// The grid point nearest p.
        /// </summary>
        public PointF Snap(PointF p)
        {
            return new PointF(
                Origin.X + (float)Math.Round((p.X - Origin.X) / CellSize.Width) * CellSize.Width,
                Origin.Y + (float)Math.Round((p.Y - Origin.Y) / CellSize.Height) * CellSize.Height);
        }

        internal void Paint(Graphics g, RectangleF area)
        {
            if (Style == GoViewGridStyle.None || CellSize.Width < 2 || CellSize.Height < 2)
                return;
            float x0 = Origin.X + (float)Math.Floor((area.Left - Origin.X) / CellSize.Width) * CellSize.Width;
            float y0 = Origin.Y + (float)Math.Floor((area.Top - Origin.Y) / CellSize.Height) * CellSize.Height;
            using (var pen = new Pen(Color, 0))
            using (var brush = new SolidBrush(Color))
            {
                if (Style == GoViewGridStyle.Line)
                {
                    for (float x = x0; x <= area.Right; x += CellSize.Width)
                        g.DrawLine(pen, x, area.Top, x, area.Bottom);
                    for (float y = y0; y <= area.Bottom; y += CellSize.Height)
                        g.DrawLine(pen, area.Left, y, area.Right, y);
                    return;
                }
                for (float x = x0; x <= area.Right; x += CellSize.Width)
                    for (float y = y0; y <= area.Bottom; y += CellSize.Height)
                    {
                        if (Style == GoViewGridStyle.Dot)
                            g.FillRectangle(brush, x, y, 1.5f, 1.5f);
                        else
                        {
                            g.DrawLine(pen, x - 2, y, x + 2, y);
                            g.DrawLine(pen, x, y - 2, x, y + 2);
                        }
                    }
            }
        }
    }

    /// <summary>
    /// A control that shows a document at a position and scale, keeps a selection, and passes
    /// the mouse, keys and wheel to its current tool.
    /// </summary>
    public class GoView : Control
    {
        private GoDocument _document;
        private PointF _docPosition;
        private float _docScale = 1f;
        private GoTool _tool;
        private GoTool _defaultTool;

        public GoView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            LastInput = new GoInputEventArgs();
            BackgroundGrid = new GoGrid(this);
            NewLinkClass = typeof(GoLabeledLink);
            Selection = CreateSelection();
            MouseDownTools = new List<IGoTool> { new GoToolContext(this), new GoToolHandle(this), new GoToolLinkingNew(this), new GoToolDragging(this) };
            _defaultTool = new GoToolManager(this);
            _tool = _defaultTool;
            Document = new GoDocument();
        }

        /// <summary>
        /// Raised when objects from a palette were dropped on this view; they are selected.
        /// </summary>
        public event EventHandler<GoInputEventArgs> ExternalObjectsDropped;

        /// <summary>
        /// Raised before the selection is deleted; cancelling keeps it.
        /// </summary>
        public event CancelEventHandler SelectionDeleting;

        /// <summary>
        /// Raised when the document position or scale changes.
        /// </summary>
        public event EventHandler ViewportChanged;

        /// <summary>
        /// Raised for every change of the document that the view shows, whichever it is now.
        /// </summary>
        public event EventHandler<GoChangedEventArgs> DocumentChanged;

        public GoDocument Document
        {
            get { return _document; }
            set
            {
                if (_document != null)
                    _document.Changed -= Document_Changed;
                _document = value ?? new GoDocument();
                _document.Changed += Document_Changed;
                if (Selection != null)
                    Selection.Clear();
                InitializeLayersFromDocument();
                Invalidate();
            }
        }

        private void Document_Changed(object sender, GoChangedEventArgs e)
        {
            if (e.Hint == GoLayer.RemovedObject && Selection.Contains(e.Object as GoObject))
                Selection.Remove((GoObject)e.Object);
            Invalidate();
            var handler = DocumentChanged;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// The body is empty in this stub, so the view gets no layers of its own from the document;
        /// in GoDiagram this method sets up the view's layers to match the document's.
        /// </summary>
        public virtual void InitializeLayersFromDocument()
        {
        }

        public GoSelection Selection { get; private set; }

        public virtual GoSelection CreateSelection()
        {
            return new GoSelection(this);
        }

        public GoInputEventArgs LastInput { get; private set; }

        public GoGrid BackgroundGrid { get; private set; }

        /// <summary>
        /// The class of the links that the user draws; it needs a parameterless constructor.
        /// </summary>
        public Type NewLinkClass { get; set; }

        public IList<IGoTool> MouseDownTools { get; private set; }

        public GoViewDisableKeys DisableKeys { get; set; }

        public GoTool DefaultTool
        {
            get { return _defaultTool; }
            set { _defaultTool = value; }
        }

        /// <summary>
        /// The current tool; null means the default tool. The old tool is stopped and the new
        /// one started.
        /// </summary>
        public IGoTool Tool
        {
            get { return _tool; }
            set
            {
                var tool = (value as GoTool) ?? _defaultTool;
                if (tool == _tool)
                    return;
                var old = _tool;
                _tool = tool;
                if (old != null)
                    old.Stop();
                tool.Start();
            }
        }

        public new Cursor DefaultCursor
        {
            get { return Cursors.Default; }
        }

        public SizeF ShadowOffset
        {
            // This stub always gives a fixed 5 by 5 offset and has no setter; in GoDiagram
            // ShadowOffset is a settable property of the view.
            get { return new SizeF(5, 5); }
        }

        #region Coordinates

        public PointF DocPosition
        {
            get { return _docPosition; }
            set
            {
                var p = LimitDocPosition(value);
                if (p == _docPosition)
                    return;
                _docPosition = p;
                OnViewportChanged();
            }
        }

        public float DocScale
        {
            get { return _docScale; }
            set
            {
                var s = Math.Max(0.05f, Math.Min(value, 20f));
                if (s == _docScale)
                    return;
                _docScale = s;
                OnViewportChanged();
            }
        }

        private void OnViewportChanged()
        {
            Invalidate();
            var handler = ViewportChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// The size of the document area that the view shows.
        /// </summary>
        public SizeF DocExtentSize
        {
            get { return new SizeF(ClientSize.Width / _docScale, ClientSize.Height / _docScale); }
        }

        public RectangleF DocExtent
        {
            get { return new RectangleF(_docPosition, DocExtentSize); }
        }

        public SizeF DocumentSize
        {
            get { return ComputeDocumentBounds().Size; }
        }

        public PointF DocumentTopLeft
        {
            get { return ComputeDocumentBounds().Location; }
        }

        /// <summary>
        /// Keeps the view from scrolling far past the document: at most half a view beyond the
        /// document's top-left (or the origin) and beyond its bottom-right.
        /// </summary>
        public virtual PointF LimitDocPosition(PointF p)
        {
            var r = ComputeDocumentBounds();
            var extent = DocExtentSize;
            float minX = Math.Min(r.Left, 0) - extent.Width / 2, minY = Math.Min(r.Top, 0) - extent.Height / 2;
            float maxX = Math.Max(minX, r.Right - extent.Width / 2), maxY = Math.Max(minY, r.Bottom - extent.Height / 2);
            return new PointF(Math.Max(minX, Math.Min(p.X, maxX)), Math.Max(minY, Math.Min(p.Y, maxY)));
        }

        public PointF ConvertViewToDoc(Point p)
        {
            return new PointF(p.X / _docScale + _docPosition.X, p.Y / _docScale + _docPosition.Y);
        }

        public SizeF ConvertViewToDoc(Size s)
        {
            return new SizeF(s.Width / _docScale, s.Height / _docScale);
        }

        public RectangleF ConvertViewToDoc(Rectangle r)
        {
            return new RectangleF(ConvertViewToDoc(r.Location), ConvertViewToDoc(r.Size));
        }

        /// <summary>
        /// The union of every object's bounds, or an empty rectangle at the origin.
        /// </summary>
        public RectangleF ComputeDocumentBounds()
        {
            var objects = _document.ToList();
            if (objects.Count == 0)
                return RectangleF.Empty;
            var r = objects[0].Bounds;
            foreach (var o in objects.Skip(1))
                r = RectangleF.Union(r, o.Bounds);
            return r;
        }

        public void ScrollRectangleToVisible(RectangleF r)
        {
            if (DocExtent.Contains(r))
                return;
            var extent = DocExtentSize;
            DocPosition = new PointF(r.X + r.Width / 2 - extent.Width / 2, r.Y + r.Height / 2 - extent.Height / 2);
        }

        public void ScrollPage(float dx, float dy)
        {
            var extent = DocExtentSize;
            DocPosition = new PointF(_docPosition.X + dx * extent.Width * 0.9f, _docPosition.Y + dy * extent.Height * 0.9f);
        }

        public void ScrollLine(float dx, float dy)
        {
            DocPosition = new PointF(_docPosition.X + dx * 16 / _docScale, _docPosition.Y + dy * 16 / _docScale);
        }

        /// <summary>
        /// The wheel scrolls; with Ctrl it zooms about the mouse.
        /// </summary>
        public void DoWheel(GoInputEventArgs e)
        {
            if (e.Control)
            {
                var before = e.DocPoint;
                DocScale = e.Delta > 0 ? DocScale * 1.1f : DocScale / 1.1f;
                var after = ConvertViewToDoc(e.ViewPoint);
                DocPosition = new PointF(_docPosition.X + before.X - after.X, _docPosition.Y + before.Y - after.Y);
            }
            else if (e.Shift)
                ScrollLine(e.Delta > 0 ? -3 : 3, 0);
            else
                ScrollLine(0, e.Delta > 0 ? -3 : 3);
        }

        #endregion

        #region Picking and editing

        /// <summary>
        /// The top-most object at the document point: the deepest part, or with selectableOnly
        /// its top-most selectable ancestor (a node, a labeled link).
        /// </summary>
        public GoObject PickObject(bool doc, bool view, PointF p, bool selectableOnly)
        {
            // The view argument is ignored here, and only document objects are searched; in
            // GoDiagram a true view argument also searches the view's own layers, so with doc
            // false this stub always returns null even where GoDiagram could find a view object.
            if (!doc)
                return null;
            foreach (var obj in _document.Reverse())
            {
                var group = obj as GoGroup;
                var picked = group != null ? group.PickChild(p) : null;
                if (picked == null && obj.ContainsPoint(p))
                    picked = obj;
                if (picked == null)
                    continue;
                if (!selectableOnly)
                    return picked;
                var selectable = SelectableAncestor(picked);
                if (selectable != null)
                    return selectable;
            }
            return null;
        }

        /// <summary>
        /// The top-most selectable one of obj and its ancestors, or null.
        /// </summary>
        internal static GoObject SelectableAncestor(GoObject obj)
        {
            GoObject selectable = null;
            for (var o = obj; o != null; o = o.Parent)
                if (o.Selectable)
                    selectable = o;
            return selectable;
        }

        /// <summary>
        /// The port at the document point, or the nearest one within a few pixels.
        /// </summary>
        public GoPort PickPort(PointF p)
        {
            GoPort best = null;
            double bestDist = 4 / _docScale;
            foreach (var port in _document.OfType<GoGroup>().SelectMany(g => g.Descendants()).OfType<GoPort>())
            {
                var b = port.Bounds;
                double dx = Math.Max(0, Math.Max(b.Left - p.X, p.X - b.Right));
                double dy = Math.Max(0, Math.Max(b.Top - p.Y, p.Y - b.Bottom));
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d <= bestDist)
                {
                    best = port;
                    bestDist = d;
                }
            }
            return best;
        }

        /// <summary>
        /// The port at the point when it is accepted, else the nearest accepted port of the node
        /// under the point; or null.
        /// </summary>
        internal GoPort PickPortAccepting(PointF p, Func<GoPort, bool> accepts)
        {
            var port = PickPort(p);
            if (port != null && accepts(port))
                return port;
            var picked = PickObject(true, false, p, false);
            var node = picked != null ? picked.TopLevelObject as GoNode : null;
            if (node == null)
                return null;
            return node.Ports.OfType<GoPort>().Where(accepts)
                .OrderBy(q => Math.Abs(q.Center.X - p.X) + Math.Abs(q.Center.Y - p.Y)).FirstOrDefault();
        }

        /// <summary>
        /// The context menu shown for an object on a right click: the object's own.
        /// </summary>
        public virtual ContextMenuStrip GetContextMenu(GoObject obj)
        {
            return obj.GetContextMenuStrip(this);
        }

        public void StartTransaction()
        {
            _document.StartTransaction();
        }

        public void FinishTransaction(string tname)
        {
            _document.FinishTransaction(tname);
        }

        /// <summary>
        /// Removes the selected objects, and the links of removed nodes, in one transaction.
        /// </summary>
        public void EditDelete()
        {
            if (Selection.Count == 0)
                return;
            StartTransaction();
            var args = new CancelEventArgs();
            var handler = SelectionDeleting;
            if (handler != null)
                handler(this, args);
            if (args.Cancel)
            {
                FinishTransaction("Delete");
                return;
            }
            foreach (var obj in Selection.ToList())
            {
                var node = obj as GoNode;
                if (node != null)
                    foreach (var link in node.Links.OfType<GoLabeledLink>().ToList())
                        link.Unlink();
                _document.Remove(obj);
            }
            FinishTransaction("Delete");
            Selection.Clear();
        }

        internal void DropObjects(GoObject source, Point viewPoint)
        {
            var copy = source.CopyObject(new GoCopyDictionary());
            var docPoint = ConvertViewToDoc(viewPoint);
            StartTransaction();
            copy.Center = docPoint;
            _document.Add(copy);
            Selection.Select(copy);
            UpdateInput(MouseButtons.Left, viewPoint, 0);
            var handler = ExternalObjectsDropped;
            if (handler != null)
                handler(this, LastInput);
            FinishTransaction("Drop");
        }

        #endregion

        #region Input

        private void UpdateInput(MouseButtons buttons, Point viewPoint, int delta)
        {
            LastInput.Buttons = buttons;
            LastInput.ViewPoint = viewPoint;
            LastInput.DocPoint = ConvertViewToDoc(viewPoint);
            LastInput.Alt = (ModifierKeys & Keys.Alt) != 0;
            LastInput.Control = (ModifierKeys & Keys.Control) != 0;
            LastInput.Shift = (ModifierKeys & Keys.Shift) != 0;
            LastInput.Delta = delta;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            UpdateInput(e.Button, e.Location, 0);
            _tool.DoMouseDown();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            UpdateInput(e.Button, e.Location, 0);
            _tool.DoMouseMove();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            UpdateInput(e.Button, e.Location, 0);
            _tool.DoMouseUp();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            UpdateInput(e.Button, e.Location, e.Delta);
            _tool.DoMouseWheel();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            LastInput.Key = e.KeyCode;
            LastInput.Alt = e.Alt;
            LastInput.Control = e.Control;
            LastInput.Shift = e.Shift;
            _tool.DoKeyDown();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Left:
                case Keys.Right:
                case Keys.Up:
                case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Lets the current tool handle a mouse release that did not come from the mouse.
        /// </summary>
        public void DoMouseUp()
        {
            _tool.DoMouseUp();
        }

        #endregion

        #region Painting

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.ScaleTransform(_docScale, _docScale);
            g.TranslateTransform(-_docPosition.X, -_docPosition.Y);
            BackgroundGrid.Paint(g, DocExtent);
            PaintObjects(g);
            PaintDecorations(g);
        }

        protected virtual void PaintObjects(Graphics g)
        {
            foreach (var obj in _document)
                obj.Paint(g, this);
        }

        protected virtual void PaintDecorations(Graphics g)
        {
            float size = 6 / _docScale;
            using (var pen = new Pen(Color.DodgerBlue, 1 / _docScale) { DashStyle = DashStyle.Dash })
                foreach (var handle in Selection.Handles)
                {
                    var at = GoSelection.HandlePoint(handle.Key, handle.Value);
                    if (at.HasValue)
                    {
                        g.FillRectangle(Brushes.DodgerBlue, at.Value.X - size / 2, at.Value.Y - size / 2, size, size);
                        continue;
                    }
                    var b = handle.Key.Bounds;
                    b.Inflate(3, 3);
                    g.DrawRectangle(pen, b.X, b.Y, b.Width, b.Height);
                }
            var line = _tool as GoToolDraggingLine;
            if (line != null && line.AnchorPoint.HasValue && line.CurrentPoint.HasValue)
                using (var pen = new Pen(Color.Gray, 1 / _docScale))
                    g.DrawLine(pen, line.AnchorPoint.Value, line.CurrentPoint.Value);
        }

        #endregion
    }

    /// <summary>
    /// The outline of the observed view's visible area in an overview.
    /// </summary>
    public class GoOverviewRectangle : GoShape
    {
        public GoOverviewRectangle()
        {
            PenColor = Color.Red;
            PenWidth = 2;
        }
    }

    /// <summary>
    /// Shows an observed view's document reduced to fit, with the observed view's visible area
    /// outlined; clicking or dragging moves the observed view there.
    /// </summary>
    public class GoOverview : GoView
    {
        private GoView _observed;
        private GoOverviewRectangle _rectangle;
        private bool _dragging;

        public GoOverview()
        {
            BackColor = Color.WhiteSmoke;
        }

        public GoView Observed
        {
            get { return _observed; }
            set
            {
                if (_observed != null)
                {
                    _observed.ViewportChanged -= Observed_Changed;
                    _observed.Invalidated -= Observed_Invalidated;
                }
                _observed = value;
                if (_observed != null)
                {
                    _observed.ViewportChanged += Observed_Changed;
                    _observed.Invalidated += Observed_Invalidated;
                    _rectangle = CreateOverviewRectangle(_observed);
                }
                Observed_Changed(this, EventArgs.Empty);
            }
        }

        public virtual GoOverviewRectangle CreateOverviewRectangle(GoView observed)
        {
            return new GoOverviewRectangle();
        }

        private void Observed_Invalidated(object sender, InvalidateEventArgs e)
        {
            if (_observed.Document != Document)
                Observed_Changed(sender, e);
            else
                Invalidate();
        }

        private void Observed_Changed(object sender, EventArgs e)
        {
            if (_observed == null)
                return;
            if (Document != _observed.Document)
                Document = _observed.Document;
            var r = RectangleF.Union(ComputeDocumentBounds(), _observed.DocExtent);
            if (r.Width > 0 && r.Height > 0 && ClientSize.Width > 0 && ClientSize.Height > 0)
                DocScale = Math.Min(ClientSize.Width / r.Width, ClientSize.Height / r.Height) * 0.95f;
            DocPosition = r.Location;
            if (_rectangle != null)
                _rectangle.Bounds = _observed.DocExtent;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Observed_Changed(this, e);
        }

        protected override void PaintDecorations(Graphics g)
        {
            if (_rectangle != null)
                _rectangle.Paint(g, this);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _dragging = _observed != null;
            MoveObserved(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging)
                MoveObserved(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _dragging = false;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
        }

        private void MoveObserved(Point viewPoint)
        {
            if (_observed == null)
                return;
            var center = ConvertViewToDoc(viewPoint);
            var extent = _observed.DocExtentSize;
            _observed.DocPosition = new PointF(center.X - extent.Width / 2, center.Y - extent.Height / 2);
        }
    }

    /// <summary>
    /// A view of items to drag onto other views: dropping an item on a view adds a copy of it
    /// there (CopyObject) centred on the drop point.
    /// </summary>
    public class GoPalette : GoView
    {
        private GoObject _dragged;

        public GoPalette()
        {
            BackColor = Color.WhiteSmoke;
        }

        /// <summary>
        /// Adds an item below the others.
        /// </summary>
        public void AddItem(GoObject item)
        {
            float y = Document.Any() ? Document.Max(o => o.Bottom) + 16 : 10;
            item.Position = new PointF(10, y);
            Document.Add(item);
        }

        /// <summary>
        /// Dragging out of this stub palette is imitated with mouse capture: the press only records
        /// the item, and the release looks up the view under the pointer. GoDiagram instead carries
        /// the selection to other views with Windows Forms drag and drop (DoDragDrop).
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            var picked = PickObject(true, false, ConvertViewToDoc(e.Location), true);
            _dragged = picked != null && picked.Copyable ? picked.TopLevelObject : null;
            if (_dragged != null)
            {
                Selection.Select(_dragged);
                Capture = true;
                Cursor = Cursors.Hand;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            var dragged = _dragged;
            _dragged = null;
            Capture = false;
            Cursor = DefaultCursor;
            if (dragged == null)
                return;
            var form = FindForm();
            if (form == null)
                return;
            var screen = PointToScreen(e.Location);
            var target = FindViewAt(form, form.PointToClient(screen));
            // A copy is added directly on the view found under the pointer in the same form; other
            // forms and other programs never receive a drop, whereas a Windows Forms drag and drop
            // in GoDiagram can reach any registered drop target.
            if (target != null && target != this && !(target is GoOverview))
                target.DropObjects(dragged, target.PointToClient(screen));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
        }

        private static GoView FindViewAt(Control parent, Point clientPoint)
        {
            foreach (Control child in parent.Controls)
            {
                if (!child.Visible || !child.Bounds.Contains(clientPoint))
                    continue;
                var inner = FindViewAt(child, new Point(clientPoint.X - child.Left, clientPoint.Y - child.Top));
                if (inner != null)
                    return inner;
                var view = child as GoView;
                if (view != null)
                    return view;
            }
            return null;
        }
    }
}
