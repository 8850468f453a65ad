using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralmetec.Revit.Import
{
    /// <summary>
    /// Turns exported 2D polylines into the strokes a drawing wants: straight lines where points run
    /// in a line, and three-point arcs where they run round a circle.
    /// </summary>
    internal static class CleanLines
    {
        // Feet: how far a point may stand off the stroke that replaces it.
        private const double Tolerance = 1.0 / 384;

        public readonly struct Point
        {
            public Point(double x, double y) { X = x; Y = y; }
            public double X { get; }
            public double Y { get; }
            public double Distance(Point o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
        }

        public sealed class Stroke
        {
            public bool IsArc { get; set; }
            /// <summary>The ends.</summary>
            public Point A { get; set; }
            public Point B { get; set; }
            /// <summary>A point on the arc between its ends.</summary>
            public Point M { get; set; }
        }

        public static List<Stroke> Clean(List<List<Point>> polylines)
        {
            var strokes = new List<Stroke>();
            foreach (var line in polylines)
            {
                var points = new List<Point>();
                foreach (var p in line)
                    if (points.Count == 0 || points[points.Count - 1].Distance(p) > Tolerance) points.Add(p);
                for (int i = 0; i + 1 < points.Count;)
                {
                    int arc = ArcEnd(points, i);
                    if (arc > 0)
                    {
                        strokes.Add(new Stroke { IsArc = true, A = points[i], B = points[arc], M = points[(i + arc) / 2] });
                        i = arc;
                        continue;
                    }
                    int end = i + 1;
                    while (end + 1 < points.Count && Straight(points, i, end + 1)) end++;
                    strokes.Add(new Stroke { A = points[i], B = points[end] });
                    i = end;
                }
            }
            return strokes;
        }

        private static bool Straight(List<Point> points, int from, int to)
        {
            Point a = points[from], b = points[to];
            double length = a.Distance(b);
            if (length < Tolerance) return false;
            for (int k = from + 1; k < to; k++)
            {
                double off = Math.Abs((b.X - a.X) * (points[k].Y - a.Y) - (b.Y - a.Y) * (points[k].X - a.X)) / length;
                if (off > Tolerance) return false;
            }
            return true;
        }

        /// <summary>The last point of the longest run from <paramref name="from"/>, four points or
        /// more, that lies on one circle turning one way, short of a full turn; 0 when there is none.</summary>
        private static int ArcEnd(List<Point> points, int from)
        {
            int best = 0;
            for (int to = from + 3; to < points.Count; to++)
            {
                if (!OnCircle(points, from, to)) break;
                best = to;
            }
            return best;
        }

        private static bool OnCircle(List<Point> points, int from, int to)
        {
            Point a = points[from], m = points[(from + to) / 2], b = points[to];
            double d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
            if (Math.Abs(d) < 1e-12) return false;
            double a2 = a.X * a.X + a.Y * a.Y, m2 = m.X * m.X + m.Y * m.Y, b2 = b.X * b.X + b.Y * b.Y;
            var centre = new Point((a2 * (m.Y - b.Y) + m2 * (b.Y - a.Y) + b2 * (a.Y - m.Y)) / d,
                               (a2 * (b.X - m.X) + m2 * (a.X - b.X) + b2 * (m.X - a.X)) / d);
            double radius = centre.Distance(a);
            double sweep = 0;
            int turn = 0;
            for (int k = from; k < to; k++)
            {
                if (Math.Abs(centre.Distance(points[k + 1]) - radius) > Tolerance) return false;
                double step = Angle(points[k], points[k + 1], centre);
                // Each step is a short chord, turning the same way as the others.
                if (Math.Abs(step) > Math.PI / 4 || step == 0) return false;
                int sign = Math.Sign(step);
                if (turn != 0 && sign != turn) return false;
                turn = sign;
                sweep += Math.Abs(step);
            }
            return sweep < 1.5 * Math.PI;
        }

        private static double Angle(Point p, Point q, Point c)
        {
            double angle = Math.Atan2(q.Y - c.Y, q.X - c.X) - Math.Atan2(p.Y - c.Y, p.X - c.X);
            while (angle > Math.PI) angle -= 2 * Math.PI;
            while (angle < -Math.PI) angle += 2 * Math.PI;
            return angle;
        }
    }
}
