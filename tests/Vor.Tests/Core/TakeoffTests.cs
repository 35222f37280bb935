/*
 * Tests Takeoff, which accumulates areas, lengths, hatches and block inserts per layer or block
 * name, converts them with a unit scale, and answers Value, Count and Has for a SourceKey.
 */
using Vor.Core;
using Xunit;

namespace Vor.Tests.Core;

public class TakeoffTests
{
    /// <summary>
    /// P builds a block's property map, and Door builds a 'door' block key with the given filter.
    /// </summary>
    static Dictionary<string, string> P(params (string Key, string Value)[] props) => props.ToDictionary(p => p.Key, p => p.Value);
    static SourceKey Door(params (string Key, string Value)[] filter) =>
        SourceKey.Block("door", filter.Select(f => KeyValuePair.Create(f.Key, f.Value)));

    [Fact]
    public void LayerSumsApplyScaleSkipNaNAndIgnoreLayerCase()
    {
        // Areas are taken by magnitude and scaled by 0.001 squared: (2,000,000 + 1,000,000) × 1e-6
        // = 3. The NaN entry raises Count but adds nothing. The null layer becomes '0', and its
        // infinite area adds nothing.
        var t = new Takeoff(0.001);
        t.AddArea("Wall", 2_000_000);
        t.AddArea("WALL", -1_000_000, suspicious: true);
        t.AddArea("wall", double.NaN);
        t.AddArea(null!, double.PositiveInfinity);
        t.AddLength("Wall", 3000);
        t.AddHatch("L10", 1e6);
        t.AddHatch("L2", 0);

        // Layers merge without regard to case, and the first spelling is kept.
        var wall = t.Areas.Single(a => a.Layer == "Wall");
        Assert.Equal((3, 1), (wall.Count, wall.Suspicious));
        Assert.Equal(3, t.Value(SourceKey.Area("wALL")), 9);
        Assert.Equal(3, t.Count(SourceKey.Area("wALL")));
        Assert.Equal(new[] { "0", "Wall" }, t.Areas.Select(a => a.Layer));
        Assert.Equal(0, t.Areas.First().Total);
        // Lengths scale linearly: 3000 × 0.001 = 3.
        Assert.Equal(3, t.Value(SourceKey.Length("WALL")), 9);
        Assert.Equal(0, t.Value(SourceKey.Hatch("Wall")));
        // Another kind's entry on the same layer does not count, while a hatch whose value is 0
        // still counts as present.
        Assert.False(t.Has(SourceKey.Hatch("Wall")));
        Assert.True(t.Has(SourceKey.Hatch("l2")));
        // Layers sort naturally, so L2 comes before L10.
        Assert.Equal(new[] { "L2", "L10" }, t.Hatches.Select(h => h.Layer));
        Assert.Equal(1, t.Value(SourceKey.Hatch("L10")), 9);

        // A scale of 0 or NaN falls back to 1.
        Assert.Equal(new[] { 1.0, 1.0 }, new[] { 0, double.NaN }.Select(s => new Takeoff(s).UnitScale));
    }

    [Fact]
    public void BlocksMatchNameIgnoringCaseAndFilterExactlyCountingMultiplicity()
    {
        var t = new Takeoff(0.001);
        // Multiplicity 0 counts as one insert, so the three spellings of door total 3 + 1 + 1 = 5.
        // A block with null props is kept and a null block is skipped, leaving four.
        t.AddBlock(new BlockItem("Door", P(("@W", "900")), 3));
        t.AddBlock(new BlockItem("DOOR", P(("@W", "800")), 0));
        t.AddBlock(new BlockItem("door", P(("#T", "x"))));
        t.AddBlock(new BlockItem("Win", null!));
        t.AddBlock(null!);

        Assert.Equal(4, t.Blocks.Count);
        Assert.Equal(5, t.Value(Door()));
        Assert.Equal(5, t.Count(Door()));
        Assert.Equal(3, t.Value(Door(("@W", "900"))));
        // An empty filter value matches the block that lacks @W.
        Assert.Equal(1, t.Value(Door(("@W", ""))));
        // Filter keys and values must match case exactly.
        Assert.False(t.Has(Door(("@w", "900"))));
        Assert.False(t.Has(Door(("#T", "X"))));
        // BlockNames groups names regardless of case, keeps the first spelling and sums
        // multiplicity.
        Assert.Equal(new[] { ("Door", 5), ("Win", 1) }, t.BlockNames);
    }

    [Fact]
    public void PropsOfOrdersAttributesThenOthersThenLayerAndGroupBySumsMultiplicity()
    {
        var t = new Takeoff();
        t.AddBlock(new BlockItem("D", P(("~", "A"), ("#T10", ""), ("@W", "900"), ("#T2", ""), ("@H", "1"), ("Z", "")), 2));
        t.AddBlock(new BlockItem("D", P(("@W", "1000"), ("@A2", ""))));
        t.AddBlock(new BlockItem("d", P(("@W", "800"))));
        t.AddBlock(new BlockItem("X", P(("@Z", "1"))));

        var all = SourceKey.Block("D");
        // PropsOf lists '@' keys first, then '#' keys, then other keys, with '~' last, each group
        // in natural order (#T2 before #T10). Block X is left out because its name differs.
        Assert.Equal(new[] { "@A2", "@H", "@W", "#T2", "#T10", "Z", "~" }, t.PropsOf(all));
        // Keys already in the filter are left out, and only matching blocks contribute, so @A2
        // from the 1000 block disappears.
        Assert.Equal(new[] { "@H", "#T2", "#T10", "Z", "~" }, t.PropsOf(all.With("@W", "900")));
        // GroupBy sums multiplicity per value in natural order. For @H, blocks without the key
        // group under '' (1 + 1), and the first block gives '1' with its multiplicity of 2.
        Assert.Equal(new[] { ("800", 1), ("900", 2), ("1000", 1) }, t.GroupBy(all, "@W"));
        Assert.Equal(new[] { ("", 2), ("1", 2) }, t.GroupBy(all, "@H"));
    }
}
