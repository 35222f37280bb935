/*
 * Tests Contour geometry. SelfIntersects reports only strict crossings between sides, not touching
 * vertices. UnitScale maps drawing unit codes to metre factors.
 */
using Vor.Core;
using Xunit;

namespace Vor.Tests.Core;

public class ContourTests
{
    [Fact]
    public void SelfIntersectsOnlyWhenSidesCrossStrictly()
    {
        var bowtie = new[] { (0.0, 0.0), (1.0, 1.0), (1.0, 0.0), (0.0, 1.0) };
        Assert.True(Contour.SelfIntersects(bowtie));
        // With limit 3, the bowtie's crossing is not reported.
        Assert.False(Contour.SelfIntersects(bowtie, limit: 3));
        Assert.False(Contour.SelfIntersects(new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (0.0, 1.0) }));
        // Vertex (2,y) against side (0,0)-(4,0): crossing at y=-1, touching at y=0 (as a later and as an earlier side).
        Assert.True(Contour.SelfIntersects(new[] { (0.0, 0.0), (4.0, 0.0), (4.0, 4.0), (2.0, -1.0), (0.0, 4.0) }));
        Assert.False(Contour.SelfIntersects(new[] { (0.0, 0.0), (4.0, 0.0), (4.0, 4.0), (2.0, 0.0), (0.0, 4.0) }));
        // This is the same contour rotated so that the touching vertex comes before the side it
        // touches; touching still does not count.
        Assert.False(Contour.SelfIntersects(new[] { (4.0, 4.0), (2.0, 0.0), (0.0, 4.0), (0.0, 0.0), (4.0, 0.0) }));
    }

    [Fact]
    public void UnitScaleConvertsInsunitsToMetres()
    {
        // Each listed code maps to its metre factor, and code 0 gives 1.
        Assert.Equal(new[] { 0.0254, 0.3048, 0.001, 0.01, 1, 1000, 0.1, 1 },
            new[] { 1, 2, 4, 5, 6, 7, 14, 0 }.Select(Contour.UnitScale));
    }
}
