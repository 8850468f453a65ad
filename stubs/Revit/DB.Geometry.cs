// Stands in for Revit's API (Autodesk.Revit.DB geometry): points and transforms do their vector
// arithmetic; curves, loops and solids keep what they were made from. Nothing models Revit's
// geometry kernel: a boolean or a transformed solid is plain bookkeeping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0), BasisX = new XYZ(1, 0, 0), BasisY = new XYZ(0, 1, 0), BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { double l = GetLength(); return l > 0 ? this / l : Zero; }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public XYZ Multiply(double s) => this * s;
        public XYZ Divide(double s) => this / s;
        public XYZ Negate() => -this;
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UV
    {
        /// <summary>
        /// The coordinates are dropped in this stub, unlike Revit, whose UV keeps U and V.
        /// </summary>
        public UV(double u, double v) { }
    }

    /// <summary>An affine transform: origin and three basis vectors.</summary>
    public class Transform
    {
        private Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public static Transform CreateTranslation(XYZ offset) => new Transform(offset, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            var a = axis.Normalize();
            XYZ Turn(XYZ v) => v * Math.Cos(angle) + a.CrossProduct(v) * Math.Sin(angle) + a * (a.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform(XYZ.Zero, Turn(XYZ.BasisX), Turn(XYZ.BasisY), Turn(XYZ.BasisZ));
            t.Origin = point - t.OfVector(point);
            return t;
        }

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));
        public Transform ScaleBasis(double scale) => new Transform(Origin, BasisX * scale, BasisY * scale, BasisZ * scale);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public abstract class GeometryObject : APIObject
    {
    }

    /// <summary>A curve by its points: the ends, and for an arc a point on it.</summary>
    public abstract class Curve : GeometryObject
    {
        protected Curve(params XYZ[] points) => Points = points;
        internal XYZ[] Points { get; }
        /// <summary>
        /// Length sums the straight chords between the kept points, so an arc or a spline comes out
        /// shorter than the true curve length Revit gives.
        /// </summary>
        public virtual double Length => Enumerable.Range(1, Points.Length - 1).Sum(i => Points[i].DistanceTo(Points[i - 1]));
    }

    public class Line : Curve
    {
        private Line(XYZ a, XYZ b) : base(a, b) { }

        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 1.0 / 256 / 12) throw new Exceptions.ArgumentsInconsistentException("The line is too short.");
            return new Line(a, b);
        }
    }

    public class Arc : Curve
    {
        private Arc(XYZ start, XYZ end, XYZ on) : base(start, on, end) { }

        /// <summary>An arc from its two ends and a point on it.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            if ((end1 - end0).CrossProduct(pointOnArc - end0).GetLength() < 1e-9)
                throw new Exceptions.ArgumentException("The three points lie on one line.");
            return new Arc(end0, end1, pointOnArc);
        }
    }

    public class HermiteSpline : Curve
    {
        private HermiteSpline(XYZ[] points) : base(points) { }

        /// <summary>
        /// periodic is ignored here; in Revit it closes the spline.
        /// </summary>
        public static HermiteSpline Create(IList<XYZ> points, bool periodic)
        {
            if (points.Count < 2) throw new Exceptions.ArgumentException("A spline needs two points.");
            return new HermiteSpline(points.ToArray());
        }
    }

    public class Plane : GeometryObject
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            var x = (Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(n).Normalize();
            return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x) };
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) => curves.Add(curve);
        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) => curves.Add(curve);
        public int Size => curves.Count;
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> arrays = new List<CurveArray>();
        public void Append(CurveArray array) => arrays.Add(array);
        public int Size => arrays.Count;
        public IEnumerator<CurveArray> GetEnumerator() => arrays.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A solid: the loops it was extruded from, the direction and depth, and its volume.</summary>
    public class Solid : GeometryObject
    {
        public IList<CurveLoop> Profile { get; set; } = new List<CurveLoop>();
        public XYZ Direction { get; set; } = XYZ.BasisZ;
        public double Depth { get; set; }
        public double Volume { get; set; }
        public XYZ ComputeCentroid()
        {
            var points = Profile.SelectMany(l => l).SelectMany(c => c.Points).ToList();
            var mid = points.Count == 0 ? XYZ.Zero : points.Aggregate(XYZ.Zero, (a, b) => a + b) / points.Count;
            return mid + Direction * (Depth / 2);
        }
    }

    public class SolidOptions
    {
        public SolidOptions(ElementId material, ElementId graphicsStyle) { MaterialId = material; GraphicsStyleId = graphicsStyle; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>Keeps the profile, direction and depth; the volume is the profile's area times the depth.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profile, XYZ direction, double depth, SolidOptions options = null)
        {
            if (depth <= 0) throw new Exceptions.ArgumentOutOfRangeException("The depth must be positive.");
            double area = profile.Sum(loop => Math.Abs(Area(loop.SelectMany(c => c.Points.Take(c.Points.Length - 1)).ToList(), direction)));
            return new Solid { Profile = profile, Direction = direction.Normalize(), Depth = depth, Volume = area * depth };
        }

        private static double Area(List<XYZ> points, XYZ normal)
        {
            var sum = XYZ.Zero;
            for (int i = 0; i < points.Count; i++) sum += points[i].CrossProduct(points[(i + 1) % points.Count]);
            return sum.DotProduct(normal.Normalize()) / 2;
        }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        /// <summary>Bookkeeping only: an intersection keeps the smaller solid's volume.</summary>
        public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType type) =>
            new Solid { Profile = a.Profile, Direction = a.Direction, Depth = a.Depth, Volume = type == BooleanOperationsType.Intersect ? Math.Min(a.Volume, b.Volume) : a.Volume + b.Volume };
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform t) =>
            new Solid { Profile = solid.Profile, Direction = t.OfVector(solid.Direction), Depth = solid.Depth, Volume = solid.Volume * Math.Abs(t.Determinant) };
    }

    public class Mesh : GeometryObject
    {
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public IList<XYZ> Vertices { get; set; } = new List<XYZ>();
    }

    public class Face : GeometryObject
    {
        public XYZ Normal { get; set; } = XYZ.BasisZ;
        /// <summary>
        /// The point is ignored and one fixed normal comes back, unlike Revit, which gives the
        /// normal at that point of a curved face.
        /// </summary>
        public XYZ ComputeNormal(UV point) => Normal;
    }

    /// <summary>The geometry of an element: the objects it holds.</summary>
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        /// <summary>
        /// Never filled in this stub, so every GeometryElement enumerates as empty.
        /// </summary>
        private readonly List<GeometryObject> objects = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryElement SymbolGeometry { get; set; } = new GeometryElement();
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
    }

    public class Options
    {
    }

    public class Reference
    {
        public Reference(ElementId id) => ElementId = id;
        public ElementId ElementId { get; }
        public UV UVPoint { get; set; } = new UV(0, 0);
    }
}
