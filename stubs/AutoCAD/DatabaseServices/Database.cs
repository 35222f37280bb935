// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): an in-memory drawing database,
// its object ids, transactions and object events.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class Database : IDisposable
{
    // There are no drawing files to read, so both flags leave the same empty drawing.
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        var blocks = new BlockTable();
        var layers = new LayerTable();
        BlockTableId = Add(blocks);
        LayerTableId = Add(layers);
        NamedObjectsDictionaryId = Add(new DBDictionary());
        blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
        layers.Add(new LayerTableRecord { Name = "0" });
    }

    public ObjectId BlockTableId { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId NamedObjectsDictionaryId { get; }
    public TransactionManager TransactionManager { get; }

    public event ObjectEventHandler? ObjectAppended;
    public event ObjectEventHandler? ObjectModified;
    public event ObjectErasedEventHandler? ObjectErased;

    internal ObjectId Add(DBObject obj)
    {
        if (obj.Database != null) throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
        obj.Database = this;
        obj.ObjectId = new ObjectId(obj);
        ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        return obj.ObjectId;
    }

    internal void OnModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
    internal void OnErased(DBObject obj) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, true));

    /// <summary>
    /// Dispose does nothing here, unlike AutoCAD, where disposing a database frees the drawing it
    /// holds.
    /// </summary>
    public void Dispose() { }
}

/// <summary>Identifies an object of a database; equal ids name the same object.</summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal readonly DBObject? Object;

    internal ObjectId(DBObject obj) => Object = obj;

    public static ObjectId Null => default;
    public bool IsNull => Object == null;
    public bool IsErased => Object?.IsErased == true;

    public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
    public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);
    public override int GetHashCode() => Object == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Object);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
}

public abstract class DBObject : IDisposable
{
    public ObjectId ObjectId { get; internal set; }
    public Database? Database { get; internal set; }
    public bool IsErased { get; private set; }

    public void Erase()
    {
        IsErased = true;
        Database?.OnErased(this);
    }

    public void Dispose() { }
}

public class DBObjectCollection : List<DBObject> { }

public enum OpenMode { ForRead, ForWrite }

public sealed class TransactionManager
{
    private readonly Database _db;

    internal TransactionManager(Database db) => _db = db;

    public Transaction StartTransaction() => new(_db);
    public OpenCloseTransaction StartOpenCloseTransaction() => new(_db);
}

/// <summary>Opens objects; those opened for write raise ObjectModified on Commit. Nothing is rolled back.</summary>
public class Transaction : IDisposable
{
    private readonly Database _db;
    private readonly List<DBObject> _written = new();

    internal Transaction(Database db) => _db = db;

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
    {
        var obj = id.Object ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);
        if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
        if (mode == OpenMode.ForWrite && !_written.Contains(obj)) _written.Add(obj);
        return obj;
    }

    /// <summary>
    /// This only checks that the object is in this database; AutoCAD also ties the new object to
    /// the transaction, so that aborting the transaction removes it again.
    /// </summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (add && obj.Database != _db) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
    }

    public void Commit()
    {
        foreach (var obj in _written.Where(o => !o.IsErased)) _db.OnModified(obj);
        _written.Clear();
    }

    /// <summary>
    /// Disposing without Commit undoes nothing here, unlike AutoCAD, where it aborts the
    /// transaction and rolls back the changes made through it.
    /// </summary>
    public void Dispose() { }
}

public sealed class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(Database db) : base(db) { }
}

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

public class ObjectEventArgs : EventArgs
{
    public ObjectEventArgs(DBObject obj) => DBObject = obj;
    public DBObject DBObject { get; }
}

public class ObjectErasedEventArgs : EventArgs
{
    public ObjectErasedEventArgs(DBObject obj, bool erased) => (DBObject, Erased) = (obj, erased);
    public DBObject DBObject { get; }
    public bool Erased { get; }
}
