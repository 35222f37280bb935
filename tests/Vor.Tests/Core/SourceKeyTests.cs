/*
 * Tests SourceKey. A key is a kind letter, a name and, for blocks, optional key=value filters,
 * joined with '|'. The tests cover escaping in Serialize and Parse, rejection of malformed text,
 * the equality rules, and With, which returns a new key.
 */
using Vor.Core;
using Xunit;
using static System.Collections.Generic.KeyValuePair;

namespace Vor.Tests.Core;

public class SourceKeyTests
{
    [Fact]
    public void SerializeEscapesAndParseRestores()
    {
        var k = SourceKey.Block(@"a|b\c=", new[] { Create("@W", "9=0|x"), Create(@"#k\", "") });
        var s = k.Serialize();
        // Backslash, pipe and '=' are escaped with a backslash in the name, keys and values. The
        // filters are written in key order, '#k\\' before '@W'.
        Assert.Equal(@"B|a\|b\\c\=|#k\\=|@W=9\=0\|x", s);
        var p = SourceKey.Parse(s)!;
        Assert.Equal(k, p);
        Assert.Equal(k.Name, p.Name);
        Assert.Equal(k.Filter, p.Filter);

        // Only the first '=' splits key from value, so the value keeps 'v=w'. A trailing lone
        // backslash stays literal. Filters on an area key are discarded.
        Assert.Equal("v=w", SourceKey.Parse("B|D|k=v=w")!.Filter[0].Value);
        var trailing = SourceKey.Parse(@"L|a\")!;
        Assert.Equal((SourceKind.Length, @"a\"), (trailing.Kind, trailing.Name));
        var area = SourceKey.Parse("A|L1|x=1")!;
        Assert.Equal(SourceKind.Area, area.Kind);
        Assert.Empty(area.Filter);
        Assert.Equal("H|L1", SourceKey.Hatch("L1").Serialize());
    }

    /// <summary>
    /// Rejected are empty text, a kind with no name, an unknown or two-letter kind, a filter
    /// without '=', and a filter whose only '=' is escaped.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("B")]
    [InlineData("X|n")]
    [InlineData("AB|n")]
    [InlineData("B|n|noeq")]
    [InlineData(@"B|n|k\=v")]
    public void ParseRejectsMalformedText(string text) => Assert.Null(SourceKey.Parse(text));

    [Fact]
    public void EqualityIgnoresNameCaseAndFilterOrderButNotFilterCase()
    {
        // Names compare without regard to case and have matching hash codes, while kinds must
        // match. An area key built with a filter drops it.
        Assert.Equal(SourceKey.Area("L1"), SourceKey.Area("l1"));
        Assert.Equal(SourceKey.Area("L1").GetHashCode(), SourceKey.Area("l1").GetHashCode());
        Assert.NotEqual(SourceKey.Area("L1"), SourceKey.Hatch("L1"));
        Assert.Equal(SourceKey.Area("L"), new SourceKey(SourceKind.Area, "L", new[] { Create("x", "1") }));

        // Filter order does not matter, and for a repeated key the later value wins (a=0, then
        // a=1, gives 1). So a and b are equal, and the set holds only two keys.
        var a = SourceKey.Block("D", new[] { Create("b", "2"), Create("a", "1") });
        var b = SourceKey.Block("d", new[] { Create("a", "0"), Create("b", "2"), Create("a", "1") });
        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.Equal(2, new HashSet<SourceKey> { a, b, SourceKey.Area("L1"), SourceKey.Area("l1") }.Count);

        // Filter keys and values are case-sensitive, and a filtered key never equals an unfiltered
        // one.
        Assert.NotEqual(SourceKey.Block("D", new[] { Create("a", "X") }), SourceKey.Block("D", new[] { Create("a", "x") }));
        Assert.NotEqual(SourceKey.Block("D", new[] { Create("A", "1") }), SourceKey.Block("D", new[] { Create("a", "1") }));
        Assert.NotEqual(SourceKey.Block("D", new[] { Create("a", "1") }), SourceKey.Block("D"));
        Assert.False(SourceKey.Block("D").Equals((object)"D"));
        Assert.False(SourceKey.Block("D").Equals(null));
    }

    [Fact]
    public void WithReplacesPropertyKeepsOrderAndLeavesOriginal()
    {
        var k = SourceKey.Block("D", new[] { Create("@W", "1") });
        // With replaces @W and adds #T, storing null as empty. The original k keeps @W=1.
        var w = k.With("@W", "2").With("#T", null!);
        Assert.Equal(new[] { Create("#T", ""), Create("@W", "2") }, w.Filter);
        Assert.Equal("1", k.Filter.Single().Value);
        Assert.Equal("Блоки: D (T = пусто; W = 2)", w.Title);
        Assert.Empty(SourceKey.Area("L").With("x", "1").Filter);
    }
}
