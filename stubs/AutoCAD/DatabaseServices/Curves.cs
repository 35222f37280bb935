// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): curves. Each one computes its points,
// lengths, areas and extents from its own geometry.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Curve : Entity
{
    public virtual double StartParam => 0;
    public abstract double EndParam { get; }
    public bool Closed => IsClosedCurve;
    private protected virtual bool IsClosedCurve => false;
    public Point3d StartPoint => GetPointAtParameter(StartParam);
    public Point3d EndPoint => GetPointAtParameter(EndParam);

    public abstract Point3d GetPointAtParameter(double value);

    /// <summary>Summed over 1024 chords, for curves that have no exact length here.</summary>
    public virtual double GetDistanceAtParameter(double value)
    {
        Check(value);
        double s = 0;
        var prev = StartPoint;
        for (var k = 1; k <= 1024; k++)
        {
            var p = GetPointAtParameter(StartParam + (value - StartParam) * k / 1024);
            s += p.DistanceTo(prev);
            prev = p;
        }
        return s;
    }

    /// <summary>The area inside the samples and the closing chord, by Newell's formula.</summary>
    public virtual double Area
    {
        get
        {
            var pts = Samples().ToList();
            var s = default(Vector3d);
            for (var i = 0; i < pts.Count; i++)
                s += (pts[i] - Point3d.Origin).CrossProduct(pts[(i + 1) % pts.Count] - Point3d.Origin);
            return s.Length / 2;
        }
    }

    /// <summary>True when every sample lies in one plane (a straight curve or a point is planar).</summary>
    public bool IsPlanar
    {
        get
        {
            var pts = Samples().ToList();
            var o = pts[0];
            var u = pts.MaxBy(p => p.DistanceTo(o)) - o;
            var n = pts.Select(p => u.CrossProduct(p - o)).MaxBy(v => v.Length);
            if (n.Length <= 1e-12 * u.Length * u.Length) return true;
            n = n.GetNormal();
            return pts.All(p => Math.Abs(n.DotProduct(p - o)) <= 1e-9 * Math.Max(1, u.Length));
        }
    }

    public override Extents3d GeometricExtents
    {
        get
        {
            var e = new Extents3d();
            foreach (var p in Samples()) e.AddPoint(p);
            return e.IsEmpty ? throw new Runtime.Exception(ErrorStatus.InvalidExtents) : e;
        }
    }

    /// <summary>Points along the curve from start to end.</summary>
    internal virtual IEnumerable<Point3d> Samples() =>
        Enumerable.Range(0, 1025).Select(k => GetPointAtParameter(StartParam + (EndParam - StartParam) * k / 1024));

    /// <summary>A parameter outside the curve throws, as in AutoCAD; rounding at the ends is clamped.</summary>
    private protected double Check(double value) =>
        value >= StartParam - 1e-9 && value <= EndParam + 1e-9 ? Math.Clamp(value, StartParam, EndParam)
            : throw new Runtime.Exception(ErrorStatus.InvalidInput);
}

/// <summary>The parameter is the distance from the start point.</summary>
public class Line : Curve
{
    private readonly Point3d _start, _end;

    public Line(Point3d pointer1, Point3d pointer2) => (_start, _end) = (pointer1, pointer2);

    public override double EndParam => _start.DistanceTo(_end);

    public override Point3d GetPointAtParameter(double value) =>
        EndParam == 0 ? _start : _start + (_end - _start) * (Check(value) / EndParam);

    public override double GetDistanceAtParameter(double value) => Check(value);
}

/// <summary>Counter-clockwise in the XY plane; the parameter is the angle.</summary>
public class Arc : Curve
{
    private readonly Point3d _center;
    private readonly double _radius, _startAngle, _endAngle;

    public Arc(Point3d center, double radius, double startAngle, double endAngle) =>
        (_center, _radius, _startAngle, _endAngle) = (center, radius, startAngle, endAngle);

    public override double StartParam => _startAngle;
    public override double EndParam => _endAngle > _startAngle ? _endAngle : _endAngle + 2 * Math.PI;

    public override Point3d GetPointAtParameter(double value)
    {
        var a = Check(value);
        return _center + new Vector3d(Math.Cos(a), Math.Sin(a), 0) * _radius;
    }

    public override double GetDistanceAtParameter(double value) => (Check(value) - StartParam) * _radius;

    public override Extents3d GeometricExtents => Bulges.Box(new[]
    {
        (new Point2d(StartPoint.X, StartPoint.Y), Math.Tan((EndParam - StartParam) / 4)),
        (new Point2d(EndPoint.X, EndPoint.Y), 0.0),
    }, false, _center.Z);
}

/// <summary>The parameter is the angle in the plane of the normal, from its arbitrary-axis X axis.</summary>
public class Circle : Curve
{
    private readonly Point3d _center;
    private readonly Vector3d _normal;
    private readonly double _radius;

