// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): the entity base class and extents.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Entity : DBObject
{
    public string Layer { get; set; } = "0";

    /// <summary>The layer of that name in the entity's database, or Null.</summary>
    public ObjectId LayerId => Database is { } db ? ((LayerTable)db.LayerTableId.Object!).Find(Layer) : ObjectId.Null;

    public virtual Extents3d GeometricExtents => throw new Runtime.Exception(ErrorStatus.InvalidExtents);
}

public struct Extents3d
{
    /// <summary>Empty extents: the first point added becomes both corners.</summary>
    public Extents3d()
    {
        MinPoint = new Point3d(double.MaxValue, double.MaxValue, double.MaxValue);
        MaxPoint = new Point3d(double.MinValue, double.MinValue, double.MinValue);
    }

    public Extents3d(Point3d min, Point3d max) => (MinPoint, MaxPoint) = (min, max);

    public Point3d MinPoint { get; private set; }
    public Point3d MaxPoint { get; private set; }
    internal bool IsEmpty => MinPoint.X > MaxPoint.X;

    public void AddPoint(Point3d point)
    {
        MinPoint = new(Math.Min(MinPoint.X, point.X), Math.Min(MinPoint.Y, point.Y), Math.Min(MinPoint.Z, point.Z));
        MaxPoint = new(Math.Max(MaxPoint.X, point.X), Math.Max(MaxPoint.Y, point.Y), Math.Max(MaxPoint.Z, point.Z));
    }

    public void AddExtents(Extents3d src)
    {
        if (src.IsEmpty) return;
        AddPoint(src.MinPoint);
        AddPoint(src.MaxPoint);
    }

    /// <summary>Becomes the box around the eight transformed corners.</summary>
    public void TransformBy(Matrix3d transform)
    {
        if (IsEmpty) return;
        var (lo, hi) = (MinPoint, MaxPoint);
        this = new Extents3d();
        for (var i = 0; i < 8; i++)
            AddPoint(new Point3d((i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z).TransformBy(transform));
    }
}
