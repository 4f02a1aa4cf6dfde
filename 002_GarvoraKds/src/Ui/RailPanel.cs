using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Kds.Logic;

namespace Garvora.Kds.Ui;

// Two-layer grid (cards fill a band, bands stack) using the SAME column
// rule as <see cref="RailMath"/>. Plain StackPanel+WrapPanel probes the
// bands with unbounded width, so column resolution collapsed to 1 and
// the rail lay out as one tall column.
/// <summary>
/// Fixed-column grid with UNIFORM cell width and per-row-height
/// cells: each row is exactly as tall as that row's tallest cell, so
/// different-height cards coexist, and the only blank space is the
/// unavoidable bottom of a row that has a short card next to a tall one.
/// </summary>
public sealed class RailPanel : Panel
{
    public int Columns { get; set; }
    public double MinColumnWidth { get; set; } = 300;
    public const double Spacing = 12;

    public static int ColumnsFor(double width, int fixedColumns, double minColumnWidth) =>
        RailMath.ColumnsFor(width, fixedColumns, minColumnWidth, Spacing);

    /// <summary>
    /// Width left for cells after the gaps, split evenly: 1000 wide at 3 columns gives (1000 - 24)
    /// / 3 ≈ 325.3. It is clamped at 0 when the gaps alone exceed the width.
    /// </summary>
    private static double CellWidth(double width, int cols) =>
        Math.Max(0, (width - Spacing * (cols - 1)) / cols);

    protected override Size MeasureOverride(Size available)
    {
        // Under an unbounded width the panel measures as one minimum column wide instead of
        // reporting infinity.
        double width = double.IsInfinity(available.Width) ? MinColumnWidth : available.Width;
        int cols = ColumnsFor(width, Columns, MinColumnWidth);
        double cell = CellWidth(width, cols);
        double y = 0;
        double rowH = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            child.Measure(new Size(cell, double.PositiveInfinity));
            rowH = Math.Max(rowH, child.DesiredSize.Height);
            // A row closes on its last column or on the final child, so a short last row still
            // adds its height.
            if (i % cols == cols - 1 || i == Children.Count - 1)
            {
                y += rowH + (y > 0 ? Spacing : 0);
                rowH = 0;
            }
        }
        return new Size(width, y);
    }

    protected override Size ArrangeOverride(Size final)
    {
        int cols = ColumnsFor(final.Width, Columns, MinColumnWidth);
        double cell = CellWidth(final.Width, cols);
        double y = 0;
        for (int start = 0; start < Children.Count; start += cols)
        {
            int rowEnd = Math.Min(start + cols, Children.Count);
            double rowH = 0;
            for (int i = start; i < rowEnd; i++)
                rowH = Math.Max(rowH, Children[i].DesiredSize.Height);
            for (int i = start; i < rowEnd; i++)
            {
                // Each card keeps its own desired height and sits at the row's top, so shorter
                // cards leave space below them.
                Children[i].Arrange(new Rect((i - start) * (cell + Spacing), y,
                    cell, Children[i].DesiredSize.Height));
            }
            // The next row starts below this row's tallest card.
            y += rowH + Spacing;
        }
        return final;
    }
}
