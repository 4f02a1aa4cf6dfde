/*
 * Checks RailPanel layout: with a 300 minimum column width it fits as many columns as the width
 * allows, cells share the width, and each row is as tall as its tallest card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Kds.Ui;

namespace Garvora.Kds.Tests.Ui;

public class RailPanelTests
{
    [AvaloniaFact]
    public void RowsTakeTheirTallestCardAndCellsShareTheWidth()
    {
        var panel = new RailPanel { MinColumnWidth = 300 };
        foreach (var h in new[] { 100.0, 40, 60, 80 })
            panel.Children.Add(new Border { Height = h });

        panel.Measure(new Size(1000, double.PositiveInfinity));
        panel.Arrange(new Rect(0, 0, 1000, panel.DesiredSize.Height));

        // 1000 wide holds 3 columns of (1000 - 24) / 3; the fourth card opens a second row.
        Assert.Equal(100 + RailPanel.Spacing + 80, panel.DesiredSize.Height);
        var cell = (1000 - 2 * RailPanel.Spacing) / 3;
        // Layout rounding puts each edge on a whole pixel.
        var second = panel.Children[1].Bounds;
        // With 12 spacing the cell is (1000 - 24) / 3 ≈ 325.33, so the second card starts near
        // 337.33; the tolerance covers layout rounding.
        Assert.Equal(cell + RailPanel.Spacing, second.X, 0.5);
        Assert.Equal(cell, second.Width, 1.0);
        // The 40-high card keeps its own height at the top of a row that is 100 high.
        Assert.Equal((0.0, 40.0), (second.Y, second.Height));
        // The fourth card starts the second row at x 0 and y 100 + 12.
        Assert.Equal(new Point(0, 100 + RailPanel.Spacing), panel.Children[3].Bounds.Position);
    }
}
