// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): block references, their attributes
// and dynamic properties, multiple inserts and tables.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public class BlockReference : Entity
{
    private ObjectId _dynamicBlock;

    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        Position = position;
        BlockTableRecord = blockTableRecord;
        AttributeCollection = new AttributeCollection(this);
    }

    public Point3d Position { get; set; }
    public ObjectId BlockTableRecord { get; set; }
    public string Name => (BlockTableRecord.Object as BlockTableRecord)?.Name ?? "";

    /// <summary>
    /// The dynamic definition behind an anonymous variant; set it to point a reference at its dynamic definition.
    /// Unset, it is the reference's own definition.
    /// </summary>
    public ObjectId DynamicBlockTableRecord
    {
        get => _dynamicBlock.IsNull ? BlockTableRecord : _dynamicBlock;
        set => _dynamicBlock = value;
    }

    public bool IsDynamicBlock => (DynamicBlockTableRecord.Object as BlockTableRecord)?.IsDynamicBlock == true;
    public AttributeCollection AttributeCollection { get; }
    public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get; } = new();

    /// <summary>The definition's entities moved to the insertion point.</summary>
    public override Extents3d GeometricExtents
    {
        get
        {
            var e = new Extents3d();
            if (BlockTableRecord.Object is BlockTableRecord btr)
                foreach (ObjectId id in btr)
                {
                    try { e.AddExtents(((Entity)id.Object!).GeometricExtents); }
                    catch (Runtime.Exception) { }
                }
            if (e.IsEmpty) throw new Runtime.Exception(ErrorStatus.InvalidExtents);
            e.TransformBy(Matrix3d.Displacement(Position - Point3d.Origin));
            return e;
        }
    }
}

public class MInsertBlock : BlockReference
{
    public MInsertBlock(Point3d position, ObjectId blockTableRecord, int columns, int rows, double columnSpacing, double rowSpacing)
        : base(position, blockTableRecord) => (Columns, Rows) = (columns, rows);

    public int Columns { get; set; }
    public int Rows { get; set; }
}

public class Table : BlockReference
{
    public Table() : base(Point3d.Origin, ObjectId.Null) { }
}

/// <summary>The ids of a reference's attributes; appending adds the attribute to the reference's database.</summary>
public sealed class AttributeCollection : IEnumerable
{
    private readonly BlockReference _owner;
    private readonly List<ObjectId> _ids = new();

    internal AttributeCollection(BlockReference owner) => _owner = owner;

    public ObjectId AppendAttribute(AttributeReference attributeToAdd)
    {
        var id = (_owner.Database ?? throw new Runtime.Exception(ErrorStatus.NotInDatabase)).Add(attributeToAdd);
        _ids.Add(id);
        return id;
    }

    public IEnumerator GetEnumerator() => _ids.Where(id => !id.IsErased).GetEnumerator();
}

public class AttributeReference : Entity
{
    private MText? _mtext;

    public string Tag { get; set; } = "";
    public string TextString { get; set; } = "";
    public bool IsMTextAttribute => _mtext != null;

    /// <summary>Setting it makes a multiline attribute.</summary>
    public MText MTextAttribute
    {
        get => _mtext ?? new MText();
        set => _mtext = value;
    }
}

/// <summary>Formatting codes are not interpreted: Text is the contents as set.</summary>
public class MText : Entity
{
    public string Contents { get; set; } = "";
    public string Text => Contents;
}

public sealed class DynamicBlockReferenceProperty
{
    public DynamicBlockReferenceProperty(string propertyName, object value, bool visibleInCurrentVisibilityState = true) =>
        (PropertyName, Value, VisibleInCurrentVisibilityState) = (propertyName, value, visibleInCurrentVisibilityState);

    public string PropertyName { get; }
    public object Value { get; }
    public bool VisibleInCurrentVisibilityState { get; }
}

public class DynamicBlockReferencePropertyCollection : List<DynamicBlockReferenceProperty> { }
