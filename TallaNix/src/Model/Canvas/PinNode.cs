using System;
using System.Drawing;
using Northwoods.Go;

namespace TallaNix.Model.Canvas
{
    /// <summary>
    /// A pass-through point of a line: a small round body (PinNodeBody) with two ports on its edge.
    /// A chain of links through pins is one line on the server (a united link). Each port faces
    /// the direction its link leaves in (LinkDir, degrees, 0 to the right, 90 down).
    /// </summary>
    [Serializable]
    public class PinNode : GoNode, INode, IViewObject
    {
        private const float Radius = 12f;

        private readonly bool _addDefaultLabel;
        private PinNodeBody _body;
        private GoText _label;
        private Port _port1;
        private Port _port2;
        private string _name;
        private int _voltageInVolts;
        private Voltage _voltage;

        public PinNode(bool addDefaultLabel, bool addDefaultPorts, bool isPalette = false)
        {
            _addDefaultLabel = addDefaultLabel;
            IsPalette = isPalette;
            if (addDefaultPorts)
                Initialize();
        }

        /// <summary>
        /// Builds the body, the label and the two ports.
        /// </summary>
        public void Initialize()
        {
            var oldInit = Initializing;
            Initializing = true;
            Copyable = IsPalette;
            Resizable = false;

            _body = new PinNodeBody { Selectable = false };
            Add(_body);
            if (_addDefaultLabel)
            {
                _label = new GoText { Selectable = false };
                Add(_label);
            }
            _port1 = new Port();
            Add(_port1);
            _port2 = new Port();
            Add(_port2);
            _port1.LinkDir = 270f;
            _port2.LinkDir = 90f;

            ResolveColors();
            Initializing = oldInit;
        }

        public bool IsPalette { get; private set; }

        public int GlobalId { get; set; }

        public bool IsSingleVoltage
        {
            get { return true; }
        }

        public int VoltageInVolts
        {
            get { return _voltageInVolts; }
            set
            {
                _voltageInVolts = value;
                ProceedDataProps();
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                ProceedDataProps();
            }
        }

        public Port Port1
        {
            get { return _port1; }
        }

        public Port Port2
        {
            get { return _port2; }
        }

        public float Port1LinkDir
        {
            get { return _port1.LinkDir; }
            set { _port1.LinkDir = value; }
        }

        public float Port2LinkDir
        {
            get { return _port2.LinkDir; }
            set { _port2.LinkDir = value; }
        }

        /// <summary>
        /// The bounds are the body's: the ports sit on its edge.
        /// </summary>
        protected override RectangleF ComputeBounds()
        {
            return _body != null ? _body.Bounds : base.ComputeBounds();
        }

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

        public void ProceedDataProps()
        {
            if (Initializing) return;
            ProceedDataPropsCore();
            InvalidateViews();
        }

        public void ProceedDataPropsCore()
        {
            _voltage = AppInfrastructure.Instance.VoltageCollection.Find(_voltageInVolts);
            ResolveColors();
            if (_label != null)
            {
                _label.Text = _name;
                _label.Position = new PointF(Center.X - _label.Width / 2, Bottom + 2);
            }
        }

        void IViewObject.RefreshView()
        {
            ProceedDataPropsCore();
        }

        private void ResolveColors()
        {
            var color = _voltage != null ? _voltage.Color : DocSettings.ForeColor;
            if (IsPalette)
                color = Color.Black;
            _body.Shape.PenColor = color;
            if (_label != null)
                _label.TextColor = color;
        }

        /// <summary>
        /// A copy from the palette becomes an ordinary pin with no id of its own yet.
        /// </summary>
        public override GoObject CopyObject(GoCopyDictionary env)
        {
            var pin = (PinNode)base.CopyObject(env);
            if (pin.IsPalette)
            {
                pin.IsPalette = false;
                pin.Copyable = false;
                pin.ResolveColors();
            }
            pin.GlobalId = 0;
            return pin;
        }

        protected override void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            base.CopyChildren(newgroup, env);
            var pin = (PinNode)newgroup;
            pin._body = (PinNodeBody)env[_body];
            pin._label = (GoText)env[_label];
            pin._port1 = (Port)env[_port1];
            pin._port2 = (Port)env[_port2];
        }

        /// <summary>
        /// One of the pin's two ports; it sits on the pin's edge in its link direction.
        /// </summary>
        [Serializable]
        public class Port : GoPort, INodePort
        {
            private float _linkDir;

            public Port()
            {
                Selectable = false;
                AutoRescales = false;
                Size = new SizeF(6, 6);
                Style = GoPortStyle.None;
                IsValidFrom = true;
                IsValidTo = true;
                IsValidSingleLink = true;
            }

            /// <summary>
            /// The direction of the port's link in degrees; the port moves to that point of the
            /// pin's edge and its link leaves that way.
            /// </summary>
            public float LinkDir
            {
                get { return _linkDir; }
                set
                {
                    _linkDir = value;
                    var pin = Node;
                    if (pin == null)
                        return;
                    double a = value * Math.PI / 180;
                    var c = pin.Center;
                    Center = new PointF(c.X + (float)(Radius * Math.Cos(a)), c.Y + (float)(Radius * Math.Sin(a)));
                    int spot = ((int)Math.Round(value / 90f) % 4 + 4) % 4;
                    FromSpot = ToSpot = new[] { RightSpot, BottomSpot, LeftSpot, TopSpot }[spot];
                }
            }

            public new PinNode Node
            {
                get { return base.Node as PinNode; }
            }

            INode INodePort.Node
            {
                get { return Node; }
            }

            public int GetVoltageInVolts()
            {
                return Node.VoltageInVolts;
            }

            /// <summary>
            /// The pin's other port.
            /// </summary>
            public Port GetOtherPort()
            {
                return Node.Port1 == this ? Node.Port2 : Node.Port1;
            }

            public override bool IsValidLink(IGoPort toPort)
            {
                var nport = toPort as INodePort;
                if (nport != null && !this.IsValidLinkWith(nport))
                    return false;
                return base.IsValidLink(toPort);
            }
        }
    }
}
