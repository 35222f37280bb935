/*
 * Tests BindingSet persistence and lookup. Every Binding field must survive an XML round trip
 * written under a comma-decimal culture. Unreadable or foreign XML must yield an empty set instead
 * of throwing. Bad attributes fall back to defaults, and invalid or repeated sources are dropped.
 * NewId and Find treat ids without regard to case.
 */
using System.Globalization;
using Vor.Core;
using Xunit;
using static System.Collections.Generic.KeyValuePair;

namespace Vor.Tests.Core;

public class BindingSetTests
{
    [Fact]
    public void XmlRoundTripKeepsEveryFieldInAnyCulture()
    {
        var set = new BindingSet();
        // The first binding fills every field, including a Factor of 0.1 + 0.2, which is not
        // exactly 0.3 in binary, so the round trip passes only if the double is written at full
        // precision.
        set.Items.Add(new Binding
        {
            Id = "PrilaRel_VOR_1", Factor = 0.1 + 0.2, Digits = 3, LastValue = 1234.5678,
            Updated = new DateTime(2024, 5, 6, 7, 8, 9), Drawing = "План.dwg", Sheet = "Итоги", Address = "D27",
            Sources = { SourceKey.Area("L|1"), SourceKey.Block("Дверь", new[] { Create("@W", "9=0") }) },
        });
        // This binding sets only Id and one source, so reading it back shows the defaults: Factor
        // 1.0, Digits 2, and null LastValue, Updated, Drawing, Sheet and Address.
        set.Items.Add(new Binding { Id = "PrilaRel_VOR_2", Sources = { SourceKey.Length("x") } });

        var culture = CultureInfo.CurrentCulture;
        string xml;
        // ToXml runs under ru-RU, whose decimal separator is a comma, and the finally block
        // restores the culture even if ToXml throws. FromXml then runs under the original culture,
        // so culture-dependent number text would not read back.
        try { CultureInfo.CurrentCulture = new CultureInfo("ru-RU"); xml = set.ToXml(); }
        finally { CultureInfo.CurrentCulture = culture; }
        var back = BindingSet.FromXml(xml);

        Assert.Equal(2, back.Items.Count);
        var a = back.Items[0];
        Assert.Equal(("PrilaRel_VOR_1", 0.1 + 0.2, 3, (double?)1234.5678), (a.Id, a.Factor, a.Digits, a.LastValue));
        Assert.Equal((DateTime?)new DateTime(2024, 5, 6, 7, 8, 9), a.Updated);
        Assert.Equal(("План.dwg", "Итоги", "D27"), (a.Drawing, a.Sheet, a.Address));
        // Source lists compare element by element with SourceKey equality.
        Assert.Equal(set.Items[0].Sources, a.Sources);
        // The value contains '=', which the stored form must keep distinct from the key/value
        // separator.
        Assert.Equal("9=0", a.Sources[1].Filter[0].Value);
        var b = back.Items[1];
        Assert.Equal((1.0, 2), (b.Factor, b.Digits));
        Assert.Null(b.LastValue);
        Assert.Null(b.Updated);
        Assert.Null(b.Drawing ?? b.Sheet ?? b.Address);
    }

    /// <summary>
    /// Empty text, truncated markup, a root in another namespace and a root with a different local
    /// name all give an empty set rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("<vor")]
    [InlineData("<vor xmlns='urn:other' xmlns:v='urn:prilarel:vor:1'><v:b id='I'><v:s>A|L</v:s></v:b></vor>")]
    [InlineData("<vorx xmlns='urn:prilarel:vor:1'><b id='I'><s>A|L</s></b></vorx>")]
    public void BrokenOrForeignXmlGivesEmptySet(string xml) => Assert.Empty(BindingSet.FromXml(xml).Items);

    [Fact]
    public void FromXmlFallsBackOnBadAttributesAndDropsBadOrRepeatedSources()
    {
        // I1 has non-numeric factor, digits and last, so they fall back to 1, 2 and null. 'A|l1'
        // repeats 'A|L1' apart from case and is dropped, and 'bad' does not parse. The second b
        // has no id and the third has no valid source, so neither appears.
        var set = BindingSet.FromXml("<vor xmlns='urn:prilarel:vor:1'>"
            + "<b id='I1' factor='x' digits='y' last='z'><s>A|L1</s><s>A|l1</s><s>bad</s><s>B|D|@W=1</s></b>"
            + "<b><s>A|L</s></b><b id='I3'><s>bad</s></b></vor>");
        var b = Assert.Single(set.Items);
        Assert.Equal(("I1", 1.0, 2), (b.Id, b.Factor, b.Digits));
        Assert.Null(b.LastValue);
        // With LastValue null, IsSameValue is false even for 0.
        Assert.False(b.IsSameValue(0));
        Assert.Equal(new[] { SourceKey.Area("L1"), SourceKey.Block("D", new[] { Create("@W", "1") }) }, b.Sources);
        // The first spelling kept wins, so the name stays 'L1'.
        Assert.Equal("L1", b.Sources[0].Name);
    }

    [Fact]
    public void NewIdTakesLowestFreeNumberAndFindIgnoresCase()
    {
        var set = new BindingSet();
        var first = new Binding { Id = "PrilaRel_VOR_1" };
        set.Items.Add(first);
        set.Items.Add(new Binding { Id = "prilarel_vor_3" });
        set.Items.Add(new Binding { Id = "PRILAREL_VOR_1" });
        // Numbers 1 (twice, in different case) and 3 are taken, so the lowest free one is 2.
        // Passing that id as extra reserved moves on to 4.
        Assert.Equal("PrilaRel_VOR_2", set.NewId());
        Assert.Equal("PrilaRel_VOR_4", set.NewId(new[] { "PrilaRel_VOR_2" }));
        Assert.Same(first, set.Find("prilarel_VOR_1"));
        Assert.Null(set.Find("PrilaRel_VOR_2"));
    }
}
