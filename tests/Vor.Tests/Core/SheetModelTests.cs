/*
 * Tests SheetModel, which parses a spreadsheet XML workbook into styled cells placed on a sheet.
 * Doc wraps style and table fragments in the workbook namespace. The tests cover style inheritance
 * from a parent and from Default, column and row sizes with Index, Span, Hidden and an offset,
 * merged cells resolving to their top-left owner, and editing through Add and Set.
 */
using System.Xml;
using Vor.Core;
using Xunit;

namespace Vor.Tests.Core;

public class SheetModelTests
{
    static string Doc(string styles, string table) =>
        "<Workbook xmlns='urn:schemas-microsoft-com:office:spreadsheet' xmlns:ss='urn:schemas-microsoft-com:office:spreadsheet'>"
        + "<Styles>" + styles + "</Styles><Worksheet><Table " + table + "</Table></Worksheet></Workbook>";

    [Fact]
    public void StylesInheritFromParentAndDefaultWithoutChangingThem()
    {
        // Style c inherits from b, and b from Default. d overrides the fill and font colour.
        // 'nope' is unknown, and x and y name each other as parent, a cycle that must still
        // resolve.
        var m = SheetModel.Parse(Doc(
            "<Style ss:ID='Default'><Font ss:FontName='Arial' ss:Size='10'/><Interior ss:Color='#ffff00' ss:Pattern='Solid'/></Style>"
            + "<Style ss:ID='b'><Font ss:Bold='1' ss:Underline='Single'/><Borders><Border ss:Position='Bottom' ss:LineStyle='Double'/>"
            + "<Border ss:Position='Left' ss:LineStyle='Dash' ss:Weight='0'/><Border ss:Position='Top' ss:LineStyle='None' ss:Weight='3'/></Borders></Style>"
            + "<Style ss:ID='c' ss:Parent='b'><Interior ss:Pattern='None'/><Alignment ss:Horizontal='Center'/><Font ss:Bold='0' ss:Color='#abc'/></Style>"
            + "<Style ss:ID='d' ss:Parent='b'><Interior ss:Color='red'/><Font ss:Color='#00ff00'/><NumberFormat ss:Format='0.00'/></Style>"
            + "<Style ss:ID='x' ss:Parent='y'/><Style ss:ID='y' ss:Parent='x'/>",
            "><Row ss:StyleID='c'><Cell/><Cell ss:StyleID='d'/><Cell ss:StyleID='nope'/><Cell ss:StyleID='x'/></Row><Row><Cell ss:StyleID='b'/></Row>"),
            1, 1, 2, 4);

        var def = m.DefaultStyle;
        // Colours come back in upper case, and VAlign is Bottom when no alignment is given.
        Assert.Equal(("Arial", 10.0, "#FFFF00", "Bottom"), (def.FontName, def.FontSize, def.Fill, def.VAlign));
        var c = m.Cell(1, 1)!.Style;
        // Cell 1,1 has no style of its own and uses its row's style c. c turns Bold off but keeps
        // b's underline, Pattern None clears the inherited yellow fill, and the three-digit '#abc'
        // gives no font colour.
        Assert.Equal((false, true, null, "Center", "Arial", null), (c.Bold, c.Underline, c.Fill, c.HAlign, c.FontName, c.FontColor));
        // b's double bottom border reads as weight 2.25 in black.
        Assert.Equal((2.25, true, "#000000"), (c.Bottom.Weight, c.Bottom.Double, c.Bottom.Color));
        var d = m.Cell(1, 2)!.Style;
        Assert.Equal((true, "#FFFF00", "#00FF00", "0.00"), (d.Bold, d.Fill, d.FontColor, d.NumberFormat));
        // An unknown style id on the cell gives the very same Default instance, not the row's
        // style.
        Assert.Same(def, m.Cell(1, 3)!.Style);
        // The x/y cycle still ends at Default's font.
        Assert.Equal("Arial", m.Cell(1, 4)!.Style.FontName);
        var b = m.Cell(2, 1)!.Style;
        // Resolving c and d from b left b unchanged: it is still bold with the inherited fill.
        Assert.Equal((true, "#FFFF00"), (b.Bold, b.Fill));
        // A dash with weight 0 gets weight 0.5 and is marked dashed. A top border with LineStyle
        // None stays unset despite weight 3.
        Assert.Equal((0.5, true, false), (b.Left.Weight, b.Left.Dashed, b.Left.Double));
        Assert.False(b.Top.IsSet);
    }

