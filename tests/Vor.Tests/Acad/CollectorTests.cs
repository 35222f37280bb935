using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Vor.Acad.Services;
using Vor.Core;
using Xunit;

namespace Vor.Tests.Acad;

/// <summary>Builds drawings on the AutoCAD stand-in and collects them as WindowHost.Collect does.</summary>
static class Dwg
{
    public static Point3d O => Point3d.Origin;

    /// <summary>
    /// Sets the layer, then appends to model space or to the given block definition, one committed
    /// transaction per entity.
    /// </summary>
    public static ObjectId Add(Database db, Entity e, string layer = "0", ObjectId? block = null)
    {
        e.Layer = layer;
        using var tr = db.TransactionManager.StartTransaction();
        var owner = block ?? ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var id = ((BlockTableRecord)tr.GetObject(owner, OpenMode.ForWrite)).AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return id;
    }

    /// <summary>
    /// Layer records go to the layer table, any other record to the block table.
    /// </summary>
    public static ObjectId AddRecord(Database db, SymbolTableRecord r)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var table = (SymbolTable)tr.GetObject(r is LayerTableRecord ? db.LayerTableId : db.BlockTableId, OpenMode.ForWrite);
        var id = table.Add(r);
        tr.AddNewlyCreatedDBObject(r, true);
        tr.Commit();
        return id;
    }

    public static ObjectId Def(Database db, string name) => AddRecord(db, new BlockTableRecord { Name = name });

    /// <summary>
    /// Vertices come from x,y pairs with zero bulge and width; an odd trailing value is ignored.
    /// </summary>
    public static Polyline Pl(bool closed, params double[] xy)
    {
        var pl = new Polyline { Closed = closed };
        for (var i = 0; i < xy.Length / 2; i++) pl.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
        return pl;
    }

    public static Collected Collect(Database db, IEnumerable<ObjectId>? ids = null, bool nested = true,
        bool closedInLengths = false, bool visibleOnly = false, double scale = 1) =>
        Collector.Collect(db, ids, new CollectOptions { Nested = nested, ClosedInLengths = closedInLengths, VisibleOnly = visibleOnly, UnitScale = scale });

    /// <summary>
    /// Up to six decimals with a point, so 2 + pi prints as 5.141593.
    /// </summary>
    public static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>"layer count total suspicious" per layer.</summary>
    public static string[] Sum(IEnumerable<LayerTotal> totals) =>
        totals.Select(t => $"{t.Layer} {t.Count} {F(t.Total)} {t.Suspicious}").ToArray();
}

public class CollectorTests
{
    [Fact]
    public void ClosedCurvesAndRegionsGiveScaledAreasAndOpenCurvesLengths()
    {
        var db = new Database(true, true);
        Dwg.Add(db, Dwg.Pl(true, 0, 0, 2000, 0, 2000, 1000, 0, 1000), "A");
        Dwg.Add(db, new Circle(Dwg.O, Vector3d.ZAxis, 1000), "A");
        Dwg.Add(db, (Entity)Region.CreateFromCurves(new DBObjectCollection { new Circle(Dwg.O, Vector3d.ZAxis, 2000) })[0], "R");
        Dwg.Add(db, new Line(Dwg.O, new Point3d(3000, 0, 0)), "L");
        Dwg.Add(db, new Arc(Dwg.O, 1000, 0, Math.PI / 2), "L");
        Dwg.Add(db, Dwg.Pl(false, 0, 0, 1000, 0, 1000, 1000), "L");
        // A closed 3D polyline is measured as a length only.
        Dwg.Add(db, new Polyline3d(Poly3dType.SimplePoly,
            new Point3dCollection { Dwg.O, new(1000, 0, 0), new(1000, 1000, 0), new(0, 1000, 0) }, true), "L");

        // mm to m: areas * 1e-6, lengths * 1e-3. A: 2000*1000 + pi*1000^2; R: pi*2000^2;
        // L: 3000 + 1000*pi/2 (arc) + 2000 + 4000.
        var t = Dwg.Collect(db, scale: 0.001).Takeoff;
        Assert.Equal(new[] { $"A 2 {Dwg.F(2 + Math.PI)} 0", $"R 1 {Dwg.F(4 * Math.PI)} 0" }, Dwg.Sum(t.Areas));
        Assert.Equal(new[] { $"L 4 {Dwg.F(9 + Math.PI / 2)} 0" }, Dwg.Sum(t.Lengths));

        // ClosedInLengths adds the closed curves' perimeters: 6000 + 2*pi*1000.
        t = Dwg.Collect(db, closedInLengths: true, scale: 0.001).Takeoff;
        // Areas stay as they were; the region adds no perimeter, so only A joins the lengths.
        Assert.Equal(2, t.Areas.Count());
        Assert.Equal(new[] { $"A 2 {Dwg.F(6 + 2 * Math.PI)} 0", $"L 4 {Dwg.F(9 + Math.PI / 2)} 0" }, Dwg.Sum(t.Lengths));
    }

