/*
 * Checks NaturalComparer ordering. Digit runs compare by numeric value, leading zeros are ignored
 * and letters ignore case. A prefix sorts first, and null equals the empty string.
 */
using Vor.Core;
using Xunit;

namespace Vor.Tests.Core;

public class NaturalComparerTests
{
    [Fact]
    public void ComparesDigitRunsAsNumbersAndLettersIgnoringCase()
    {
        var c = NaturalComparer.Instance;
        Assert.True(c.Compare("L2", "L10") < 0);
        Assert.True(c.Compare("L10", "L2") > 0);
        Assert.Equal(0, c.Compare("a01", "a1"));
        // '007' and '7' tie as numbers, so the following letters decide: b sorts after a.
        Assert.True(c.Compare("x007b", "x7a") > 0);
        // These twenty-digit runs are larger than a long can hold, yet they still compare by
        // value.
        Assert.True(c.Compare("x99999999999999999999", "x100000000000000000000") < 0);
        Assert.Equal(0, c.Compare("abc", "ABC"));
        Assert.True(c.Compare("ab", "abc") < 0);
        Assert.Equal(0, c.Compare(null, ""));
        Assert.True(c.Compare(null, "a") < 0);
        Assert.Equal(new[] { "L1", "L1a", "l2", "L10" }, new[] { "L10", "l2", "L1a", "L1" }.OrderBy(s => s, c));
    }
}