    [Fact]
    public void ColumnsAndRowsFollowIndexSpanHiddenAndOffset()
    {
        var m = SheetModel.Parse(Doc("", "ss:ExpandedRowCount='5' ss:DefaultRowHeight='12.5' ss:DefaultColumnWidth='40'>"
            + "<Column ss:Width='10'/><Column ss:Index='3' ss:Span='1' ss:Width='20'/><Column ss:Hidden='1' ss:Width='99'/><Column ss:Index='9' ss:Width='7'/>"
            + "<Row ss:Height='30'/><Row ss:Index='3' ss:Span='1' ss:Hidden='1'/><Row><Cell><Data ss:Type='Number'>1</Data></Cell></Row>"),
            10, 3, 2, 6);

        Assert.Equal((10, 14, 3, 8), (m.FirstRow, m.LastRow, m.FirstCol, m.LastCol));
        // Table column 1 lands on sheet column 3. Column 3 is 10 wide and column 4 takes the
        // default 40. Index 3 with Span 1 makes columns 5 and 6 20 wide. Hidden column 7 is 0
        // despite its width, column 8 takes the default, and column 2 and column 9, past the last
        // column, are 0.
        Assert.Equal(new[] { 0.0, 10, 40, 20, 20, 0, 40, 0 }, Enumerable.Range(2, 8).Select(m.ColWidth));
        // Table row 1 lands on sheet row 10, which is 30 high. Row 11 takes the default 12.5, and
        // Index 3 with Span 1 hides rows 12 and 13. Row 14 holds the cell, and rows 9 and 15 fall
        // outside.
        Assert.Equal(new[] { 0.0, 30, 12.5, 0, 0, 12.5, 0 }, Enumerable.Range(9, 7).Select(m.RowHeight));
        Assert.NotNull(m.Cell(14, 3));
        Assert.True(m.InRange(14, 8));
        Assert.False(m.InRange(15, 8));
    }

    [Fact]
    public void CellsReadDataAndMergesResolveToTheirOwner()
    {
        // The first cell spans 2 more columns and 1 more row, covering rows 1–2 and columns 1–3,
        // so the next cell lands in column 4. Two cells claim column 7, and the later one wins,
        // leaving four cells in all.
        var m = SheetModel.Parse(Doc("", "><Row><Cell ss:MergeAcross='2' ss:MergeDown='1'><Data ss:Type='String'>T</Data></Cell>"
            + "<Cell ss:Formula='=1+1'><Data ss:Type='Number'>2</Data></Cell><Cell ss:Index='6'><Data>x</Data></Cell>"
            + "<Cell ss:Index='7'><Data>y</Data></Cell><Cell ss:Index='7'><Data ss:Type='Number'>5</Data></Cell></Row>"), 1, 1, 1, 1);

        var top = m.Cell(1, 1)!;
        Assert.Equal(("String", "T", 2, 1), (top.Type, top.Text, top.MergeAcross, top.MergeDown));
        // Covered positions hold no cell of their own, but Owner maps them to the top-left cell.
        // Position 2,4 is outside the merge and empty.
        Assert.Same(top, m.Owner(2, 3));
        Assert.Same(top, m.Owner(1, 1));
        Assert.Null(m.Cell(2, 3));
        Assert.Null(m.Owner(2, 4));
        var f = m.Owner(1, 4)!;
        // A formula cell keeps its cached number as Raw and has no Text.
        Assert.Equal((true, true, "2", null), (f.HasFormula, f.IsNumber, f.Raw, f.Text));
        // Data without a Type is read as String.
        Assert.Equal(("String", "x"), (m.Cell(1, 6)!.Type, m.Cell(1, 6)!.Text));
        Assert.Equal("5", m.Cell(1, 7)!.Raw);
        Assert.Equal(4, m.Cells.Count());
    }

    [Fact]
    public void AddKeepsExistingCellAndSetWritesNumberDroppingFormula()
    {
        var m = SheetModel.Parse(Doc("", "><Row><Cell ss:Formula='=A2'><Data ss:Type='String'>a</Data></Cell></Row>"), 1, 1, 1, 1);
        var old = m.Cell(1, 1)!;
        // Add returns an existing cell instead of replacing it, and a new cell gets the default
        // style.
        Assert.Same(old, m.Add(1, 1));
        var added = m.Add(9, 9);
        Assert.Same(m.DefaultStyle, added.Style);
        Assert.Same(added, m.Add(9, 9));
        // Set turns the cell into a number: Raw holds the invariant '1.5', Text keeps the given
        // '1,5', and the formula is removed.
        Assert.Same(old, m.Set(1, 1, 1.5, "1,5"));
        Assert.Equal(("Number", "1.5", "1,5", null), (old.Type, old.Raw, old.Text, old.Formula));
        // Malformed XML throws XmlException rather than producing an empty model.
        Assert.Throws<XmlException>(() => SheetModel.Parse("<Workbook", 1, 1, 1, 1));
    }
}
