// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): points, vectors and their collections.
namespace Autodesk.AutoCAD.Geometry;

public readonly record struct Point2d(double X, double Y)
{
    public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));
}

public readonly record struct Point3d(double X, double Y, double Z)
{
    public static Point3d Origin => default;
    public double DistanceTo(Point3d point) => (this - point).Length;
    public Point3d TransformBy(Matrix3d leftSide) => leftSide.Apply(this);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
}

public readonly record struct Vector3d(double X, double Y, double Z)
{
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(DotProduct(this));
    public Vector3d GetNormal() => this * (1 / Length);
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    /// <summary>The plane's X and Y axes by AutoCAD's arbitrary axis algorithm.</summary>
    internal static (Vector3d X, Vector3d Y) Basis(Vector3d normal)
    {
        var n = normal.GetNormal();
        var x = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? YAxis : ZAxis).CrossProduct(n).GetNormal();
        return (x, n.CrossProduct(x));
    }
}

public class Point2dCollection : List<Point2d> { }
public class Point3dCollection : List<Point3d> { }
public class DoubleCollection : List<double> { }
public class IntegerCollection : List<int> { }
