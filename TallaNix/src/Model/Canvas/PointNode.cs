/*
 * Models a small round junction point on a GoDiagram canvas, with four invisible single-link ports
 * on its top, right, bottom and left sides. The node has a fixed 24x24 bounding box and a filled
 * ellipse inset 8 units on each side. The ellipse colour comes from a voltage looked up by the
 * VoltageInVolts value, and palette instances are black. Copying a palette instance yields an
 * ordinary node with a cleared GlobalId, which EnsureGlobalId reassigns on demand. Painting draws
 * a stub line from each linked side to the centre. Removing the node joins a through pair of links
 * into one, and IServerModelItem exposes the node's identity and properties.
 */
using Northwoods.Go;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TallaNix.Model.Canvas
{
    [Serializable]
    public class PointNode : GoNode, IServerModelItem, INode
    {
        /// <summary>
        /// Inset applied to the 24x24 bounds to get the visible ellipse, leaving an 8x8 dot in the
        /// middle (24 - 2*8 = 8).
        /// </summary>
        private const float BorderOffset = 8f;
        /// <summary>
        /// Side length of each square port, which stays fixed because AutoRescales is off.
        /// </summary>
        private const float PortWidth = 6f;

        public PointNode()
            : this(true, false) { }


        /// <summary>
        /// Fixed node size; ComputeBounds always returns this, so children never enlarge the node.
        /// </summary>
        private readonly SizeF _size = new SizeF(24, 24);
        private string _name;
        private int _voltageInVolts;
        /// <summary>
        /// Voltage resolved from _voltageInVolts in ProceedDataPropsCore; when it is null,
        /// ResolveColors and Paint fall back to the DocSettings colours.
        /// </summary>
        private Voltage _voltage;

        private GoEllipse _borderRect;
        private GoPort _topPort;
        private GoPort _rightPort;
        private GoPort _bottomPort;
        private GoPort _leftPort;

        public bool IsPalette { get; private set; }

        /// <summary>
        /// With initialize false no children are created and the child fields stay null until
        /// Initialize runs or CopyChildren fills them.
        /// </summary>
        public PointNode(bool initialize, bool isPalette)
        {
            IsPalette = isPalette;
            if (initialize) Initialize();
        }

        public void Initialize()
        {
            // Initializing is raised so property setters reached during setup skip
            // ProceedDataProps; the previous value is restored rather than cleared so an outer
            // initialization scope stays in effect.
            var oldInit = Initializing; Initializing = true;

            // Only palette instances can be copied, which lets users drag copies out of a palette
            // while ordinary nodes cannot be copied.
            Copyable = IsPalette;

            Resizable = false;
            _borderRect = new GoEllipse { Selectable = false };
            Add(_borderRect);

            // Example: Position (0,0) gives bounds (0,0,24,24), and inflating by -8 gives the
            // ellipse (8,8,8,8).
            var bounds = new RectangleF(Position, _size);
            var border = bounds;
            border.Inflate(-BorderOffset, -BorderOffset);
            _borderRect.Bounds = border;

            _topPort = CreatePort(GoObject.TopSpot);
            Add(_topPort);
            _rightPort = CreatePort(GoObject.RightSpot);
            Add(_rightPort);
            _bottomPort = CreatePort(GoObject.BottomSpot);
            Add(_bottomPort);
            _leftPort = CreatePort(GoObject.LeftSpot);
            Add(_leftPort);

            // Each port's own spot is aligned with the same spot of the node, so the 6x6 ports sit
            // just inside the node's edges; the top port, for example, spans x 9..15 and y 0..6.
            _topPort.SetSpotLocation(GoObject.TopSpot, this, GoObject.TopSpot);
            _rightPort.SetSpotLocation(GoObject.RightSpot, this, GoObject.RightSpot);
            _bottomPort.SetSpotLocation(GoObject.BottomSpot, this, GoObject.BottomSpot);
            _leftPort.SetSpotLocation(GoObject.LeftSpot, this, GoObject.LeftSpot);

            // This runs before a voltage has been resolved, so a new node starts with
            // DocSettings.ForeColor, or black on a palette.
            ResolveColors(true);
            Initializing = oldInit;
        }

        #region props

        public int GlobalId { get; set; }

        public bool IsSingleVoltage { get { return true; } }

        /// <summary>
        /// Setting the voltage re-resolves the Voltage object and recolours the node through
        /// ProceedDataProps.
        /// </summary>
        public int VoltageInVolts
        {
            get
            {
                return _voltageInVolts;
            }
            set
            {
                _voltageInVolts = value;
                ProceedDataProps();
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                ProceedDataProps();
            }
        }

        public GoPort TopPort { get { return _topPort; } }
        public GoPort RightPort { get { return _rightPort; } }
        public GoPort BottomPort { get { return _bottomPort; } }
        public GoPort LeftPort { get { return _leftPort; } }

        #endregion props

        #region overrides

        protected override RectangleF ComputeBounds()
        {
            return new RectangleF(Position, _size);
        }

        /// <summary>
        /// Location is mapped to the centre, so placing the node puts its dot at the given point.
        /// </summary>
        public override PointF Location
        {
            get { return Center; }
            set { Center = value; }
        }

        /// <summary>
        /// A GlobalId of 0 means unassigned; the id is taken from the owning Doc on first request,
        /// and 0 is returned while the node is in no Doc.
        /// </summary>
        public int EnsureGlobalId()
        {
            if (GlobalId == 0)
            {
                var doc = Document as Doc;
                if (doc != null)
                    GlobalId = doc.GetNextGlobalId();
            }
            return GlobalId;
        }

        /// <summary>
        /// Skipped during Initializing; otherwise it resolves the voltage and colours, then
        /// repaints the views.
        /// </summary>
        public void ProceedDataProps()
        {
            if (Initializing) return;
            ProceedDataPropsCore();
            InvalidateViews();
        }

        public void ProceedDataPropsCore()
        {
            _voltage = AppInfrastructure.Instance.VoltageCollection.Find(_voltageInVolts);
            ResolveColors(false);
        }


        private void ResolveColors(bool inCtor)
        {
            var color = _voltage != null ? _voltage.Color : DocSettings.ForeColor;
            if (IsPalette)
                color = Color.Black;
            _borderRect.PenColor = color;
            _borderRect.BrushColor = color;
        }

        /// <summary>
        /// A copy taken from the palette becomes an ordinary, non-copyable node with normal
        /// colours, and every copy loses its GlobalId so it gets a fresh one later.
        /// </summary>
        public override GoObject CopyObject(GoCopyDictionary env)
        {
            var copy = (PointNode)base.CopyObject(env);

            if (copy.IsPalette)
            {
                copy.IsPalette = false;
                copy.Copyable = false;
                copy.ResolveColors(true);
            }

            copy.GlobalId = 0;

            return copy;
        }

        /// <summary>
        /// Points the copy's private fields at the copied children through the copy dictionary;
        /// otherwise the copy would keep references to the original node's ellipse and ports.
        /// </summary>
        protected override void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            base.CopyChildren(newgroup, env);
            var node = (PointNode)newgroup;
            node._borderRect = (GoEllipse)env[_borderRect];
            node._topPort = (GoPort)env[_topPort];
            node._rightPort = (GoPort)env[_rightPort];
            node._bottomPort = (GoPort)env[_bottomPort];
            node._leftPort = (GoPort)env[_leftPort];
        }

        /// <summary>
        /// From and to spots are equal, so links both leave and enter on the side the port is on.
        /// </summary>
        private Port CreatePort(int spot)
        {
            var port = new Port();
            port.FromSpot = spot;
            port.ToSpot = spot;
            return port;
        }



        /// <summary>
        /// Stubs are drawn before base.Paint so the ellipse paints over them; with links on the top
        /// and bottom ports the result is one vertical line across the full 24 units.
        /// </summary>
        public override void Paint(Graphics g, GoView view)
        {
            var pen = _voltage != null ? _voltage.Pen : DocSettings.ForePen;
            if (_topPort.LinksCount > 0)
                g.DrawLine(pen, new PointF(Center.X, Top), Center);
            if (_bottomPort.LinksCount > 0)
                g.DrawLine(pen, new PointF(Center.X, Bottom), Center);

            if (_leftPort.LinksCount > 0)
                g.DrawLine(pen, new PointF(Left, Center.Y), Center);
            if (_rightPort.LinksCount > 0)
                g.DrawLine(pen, new PointF(Right, Center.Y), Center);

            base.Paint(g, view);
        }

        [Serializable]
        public class Port : GoPort, INodePort
        {
            /// <summary>
            /// The port is invisible (GoPortStyle.None), not selectable, and takes at most one
            /// link, in either direction.
            /// </summary>
            public Port()
            {
                Selectable = false;
                AutoRescales = false;
                Size = new SizeF(PortWidth, PortWidth);
                Style = GoPortStyle.None;
                IsValidFrom = true;
                IsValidTo = true;
                IsValidSingleLink = true;
            }

            public PointNode Node
            {
                get { return (PointNode)base.Node; }
            }

            INode INodePort.Node
            {
                get { return (INode)base.Node; }
            }

            public int GetVoltageInVolts()
            {
                return Node.VoltageInVolts;
            }

            /// <summary>
            /// Targets that implement INodePort must also pass IsValidLinkWith; any other port goes
            /// through the base check alone.
            /// </summary>
            public override bool IsValidLink(IGoPort toPort)
            {
                var nport = toPort as INodePort;
                if (nport != null && !this.IsValidLinkWith(nport))
                    return false;
                return base.IsValidLink(toPort);
            }
        }

        public override void Changing(int subhint)
        {
            base.Changing(subhint);
        }

        public override void Changed(int subhint, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect)
        {
            base.Changed(subhint, oldI, oldVal, oldRect, newI, newVal, newRect);
        }


        /// <summary>
        /// Tries the vertical pair first and returns once it merges; the horizontal pair is
        /// examined only when the vertical pair had no merge.
        /// </summary>
        public void OnSmartRemoving()
        {
            var doc = (Doc)Document;
            if (_topPort != null && _bottomPort != null)
            {
                var topLink = _topPort.Links.First;
                var bottomLink = _bottomPort.Links.First;

                if (topLink != null && bottomLink != null)
                {
                    // When the top link ends here and the bottom link starts here, the top link is
                    // rerouted to the bottom link's target (A→top plus bottom→B becomes A→B); the
                    // bottom link is removed either way.
                    if (topLink.ToPort == _topPort)
                    {
                        if (bottomLink.FromPort == _bottomPort)
                            topLink.ToPort = bottomLink.ToPort;

                        ((LinkBase)bottomLink.GoObject).RemoveThis(true);
                        doc.UpdateUnitedLink(topLink.GoObject as LinkBase);
                        return;
                    }
                    else if (bottomLink.ToPort == _bottomPort)
                    {
                        if (topLink.FromPort == _topPort)
                            bottomLink.ToPort = topLink.ToPort;

                        ((LinkBase)topLink.GoObject).RemoveThis(true);
                        doc.UpdateUnitedLink(bottomLink.GoObject as LinkBase);
                        return;
                    }
                }
            }
            // Same merge for the left and right ports, with the left link preferred as the
            // surviving link.
            if (_leftPort != null && _rightPort != null)
            {
                var leftLink = _leftPort.Links.First;
                var rightLink = _rightPort.Links.First;

                if (leftLink != null && rightLink != null)
                {
                    if (leftLink.ToPort == _leftPort)
                    {
                        if (rightLink.FromPort == _rightPort)
                            leftLink.ToPort = rightLink.ToPort;

                        ((LinkBase)rightLink.GoObject).RemoveThis(true);
                        doc.UpdateUnitedLink(leftLink.GoObject as LinkBase);
                    }
                    else if (rightLink.ToPort == _rightPort)
                    {
                        if (leftLink.FromPort == _leftPort)
                            rightLink.ToPort = leftLink.ToPort;

                        ((LinkBase)leftLink.GoObject).RemoveThis(true);
                        doc.UpdateUnitedLink(rightLink.GoObject as LinkBase);
                    }
                }
            }
        }

        protected override void OnLayerChanged(GoLayer oldlayer, GoLayer newlayer, GoObject mainObject)
        {
            if (!AppInfrastructure.InUserMode) return;

            if (oldlayer == null && newlayer != null && newlayer.Document is Doc)
            {
            }
            else if (newlayer == null && oldlayer != null && oldlayer.Document is Doc)
            {
            }
        }


        #endregion overrides

        #region Context Menu

        public override ContextMenuStrip GetContextMenuStrip(GoView view)
        {
            var menu = new ContextMenuStrip();
            // Identifier built from the scheme id, the item type and the item id; reading ItemId
            // may assign a GlobalId as a side effect.
            var identString = $"#TO{Utils.GeneralSchemeId}:{((IServerModelItem)this).ItemType}:{((IServerModelItem)this).ItemId}";
            var itemCopyId = new ToolStripMenuItem
            {
                Text = "Скопировать " + identString + " в буфер",
            };
            itemCopyId.Click += (s, ea) => IdToClipboardCommand(identString);
            menu.Items.Add(itemCopyId);
            return (menu.Items.Count == 0) ? null : menu;
        }

        private void IdToClipboardCommand(string identString)
        {
            // Puts the identifier on the clipboard as plain text.
            Clipboard.SetData(DataFormats.Text, identString);
        }

        #endregion Context Menu

        #region IServerModelItem Members

        int IServerModelItem.ItemType
        {
            get { return ModelItemTypeIds.PointNode; }
        }

        /// <summary>
        /// Goes through EnsureGlobalId, so reading the id assigns one when it is still 0.
        /// </summary>
        int IServerModelItem.ItemId
        {
            get { return EnsureGlobalId(); }
        }

        bool IServerModelItem.IsValid()
        {
            return true;
        }

        /// <summary>
        /// Builds key=value strings: n1 only when Name is non-empty, vl always, and links only when
        /// any exist. Example: an unnamed node at 10 V with no links gives ["vl=10"].
        /// </summary>
        string[] IServerModelItem.GetProperties()
        {
            var props = new List<string>();
            if (!string.IsNullOrEmpty(Name))
                props.Add("n1=" + Name);
            // Because vl is always added, the result is never null.
            props.Add("vl=" + VoltageInVolts);

            var links = Utils.ToServerModelValue(Links);
            if (links.Count > 0) props.Add("links=" + string.Join(",", links));

            return (props.Count == 0) ? null : props.ToArray();
        }

        /// <summary>
        /// No port carries an alias, so null is returned for every port.
        /// </summary>
        string IServerModelItem.GetPortAlias(IGoPort port)
        {
            return null;
        }

        #endregion
    }
}
