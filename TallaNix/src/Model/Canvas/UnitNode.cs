using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Northwoods.Go;

namespace TallaNix.Model.Canvas
{
    /// <summary>
    /// An area of a substation's drawing, in coordinates relative to the node.
    /// </summary>
    public class UnitZoneBase
    {
        public RectangleF BoundsInBorder { get; set; }
    }

    /// <summary>
    /// One side of a substation (0 top, 1 right, 2 bottom, 3 left) with its connection points.
    /// </summary>
    public class UnitZone : UnitZoneBase
    {
        public const int Top = 0;
        public const int Right = 1;
        public const int Bottom = 2;
        public const int Left = 3;

        public int Side { get; set; }

        public UnitZonePoint[] Points { get; set; }
    }

    /// <summary>
    /// A connection point (bay) of a substation with the port that its line links to.
    /// </summary>
    public class UnitZonePoint : IPortAware
    {
        public UnitZone Zone { get; set; }
        public int GlobalId { get; set; }
        public string BayName { get; set; }
        public string Name { get; set; }
        public int VoltageInVolts { get; set; }
        public SizeF Size { get; set; }

        /// <summary>
        /// The port's centre relative to the node's position.
        /// </summary>
        public PointF PortPosition { get; set; }

        /// <summary>
        /// The end segment length read from the file, given to the port when it is made; 0 keeps
        /// the default.
        /// </summary>
        public int TmpEndSegmentLength { get; set; }

        public UnitNode.Port Port { get; set; }

        GoPort IPortAware.Port
        {
            get { return Port; }
        }
    }

    /// <summary>
    /// A substation on the diagram: a box with its name, and on each side the connection points of
    /// one or more voltage levels, each with a port.
    /// </summary>
    [Serializable]
    public class UnitNode : GoNode, INode, IIdNameAware, IViewObject
    {
        /// <summary>
        /// Subhint of a change of the zones' points and their positions (old and new arrangement).
        /// </summary>
        public const int ChangedArrangement = 10201;

        private const float PointSpacing = 24f;
        private const float PortSize = 6f;

        private readonly SortedDictionary<int, UnitZone> _zones = new SortedDictionary<int, UnitZone>();
        private UnitZoneBase _middleZone = new UnitZoneBase();
        private GoDrawing _body;
        private GoText _label;

        public int SubstationId { get; set; }
        public uint UsedTimestamp { get; set; }
        public string Name { get; set; }
        public int HiVoltageSide { get; set; }

        public int Id
        {
            get { return SubstationId; }
        }

        public UnitZoneBase MiddleZone
        {
            get { return _middleZone; }
        }

        public bool IsSingleVoltage
        {
            get { return false; }
        }

        /// <summary>
        /// A substation has a voltage per point, not one of its own.
        /// </summary>
        public int VoltageInVolts
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// Starts the node's initialization; CreateChildren finishes it.
        /// </summary>
        public void Initialize()
        {
            Initializing = true;
            Resizable = false;
            Copyable = false;
        }

        /// <summary>
        /// The bounds are Position and Size as set; the parts do not change them.
        /// </summary>
        protected override RectangleF ComputeBounds()
        {
            return Bounds;
        }

        public void SetMiddleZone(UnitZoneBase zone)
        {
            _middleZone = zone;
        }

        public void SetZone(UnitZone zone)
        {
            _zones[zone.Side] = zone;
            if (zone.Points != null)
                foreach (var p in zone.Points)
                    p.Zone = zone;
        }

        public IEnumerator<T> GetZoneEnumerator<T>() where T : UnitZoneBase
        {
            return _zones.Values.OfType<T>().ToList().GetEnumerator();
        }

        /// <summary>
        /// The points of one zone, or of every zone when zone is null.
        /// </summary>
        public IEnumerator<UnitZonePoint> GetPointEnumerator(UnitZone zone)
        {
            var zones = zone != null ? new[] { zone } : _zones.Values.ToArray();
            return zones.Where(z => z.Points != null).SelectMany(z => z.Points).ToList().GetEnumerator();
        }

        public UnitZonePoint FindPoint(IGoPort port)
        {
            var e = GetPointEnumerator(null);
            while (e.MoveNext())
                if (e.Current.Port != null && e.Current.Port == port)
                    return e.Current;
            return null;
        }

