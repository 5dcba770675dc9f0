/*
 * Builds a shared test fixture. Build adds a source, a pin, a point and a unit holding substation
 * data to a document, then joins them with three links made by Link, which sets both ports before
 * adding each link. Substation turns point ids into the data that RefreshData loads into the unit.
 * PointOf then finds the unit's point by id, so a link can reach its port.
 */
using System.Drawing;
using Northwoods.Go;
using TallaNix.Model;
using TallaNix.Model.Canvas;

namespace Tests.TallaNix
{
    /// <summary>
    /// A diagram with every node kind: a source, a pin, a point and a substation, linked
    /// source - pin - point (one united link through the pin) and point - substation.
    /// </summary>
    public sealed class Diagram
    {
        public SourceNode Source;
        public PinNode Pin;
        public PointNode Point;
        public UnitNode Unit;
        public LinkBase SourceToPin;
        public LinkBase PinToPoint;
        public LinkBase PointToUnit;

        /// <summary>
        /// Puts every point in one voltage level of 110000 volts, in the order of pointIds, and
        /// stores version as the Timestamp; no ids gives a level with an empty points array.
        /// </summary>
        public static Substation Substation(int id, uint version, params int[] pointIds)
        {
            var points = new SubstationPoint[pointIds.Length];
            for (int i = 0; i < pointIds.Length; i++)
                points[i] = new SubstationPoint { GlobalId = pointIds[i], BayName = "Ячейка " + pointIds[i], Name = "Линия " + pointIds[i] };
            return new Substation
            {
                GlobalId = id, Name = "ПС " + id, Timestamp = version,
                VoltageLevels = new[] { new VoltageLevel { VoltageInVolts = 110000, Points = points } },
            };
        }

        public static Diagram Build(Doc doc)
        {
            var d = new Diagram();
            d.Source = new SourceNode { Name = "Источник", VoltageInVolts = 110000 };
            d.Source.Location = new PointF(100, 100);
            d.Pin = new PinNode(true, true) { Name = "Опора" };
            d.Pin.Location = new PointF(200, 100);
            d.Point = new PointNode { Name = "Узел" };
            d.Point.Location = new PointF(300, 100);
            d.Unit = new UnitNode();
            d.Unit.Initialize();
            d.Unit.Position = new PointF(400, 60);
            // Loads points 701 and 702 into the unit; the last link below needs 701, since PointOf
            // returns null for an id the unit lacks.
            d.Unit.RefreshData(Substation(7, 100, 701, 702));
            foreach (GoObject node in new GoObject[] { d.Source, d.Pin, d.Point, d.Unit })
                doc.Add(node);
            d.SourceToPin = Link(doc, d.Source.Port, d.Pin.Port1);
            d.PinToPoint = Link(doc, d.Pin.Port2, d.Point.LeftPort);
            d.PointToUnit = Link(doc, d.Point.RightPort, PointOf(d.Unit, 701).Port);
            return d;
        }

        /// <summary>
        /// Walks the unit's point enumerator and returns the first point whose GlobalId matches, or
        /// null when none does.
        /// </summary>
        public static UnitZonePoint PointOf(UnitNode unit, int id)
        {
            var e = unit.GetPointEnumerator(null);
            while (e.MoveNext())
                if (e.Current.GlobalId == id)
                    return e.Current;
            return null;
        }

        public static LinkBase Link(Doc doc, IGoPort from, IGoPort to)
        {
            var link = new LinkBase { FromPort = from, ToPort = to };
            doc.Add(link);
            return link;
        }
    }
}
