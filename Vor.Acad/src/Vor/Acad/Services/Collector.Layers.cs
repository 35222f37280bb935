using ac = Autodesk.AutoCAD.DatabaseServices;

namespace Vor.Acad.Services;

internal static partial class Collector
{
    /// <summary>Ids of the layers that are off or frozen; VisibleOnly leaves their objects out.</summary>
    private static HashSet<ac.ObjectId> HiddenLayers(ac.Database db, ac.Transaction tr)
    {
        var hidden = new HashSet<ac.ObjectId>();
        var lt = (ac.LayerTable)tr.GetObject(db.LayerTableId, ac.OpenMode.ForRead);
        foreach (ac.ObjectId id in lt)
            if (tr.GetObject(id, ac.OpenMode.ForRead) is ac.LayerTableRecord l && (l.IsOff || l.IsFrozen)) hidden.Add(id);
        return hidden;
    }
}
