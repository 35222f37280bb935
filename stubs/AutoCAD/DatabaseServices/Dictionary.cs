// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): dictionaries and xrecords.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Entries by key, ignoring letter case; SetAt adds the object to the database.</summary>
public sealed class DBDictionary : DBObject
{
    private readonly Dictionary<string, ObjectId> _entries = new(StringComparer.OrdinalIgnoreCase);

    public bool Contains(string entryName) => _entries.TryGetValue(entryName, out var id) && !id.IsErased;

    public ObjectId GetAt(string entryName) => Contains(entryName) ? _entries[entryName] : throw new Runtime.Exception(ErrorStatus.KeyNotFound);

    /// <summary>
    /// Reusing a key leaves the old object in the database, not erased, unlike AutoCAD, which
    /// erases the entry it replaces.
    /// </summary>
    public ObjectId SetAt(string searchKey, DBObject newValue) =>
        _entries[searchKey] = (Database ?? throw new Runtime.Exception(ErrorStatus.NotInDatabase)).Add(newValue);
}

public sealed class Xrecord : DBObject
{
    public ResultBuffer? Data { get; set; }
}

public sealed class ResultBuffer
{
    private readonly TypedValue[] _values;

    public ResultBuffer(params TypedValue[] values) => _values = values.ToArray();

    public TypedValue[] AsArray() => _values.ToArray();
}

public readonly struct TypedValue
{
    public TypedValue(int typeCode, object value) => (TypeCode, Value) = ((short)typeCode, value);
    public short TypeCode { get; }
    public object Value { get; }
}

public enum DxfCode { Text = 1 }
