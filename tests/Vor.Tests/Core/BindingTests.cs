/*
 * Tests Binding arithmetic and presentation. Compute sums each source's takeoff value, multiplies
 * by Factor and rounds to Digits. Round, IsSameValue, Describe, Unit and DefaultDigits are checked
 * at their edge values.
 */
using Vor.Core;
using Xunit;
using static System.Collections.Generic.KeyValuePair;

namespace Vor.Tests.Core;

public class BindingTests
{
    [Fact]
    public void ComputeSumsSourcesTimesFactorRoundedToDigits()
    {
        var t = new Takeoff();
        t.AddArea("A", 10.004);
        t.AddHatch("H", 2);
        var b = new Binding { Factor = 1.5, Digits = 2, Sources = { SourceKey.Area("a"), SourceKey.Hatch("H"), SourceKey.Area("none") } };
        // Area 'a' matches layer 'A' regardless of case: (10.004 + 2) × 1.5 = 18.006, which rounds
        // to 18.01 at 2 digits and 18 at 0. The absent 'none' adds nothing to the sum, but Missing
        // reports it.
        Assert.Equal(18.01, b.Compute(t));
        b.Digits = 0;
        Assert.Equal(18, b.Compute(t));
        Assert.Equal(new[] { SourceKey.Area("none") }, b.Missing(t));
    }

    [Fact]
    public void RoundClampsDigitsAndRoundsMidpointAwayFromZero()
    {
        Assert.Equal(3, Binding.Round(2.5, 0));
        Assert.Equal(-3, Binding.Round(-2.5, 0));
        // 0.125 is exactly representable, so the away-from-zero midpoint rule gives 0.13, not the
        // banker's 0.12.
        Assert.Equal(0.13, Binding.Round(0.125, 2));
        // A negative digit count acts as 0, so 1.5 becomes 2. Twenty digits is capped, so the
        // trailing digits are cut and 1.123456789 is left.
        Assert.Equal(2, Binding.Round(1.5, -1));
        Assert.Equal(1.123456789, Binding.Round(1.12345678901234, 20), 14);
    }

    [Fact]
    public void IsSameValueUsesRelativeToleranceAndNeedsLastValue()
    {
        Assert.False(new Binding().IsSameValue(0));
        var big = new Binding { LastValue = 1e6 };
        // The tolerance is relative: a difference of 1e-4 on 1e6 counts as the same value, while
        // 1e-2 does not.
        Assert.True(big.IsSameValue(1e6 + 1e-4));
        Assert.False(big.IsSameValue(1e6 + 1e-2));
        var small = new Binding { LastValue = 0 };
        // Near zero an absolute floor applies, which the test places between 5e-10 and 2e-9.
        Assert.True(small.IsSameValue(5e-10));
        Assert.False(small.IsSameValue(2e-9));
    }

    [Fact]
    public void DescribeListsTitlesAndShowsFactorOtherThanOne()
    {
        var b = new Binding { Sources = { SourceKey.Area("A"), SourceKey.Block("D", new[] { Create("@W", "900"), Create("#T", "") }) } };
        Assert.Equal("Площадь контуров: A + Блоки: D (T = пусто; W = 900)", b.Describe());
        // A factor within 1e-13 of 1 counts as one and is not shown. A factor of 1.5 is appended
        // as ' × 1,5' with a comma. Filters are listed in key order with their prefixes stripped,
        // and an empty value is shown as a word.
        b.Factor = 1 + 1e-13;
        Assert.Equal("Площадь контуров: A + Блоки: D (T = пусто; W = 900)", b.Describe());
        b.Factor = 1.5;
        Assert.EndsWith("W = 900) × 1,5", b.Describe());
    }

    [Fact]
    public void UnitAndDefaultDigitsFollowSourceKinds()
    {
        Assert.Equal("", new Binding().Unit);
        // The unit is shared only when all sources agree. Areas and hatches both give square
        // metres, while mixing area with length, or having no sources, gives an empty unit.
        // DefaultDigits is 0 only when every source is a block.
        Assert.Equal("м²", new Binding { Sources = { SourceKey.Area("A"), SourceKey.Hatch("H") } }.Unit);
        Assert.Equal("", new Binding { Sources = { SourceKey.Area("A"), SourceKey.Length("L") } }.Unit);
        Assert.Equal("м", new Binding { Sources = { SourceKey.Length("L") } }.Unit);
        Assert.Equal("шт", new Binding { Sources = { SourceKey.Block("D") } }.Unit);
        Assert.Equal(0, Binding.DefaultDigits(new[] { SourceKey.Block("D"), SourceKey.Block("E") }));
        Assert.Equal(2, Binding.DefaultDigits(new[] { SourceKey.Block("D"), SourceKey.Area("A") }));
    }
}