    public Circle(Point3d center, Vector3d normal, double radius) => (_center, _normal, _radius) = (center, normal, radius);

    public override double EndParam => 2 * Math.PI;
    private protected override bool IsClosedCurve => true;

    public override Point3d GetPointAtParameter(double value)
    {
        var a = Check(value);
        var (x, y) = Vector3d.Basis(_normal);
        return _center + (x * Math.Cos(a) + y * Math.Sin(a)) * _radius;
    }

    public override double GetDistanceAtParameter(double value) => Check(value) * _radius;

    public override double Area => Math.PI * _radius * _radius;

    public override Extents3d GeometricExtents
    {
        get
        {
            var n = _normal.GetNormal();
            double Half(double c) => _radius * Math.Sqrt(Math.Max(0, 1 - c * c));
            var h = new Vector3d(Half(n.X), Half(n.Y), Half(n.Z));
            return new Extents3d(_center + h * -1, _center + h);
        }
    }
}

/// <summary>The parameter is the eccentric anomaly; its length is numeric (1024 chords).</summary>
public class Ellipse : Curve
{
    private readonly Point3d _center;
    private readonly Vector3d _major, _minor;
    private readonly double _start, _end;

    public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
    {
        _center = center;
        _major = majorAxis;
        _minor = unitNormal.GetNormal().CrossProduct(majorAxis) * radiusRatio;
        // The angles are measured from the major axis and are turned into parameters.
        double Param(double angle) => Math.Atan2(Math.Sin(angle), radiusRatio * Math.Cos(angle));
        _start = Param(startAngle);
        _end = Param(endAngle);
        while (_end <= _start + 1e-12) _end += 2 * Math.PI;
    }

    public override double StartParam => _start;
    public override double EndParam => _end;
    private protected override bool IsClosedCurve => Math.Abs(_end - _start - 2 * Math.PI) < 1e-9;

    public override Point3d GetPointAtParameter(double value)
    {
        var p = Check(value);
        return _center + _major * Math.Cos(p) + _minor * Math.Sin(p);
    }

    public override double Area => Closed ? Math.PI * _major.Length * _minor.Length : base.Area;
}

/// <summary>The parameter counts segments: i + t lies at t along segment i.</summary>
public class Polyline : Curve
{
    private readonly List<(Point2d Point, double Bulge)> _vertices = new();

    public int NumberOfVertices => _vertices.Count;
    public new bool Closed { get; set; }
    private protected override bool IsClosedCurve => Closed;
    public override double EndParam => Closed ? _vertices.Count : _vertices.Count - 1;

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => _vertices.Insert(index, (pt, bulge));
    public Point2d GetPoint2dAt(int index) => _vertices[index].Point;
    public double GetBulgeAt(int index) => _vertices[index].Bulge;

    private (Point2d A, Point2d B, double Bulge) Segment(int i) => (_vertices[i].Point, _vertices[(i + 1) % _vertices.Count].Point, _vertices[i].Bulge);

    public override Point3d GetPointAtParameter(double value)
    {
        var v = Check(value);
        var i = Math.Max(0, Math.Min((int)v, (int)EndParam - 1));
        var (a, b, bulge) = Segment(i);
        var p = Bulges.At(a, b, bulge, v - i);
        return new Point3d(p.X, p.Y, 0);
    }

    public override double GetDistanceAtParameter(double value)
    {
        var v = Check(value);
        double s = 0;
        for (var i = 0; i < v; i++)
        {
            var (a, b, bulge) = Segment(i);
            s += Bulges.Length(a, b, bulge) * Math.Min(1, v - i);
        }
        return s;
    }

    // An open polyline is closed by a straight chord, whatever the last vertex's bulge.
    public override double Area => Math.Abs(Bulges.Area(Closed ? _vertices
        : _vertices.Select((x, i) => i < _vertices.Count - 1 ? x : (x.Point, 0.0)).ToList()));

    public override Extents3d GeometricExtents => Bulges.Box(_vertices, Closed, 0);
}

public enum Poly3dType { SimplePoly, QuadSplinePoly, CubicSplinePoly }

/// <summary>Straight segments through the vertices whatever the type; the parameter counts segments.</summary>
public class Polyline3d : Curve
{
    private readonly List<Point3d> _vertices;

    public Polyline3d(Poly3dType polyType, Point3dCollection vertices, bool closed) => (_vertices, Closed) = (vertices.ToList(), closed);

    public new bool Closed { get; set; }
    private protected override bool IsClosedCurve => Closed;
    public override double EndParam => Closed ? _vertices.Count : _vertices.Count - 1;
    public override Point3d GetPointAtParameter(double value) => PointPath.At(_vertices, Closed, Check(value));
    public override double GetDistanceAtParameter(double value) => PointPath.Distance(_vertices, Check(value));
    internal override IEnumerable<Point3d> Samples() => _vertices;
}