        /// <summary>
        /// Spreads each zone's points evenly along its side; without force only points that have
        /// no position yet are placed.
        /// </summary>
        public void CalculatePortPositions(bool force)
        {
            var size = Size;
            foreach (var zone in _zones.Values.Where(z => z.Points != null))
            {
                int n = zone.Points.Length;
                for (int i = 0; i < n; i++)
                {
                    var p = zone.Points[i];
                    if (!force && !p.PortPosition.IsEmpty)
                        continue;
                    float along = (i + 1) / (float)(n + 1);
                    switch (zone.Side)
                    {
                        case UnitZone.Top: p.PortPosition = new PointF(size.Width * along, 0); break;
                        case UnitZone.Right: p.PortPosition = new PointF(size.Width, size.Height * along); break;
                        case UnitZone.Bottom: p.PortPosition = new PointF(size.Width * along, size.Height); break;
                        default: p.PortPosition = new PointF(0, size.Height * along); break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the box, the name and a port for each point at its position; a point that has a
        /// port keeps it, with its links. Finishes the initialization.
        /// </summary>
        public void CreateChildren()
        {
            foreach (var child in this.ToList())
                Remove(child);

            _body = new GoDrawing(GoDrawing.FigureRectangle) { Selectable = false, PenWidth = 2 };
            Add(_body);
            _body.Bounds = Bounds;
            _label = new GoText { Selectable = false };
            Add(_label);

            var e = GetPointEnumerator(null);
            while (e.MoveNext())
            {
                var point = e.Current;
                var port = point.Port ?? new Port();
                port.Point = point;
                point.Port = port;
                if (point.TmpEndSegmentLength != 0)
                    port.EndSegmentLength = point.TmpEndSegmentLength;
                Add(port);
                PlacePort(point);
            }
            Initializing = false;
            ProceedDataPropsCore();
        }

        /// <summary>
        /// Turns the point's port to its zone's side and puts it at the point's position.
        /// </summary>
        private void PlacePort(UnitZonePoint point)
        {
            var port = point.Port;
            port.FromSpot = port.ToSpot = new[] { TopSpot, RightSpot, BottomSpot, LeftSpot }[Math.Max(0, Math.Min(3, point.Zone.Side))];
            var size = point.Size.IsEmpty ? new SizeF(PortSize, PortSize) : point.Size;
            port.Bounds = new RectangleF(Position.X + point.PortPosition.X - size.Width / 2, Position.Y + point.PortPosition.Y - size.Height / 2, size.Width, size.Height);
        }

        /// <summary>
        /// Puts the points in this order, each on its side: a point goes to the end of its side's
        /// zone, which is made when the node has none, and a zone left empty goes. The ports of the
        /// zones that change are spread again along their sides. Undo puts it all back.
        /// </summary>
        public void ArrangePoints(IList<UnitZonePoint> points, IList<int> sides)
        {
            var old = GetArrangement();
            var lists = _zones.ToDictionary(z => z.Key, z => (z.Value.Points ?? new UnitZonePoint[0]).Except(points).ToList());
            for (int i = 0; i < points.Count; i++)
            {
                if (!lists.ContainsKey(sides[i]))
                    lists[sides[i]] = new List<UnitZonePoint>();
                lists[sides[i]].Add(points[i]);
            }

            var placed = new List<UnitZonePoint>();
            foreach (var entry in lists)
            {
                UnitZone zone;
                _zones.TryGetValue(entry.Key, out zone);
                if (zone != null && (zone.Points ?? new UnitZonePoint[0]).SequenceEqual(entry.Value))
                    continue;
                if (entry.Value.Count == 0)
                {
                    _zones.Remove(entry.Key);
                    continue;
                }
                zone = zone ?? new UnitZone { Side = entry.Key };
                zone.Points = entry.Value.ToArray();
                SetZone(zone);
                foreach (var p in zone.Points)
                    p.PortPosition = PointF.Empty;
                placed.AddRange(zone.Points);
            }
            if (placed.Count == 0)
                return;

            CalculatePortPositions(false);
            foreach (var p in placed)
                PlacePort(p);
            Changed(ChangedArrangement, 0, old, NullRect, 0, GetArrangement(), NullRect);
        }

        /// <summary>
        /// Each zone with its points and their positions, as SetArrangement puts them back.
        /// </summary>
        private Tuple<UnitZone, UnitZonePoint[], PointF[]>[] GetArrangement()
        {
            return _zones.Values.Select(z => Tuple.Create(z, z.Points, z.Points == null ? null : z.Points.Select(p => p.PortPosition).ToArray())).ToArray();
        }

        private void SetArrangement(Tuple<UnitZone, UnitZonePoint[], PointF[]>[] arrangement)
        {
            _zones.Clear();
            foreach (var entry in arrangement)
            {
                entry.Item1.Points = entry.Item2;
                SetZone(entry.Item1);
                for (int i = 0; entry.Item2 != null && i < entry.Item2.Length; i++)
                    entry.Item2[i].PortPosition = entry.Item3[i];
            }
        }

        public override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            if (e.SubHint == ChangedArrangement)
                SetArrangement((Tuple<UnitZone, UnitZonePoint[], PointF[]>[])e.GetValue(undo));
            else
                base.ChangeValue(e, undo);
        }

        /// <summary>
        /// Takes the substation's name, version and voltage levels: the highest level on top, the
        /// lowest at the bottom, the next on the left and the others on the right. Points that stay
        /// keep their ports and links; the links of points that are gone are removed.
        /// </summary>
        public void RefreshData(Substation sub)
        {
            Name = sub.Name;
            SubstationId = sub.GlobalId;
            UsedTimestamp = sub.Timestamp;
            HiVoltageSide = sub.HiVoltageSide;

            var old = new Dictionary<int, UnitZonePoint>();
            var e = GetPointEnumerator(null);
            while (e.MoveNext())
                old[e.Current.GlobalId] = e.Current;

            VoltageLevel top, bottom, left;
            List<VoltageLevel> right;
            sub.CollectComposition(out top, out bottom, out left, out right);
            _zones.Clear();
            AddZone(UnitZone.Top, old, top);
            AddZone(UnitZone.Bottom, old, bottom);
            AddZone(UnitZone.Left, old, left);
            AddZone(UnitZone.Right, old, right != null ? right.ToArray() : new VoltageLevel[0]);

            foreach (var gone in old.Values.Where(p => p.Port != null))
                foreach (var link in gone.Port.Links.OfType<GoLabeledLink>().ToList())
                    link.Unlink();

            int across = Math.Max(PointCount(UnitZone.Top), PointCount(UnitZone.Bottom));
            int down = Math.Max(PointCount(UnitZone.Left), PointCount(UnitZone.Right));
            Size = new SizeF(Math.Max(80, (across + 1) * PointSpacing), Math.Max(50, (down + 1) * PointSpacing));
            _middleZone = new UnitZoneBase { BoundsInBorder = new RectangleF(PointSpacing / 2, PointSpacing / 2, Size.Width - PointSpacing, Size.Height - PointSpacing) };
            CalculatePortPositions(true);
            CreateChildren();
        }

        private void AddZone(int side, Dictionary<int, UnitZonePoint> old, params VoltageLevel[] levels)
        {
            var points = new List<UnitZonePoint>();
            foreach (var level in levels.Where(l => l != null && l.Points != null))
                foreach (var sp in level.Points)
                {
                    UnitZonePoint point;
                    if (old.TryGetValue(sp.GlobalId, out point))
                        old.Remove(sp.GlobalId);
                    else
                        point = new UnitZonePoint { GlobalId = sp.GlobalId };
                    point.BayName = sp.BayName;
                    point.Name = sp.Name;
                    point.VoltageInVolts = level.VoltageInVolts;
                    sp.TmpMap2 = point;
                    points.Add(point);
                }
            if (points.Count > 0)
                SetZone(new UnitZone { Side = side, Points = points.ToArray() });
        }

        private int PointCount(int side)
        {
            UnitZone zone;
            return _zones.TryGetValue(side, out zone) && zone.Points != null ? zone.Points.Length : 0;
        }

        public void ProceedDataPropsCore()
        {
            if (_body == null)
                return;
            _body.PenColor = DocSettings.ForeColor;
            _label.TextColor = DocSettings.ForeColor;
            _label.Text = Name;
            var middle = _middleZone.BoundsInBorder;
            var center = middle.IsEmpty ? Center : new PointF(Position.X + middle.X + middle.Width / 2, Position.Y + middle.Y + middle.Height / 2);
            _label.Position = new PointF(center.X - _label.Width / 2, center.Y - _label.Height / 2);
            foreach (var port in this.OfType<Port>())
            {
                var voltage = AppInfrastructure.Instance.VoltageCollection.Find(port.Point.VoltageInVolts);
                port.Color = voltage != null ? voltage.Color : DocSettings.ForeColor;
            }
            InvalidateViews();
        }

        void IViewObject.RefreshView()
        {
            ProceedDataPropsCore();
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The port of a connection point; its voltage is the point's.
        /// </summary>
        [Serializable]
        public class Port : GoPort, INodePort
        {
            public Port()
            {
                Selectable = false;
                Style = GoPortStyle.Rectangle;
                IsValidFrom = true;
                IsValidTo = true;
            }

            public UnitZonePoint Point { get; internal set; }

            internal Color Color { get; set; }

            public new UnitNode Node
            {
                get { return base.Node as UnitNode; }
            }

            INode INodePort.Node
            {
                get { return Node; }
            }

            public int GetVoltageInVolts()
            {
                return Point != null ? Point.VoltageInVolts : 0;
            }

            public override bool IsValidLink(IGoPort toPort)
            {
                var nport = toPort as INodePort;
                if (nport != null && !this.IsValidLinkWith(nport))
                    return false;
                return base.IsValidLink(toPort);
            }

            public override void Paint(Graphics g, GoView view)
            {
                using (var brush = new SolidBrush(Color.IsEmpty ? DocSettings.ForeColor : Color))
                    g.FillRectangle(brush, Bounds);
            }
        }
    }
}
