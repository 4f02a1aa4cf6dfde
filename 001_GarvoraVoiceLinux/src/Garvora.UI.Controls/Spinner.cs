using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace Garvora.UI.Controls;

/// <summary>A busy indicator: a quarter-less ring turning while the control is on screen.</summary>
public class Spinner : Control
{
    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<Spinner, IBrush?>(nameof(Stroke));

    readonly DispatcherTimer _timer;
    double _angle;

    static Spinner()
    {
        AffectsRender<Spinner>(StrokeProperty);
    }

    public Spinner()
    {
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) =>
        {
            _angle = (_angle + 12) % 360;
            InvalidateVisual();
        });
        // Turns only while attached, so a spinner left in a closed panel costs nothing.
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    /// <summary>The ring's brush; null uses the brand brush.</summary>
    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var size = Math.Min(Bounds.Width, Bounds.Height);
        if (size <= 0) return;
        var brush = Stroke
            ?? (this.TryFindResource("Garvora.Brand.Brand.Brush", out var b) ? b as IBrush : null)
            ?? Brushes.Gray;
        var thickness = Math.Max(2, size / 10);
        var radius = (size - thickness) / 2;
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);

        // A 270 degree arc starting at the current angle.
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            var start = _angle * Math.PI / 180;
            var end = start + 1.5 * Math.PI;
            g.BeginFigure(centre + new Vector(Math.Cos(start), Math.Sin(start)) * radius, false);
            g.ArcTo(centre + new Vector(Math.Cos(end), Math.Sin(end)) * radius, new Size(radius, radius), 0, true, SweepDirection.Clockwise);
            g.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(brush, thickness, lineCap: PenLineCap.Round), geometry);
    }
}
