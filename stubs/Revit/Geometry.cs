// Stand-in of Revit's API for building and testing X-PORT without Revit: points, transforms and box-shaped solids.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public class APIObject : IDisposable
{
    public virtual void Dispose() { }
}

public class XYZ(double x, double y, double z)
{
    public static XYZ Zero => new(0, 0, 0);
    public static XYZ BasisX => new(1, 0, 0);
    public static XYZ BasisY => new(0, 1, 0);
    public static XYZ BasisZ => new(0, 0, 1);
    public double X => x;
    public double Y => y;
    public double Z => z;
    public double this[int index] => index switch { 0 => x, 1 => y, _ => z };
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double value) => new(a.X * value, a.Y * value, a.Z * value);
    public static XYZ operator /(XYZ a, double value) => a * (1 / value);
    public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
    public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public XYZ Normalize() => this / GetLength();
    internal XYZ With(int index, double value) => new(index == 0 ? value : x, index == 1 ? value : y, index == 2 ? value : z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9}, {2:F9})", x, y, z);
}

public class Transform : APIObject
{
    public static Transform Identity => new();
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
    public bool IsConformal =>
        new[] { BasisX.DotProduct(BasisY), BasisY.DotProduct(BasisZ), BasisZ.DotProduct(BasisX),
            BasisX.GetLength() - BasisY.GetLength(), BasisY.GetLength() - BasisZ.GetLength() }.All(value => Math.Abs(value) < 1e-9);
    public XYZ OfPoint(XYZ point) => Origin + BasisX * point.X + BasisY * point.Y + BasisZ * point.Z;

    public Transform Inverse
    {
        get
        {
            XYZ r0 = BasisY.CrossProduct(BasisZ) / Determinant, r1 = BasisZ.CrossProduct(BasisX) / Determinant, r2 = BasisX.CrossProduct(BasisY) / Determinant;
            return new()
            {
                BasisX = new(r0.X, r1.X, r2.X), BasisY = new(r0.Y, r1.Y, r2.Y), BasisZ = new(r0.Z, r1.Z, r2.Z),
                Origin = new(-r0.DotProduct(Origin), -r1.DotProduct(Origin), -r2.DotProduct(Origin))
            };
        }
    }
}

public class BoundingBoxXYZ : APIObject
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
}

public class Options : APIObject { }
public abstract class GeometryObject : APIObject { }

public class GeometryElement(IEnumerable<GeometryObject> objects) : GeometryObject, IEnumerable<GeometryObject>
{
    public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A family instance's geometry, already placed in the model.</summary>
public class GeometryInstance(GeometryElement geometry) : GeometryObject
{
    public GeometryElement GetInstanceGeometry() => geometry;
}

public abstract class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
}

public class Line : Curve
{
    private readonly XYZ start, end;
    private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new(endpoint1, endpoint2);
    public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
}

public class IntersectionResult : APIObject
{
    public double Distance { get; init; }
}

/// <summary>An axis-aligned rectangle, one side of a box-shaped solid.</summary>
public class Face(XYZ min, XYZ max) : APIObject
{
    /// <summary>
    /// Only Distance is filled in. Revit's result also gives the projected point and its UV.
    /// </summary>
    public IntersectionResult? Project(XYZ point)
    {
        double distance = 0;
        for (var i = 0; i < 3; i++)
            if (min[i] == max[i]) distance = Math.Abs(point[i] - min[i]);
            else if (point[i] < min[i] || point[i] > max[i]) return null;
        return new() { Distance = distance };
    }
}

public class FaceArray : List<Face> { }
public enum SolidCurveIntersectionMode { CurveSegmentsInside }
public class SolidCurveIntersectionOptions : APIObject { public SolidCurveIntersectionMode ResultType { get; set; } }
public class SolidCurveIntersection : APIObject { public int SegmentCount { get; init; } }

/// <summary>A box-shaped solid between two corners.</summary>
public class Solid(XYZ min, XYZ max) : GeometryObject
{
    internal XYZ Min => min;
    internal XYZ Max => max;

    public FaceArray Faces
    {
        get
        {
            var faces = new FaceArray();
            for (var i = 0; i < 3; i++)
                foreach (var side in new[] { min[i], max[i] }) faces.Add(new(min.With(i, side), max.With(i, side)));
            return faces;
        }
    }

    /// <summary>
    /// Options are ignored, and the curve is treated as the straight segment between its end
    /// points. It only yields a count of 0 or 1, whereas Revit returns the inside segments
    /// themselves.
    /// </summary>
    public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
    {
        XYZ a = curve.GetEndPoint(0), d = curve.GetEndPoint(1) - a;
        double from = 0, to = 1;
        for (var i = 0; i < 3; i++)
        {
            if (d[i] == 0)
            {
                if (a[i] < min[i] || a[i] > max[i]) to = -1;
                continue;
            }
            double t1 = (min[i] - a[i]) / d[i], t2 = (max[i] - a[i]) / d[i];
            from = Math.Max(from, Math.Min(t1, t2));
            to = Math.Min(to, Math.Max(t1, t2));
        }
        return new() { SegmentCount = from <= to ? 1 : 0 };
    }
}
