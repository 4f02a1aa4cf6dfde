/*
 * Draws the desktop icon in code instead of loading an image file. It builds an Avalonia control
 * tree in memory and renders it to a 64×64 bitmap at 96 DPI, and the caller owns the returned
 * bitmap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garvora.Kds.Platform;

/// <summary>
/// Иконка для рабочего стола: оранжевая плитка с буквой «K», отрисованная в растр 64×64.
/// </summary>
public static class KdsIcon
{
    public static Bitmap Render()
    {
        var plate = new Border
        {
            Width = 64, Height = 64, CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(234, 88, 12)),
            Child = new TextBlock
            {
                Text = "K", FontSize = 40, FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The plate is never attached to a window, so it must be measured and arranged by hand;
        // otherwise it has no size and renders nothing.
        plate.Measure(new Size(64, 64));
        plate.Arrange(new Rect(0, 0, 64, 64));
        var bmp = new RenderTargetBitmap(new PixelSize(64, 64), new Vector(96, 96));
        bmp.Render(plate);
        return bmp;
    }
}
