// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): hatches and regions.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

[Flags]
public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Outermost = 16 }

public sealed class BulgeVertex
{
    public BulgeVertex(Point2d vertex, double bulge) => (Vertex, Bulge) = (vertex, bulge);
    public Point2d Vertex { get; }
    public double Bulge { get; }
}

public class BulgeVertexCollection : List<BulgeVertex> { }

public sealed class HatchLoop
{
    internal HatchLoop(HatchLoopTypes loopType) => LoopType = loopType;

    public HatchLoopTypes LoopType { get; }
    public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
    public BulgeVertexCollection Polyline { get; } = new();
    public Curve2dCollection Curves { get; } = new();

    internal List<(Point2d Point, double Bulge)> Ring() =>
        IsPolyline ? Polyline.Select(v => (v.Vertex, v.Bulge)).ToList() : Curves.SelectMany(c => c.Bulges()).ToList();
}

public class Hatch : Entity
{
    private readonly List<HatchLoop> _loops = new();
    private bool _evaluated;

    public int NumberOfLoops => _loops.Count;

    public HatchLoop GetLoopAt(int loopIndex) => _loops[loopIndex];

    /// <summary>A polyline loop: vertex i with bulges[i] on the edge to the next vertex (0 where missing).</summary>
    public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
    {
        var loop = new HatchLoop(loopType | HatchLoopTypes.Polyline);
        for (var i = 0; i < vertices.Count; i++) loop.Polyline.Add(new BulgeVertex(vertices[i], i < bulges.Count ? bulges[i] : 0));
        Append(loop);
    }

    /// <summary>A loop of edges, each ending where the next starts; their kinds follow from the curves themselves.</summary>
    public void AppendLoop(HatchLoopTypes loopType, Curve2dCollection edgePtrs, IntegerCollection edgeTypes)
    {
        var loop = new HatchLoop(loopType);
        loop.Curves.AddRange(edgePtrs);
        Append(loop);
    }

    private void Append(HatchLoop loop)
    {
        _loops.Add(loop);
        _evaluated = false;
    }

    public void EvaluateHatch(bool underEstimateNumLines) => _evaluated = true;

    /// <summary>
    /// Like an unevaluated hatch in AutoCAD, the area is known only after EvaluateHatch. The first loop and the
    /// external or outermost ones add their area, the others are holes.
    /// </summary>
    public double Area
    {
        get
        {
            if (!_evaluated) throw new Runtime.Exception(ErrorStatus.NotApplicable);
            return Math.Max(0, _loops.Select((l, i) => Math.Abs(Bulges.Area(l.Ring()))
                * (i == 0 || (l.LoopType & (HatchLoopTypes.External | HatchLoopTypes.Outermost)) != 0 ? 1 : -1)).Sum());
        }
    }

    public override Extents3d GeometricExtents
    {
        get
        {
            var e = new Extents3d();
            foreach (var loop in _loops) e.AddExtents(Bulges.Box(loop.Ring(), true, 0));
            return e.IsEmpty ? throw new Runtime.Exception(ErrorStatus.InvalidExtents) : e;
        }
    }
}

/// <summary>A region bounded by one closed curve, whose area it reports.</summary>
public class Region : Entity
{
    private readonly Curve _boundary;

    private Region(Curve boundary) => _boundary = boundary;

    /// <summary>One region per closed curve; curves that close only together (say four lines) are not joined.</summary>
    public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
    {
        var regions = new DBObjectCollection();
        foreach (var obj in curveSegments)
            if (obj is Curve c && (c.Closed || c.StartPoint.DistanceTo(c.EndPoint) <= 1e-9)) regions.Add(new Region(c));
        return regions;
    }

    public double Area => _boundary.Area;

    public override Extents3d GeometricExtents => _boundary.GeometricExtents;
}
