namespace Garvora.Kds.Logic;

/// <summary>Чистые числа рейлов.</summary>
public static class RailMath
{
    /// <summary>Столбцов в таймлайне.
    ///
    /// Фиксированный `N` отдаётся как есть. В режиме `Auto` число берётся от ширины области для карточек:
    /// сколько столбцов [minColumnWidth] помещаются с промежутками [spacing]; нет ширины — один столбец.</summary>
    public static int ColumnsFor(double width, int fixedColumns, double minColumnWidth, double spacing)
    {
        // Zero or a negative value means Auto.
        if (fixedColumns > 0)
        {
            return fixedColumns;
        }

        if (double.IsInfinity(width) || double.IsNaN(width) || width <= 0)
        {
            return 1;
        }

        // n columns need n-1 gaps, so the spacing is added to the width. Example: width 1000, min
        // 300, spacing 20 gives floor(1020/320) = 3.
        return Math.Max(1, (int)Math.Floor((width + spacing) / (minColumnWidth + spacing)));
    }
}
