// Stand-in for GoDiagram (Northwoods.Go): the routing of links that avoid nodes, handed on to
// MSAGL's rectilinear edge router.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Msagl.Core.Geometry.Curves;
using Microsoft.Msagl.Core.Layout;
using Microsoft.Msagl.Routing;
using Microsoft.Msagl.Routing.Rectilinear;
using MsaglPoint = Microsoft.Msagl.Core.Geometry.Point;

namespace Northwoods.Go
{
    internal static class GoRouter
    {
        private const double Padding = 3;

        /// <summary>
        /// A route of right angles from a through a1 and b1 to b that goes around every top-level
        /// object that the document's IsAvoidable accepts between a1 and b1, and does not run back
        /// over the end segments, without points that lie on a straight run; null when there is
        /// no such route. An end inside an object leaves or enters it there.
        /// </summary>
        public static PointF[] Route(GoDocument doc, PointF a, PointF a1, PointF b1, PointF b)
        {
            var boxes = doc.Where(o => o.Width > 0 && o.Height > 0 && doc.IsAvoidable(o)).Select(o => o.Bounds).ToList();
            boxes.AddRange(new[] { EndSegmentBox(a, a1), EndSegmentBox(b, b1) }.Where(r => !r.IsEmpty));
            var shapes = boxes.Select(r => new Shape(CurveFactory.CreateRectangle(r.Width, r.Height, new MsaglPoint(r.X + r.Width / 2, r.Y + r.Height / 2))))
                .ToList();
            var edge = new EdgeGeometry { SourcePort = Port(shapes, a1), TargetPort = Port(shapes, b1) };
            try
            {
                var router = new RectilinearEdgeRouter(shapes, Padding, 0, false, 0);
                router.AddEdgeGeometryToRoute(edge);
                router.Run();
            }
            catch (Exception)
            {
                return null;
            }
            var curve = edge.Curve as Curve;
            if (curve == null)
                return null;
            var points = new List<PointF> { a };
            var route = curve.Segments.SelectMany(s => new[] { s.Start, s.End }).Select(q => new PointF((float)q.X, (float)q.Y));
            foreach (var p in new[] { a1 }.Concat(route).Concat(new[] { b1, b }))
                if (p != points[points.Count - 1])
                    points.Add(p);
            for (int i = points.Count - 2; i > 0; i--)
                if ((points[i - 1].X == points[i].X && points[i].X == points[i + 1].X) || (points[i - 1].Y == points[i].Y && points[i].Y == points[i + 1].Y))
                    points.RemoveAt(i);
            return points.ToArray();
        }

        /// <summary>
        /// A thin box over the end segment from the port p to p1, stopping short of p1 by more
        /// than the padding; empty for a short segment.
        /// </summary>
        private static RectangleF EndSegmentBox(PointF p, PointF p1)
        {
            float dx = Math.Sign(p1.X - p.X), dy = Math.Sign(p1.Y - p.Y), gap = (float)Padding + 1;
            if (Math.Abs(p1.X - p.X) + Math.Abs(p1.Y - p.Y) <= 2 * gap)
                return RectangleF.Empty;
            var end = new PointF(p1.X - dx * gap, p1.Y - dy * gap);
            var r = RectangleF.FromLTRB(Math.Min(p.X, end.X), Math.Min(p.Y, end.Y), Math.Max(p.X, end.X), Math.Max(p.Y, end.Y));
            r.Inflate(1, 1);
            return r;
        }

        private static FloatingPort Port(List<Shape> shapes, PointF p)
        {
            var location = new MsaglPoint(p.X, p.Y);
            var inside = shapes.FirstOrDefault(s => s.BoundingBox.Contains(location, Padding));
            var port = new FloatingPort(inside != null ? inside.BoundaryCurve : null, location);
            if (inside != null)
                inside.Ports.Insert(port);
            return port;
        }
    }
}
