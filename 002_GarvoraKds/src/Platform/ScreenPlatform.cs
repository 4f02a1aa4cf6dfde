using Avalonia.Controls;

namespace Garvora.Kds.Platform;

/// <summary>
/// Режим киоска для окна кухни: без рамки, поверх всех, во весь экран.
/// Выключение возвращает развёрнутое окно с рамкой.
/// </summary>
public static class ScreenPlatform
{
    public static void ApplyKiosk(Window w, bool on)
    {
        if (on)
        {
            w.WindowDecorations = WindowDecorations.None;
            w.Topmost = true;
            // Resizing stays on: off, it pins the size hints to the window's size, and a window manager
            // then keeps the full-screen window at that size. Full screen is set last, after the frame is off.
            w.WindowState = WindowState.FullScreen;
        }
        else
        {
            w.Topmost = false;
            w.WindowDecorations = WindowDecorations.Full;
            w.CanResize = true;
            // Leaving kiosk mode ends Maximized rather than Normal, so the framed window still
            // fills the screen.
            w.WindowState = WindowState.Maximized;
        }
    }
}
