// Stand-in for GoDiagram (Northwoods.Go): strokes and links.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Northwoods.Go
{
    /// <summary>
    /// A line through a list of points.
    /// </summary>
    [Serializable]
    public class GoStroke : GoShape
    {
        /// <summary>Subhint of a change of the points (old and new arrays).</summary>
        public const int ChangedPoints = 1002;

        private List<PointF> _points = new List<PointF>();

        public int PointsCount
        {
            get { return _points.Count; }
        }

        public PointF GetPoint(int i)
        {
            return _points[i];
        }

        public PointF[] CopyPointsArray()
        {
            return _points.ToArray();
        }

        /// <summary>Handle ids of a link's from-end and to-end; a point's handle id is its index.</summary>
        public const int RelinkableFromHandle = 1024;
        public const int RelinkableToHandle = 1025;

        /// <summary>
        /// A handle on each point, made by CreateResizeHandle; on a link the end points get the
        /// relinking ids. Handles it does not make are not shown.
        /// </summary>
        public override void AddSelectionHandles(GoSelection sel, GoObject selectedObj)
        {
            sel.RemoveHandle(this);
            bool link = Parent is IGoLink;
            for (int i = 0; i < _points.Count; i++)
                sel.AddHandle(this, CreateResizeHandle(link && i == 0 ? RelinkableFromHandle : link && i == _points.Count - 1 ? RelinkableToHandle : i));
        }

        /// <summary>
        /// Where the handle with this id sits, or null when the stroke has no such point.
        /// </summary>
        internal PointF? GetHandlePoint(int handleid)
        {
            int i = handleid == RelinkableFromHandle ? 0 : handleid == RelinkableToHandle ? _points.Count - 1 : handleid;
            return i >= 0 && i < _points.Count ? _points[i] : (PointF?)null;
        }

        public void SetPoint(int i, PointF p)
        {
            var pts = CopyPointsArray();
            pts[i] = p;
            SetPoints(pts);
        }

        public void InsertPoint(int i, PointF p)
        {
            var pts = _points.ToList();
            pts.Insert(i, p);
            SetPoints(pts.ToArray());
        }

        public void RemovePoint(int i)
        {
            var pts = _points.ToList();
            pts.RemoveAt(i);
            SetPoints(pts.ToArray());
        }

        /// <summary>
        /// Replaces every point; the bounds follow the points.
        /// </summary>
        public void SetPoints(PointF[] pts)
        {
            var old = CopyPointsArray();
            var now = pts ?? new PointF[0];
            if (old.SequenceEqual(now))
                return;
            _points = now.ToList();
            FitBounds();
            Changed(ChangedPoints, 0, old, NullRect, 0, now.ToArray(), NullRect);
        }

        private void FitBounds()
        {
            if (_points.Count == 0)
                return;
            float x1 = _points.Min(p => p.X), y1 = _points.Min(p => p.Y);
            float x2 = _points.Max(p => p.X), y2 = _points.Max(p => p.Y);
            SetBoundsQuietly(new RectangleF(x1, y1, x2 - x1, y2 - y1));
            if (Parent != null)
                Parent.OnChildBoundsChanged(this);
        }

        protected override void OnBoundsChanged(RectangleF old, RectangleF now)
        {
            float dx = now.X - old.X, dy = now.Y - old.Y;
            if (dx != 0 || dy != 0)
                _points = _points.Select(p => new PointF(p.X + dx, p.Y + dy)).ToList();
        }

        public override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            if (e.SubHint == ChangedPoints)
                SetPoints((PointF[])e.GetValue(undo));
            else
                base.ChangeValue(e, undo);
        }

        public override GoObject CopyObject(GoCopyDictionary env)
        {
            var copy = (GoStroke)base.CopyObject(env);
            copy._points = _points.ToList();
            return copy;
        }

        public virtual float PickMargin
        {
            get { return 3; }
        }

        /// <summary>
        /// The index of the segment nearest p (from point i to point i+1), or -1 without one.
        /// </summary>
        public int GetSegmentNearPoint(PointF p)
        {
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i + 1 < _points.Count; i++)
            {
                PointF q;
                NearestPointOnLine(_points[i], _points[i + 1], p, out q);
                double d = Distance(p, q);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        public override bool ContainsPoint(PointF p)
        {
            int seg = GetSegmentNearPoint(p);
            if (seg < 0)
                return false;
            PointF q;
            NearestPointOnLine(_points[seg], _points[seg + 1], p, out q);
            return Distance(p, q) <= Math.Max(PickMargin, PenWidth / 2 + 1);
        }

        /// <summary>
        /// The point of segment ab nearest p; false only when a and b coincide.
        /// </summary>
        public static bool NearestPointOnLine(PointF a, PointF b, PointF p, out PointF result)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float len2 = dx * dx + dy * dy;
            if (len2 == 0)
            {
                result = a;
                return false;
            }
            float t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            result = new PointF(a.X + t * dx, a.Y + t * dy);
            return true;
        }

        /// <summary>
        /// The direction of (dx, dy) in degrees from 0 up to 360, clockwise on the screen (y down).
        /// </summary>
        public static float GetAngle(float dx, float dy)
        {
            double a = Math.Atan2(dy, dx) * 180 / Math.PI;
            if (a < 0)
                a += 360;
            return a >= 360 ? 0f : (float)a;
        }

        private static double Distance(PointF a, PointF b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        protected override void FillFigure(Graphics g, Brush brush)
        {
        }

        protected override void DrawFigure(Graphics g, Pen pen)
        {
            if (_points.Count > 1)
                g.DrawLines(pen, _points.ToArray());
        }
    }

    /// <summary>
    /// The stroke of a labeled link; its route runs between the link's ports.
    /// </summary>
    [Serializable]
    public class GoLink : GoStroke
    {
        /// <summary>
        /// A straight line between the ports' centres or, for an orthogonal link, a route of
        /// right angles that leaves and enters each port along its spot; one that avoids nodes
        /// goes around every object that the document's IsAvoidable accepts.
        /// </summary>
        public virtual void CalculateRoute()
        {
            var owner = Parent as GoLabeledLink;
            var from = owner != null ? owner.FromPort as GoPort : null;
            var to = owner != null ? owner.ToPort as GoPort : null;
            if (from == null || to == null)
                return;
            PointF a = from.Center, b = to.Center;
            if (!owner.Orthogonal)
            {
                SetPoints(new[] { a, b });
                return;
            }
            PointF a1 = Offset(a, from.FromSpot, from.EndSegmentLength);
            PointF b1 = Offset(b, to.ToSpot, to.EndSegmentLength);
            var around = owner.AvoidsNodes && owner.Document != null ? GoRouter.Route(owner.Document, a, a1, b1, b) : null;
            if (around != null)
            {
                SetPoints(around);
                return;
            }
            float midX = (a1.X + b1.X) / 2;
            SetPoints(new[] { a, a1, new PointF(midX, a1.Y), new PointF(midX, b1.Y), b1, b });
        }

        private static PointF Offset(PointF p, int spot, float length)
        {
            switch (spot)
            {
                case TopSpot: return new PointF(p.X, p.Y - length);
                case BottomSpot: return new PointF(p.X, p.Y + length);
                case LeftSpot: return new PointF(p.X - length, p.Y);
                case RightSpot: return new PointF(p.X + length, p.Y);
                default: return p;
            }
        }

        public override void Paint(Graphics g, GoView view)
        {
            var owner = Parent as GoLabeledLink;
            if (owner != null && owner.Highlight && PointsCount > 1)
                using (var pen = new Pen(owner.HighlightPenColor, owner.HighlightPenWidth + PenWidth))
                    g.DrawLines(pen, CopyPointsArray());
            base.Paint(g, view);
        }
    }

    /// <summary>
    /// A link between two ports, drawn by its real link. Setting a port attaches the link to it
    /// at once.
    /// </summary>
    [Serializable]
    public class GoLabeledLink : GoGroup, IGoLink, IGoRoutable
    {
        /// <summary>Subhints of a change of the ports (old and new port).</summary>
        public const int ChangedFromPort = 1003;
        public const int ChangedToPort = 1004;

        /// <summary>Subhints of changes of the link's properties (old and new value).</summary>
        public const int ChangedStyle = 1024;
        public const int ChangedHighlightPenColor = 1026;
        public const int ChangedHighlight = 1027;

        private bool _highlight;
        private GoStrokeStyle _style;
        private Color _highlightPenColor;
        private GoLink _realLink;
        [NonSerialized] private IGoPort _fromPort;
        [NonSerialized] private IGoPort _toPort;
        [NonSerialized] private bool _detached;

        public GoLabeledLink()
        {
            _realLink = CreateRealLink();
            Add(_realLink);
            HighlightPenColor = Color.Yellow;
            HighlightPenWidth = 3;
        }

        public virtual GoLink CreateRealLink()
        {
            return new GoLink();
        }

        public GoLink RealLink
        {
            get { return _realLink; }
        }

        public IGoPort FromPort
        {
            get { return _fromPort; }
            set { SetPort(ref _fromPort, value, ChangedFromPort); }
        }

        public IGoPort ToPort
        {
            get { return _toPort; }
            set { SetPort(ref _toPort, value, ChangedToPort); }
        }

        private void SetPort(ref IGoPort field, IGoPort value, int subhint)
        {
            var old = field;
            if (old == value)
                return;
            var other = subhint == ChangedFromPort ? _toPort : _fromPort;
            if (old is GoPort && old != other)
                ((GoPort)old).RemoveLink(this);
            field = value;
            if (value is GoPort && !_detached)
                ((GoPort)value).AddLink(this);
            Changed(subhint, 0, old, NullRect, 0, value, NullRect);
            if (!Initializing && !IsUndoing && Document != null && _fromPort != null && _toPort != null)
                Document.UpdateRoute(this);
        }

        public IGoNode FromNode
        {
            get { return _fromPort != null ? _fromPort.Node : null; }
        }

        public IGoNode ToNode
        {
            get { return _toPort != null ? _toPort.Node : null; }
        }

        public IGoPort GetOtherPort(IGoPort p)
        {
            if (p == _fromPort) return _toPort;
            if (p == _toPort) return _fromPort;
            return null;
        }

        /// <summary>
        /// Takes the link out of its layer and off both ports; the ports stay readable.
        /// </summary>
        public void Unlink()
        {
            if (Layer != null)
                Layer.Remove(this);
            else
                DetachFromPorts();
        }

        internal void DetachFromPorts()
        {
            _detached = true;
            var from = _fromPort as GoPort;
            var to = _toPort as GoPort;
            if (from != null) from.RemoveLink(this);
            if (to != null) to.RemoveLink(this);
        }

        /// <summary>
        /// Runs check with the link off both ports, then puts it back where it was on each.
        /// </summary>
        internal T WhileDetached<T>(Func<T> check)
        {
            var from = _fromPort as GoPort;
            var to = _toPort as GoPort;
            int atFrom = from != null ? from.RemoveLink(this) : -1;
            int atTo = to != null ? to.RemoveLink(this) : -1;
            try
            {
                return check();
            }
            finally
            {
                if (atFrom >= 0) from.AddLink(this, atFrom);
                if (atTo >= 0) to.AddLink(this, atTo);
            }
        }

        internal void AttachToPorts()
        {
            _detached = false;
            var from = _fromPort as GoPort;
            var to = _toPort as GoPort;
            if (from != null) from.AddLink(this);
            if (to != null) to.AddLink(this);
        }

        public void CalculateRoute()
        {
            _realLink.CalculateRoute();
        }

        /// <summary>
        /// A port that moved reroutes the link through the document.
        /// </summary>
        public virtual void OnPortChanged(IGoPort port, int subhint, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect)
        {
            if (Initializing || IsUndoing)
                return;
            if (Document != null)
                Document.UpdateRoute(this);
            else
                CalculateRoute();
        }

        public override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            var value = e.GetValue(undo);
            switch (e.SubHint)
            {
                case ChangedFromPort: FromPort = (IGoPort)value; break;
                case ChangedToPort: ToPort = (IGoPort)value; break;
                case ChangedStyle: Style = (GoStrokeStyle)value; break;
                case ChangedHighlightPenColor: HighlightPenColor = (Color)value; break;
                case ChangedHighlight: Highlight = (bool)value; break;
                default: base.ChangeValue(e, undo); break;
            }
        }

        /// <summary>
        /// The handles are the real link's.
        /// </summary>
        public override void AddSelectionHandles(GoSelection sel, GoObject selectedObj)
        {
            _realLink.AddSelectionHandles(sel, this);
        }

        public override void RemoveSelectionHandles(GoSelection sel)
        {
            _realLink.RemoveSelectionHandles(sel);
        }

        public override GoObject CopyObject(GoCopyDictionary env)
        {
            var copy = (GoLabeledLink)base.CopyObject(env);
            copy._realLink = (GoLink)env[_realLink];
            copy._fromPort = env[_fromPort] as IGoPort;
            copy._toPort = env[_toPort] as IGoPort;
            return copy;
        }

        public override bool ContainsPoint(PointF p)
        {
            return _realLink.ContainsPoint(p);
        }

        public bool Orthogonal { get; set; }
        public bool AvoidsNodes { get; set; }

        public GoStrokeStyle Style
        {
            get { return _style; }
            set { SetValue(ref _style, value, ChangedStyle); }
        }

        public float HighlightPenWidth { get; set; }

        public Color HighlightPenColor
        {
            get { return _highlightPenColor; }
            set { SetValue(ref _highlightPenColor, value, ChangedHighlightPenColor); }
        }

        public bool Highlight
        {
            get { return _highlight; }
            set { SetValue(ref _highlight, value, ChangedHighlight); }
        }

        public float PenWidth
        {
            get { return _realLink.PenWidth; }
            set { _realLink.PenWidth = value; }
        }

        public Color PenColor
        {
            get { return _realLink.PenColor; }
            set { _realLink.PenColor = value; }
        }

        public Color BrushColor
        {
            get { return _realLink.BrushColor; }
            set { _realLink.BrushColor = value; }
        }
    }
}