    [Fact]
    public void PolylineEndingOnItsStartIsAnAreaAndSelfIntersectionIsSuspicious()
    {
        var db = new Database(true, true);
        // Open, but its last vertex repeats the first, so it is taken as a closed area.
        var triangle = Dwg.Add(db, Dwg.Pl(false, 0, 0, 10, 0, 10, 10, 0, 0), "Walls");
        var bowTie = Dwg.Add(db, Dwg.Pl(true, 0, 0, 10, 10, 10, 0, 0, 10), "Walls");
        // Ends 0.001 off its start, beyond the 1e-6 tolerance: a length.
        Dwg.Add(db, Dwg.Pl(false, 0, 0, 10, 0, 10, 10, 0, 0.001), "Gap");

        var c = Dwg.Collect(db);
        // Triangle 10*10/2; the bow tie's two halves cancel out to 0.
        Assert.Equal(new[] { "Walls 2 50 1" }, Dwg.Sum(c.Takeoff.Areas));
        Assert.Equal(new[] { "Gap" }, c.Takeoff.Lengths.Select(l => l.Layer));
        // Layer lookup ignores case, and ids come back in the order they were added.
        Assert.Equal(new[] { triangle, bowTie }, c.Of(SourceKey.Area("wALLS")));
        Assert.Equal(new[] { bowTie }, c.Of(SourceKey.Area("walls"), suspiciousOnly: true));
        Assert.Empty(c.Of(SourceKey.Length("Walls")));
    }

    [Fact]
    public void UnevaluatedHatchAreaComesFromItsLoops()
    {
        var db = new Database(true, true);
        var h = new Hatch();
        // Outer square 10x10 whose right edge bulges out by a half disc (bulge 1, chord 10, r 5).
        h.AppendLoop(HatchLoopTypes.External, new Point2dCollection { new(0, 0), new(10, 0), new(10, 10), new(0, 10) },
            new DoubleCollection { 0, 1, 0, 0 });
        // A 2x2 hole made of edges.
        h.AppendLoop(HatchLoopTypes.Default, new Curve2dCollection
        {
            new LineSegment2d(new(2, 2), new(4, 2)), new LineSegment2d(new(4, 2), new(4, 4)),
            new LineSegment2d(new(4, 4), new(2, 4)), new LineSegment2d(new(2, 4), new(2, 2)),
        }, new IntegerCollection());
        var hatch = Dwg.Add(db, h, "H");
        var empty = Dwg.Add(db, new Hatch(), "Empty");

        var c = Dwg.Collect(db);
        // 100 + pi*5^2/2 - 4; a hatch without area is flagged and counted as 0.
        Assert.Equal(new[] { "Empty 1 0 1", $"H 1 {Dwg.F(96 + 12.5 * Math.PI)} 0" }, Dwg.Sum(c.Takeoff.Hatches));
        Assert.Equal(new[] { empty }, c.Of(SourceKey.Hatch("empty"), suspiciousOnly: true));
        Assert.Equal(new[] { hatch }, c.Of(SourceKey.Hatch("H")));
    }

