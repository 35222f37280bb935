using Vor.Acad.Excel;
using Vor.Acad.UI;
using Vor.Core;
using Xunit;

namespace Vor.Tests.Acad;

public class SourceTreeTests
{
    /// <summary>
    /// Only sheet, row and column matter to the usage list; the binding is a blank one.
    /// </summary>
    static BoundCell Cell(string sheet, int row, int col) => new() { Binding = new Binding(), Sheet = sheet, Row = row, Col = col };

    [Fact]
    public void NextCellCyclesFromTheCurrentSheetAndUsageTextListsAddresses()
    {
        var t = new Takeoff();
        t.AddArea("A", 1);
        var row = new LayerRow(SourceKey.Area("A"), t.Areas.Single());
        Assert.Null(row.UsageText);
        // With no usage there is no text, and NextCell gives null rather than throwing.
        Assert.Null(row.NextCell());

        BoundCell s1a1 = Cell("S1", 1, 1), s2a5 = Cell("S2", 5, 1), s2b3 = Cell("S2", 3, 2);
        // The current sheet "S2" decides where cycling starts.
        row.SetUsage(new() { s1a1, s2a5, s2b3 }, new(), "S2");
        // The text keeps the given order and prefixes a sheet name only for cells off the current
        // sheet.
        Assert.Equal("→ S1!A1, A5, B3", row.UsageText);
        // Current-sheet cells come first in row order (B3 before A5), then other sheets, then the
        // cycle wraps.
        Assert.Equal(new[] { s2b3, s2a5, s1a1, s2b3 }, new[] { row.NextCell(), row.NextCell(), row.NextCell(), row.NextCell() });

        // Only partial usage: it is listed (four addresses at most) and cycled, from its first cell again.
        var partial = Enumerable.Range(1, 5).Select(r => Cell("S1", r, 1)).ToList();
        row.SetUsage(null!, partial, "S1");
        Assert.Equal("по разбивке → A1, A2, A3, A4 и ещё 1", row.UsageText);
        // SetUsage restarts the cycle.
        Assert.Same(partial[0], row.NextCell());
    }

    [Fact]
    public void BlockNodeSplitsByGroupByAndIsRestoredFromTheSharedState()
    {
        var t = new Takeoff();
        void Door(string layer, string? width, int count)
        {
            // "~" carries the layer and "@W" an attribute; the "@" prefix is shown as "Атрибут".
            var props = new Dictionary<string, string> { ["~"] = layer };
            if (width != null) props["@W"] = width;
            t.AddBlock(new BlockItem("Door", props, count));
        }
        // W = 900 totals 1 + 2 = 3 across layers L1 and L2; the door without W counts under
        // "(пусто)".
        Door("L1", "900", 1); Door("L2", "900", 2); Door("L1", "800", 1); Door("L1", null, 1);
        var state = new Dictionary<string, string>();
        var seen = new List<SourceItem>();
        var key = SourceKey.Block("Door");
        static string[] Rows(BlockNode n) => n.Children.Select(c => c.Title + " " + c.Count).ToArray();

        // The state dictionary is shared, so a second node over the same key restores the grouping
        // chosen on the first.
        var node = new BlockNode(t, key, "Door", 5, state, seen.Add);
        // Index 0 is always the "no split" choice.
        Assert.Equal(new[] { "Не разбивать", "Атрибут W", "Слой" }, node.Props.Select(p => p.Name));
        node.GroupBy = node.Props[1];
        Assert.True(node.IsExpanded);
        Assert.Equal(new[] { "W = (пусто) 1", "W = 800 1", "W = 900 3" }, Rows(node));
        // Within W = 900 only the layer is left to split by.
        node.Children[2].GroupBy = node.Children[2].Props[1];

        var again = new BlockNode(t, key, "Door", 5, state, seen.Add);
        Assert.True(again.IsGrouped && again.IsExpanded);
        Assert.Equal(Rows(node), Rows(again));
        Assert.Equal(new[] { "Слой = L1 1", "Слой = L2 2" }, Rows(again.Children[2]));
        // Restoring reports the nested child items through the callback.
        Assert.Contains(again.Children[2].Children[1], seen);

        node.GroupBy = node.Props[0];
        Assert.False(node.IsExpanded || node.IsGrouped);
        Assert.Empty(node.Children);
        // Undoing the top-level split removes only its own entry; the nested W = 900 choice stays
        // in the state.
        Assert.Equal(new[] { "B|Door|@W=900" }, state.Keys);
    }
}
