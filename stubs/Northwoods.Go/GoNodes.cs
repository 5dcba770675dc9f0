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
        [NonSerialized] private List<IGoLink> _links = new List<IGoLink>();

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

        internal void AddLink(IGoLink link)
        {
            if (!_links.Contains(link))
                _links.Add(link);
        }

        internal void RemoveLink(IGoLink link)
        {
            _links.Remove(link);
        }

        public int FromSpot { get; set; }
        public int ToSpot { get; set; }
        public GoPortStyle Style { get; set; }
        public bool IsValidFrom { get; set; }
        public bool IsValidTo { get; set; }
        public bool IsValidSingleLink { get; set; }
        public float EndSegmentLength { get; set; }

        /// <summary>
        /// A link may go from this port to toPort when this port starts links, the other ends
        /// them, and neither single-link port has a link yet.
        /// </summary>
        public virtual bool IsValidLink(IGoPort toPort)
        {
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
        public GoShape()
        {
            PenColor = Color.Black;
            BrushColor = Color.Empty;
            PenWidth = 1;
        }

        public Color PenColor { get; set; }
        public Color BrushColor { get; set; }
        public float PenWidth { get; set; }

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
        private static readonly Font TextFont = new Font(FontFamily.GenericSansSerif, 8f);
        private string _text = "";

        public GoText()
        {
            TextColor = Color.Black;
        }

        public Color TextColor { get; set; }

        public string Text
        {
            get { return _text; }
            set
            {
                _text = value ?? "";
                Size = new SizeF(Math.Max(1, _text.Length * 6f), 12f);
            }
        }

        public override void Paint(Graphics g, GoView view)
        {
            using (var brush = new SolidBrush(TextColor))
                g.DrawString(_text, TextFont, brush, Position);
        }
    }
}