/// <summary>
/// Made from fit points and stood in for by the straight segments through them, so its length, area and
/// planarity are those of that polyline. It is closed when the last fit point lands on the first.
/// </summary>
public class Spline : Curve
{
    private readonly List<Point3d> _points;

    public Spline(Point3dCollection fitPoints, int order, double fitTolerance) => _points = fitPoints.ToList();

    private protected override bool IsClosedCurve => _points.Count > 2 && _points[0].DistanceTo(_points[^1]) <= 1e-9;
    public override double EndParam => _points.Count - 1;
    public override Point3d GetPointAtParameter(double value) => PointPath.At(_points, false, Check(value));
    public override double GetDistanceAtParameter(double value) => PointPath.Distance(_points, Check(value));
    internal override IEnumerable<Point3d> Samples() => _points;
}

/// <summary>Straight paths through points; segment i runs from point i to the next, wrapping when closed.</summary>
internal static class PointPath
{
    private static (Point3d A, Point3d B) Segment(List<Point3d> v, int i) => (v[i], v[(i + 1) % v.Count]);

    public static Point3d At(List<Point3d> v, bool closed, double value)
    {
        var i = Math.Max(0, Math.Min((int)value, v.Count - (closed ? 1 : 2)));
        var (a, b) = Segment(v, i);
        return a + (b - a) * (value - i);
    }

    public static double Distance(List<Point3d> v, double value)
    {
        double s = 0;
        for (var i = 0; i < value; i++)
        {
            var (a, b) = Segment(v, i);
            s += a.DistanceTo(b) * Math.Min(1, value - i);
        }
        return s;
    }
}

/// <summary>Segments with a bulge, the bulge being tan(sweep / 4) and positive counter-clockwise.</summary>
internal static class Bulges
{
    public static (Point2d Center, double Radius, double Start, double Sweep) Arc(Point2d a, Point2d b, double bulge)
    {
        double sweep = 4 * Math.Atan(bulge), dx = b.X - a.X, dy = b.Y - a.Y, k = 1 / (2 * Math.Tan(sweep / 2));
        var c = new Point2d((a.X + b.X) / 2 - dy * k, (a.Y + b.Y) / 2 + dx * k);
        return (c, a.GetDistanceTo(c), Math.Atan2(a.Y - c.Y, a.X - c.X), sweep);
    }

    public static Point2d At(Point2d a, Point2d b, double bulge, double t)
    {
        if (bulge == 0) return new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        var (c, r, start, sweep) = Arc(a, b, bulge);
        return new Point2d(c.X + r * Math.Cos(start + sweep * t), c.Y + r * Math.Sin(start + sweep * t));
    }

    public static double Length(Point2d a, Point2d b, double bulge)
    {
        if (bulge == 0) return a.GetDistanceTo(b);
        var (_, r, _, sweep) = Arc(a, b, bulge);
        return r * Math.Abs(sweep);
    }

    /// <summary>Signed area of the ring, positive counter-clockwise; each arc adds its circular segment.</summary>
    public static double Area(IReadOnlyList<(Point2d Point, double Bulge)> ring)
    {
        double s = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            var (a, bulge) = ring[i];
            var b = ring[(i + 1) % ring.Count].Point;
            s += (a.X * b.Y - b.X * a.Y) / 2;
            if (bulge == 0) continue;
            var (_, r, _, sweep) = Arc(a, b, bulge);
            s += r * r / 2 * (sweep - Math.Sin(sweep));
        }
        return s;
    }

    /// <summary>Extents of the vertices and of each arc's points at whole quarter turns.</summary>
    public static Extents3d Box(IReadOnlyList<(Point2d Point, double Bulge)> ring, bool closed, double z)
    {
        var e = new Extents3d();
        for (var i = 0; i < ring.Count; i++)
        {
            var (a, bulge) = ring[i];
            e.AddPoint(new Point3d(a.X, a.Y, z));
            if (bulge == 0 || (!closed && i == ring.Count - 1)) continue;
            var (c, r, start, sweep) = Arc(a, ring[(i + 1) % ring.Count].Point, bulge);
            for (var q = 0; q < 4; q++)
            {
                var angle = q * Math.PI / 2;
                var turn = ((angle - start) * Math.Sign(sweep)) % (2 * Math.PI);
                if (turn < 0) turn += 2 * Math.PI;
                if (turn <= Math.Abs(sweep)) e.AddPoint(new Point3d(c.X + r * Math.Cos(angle), c.Y + r * Math.Sin(angle), z));
            }
        }
        return e.IsEmpty ? throw new Runtime.Exception(ErrorStatus.InvalidExtents) : e;
    }
}
