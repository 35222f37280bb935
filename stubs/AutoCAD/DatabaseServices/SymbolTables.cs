// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): the block, layer and view tables.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Records by name, ignoring letter case; enumerates the ids of records not erased.</summary>
public abstract class SymbolTable : DBObject, IEnumerable
{
    private readonly List<ObjectId> _ids = new();

    public ObjectId this[string key] => Find(key) is { IsNull: false } id ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound);

    public bool Has(string key) => !Find(key).IsNull;

    public ObjectId Add(SymbolTableRecord value)
    {
        if (Has(value.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey);
        var id = (Database ?? throw new Runtime.Exception(ErrorStatus.NotInDatabase)).Add(value);
        _ids.Add(id);
        return id;
    }

    internal ObjectId Find(string name) =>
        _ids.FirstOrDefault(id => !id.IsErased && string.Equals(((SymbolTableRecord)id.Object!).Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator GetEnumerator() => _ids.Where(id => !id.IsErased).GetEnumerator();
}

public sealed class BlockTable : SymbolTable { }

public sealed class LayerTable : SymbolTable { }

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
}

/// <summary>A block definition: enumerates the ids of its entities that are not erased.</summary>
public class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    private readonly List<ObjectId> _ids = new();

    public static string ModelSpace => "*Model_Space";
    public static string PaperSpace => "*Paper_Space";

    /// <summary>A non-empty path makes the definition an external reference.</summary>
    public string PathName { get; set; } = "";
    public bool IsFromExternalReference => PathName.Length > 0;
    public bool IsFromOverlayReference { get; set; }
    public bool IsLayout => Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase) || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
    /// <summary>Marks a dynamic block definition; references point at it through DynamicBlockTableRecord.</summary>
    public bool IsDynamicBlock { get; set; }

    public ObjectId AppendEntity(Entity entity)
    {
        var id = (Database ?? throw new Runtime.Exception(ErrorStatus.NotInDatabase)).Add(entity);
        _ids.Add(id);
        return id;
    }

    public IEnumerator GetEnumerator() => _ids.Where(id => !id.IsErased).GetEnumerator();
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    public bool IsOff { get; set; }
    public bool IsFrozen { get; set; }
}

public sealed class ViewTableRecord : SymbolTableRecord
{
    public double Width { get; set; }
    public double Height { get; set; }
    public Point2d CenterPoint { get; set; }
    public Point3d Target { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public double ViewTwist { get; set; }
}
