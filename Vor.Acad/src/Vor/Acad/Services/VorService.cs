/*
 * Pairs the license gate for the product with a per-drawing store of a workbook path and sheet
 * name. EnsureLicense throws UserException carrying the license's deny reason, and DrawingStore
 * keeps both strings in one Xrecord under a fixed key of the named objects dictionary.
 */
using ac = Autodesk.AutoCAD.DatabaseServices;
using PrilaRel.Shared.Licensing;

namespace Vor.Acad.Services;

internal static class VorService
{
    public const string Product = "vor";
    public const string Title = "ВОР в Excel";

    public static readonly ProductLicense License = new(Product, typeof(VorService).Assembly.GetName().Version!.ToString(3), "в окне «ВОР в Excel» (команда VOR)");

    public static void EnsureLicense()
    {
        if (!License.CanUse) throw new UserException(License.DenyReason());
    }
}

public sealed class UserException : Exception
{
    public UserException(string message) : base(message) { }
}

internal static class DrawingStore
{
    const string Key = "PRILAREL_VOR";

    /// <summary>
    /// Any failure, or a record with fewer than two values, yields (null, null); a value that is
    /// not a string becomes null in its slot.
    /// </summary>
    public static (string? Path, string? Sheet) Load(ac.Database db)
    {
        try
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var dict = (ac.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, ac.OpenMode.ForRead);
            if (!dict.Contains(Key)) return (null, null);
            var arr = ((ac.Xrecord)tr.GetObject(dict.GetAt(Key), ac.OpenMode.ForRead)).Data?.AsArray();
            tr.Commit();
            return arr is { Length: >= 2 } ? (arr[0].Value as string, arr[1].Value as string) : (null, null);
        }
        catch (Exception) { return (null, null); }
    }

    /// <summary>
    /// Creates the Xrecord on the first save and overwrites its data afterwards; nulls are stored
    /// as empty strings, so Load returns "" rather than null for them.
    /// </summary>
    public static void Save(ac.Database db, string? path, string? sheet)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var dict = (ac.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, ac.OpenMode.ForWrite);
        ac.Xrecord xr;
        if (dict.Contains(Key)) xr = (ac.Xrecord)tr.GetObject(dict.GetAt(Key), ac.OpenMode.ForWrite);
        else { xr = new ac.Xrecord(); dict.SetAt(Key, xr); tr.AddNewlyCreatedDBObject(xr, true); }
        xr.Data = new ac.ResultBuffer(
            new ac.TypedValue((int)ac.DxfCode.Text, path ?? ""),
            new ac.TypedValue((int)ac.DxfCode.Text, sheet ?? ""));
        tr.Commit();
    }
}
