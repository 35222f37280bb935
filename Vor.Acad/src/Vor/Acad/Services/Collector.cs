/*
 * Walks a drawing's entities and adds quantities to a Takeoff: hatch and closed-contour areas,
 * curve lengths, and block counts with their attributes. Collect takes the given ids or all of
 * model space, and skips erased entities and those on layers returned by HiddenLayers when
 * VisibleOnly is set. It sends each remaining entity to Visit, which dispatches by type to the
 * area, length or block path. Block references are expanded through Nested, whose per-definition
 * cache lives for one Collect call. Each recorded quantity is also noted on the Collected result,
 * with a flag for doubtful geometry.
 */
using ac = Autodesk.AutoCAD.DatabaseServices;
using ag = Autodesk.AutoCAD.Geometry;
using Vor.Core;

namespace Vor.Acad.Services;

internal static partial class Collector
{
    /// <summary>
    /// Uses one open-close transaction for the whole scan and commits it at the end; the Takeoff is
    /// created with the unit scale from the options.
    /// </summary>
    public static Collected Collect(ac.Database db, IEnumerable<ac.ObjectId>? ids, CollectOptions o)
    {
        var res = new Collected { Takeoff = new Takeoff(o.UnitScale) };
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var hidden = o.VisibleOnly ? HiddenLayers(db, tr) : new HashSet<ac.ObjectId>();

        // A null id list means the whole model space is scanned; an empty list scans nothing.
        IEnumerable<ac.ObjectId>? source = ids;
        if (source is null)
        {
            var bt = (ac.BlockTable)tr.GetObject(db.BlockTableId, ac.OpenMode.ForRead);
            source = ((ac.BlockTableRecord)tr.GetObject(bt[ac.BlockTableRecord.ModelSpace], ac.OpenMode.ForRead)).Cast<ac.ObjectId>();
        }

        // Shared by every block reference in this call, so each block definition's contents are
        // expanded once per Collect.
        var nestedCache = new Dictionary<ac.ObjectId, List<(BlockItem Item, bool OnLayer0)>>();

        foreach (var id in source)
        {
            // Null, erased and non-entity ids are skipped before counting; Scanned counts entities
            // that pass the layer filter, even if Visit then fails on them.
            if (id.IsNull || id.IsErased) continue;
            if (tr.GetObject(id, ac.OpenMode.ForRead, false) is not ac.Entity e) continue;
            if (hidden.Contains(e.LayerId)) continue;
            res.Scanned++;
            // An AutoCAD error on one entity drops only the rest of that entity's work; quantities
            // it added before the error stay in place.
            try { Visit(e, tr, o, res, nestedCache); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        tr.Commit();
        return res;
    }

    /// <summary>
    /// Case order matters: Table derives from BlockReference and must be matched first, so tables
    /// are not counted as blocks.
    /// </summary>
    private static void Visit(ac.Entity e, ac.Transaction tr, CollectOptions o, Collected res,
        Dictionary<ac.ObjectId, List<(BlockItem Item, bool OnLayer0)>> nestedCache)
    {
        var t = res.Takeoff;
        var layer = e.Layer;
        switch (e)
        {
            case ac.Hatch hatch:
            {
                var area = HatchArea(hatch);
                // Written as !(area > 0) so that zero, negative and NaN areas are all flagged and
                // recorded as 0.
                var bad = !(area > 0);
                t.AddHatch(layer, bad ? 0.0 : area, bad);
                res.Note(SourceKind.Hatch, layer, e.ObjectId, bad);
                break;
            }
            case ac.Table:
                break;
            case ac.BlockReference br:
                Block(br, tr, o, res, nestedCache);
                break;
            case ac.Region reg:
            {
                double ra;
                var badArea = false;
                try { ra = reg.Area; }
                catch (Autodesk.AutoCAD.Runtime.Exception) { ra = 0; badArea = true; }
                t.AddArea(layer, ra, badArea);
                res.Note(SourceKind.Area, layer, e.ObjectId, badArea);
                break;
            }
            case ac.Curve c:
                // Closed curves other than 3D polylines count as areas, and a self-intersecting
                // lightweight polyline keeps its area but is flagged. With ClosedInLengths the
                // same curve also falls through and is measured as a length.
                if (IsClosed(c) && c is not ac.Polyline3d)
                {
                    double a;
                    var bad = false;
                    try { a = c.Area; }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { a = 0; bad = true; }
                    if (c is ac.Polyline pl && !bad) bad = SelfIntersects(pl);
                    t.AddArea(layer, a, bad);
                    res.Note(SourceKind.Area, layer, e.ObjectId, bad);
                    if (!o.ClosedInLengths) break;
                }
                double len;
                try
                {
                    // Length is the distance along the curve between its end and start parameters;
                    // curves that throw here or measure zero or less are left out entirely.
                    len = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { break; }
                if (len <= 0) break;
                t.AddLength(layer, len);
                res.Note(SourceKind.Length, layer, e.ObjectId, false);
                break;
        }
    }

    /// <summary>
    /// Trusts the native Area when it is positive. Otherwise it sums loop areas: loops marked
    /// External or Outermost, and always loop 0, count as outer rings, the rest as holes, and the
    /// result is clamped at zero. For example, an outer loop of 100 with one hole of 30 gives 70,
    /// while holes larger than the outer rings give 0.
    /// </summary>
    private static double HatchArea(ac.Hatch h)
    {
        try
        {
            var a = h.Area;
            if (a > 0) return a;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { }
        try
        {
            double outer = 0, holes = 0;
            for (var i = 0; i < h.NumberOfLoops; i++)
            {
                var loop = h.GetLoopAt(i);
                var ringArea = Math.Abs(LoopArea(loop));
                if (((loop.LoopType & (ac.HatchLoopTypes.External | ac.HatchLoopTypes.Outermost)) != 0) || i == 0) outer += ringArea;
                else holes += ringArea;
            }
            return Math.Max(0, outer - holes);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return 0; }
    }

    /// <summary>
    /// Returns a signed area. For polyline loops it applies the shoelace formula to the vertices
    /// and adds a circular segment for each bulged edge, with bulge = tan(theta/4). For example,
    /// bulge 1 on a chord of 2 gives theta = pi, r = 2 / (2·sin(pi/2)) = 1 and segment = 1/2·(pi −
    /// 0) = pi/2, a half disc.
    /// </summary>
    private static double LoopArea(ac.HatchLoop loop)
    {
        var pts = new List<ag.Point2d>();
        if (loop.IsPolyline)
        {
            var bv = loop.Polyline;
            double arcs = 0;
            for (var v = 0; v < bv.Count; v++)
            {
                var p = bv[v].Vertex;
                var q = bv[(v + 1) % bv.Count].Vertex;
                pts.Add(p);
                var b = bv[v].Bulge;
                if (Math.Abs(b) <= 1e-12) continue;
                var theta = 4 * Math.Atan(b);
                var chord = p.GetDistanceTo(q);
                if (chord <= 0) continue;
                var r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
                // площадь сегмента дуги -- r^2/2 * (theta - sin(theta))
                arcs += Math.Sign(b) * r * r / 2 * (Math.Abs(theta) - Math.Sin(Math.Abs(theta)));
            }
            return Shoelace(pts) + arcs;
        }
        // Other loops are sampled: a line contributes its start point and any other curve 64
        // points from its start. The end point is left to the next curve or to the wrap-around in
        // Shoelace.
        foreach (ag.Curve2d c in loop.Curves)
        {
            var ip = c.GetInterval();
            var steps = c is ag.LineSegment2d ? 1 : 64;
            for (var s = 0; s < steps; s++)
                pts.Add(c.EvaluatePoint(ip.LowerBound + (ip.UpperBound - ip.LowerBound) * s / steps));
        }
        return Shoelace(pts);
    }

    /// <summary>
    /// Signed polygon area, positive for counter-clockwise order, with the last point joined back
    /// to the first. The unit square (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0 and area 1; an
    /// empty list gives 0.
    /// </summary>
    private static double Shoelace(List<ag.Point2d> pts)
    {
        double s = 0;
        for (var i = 0; i < pts.Count; i++)
        {
            var p = pts[i]; var q = pts[(i + 1) % pts.Count];
            s += p.X * q.Y - q.X * p.Y;
        }
        return s / 2;
    }

    /// <summary>
    /// Circles are always closed and lines and arcs never are. Polylines with more than two
    /// vertices also count when their first and last vertices lie within Gap, and splines must also
    /// be planar. Any other curve uses its Closed flag or ends within 1e-6, and an AutoCAD error
    /// means not closed.
    /// </summary>
    private static bool IsClosed(ac.Curve c)
    {
        switch (c)
        {
            case ac.Circle:
                return true;
            case ac.Line or ac.Arc:
                return false;
            case ac.Ellipse e:
                return e.Closed;
            case ac.Polyline pl:
                return pl.Closed || (pl.NumberOfVertices > 2 && pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices - 1)) <= Gap(pl));
            case ac.Spline s:
                return (s.Closed || s.StartPoint.DistanceTo(s.EndPoint) <= 1e-6) && s.IsPlanar;
        }
        try
        {
            return c.Closed || c.StartPoint.DistanceTo(c.EndPoint) <= 1e-6;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
    }

    /// <summary>
    /// The tolerance is one billionth of the extents diagonal, never below 1e-6: a diagonal of
    /// 10,000,000 gives 0.01, one of 1,000 gives the 1e-6 floor, and failing extents also give
    /// 1e-6.
    /// </summary>
    private static double Gap(ac.Polyline pl)
    {
        try
        {
            var ex = pl.GeometricExtents;
            return Math.Max(1e-6, ex.MinPoint.DistanceTo(ex.MaxPoint) * 1e-9);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return 1e-6; }
    }

    /// <summary>
    /// Builds a point ring of the vertices plus the midpoint of every bulged segment, so each arc
    /// is tested as two chords; an open polyline has no segment after its last vertex, so it gets
    /// no midpoint there.
    /// </summary>
    private static bool SelfIntersects(ac.Polyline pl)
    {
        var n = pl.NumberOfVertices;
        var poly = new List<(double X, double Y)>(n * 2);
        for (var i = 0; i < n; i++)
        {
            var p = pl.GetPoint2dAt(i);
            poly.Add((p.X, p.Y));
            if (Math.Abs(pl.GetBulgeAt(i)) <= 1e-6) continue;
            if (i >= n - 1 && !pl.Closed) continue;
            try
            {
                var pm = pl.GetPointAtParameter(i + 0.5);
                poly.Add((pm.X, pm.Y));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        // An open polyline reaches here only when its ends coincide within Gap, so the duplicate
        // last point is dropped to avoid a zero-length closing edge.
        if (!pl.Closed && poly.Count > 1) poly.RemoveAt(poly.Count - 1);
        return Vor.Core.Contour.SelfIntersects(poly, 2000);
    }

    /// <summary>
    /// Skips xref, overlay and layout records. An MInsert counts rows times columns, each at least
    /// 1, so 3 by 4 gives 12. A named block is added as itself; anonymous names (leading "*") are
    /// never added, but their contents always are, while named blocks are expanded only when the
    /// Nested option is set.
    /// </summary>
    private static void Block(ac.BlockReference br, ac.Transaction tr, CollectOptions o, Collected res,
        Dictionary<ac.ObjectId, List<(BlockItem Item, bool OnLayer0)>> nestedCache)
    {
        var btr = tr.GetObject(br.BlockTableRecord, ac.OpenMode.ForRead) as ac.BlockTableRecord;
        if (btr == null || btr.IsFromExternalReference || btr.IsFromOverlayReference || btr.IsLayout) return;
        var n = br is ac.MInsertBlock m ? Math.Max(1, m.Rows) * Math.Max(1, m.Columns) : 1;
        var bname = EffectiveName(br, tr);
        var anonymous = bname.StartsWith("*");
        if (!anonymous)
        {
            var item = Item(br, bname, tr, n, br.Layer);
            item.Tag = br.ObjectId;
            res.Takeoff.AddBlock(item);
        }
        if (!o.Nested && !anonymous) return;
        foreach (var (inner, innerLayer0) in Nested(btr, tr, nestedCache, 0))
        {
            // Cached items are shared, so the props are copied before a layer-0 item takes this
            // reference's layer; every nested item is tagged with this top-level reference and
            // multiplied by its count.
            var spec = inner.Props.ToDictionary(p => p.Key, p => p.Value);
            if (innerLayer0) spec[BlockProps.Layer] = br.Layer;
            res.Takeoff.AddBlock(new BlockItem(inner.Name, spec, inner.Multiplicity * n) { Tag = br.ObjectId });
        }
    }

    /// <summary>
    /// Stores the result list in the cache before recursing, so a definition reached again,
    /// including through itself, returns the list as built so far instead of looping; depth past 12
    /// also stops the descent. Each returned item carries a flag meaning every reference on its
    /// path so far sat on layer 0.
    /// </summary>
    private static List<(BlockItem Item, bool OnLayer0)> Nested(ac.BlockTableRecord btr, ac.Transaction tr,
        Dictionary<ac.ObjectId, List<(BlockItem, bool)>> cache, int depth)
    {
        if (cache.TryGetValue(btr.ObjectId, out var cached)) return cached;
        var result = new List<(BlockItem, bool)>();
        cache[btr.ObjectId] = result;
        if (depth > 12) return result;
        foreach (ac.ObjectId id in btr)
        {
            if (tr.GetObject(id, ac.OpenMode.ForRead, false) is not ac.BlockReference br
                || br is ac.Table) continue;
            if (tr.GetObject(br.BlockTableRecord, ac.OpenMode.ForRead) is not ac.BlockTableRecord inner
                || inner.IsFromExternalReference) continue;
            var n = br is ac.MInsertBlock m ? Math.Max(1, m.Rows) * Math.Max(1, m.Columns) : 1;
            var innerName = EffectiveName(br, tr);
            var onLayer0 = string.Equals(br.Layer, "0", StringComparison.OrdinalIgnoreCase);
            if (!innerName.StartsWith("*")) result.Add((Item(br, innerName, tr, n, br.Layer), onLayer0));
            foreach (var (deep, deepLayer0) in Nested(inner, tr, cache, depth + 1))
            {
                var spec = deep.Props.ToDictionary(p => p.Key, p => p.Value);
                // A layer-0 item takes the layer of the nearest enclosing reference not on layer
                // 0; if every level is on layer 0, the flag passes up and Block applies the
                // top-level layer. Counts multiply per level: an MInsert of 2 inside an MInsert of
                // 3 gives 6.
                if (deepLayer0 && !onLayer0) spec[BlockProps.Layer] = br.Layer;
                result.Add((new BlockItem(deep.Name, spec, deep.Multiplicity * n), deepLayer0 && onLayer0));
            }
        }
        return result;
    }

    /// <summary>
    /// A dynamic block is named by its dynamic definition record, since the reference itself may
    /// point to an anonymous copy; otherwise, or on error, the reference's own name is used.
    /// </summary>
    private static string EffectiveName(ac.BlockReference br, ac.Transaction tr)
    {
        try
        {
            if (br.IsDynamicBlock &&
                tr.GetObject(br.DynamicBlockTableRecord, ac.OpenMode.ForRead) is ac.BlockTableRecord definition)
                return definition.Name;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { }
        return br.Name;
    }

    private static BlockItem Item(ac.BlockReference br, string name, ac.Transaction tr, int mult, string layer)
    {
        // The BlockProps.Layer key holds the layer. Attribute values are trimmed, and a failure
        // midway keeps whatever was read so far.
        var props = new Dictionary<string, string>(StringComparer.Ordinal) { [BlockProps.Layer] = layer };
        try
        {
            foreach (ac.ObjectId id in br.AttributeCollection)
            {
                if (tr.GetObject(id, ac.OpenMode.ForRead, false) is not ac.AttributeReference a) continue;
                // MTextAttribute hands out a new MText each time; it is disposed here.
                using var mt = a.IsMTextAttribute ? a.MTextAttribute : null;
                var val = mt != null ? mt.Text : a.TextString;
                props[BlockProps.Attribute(a.Tag)] = (val ?? "").Trim();
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { }
        // Dynamic properties other than Origin are kept only when visible in the current
        // visibility state and are formatted with Format; an error stops reading but keeps what
        // was already read.
        if (br.IsDynamicBlock)
        {
            try
            {
                foreach (ac.DynamicBlockReferenceProperty d in br.DynamicBlockReferencePropertyCollection)
                {
                    if (string.Equals(d.PropertyName, "Origin", StringComparison.OrdinalIgnoreCase)) continue;
                    if (d.VisibleInCurrentVisibilityState) props[BlockProps.Dynamic(d.PropertyName)] = Format(d.Value);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        return new BlockItem(name, props, mult);
    }

    /// <summary>
    /// ru-RU gives a decimal comma in the formatted numbers.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Doubles are rounded to 6 places with trailing zeros dropped, so 2.50 becomes "2,5" and 1.0
    /// becomes "1". Points show X and Y to 3 places separated by "; ", dropping Z. Anything else
    /// uses the ru-RU conversion, and null becomes empty.
    /// </summary>
    private static string Format(object? v) => v switch
    {
        null => "",
        double d => Math.Round(d, 6).ToString("0.######", Ru),
        ag.Point3d p => p.X.ToString("0.###", Ru) + "; " + p.Y.ToString("0.###", Ru),
        _ => Convert.ToString(v, Ru) ?? "",
    };
}
