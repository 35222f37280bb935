// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): 2D curves used as hatch loop edges.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Geometry;

public sealed class Interval
{
    internal Interval(double lowerBound, double upperBound) => (LowerBound, UpperBound) = (lowerBound, upperBound);
    public double LowerBound { get; }
    public double UpperBound { get; }
}

public abstract class Curve2d
{
    public abstract Interval GetInterval();
    public abstract Point2d EvaluatePoint(double param);

    /// <summary>The curve as polyline vertices: each start point with the bulge of the edge after it.</summary>
    internal abstract IEnumerable<(Point2d Point, double Bulge)> Bulges();
}

public class Curve2dCollection : List<Curve2d> { }

public sealed class LineSegment2d : Curve2d
{
    private readonly Point2d _start, _end;

    public LineSegment2d(Point2d startPoint, Point2d endPoint) => (_start, _end) = (startPoint, endPoint);

    public override Interval GetInterval() => new(0, 1);

    public override Point2d EvaluatePoint(double param) =>
        new(_start.X + (_end.X - _start.X) * param, _start.Y + (_end.Y - _start.Y) * param);

    internal override IEnumerable<(Point2d, double)> Bulges() => new[] { (_start, 0.0) };
}

/// <summary>Parameters run from 0 to the absolute sweep, starting at the start point.</summary>
public sealed class CircularArc2d : Curve2d
{
    private readonly Point2d _center;
    private readonly double _radius, _startAngle, _sweep;

    public CircularArc2d(Point2d center, double radius) => (_center, _radius, _sweep) = (center, radius, 2 * Math.PI);

    public CircularArc2d(Point2d startPoint, Point2d pointOnArc, Point2d endPoint)
    {
        Point2d a = startPoint, b = pointOnArc, c = endPoint;
        // Twice the signed triangle area: positive when the arc runs counter-clockwise.
        var d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(d) < 1e-12) throw new Runtime.Exception(ErrorStatus.InvalidInput);
        double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, c2 = c.X * c.X + c.Y * c.Y;
        _center = new Point2d((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
            (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
        _radius = a.GetDistanceTo(_center);
        _startAngle = Math.Atan2(a.Y - _center.Y, a.X - _center.X);
        var end = Math.Atan2(c.Y - _center.Y, c.X - _center.X);
        _sweep = d > 0 ? Turn(end - _startAngle) : -Turn(_startAngle - end);
    }

    // The angle brought into (0, 2pi].
    private static double Turn(double angle)
    {
        var t = angle % (2 * Math.PI);
        return t <= 0 ? t + 2 * Math.PI : t;
    }

    public override Interval GetInterval() => new(0, Math.Abs(_sweep));

    public override Point2d EvaluatePoint(double param)
    {
        var angle = _startAngle + Math.Sign(_sweep) * param;
        return new(_center.X + _radius * Math.Cos(angle), _center.Y + _radius * Math.Sin(angle));
    }

    internal override IEnumerable<(Point2d, double)> Bulges()
    {
        // A bulge describes less than a full turn, so sweeps over a half turn are split in two.
        var n = Math.Abs(_sweep) > Math.PI ? 2 : 1;
        for (var i = 0; i < n; i++) yield return (EvaluatePoint(Math.Abs(_sweep) * i / n), Math.Tan(_sweep / n / 4));
    }
}
