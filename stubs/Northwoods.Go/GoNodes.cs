// Stand-in for GoDiagram (Northwoods.Go): ports, nodes, shapes and text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Northwoods.Go
{
    /// <summary>
    /// A connection point of a node. It keeps the links attached to it in attach order.
    /// </summary>
    [Serializable]
    public class GoPort : GoObject, IGoPort
    {
        /// <summary>Subhints of changes of the port's properties (old and new value).</summary>
        public const int ChangedFromSpot = 1015;
        public const int ChangedToSpot = 1016;
        public const int ChangedStyle = 1017;
        public const int ChangedIsValidFrom = 1018;
        public const int ChangedIsValidTo = 1019;
        public const int ChangedEndSegmentLength = 1021;

        [NonSerialized] private List<IGoLink> _links = new List<IGoLink>();
        private int _fromSpot, _toSpot;
        private GoPortStyle _style;
        private bool _isValidFrom, _isValidTo;
        private float _endSegmentLength;

        public GoPort()
        {
            Size = new SizeF(6, 6);
            Style = GoPortStyle.Ellipse;
            IsValidFrom = true;
            IsValidTo = true;
            EndSegmentLength = 10;
        }

        /// <summary>
        /// The nearest ancestor that is a node.
        /// </summary>
        public IGoNode Node
        {
            get
            {
                for (GoObject o = Parent; o != null; o = o.Parent)
                {
                    var node = o as IGoNode;
                    if (node != null)
                        return node;
                }
                return null;
            }
        }

        public GoLinkList Links
        {
            get { return new GoLinkList(_links); }
        }

        public int LinksCount
        {
            get { return _links.Count; }
        }

        /// <summary>
        /// Attaches the link last, or at index when one is given.
        /// </summary>
        internal void AddLink(IGoLink link, int index = -1)
        {
            if (!_links.Contains(link))
                _links.Insert(index >= 0 ? Math.Min(index, _links.Count) : _links.Count, link);
        }

        /// <summary>
        /// Detaches the link; returns where it was, or -1.
        /// </summary>
        internal int RemoveLink(IGoLink link)
        {
            int index = _links.IndexOf(link);
            if (index >= 0)
                _links.RemoveAt(index);
            return index;
        }

        public int FromSpot
        {
            get { return _fromSpot; }
            set { SetValue(ref _fromSpot, value, ChangedFromSpot); }
        }

        public int ToSpot
        {
            get { return _toSpot; }
            set { SetValue(ref _toSpot, value, ChangedToSpot); }
        }

        public GoPortStyle Style
        {
            get { return _style; }
            set { SetValue(ref _style, value, ChangedStyle); }
        }

        public bool IsValidFrom
        {
            get { return _isValidFrom; }
            set { SetValue(ref _isValidFrom, value, ChangedIsValidFrom); }
        }

        public bool IsValidTo
        {
            get { return _isValidTo; }
            set { SetValue(ref _isValidTo, value, ChangedIsValidTo); }
        }

        public bool IsValidSingleLink { get; set; }

        public float EndSegmentLength
        {
            get { return _endSegmentLength; }
            set { SetValue(ref _endSegmentLength, value, ChangedEndSegmentLength); }
        }

        public override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            var value = e.GetValue(undo);
            switch (e.SubHint)
            {
                case ChangedFromSpot: FromSpot = (int)value; break;
                case ChangedToSpot: ToSpot = (int)value; break;
                case ChangedStyle: Style = (GoPortStyle)value; break;
                case ChangedIsValidFrom: IsValidFrom = (bool)value; break;
                case ChangedIsValidTo: IsValidTo = (bool)value; break;
                case ChangedEndSegmentLength: EndSegmentLength = (float)value; break;
                default: base.ChangeValue(e, undo); break;
            }
        }

        /// <summary>
        /// A link may go from this port to toPort when this port starts links, the other ends
        /// them, and neither single-link port has a link yet.
        /// </summary>
        public virtual bool IsValidLink(IGoPort toPort)
        {
            // Unlike GoDiagram, whose IsValidLink by default also refuses a link between two ports
            // of the same node and a second link between the same two ports, this stub checks
            // neither. It only checks the ports' IsValidFrom and IsValidTo flags and
            // IsValidSingleLink. For example, a link from a port back to another port of its own
            // node passes here.
            var to = toPort as GoPort;
            if (to == null || to == this || !IsValidFrom || !to.IsValidTo)
                return false;
            if (IsValidSingleLink && LinksCount > 0)
                return false;
            if (to.IsValidSingleLink && to.LinksCount > 0)
                return false;
            return true;
        }

        protected override void OnBoundsChanged(RectangleF old, RectangleF now)
        {
            foreach (var link in _links.OfType<GoLabeledLink>().ToList())
                link.OnPortChanged(this, ChangedBounds, 0, null, old, 0, null, now);
        }

        public override GoObject CopyObject(GoCopyDictionary env)
        {
            var copy = (GoPort)base.CopyObject(env);
            copy._links = new List<IGoLink>();
            return copy;
        }

        public override void Paint(Graphics g, GoView view)
        {
            if (Style == GoPortStyle.None)
                return;
            // Every style other than None and Ellipse is drawn here as a gray rectangle, while
            // GoDiagram draws each GoPortStyle as its own figure.
            using (var pen = new Pen(Color.Gray, 1))
            {
                if (Style == GoPortStyle.Ellipse)
                    g.DrawEllipse(pen, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
                else
                    g.DrawRectangle(pen, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
            }
        }
    }

    /// <summary>
    /// A group with ports; its links are those of its ports.
    /// </summary>
    [Serializable]
    public class GoNode : GoGroup, IGoNode
    {
        public GoPortList Ports
        {
            get { return new GoPortList(Descendants().OfType<IGoPort>()); }
        }

        public GoLinkList Links
        {
            get { return new GoLinkList(Ports.SelectMany(p => p.Links).Distinct()); }
        }
    }

    /// <summary>
    /// A node made of a shape with one port in its middle and an optional label below it.
    /// </summary>
    [Serializable]
    public class GoBasicNode : GoNode
    {
        private GoPort _port;
        private GoShape _shape;
        private GoText _label;

        public GoBasicNode()
        {
            _port = CreatePort();
            _shape = CreateShape(_port);
            if (_shape != null)
                Add(_shape);
            if (_port != null)
            {
                Add(_port);
                if (_shape != null)
                    _port.Center = _shape.Center;
            }
        }

        public GoPort Port
        {
            get { return _port; }
        }

        public GoShape Shape
        {
            get { return _shape; }
        }

        public GoText Label
        {
            get { return _label; }
        }

        public bool PickableBackground { get; set; }

        /// <summary>
        /// The label's text; setting a text makes the label, below the shape.
        /// </summary>
        public string Text
        {
            get { return _label != null ? _label.Text : null; }
            set
            {
                if (_label == null)
                {
                    if (value == null)
                        return;
                    _label = new GoText { Selectable = false };
                    _label.Text = value;
                    Add(_label);
                }
                _label.Text = value;
                var anchor = _shape != null ? (GoObject)_shape : this;
                _label.SetBounds(new RectangleF(anchor.Center.X - _label.Width / 2, anchor.Bottom + 2, _label.Width, _label.Height), false);
            }
        }

        protected virtual GoPort CreatePort()
        {
            return new GoPort();
        }

        protected virtual GoShape CreateShape(GoPort p)
        {
            return new GoEllipse { Size = new SizeF(30, 30), Selectable = false };
        }

        protected override void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            base.CopyChildren(newgroup, env);
            var node = (GoBasicNode)newgroup;
            node._port = (GoPort)env[_port];
            node._shape = (GoShape)env[_shape];
            node._label = (GoText)env[_label];
        }

        public override bool ContainsPoint(PointF p)
        {
            return PickableBackground ? Bounds.Contains(p) : base.ContainsPoint(p);
        }
    }

    /// <summary>
    /// A figure drawn with a pen and filled with a brush.
    /// </summary>
    [Serializable]
    public class GoShape : GoObject
    {
        /// <summary>Subhints of changes of the pen and brush (old and new value).</summary>
        public const int ChangedPenColor = 1010;
        public const int ChangedBrushColor = 1011;
        public const int ChangedPenWidth = 1012;

        private Color _penColor, _brushColor;
        private float _penWidth;

        public GoShape()
        {
            PenColor = Color.Black;
            BrushColor = Color.Empty;
            PenWidth = 1;
        }

        public Color PenColor
        {
            get { return _penColor; }
            set { SetValue(ref _penColor, value, ChangedPenColor); }
        }

        public Color BrushColor
        {
            get { return _brushColor; }
            set { SetValue(ref _brushColor, value, ChangedBrushColor); }
        }

        public float PenWidth
        {
            get { return _penWidth; }
            set { SetValue(ref _penWidth, value, ChangedPenWidth); }
        }

        public override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            var value = e.GetValue(undo);
            switch (e.SubHint)
            {
                case ChangedPenColor: PenColor = (Color)value; break;
                case ChangedBrushColor: BrushColor = (Color)value; break;
                case ChangedPenWidth: PenWidth = (float)value; break;
                default: base.ChangeValue(e, undo); break;
            }
        }

        public override void Paint(Graphics g, GoView view)
        {
            if (BrushColor != Color.Empty)
                using (var brush = new SolidBrush(BrushColor))
                    FillFigure(g, brush);
            using (var pen = new Pen(PenColor, PenWidth))
                DrawFigure(g, pen);
        }

        protected virtual void FillFigure(Graphics g, Brush brush)
        {
            g.FillRectangle(brush, Bounds);
        }

        protected virtual void DrawFigure(Graphics g, Pen pen)
        {
            g.DrawRectangle(pen, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
        }
    }

    [Serializable]
    public class GoEllipse : GoShape
    {
        protected override void FillFigure(Graphics g, Brush brush)
        {
            g.FillEllipse(brush, Bounds);
        }

        protected override void DrawFigure(Graphics g, Pen pen)
        {
            g.DrawEllipse(pen, Bounds);
        }
    }

    /// <summary>
    /// A predefined figure; the stand-in knows the circle and draws others as rectangles.
    /// </summary>
    [Serializable]
    public class GoDrawing : GoShape
    {
        public const int FigureRectangle = 0;
        public const int FigureCircle = 1;

        public GoDrawing(int figure)
        {
            Figure = figure;
        }

        public int Figure { get; private set; }

        protected override void FillFigure(Graphics g, Brush brush)
        {
            if (Figure == FigureCircle) g.FillEllipse(brush, Bounds);
            else base.FillFigure(g, brush);
        }

        protected override void DrawFigure(Graphics g, Pen pen)
        {
            if (Figure == FigureCircle) g.DrawEllipse(pen, Bounds);
            else base.DrawFigure(g, pen);
        }
    }

    /// <summary>
    /// A line of text; its size follows the text.
    /// </summary>
    [Serializable]
    public class GoText : GoObject
    {
        /// <summary>Subhints of changes of the text and its colour (old and new value).</summary>
        public const int ChangedText = 1013;
        public const int ChangedTextColor = 1014;

        private static readonly Font TextFont = new Font(FontFamily.GenericSansSerif, 8f);
        private string _text = "";
        private Color _textColor;

        public GoText()
        {
            TextColor = Color.Black;
        }

        public Color TextColor
        {
            get { return _textColor; }
            set { SetValue(ref _textColor, value, ChangedTextColor); }
        }

        public string Text
        {
            get { return _text; }
            set
            {
                SetValue(ref _text, value ?? "", ChangedText);
                // The size does not come from measuring the text with TextFont, as GoDiagram's
                // GoText does. It is six units per character and a fixed height of 12, so "abc"
                // gives 18 by 12. An empty text still gives a width of 1.
                Size = new SizeF(Math.Max(1, _text.Length * 6f), 12f);
            }
        }

        public override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            if (e.SubHint == ChangedText)
                Text = (string)e.GetValue(undo);
            else if (e.SubHint == ChangedTextColor)
                TextColor = (Color)e.GetValue(undo);
            else
                base.ChangeValue(e, undo);
        }

        public override void Paint(Graphics g, GoView view)
        {
            using (var brush = new SolidBrush(TextColor))
                g.DrawString(_text, TextFont, brush, Position);
        }
    }
}
