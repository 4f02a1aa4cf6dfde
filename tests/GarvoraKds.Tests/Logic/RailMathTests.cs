using Garvora.Kds.Logic;

namespace Garvora.Kds.Tests.Logic;

public class RailMathTests
{
    [Fact]
    public void FixedColumnsWinAndAutoFitsTheWidthWithItsGaps()
    {
        Assert.Equal(4, RailMath.ColumnsFor(100, 4, 300, 12));
        // floor((1000 + 20) / (300 + 20)) = 3
        Assert.Equal(3, RailMath.ColumnsFor(1000, 0, 300, 20));
        // A width that holds one column only, and no width at all, both give one column.
        Assert.Equal(1, RailMath.ColumnsFor(200, 0, 300, 12));
        Assert.Equal(1, RailMath.ColumnsFor(double.PositiveInfinity, 0, 300, 12));
        Assert.Equal(1, RailMath.ColumnsFor(double.NaN, 0, 300, 12));
    }
}
