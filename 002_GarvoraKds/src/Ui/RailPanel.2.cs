using Avalonia;
using Avalonia.Controls;

namespace Garvora.Kds.Ui;

/// <summary>
/// Fixed-column grid with UNIFORM cell width and per-row-height
/// cells. <see cref="Avalonia.Controls.WrapPanel"/> can do
/// fixed-column layout, but all children get the SAME height — in
/// the kitchen grid that meant a 2-line note inside ANY card
/// stretched every card's height, so non-note cards showed blank
/// space after their footer. This places cells at
/// <c>(column, row-packed-y)</c>: each row is exactly as tall as
/// that row's tallest cell, different-height cards coexist, and
/// the only blank space is the unavoidable bottom of a row that
/// has a short card next to a tall one.
///
/// Measure and Arrange do one pass per child with no allocations.
/// </summary>
public sealed class RailPanel : Panel
{
    /// <summary>
    /// Spacing is used as both the column gap and the row gap, and ColumnsFor receives it so the
    /// column count allows for the gaps.
    /// </summary>
    public const double Spacing = 12;

    /// <summary>
    /// Minimum readable column width; defaults to <c>300</c>.
    /// </summary>
    public double MinColumnWidth { get; set; } = 300;

    public int Columns { get; set; }

    /// <summary>
    /// Columns that fit <paramref name="width"/>, using the shared
    /// formula so tests exercise the real calculation.
    /// </summary>
    public static int ColumnsFor(double width, int fixedColumns, double minColumnWidth) =>
        Garvora.Kds.Logic.RailMath.ColumnsFor(width, fixedColumns, minColumnWidth, Spacing);

    /// <summary>
    /// Example: width 1000 with 3 columns gives (1000 - 24) / 3 ≈ 325.3. The result is floored at 0
    /// when the gaps alone exceed the width. cols must be at least 1, because i % cols below throws
    /// on 0.
    /// </summary>
    private static double CellWidth(double width, int cols) =>
        Math.Max(0, (width - (Spacing * (cols - 1))) / cols);

    protected override Size MeasureOverride(Size available)
    {
        // With an unbounded width, such as inside a horizontal scroller, measure as a single
        // column of MinColumnWidth.
        var avail = double.IsInfinity(available.Width) ? MinColumnWidth : available.Width;
        var cols = ColumnsFor(avail, Columns, MinColumnWidth);
        var cw = CellWidth(avail, cols);
        double y = 0, rowH = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            // Unbounded height makes DesiredSize the card's natural height, which both the row
            // height and Arrange rely on.
            child.Measure(new Size(cw, double.PositiveInfinity));
            rowH = Math.Max(rowH, child.DesiredSize.Height);
            if ((i % cols) == cols - 1 || i == Children.Count - 1)
            {
                // Close the row (also closes the partial LAST
                // row, or a card's height would be lost).
                y += rowH + (y > 0 ? Spacing : 0);
                rowH = 0;
            }
        }

        return new Size(avail, y);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Columns are recomputed from the final width, which can differ from the width used in
        // measure.
        var cols = ColumnsFor(final.Width, Columns, MinColumnWidth);
        var cw = CellWidth(final.Width, cols);
        double y = 0;
        for (var start = 0; start < Children.Count; start += cols)
        {
            var end = Math.Min(start + cols, Children.Count);
            double rowH = 0;
            for (var i = start; i < end; i++)
            {
                rowH = Math.Max(rowH, Children[i].DesiredSize.Height);
            }

            for (var i = start; i < end; i++)
            {
                // Each card keeps its own desired height rather than the row's, so short cards are
                // not stretched. Column 2 of the 325.3 example sits at x ≈ 674.7.
                Children[i].Arrange(new Rect(
                    (i - start) * (cw + Spacing),
                    y,
                    cw,
                    Children[i].DesiredSize.Height));
            }

            // Next row at this row's TALLEST height + spacing: a
            // short card next to a tall one leaves the rest of
            // its row as space, and no more.
            y += rowH + Spacing;
        }

        return final;
    }
}
