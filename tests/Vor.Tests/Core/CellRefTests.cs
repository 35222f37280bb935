/*
 * Tests CellRef parsing and formatting of A1-style references with an optional quoted sheet name,
 * including the bijective base-26 column letters.
 */
using Vor.Core;
using Xunit;

namespace Vor.Tests.Core;

public class CellRefTests
{
    /// <summary>
    /// A doubled quote in a quoted sheet name is unescaped, and a leading '=' and '$' anchors are
    /// skipped. Column letters ignore case (ab = 28). Only the last '!' separates the sheet, so
    /// 'a!b!C3' keeps the sheet 'a!b'.
    /// </summary>
    [Theory]
    [InlineData("Итоги!$D$27", "Итоги", 27, 4)]
    [InlineData("='It''s'!ab12", "It's", 12, 28)]
    [InlineData("a!b!C3", "a!b", 3, 3)]
    [InlineData(" $d5 ", null, 5, 4)]
    public void TryParseReadsSheetRowAndColumn(string text, string? sheet, int row, int col)
    {
        Assert.True(CellRef.TryParse(text, out var s, out var r, out var c));
        Assert.Equal((sheet, row, col), (s, r, c));
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("D")]
    [InlineData("27")]
    [InlineData("D0")]
    [InlineData("D+1")]
    [InlineData("Ж5")]
    public void TryParseRejectsNonCellText(string text) => Assert.False(CellRef.TryParse(text, out _, out _, out _));

    [Fact]
    public void ColumnIsBijectiveBase26AndRefersToQuotesSheet()
    {
        // Column 0 gives an empty string. Because there is no zero digit, 26 is Z and 27 is AA,
        // and 702 = 26×26 + 26 is ZZ.
        Assert.Equal(new[] { "", "A", "Z", "AA", "AZ", "ZZ", "AAA" }, new[] { 0, 1, 26, 27, 52, 702, 703 }.Select(CellRef.Column));
        var r = CellRef.RefersTo("It's", 27, 4);
        Assert.Equal("='It''s'!$D$27", r);
        Assert.True(CellRef.TryParse(r, out var s, out var row, out var col));
        Assert.Equal(("It's", 27, 4), (s, row, col));
        // A null sheet is written as an empty quoted name.
        Assert.Equal("=''!$A$1", CellRef.RefersTo(null!, 1, 1));
        Assert.Equal("AB12", CellRef.Address(12, 28));
    }
}