    [Fact]
    public void BlockItemsCarryLayerTrimmedAttributesAndVisibleDynamicProperties()
    {
        var db = new Database(true, true);
        var door = Dwg.Add(db, new BlockReference(Dwg.O, Dwg.Def(db, "Door")), "D");
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var br = (BlockReference)tr.GetObject(door, OpenMode.ForWrite);
            br.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "W", TextString = " 900 " });
            br.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "NOTE", MTextAttribute = new MText { Contents = "a b" } });
            tr.Commit();
        }
        var dyn = Dwg.AddRecord(db, new BlockTableRecord { Name = "Window", IsDynamicBlock = true });
        var variant = new BlockReference(Dwg.O, Dwg.Def(db, "*U5")) { DynamicBlockTableRecord = dyn };
        variant.DynamicBlockReferencePropertyCollection.AddRange(new DynamicBlockReferenceProperty[]
        {
            new("Width", 2.50), new("Origin", Dwg.O), new("Flip", 1.0, false),
            new("Pos", new Point3d(1.23456, 2, 0)), new("Mode", "Открыто"),
        });
        Dwg.Add(db, variant, "D");

        var blocks = Dwg.Collect(db).Takeoff.Blocks;
        // Attributes are keyed @, dynamic properties # and the layer ~. " 900 " is trimmed, and an
        // MText attribute gives its Contents. Numbers print with a decimal comma and at most three
        // places (1.23456 as 1,235), and a point prints as X; Y. Origin and Flip, made with false,
        // are left out, and the *U5 variant takes its dynamic definition's name.
        Assert.Equal(new[] { "Door|@NOTE=a b|@W=900|~=D", "Window|#Mode=Открыто|#Pos=1,235; 2|#Width=2,5|~=D" },
            blocks.Select(b => string.Join("|", b.Props.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value).Prepend(b.Name))));
        // Tag holds the reference's object id.
        Assert.Equal(door, blocks[0].Tag);
    }

    [Fact]
    public void NestedBlocksMultiplyByMInsertAndTakeTheReferenceLayerForLayer0()
    {
        var db = new Database(true, true);
        var inner = Dwg.Def(db, "Inner");
        var mid = Dwg.Def(db, "Mid");
        var outer = Dwg.Def(db, "Outer");
        var anon = Dwg.Def(db, "*X1");
        var xref = Dwg.AddRecord(db, new BlockTableRecord { Name = "Ext", PathName = "plan.dwg" });
        Dwg.Add(db, new BlockReference(Dwg.O, inner), "0", mid);
        Dwg.Add(db, new BlockReference(Dwg.O, mid), "0", outer);
        Dwg.Add(db, new BlockReference(Dwg.O, inner), "X", outer);
        Dwg.Add(db, new BlockReference(Dwg.O, xref), "X", outer);
        Dwg.Add(db, new BlockReference(Dwg.O, inner), "0", anon);
        var grid = Dwg.Add(db, new MInsertBlock(Dwg.O, outer, 2, 3, 10, 10), "Floor");
        var anonRef = Dwg.Add(db, new BlockReference(Dwg.O, anon), "Anno");
        Dwg.Add(db, new BlockReference(Dwg.O, xref), "Floor");
        // A table is drawn by its anonymous *T block; neither it nor what it holds is counted.
        var cells = Dwg.Def(db, "*T1");
        Dwg.Add(db, new BlockReference(Dwg.O, inner), "0", cells);
        Dwg.Add(db, new Table { BlockTableRecord = cells }, "Floor");

        // 2 columns by 3 rows = 6 of Outer; Inner in Mid (both on layer 0) takes Floor two levels
        // up; the anonymous reference is not counted but its Inner is, on Anno.
        var c = Dwg.Collect(db);
        // Inner counts 6 in Mid plus 6 directly in Outer plus 1 in the anonymous block, 13 in all;
        // the xref Ext and the table's contents count nowhere.
        Assert.Equal(new[] { ("Inner", 13), ("Mid", 6), ("Outer", 6) }, c.Takeoff.BlockNames);
        // The 6 drawn on X in Outer keep X, as only layer 0 takes the reference's layer.
        Assert.Equal(new[] { ("Anno", 1), ("Floor", 6), ("X", 6) }, c.Takeoff.GroupBy(SourceKey.Block("inner"), "~"));
        Assert.Equal(new[] { ("Floor", 6) }, c.Takeoff.GroupBy(SourceKey.Block("Mid"), "~"));
        // Of gives the top-level references whose contents hold Inner, not the nested ones.
        Assert.Equal(new[] { grid, anonRef }, c.Of(SourceKey.Block("Inner")));

        // Without nesting only the anonymous block's contents still count.
        Assert.Equal(new[] { ("Inner", 1), ("Outer", 6) }, Dwg.Collect(db, nested: false).Takeoff.BlockNames);
    }

    [Fact]
    public void VisibleOnlyLeavesOutObjectsOnLayersOffOrFrozen()
    {
        var db = new Database(true, true);
        Dwg.AddRecord(db, new LayerTableRecord { Name = "Off", IsOff = true });
        Dwg.AddRecord(db, new LayerTableRecord { Name = "Frozen", IsFrozen = true });
        foreach (var layer in new[] { "Off", "Frozen", "0" }) Dwg.Add(db, new Line(Dwg.O, new Point3d(1, 0, 0)), layer);

        var visible = Dwg.Collect(db, visibleOnly: true);
        // Scanned is 1: objects on off or frozen layers are not scanned at all.
        Assert.Equal(1, visible.Scanned);
        Assert.Equal(new[] { "0" }, visible.Takeoff.Lengths.Select(l => l.Layer));
        // Without VisibleOnly all three lines count.
        Assert.Equal(3, Dwg.Collect(db).Takeoff.Lengths.Count());
    }

    [Fact]
    public void IdListSkipsErasedNullAndNonEntityIds()
    {
        var db = new Database(true, true);
        var kept = Dwg.Add(db, new Line(Dwg.O, new Point3d(1, 0, 0)));
        var erased = Dwg.Add(db, new Line(Dwg.O, new Point3d(2, 0, 0)));
        Dwg.Add(db, new Line(Dwg.O, new Point3d(4, 0, 0)));
        using (var tr = db.TransactionManager.StartTransaction()) { tr.GetObject(erased, OpenMode.ForWrite).Erase(); tr.Commit(); }

        // The id list replaces model space: the third line is not in it and is not collected.
        var c = Dwg.Collect(db, new[] { kept, erased, ObjectId.Null, db.LayerTableId });
        Assert.Equal(1, c.Scanned);
        Assert.Equal(new[] { "0 1 1 0" }, Dwg.Sum(c.Takeoff.Lengths));
    }
}
