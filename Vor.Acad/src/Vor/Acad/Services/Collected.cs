/*
 * Indexes the object ids found during a scan by source kind and upper-cased layer name, and keeps
 * a second index of the ids flagged as suspicious. Of reads these lists back, except for block
 * sources: their ids come from the Tag of the matching Takeoff items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Vor.Core;

namespace Vor.Acad.Services;

internal sealed class CollectOptions
{
    public bool ClosedInLengths;
    public bool VisibleOnly;
    public bool Nested = true;
    public double UnitScale = 1;
}

internal sealed class Collected
{
    /// <summary>(тип источника, имя) → объекты этого источника.</summary>
    public readonly Dictionary<(SourceKind Kind, string Name), List<ObjectId>> Objects = new();
    public readonly Dictionary<(SourceKind Kind, string Name), List<ObjectId>> Suspicious = new();
    /// <summary>
    /// Must be assigned before Of is called with a block key, because that branch reads it
    /// directly.
    /// </summary>
    public Takeoff Takeoff = null!;
    public int Scanned;

    internal void Note(SourceKind k, string layer, ObjectId id, bool suspicious)
    {
        // Upper-casing the name makes "Walls" and "WALLS" share one list; Of upper-cases its
        // lookup the same way.
        var key = (k, layer.ToUpperInvariant());
        if (!Objects.TryGetValue(key, out var list)) Objects[key] = list = new();
        list.Add(id);
        // A suspicious id is recorded in both dictionaries, so Suspicious is always a subset of
        // Objects.
        if (suspicious)
        {
            if (!Suspicious.TryGetValue(key, out var s)) Suspicious[key] = s = new();
            s.Add(id);
        }
    }

    /// <summary>Объекты источника. Для блока — ObjectId из <c>Tag</c> подходящих элементов
    /// экспликации.</summary>
    public List<ObjectId> Of(SourceKey key, bool suspiciousOnly = false)
    {
        if (key.Kind == SourceKind.Blocks)
            return Takeoff.Matching(key).Select(b => b.Tag is ObjectId id ? id : ObjectId.Null)
                .Where(id => !id.IsNull).Distinct().ToList();
        var d = suspiciousOnly ? Suspicious : Objects;
        // A hit returns the stored list itself, so changes made by the caller alter the index; a
        // miss returns a new empty list.
        return d.TryGetValue((key.Kind, key.Name.ToUpperInvariant()), out var l) ? l : new List<ObjectId>();
    }
}
