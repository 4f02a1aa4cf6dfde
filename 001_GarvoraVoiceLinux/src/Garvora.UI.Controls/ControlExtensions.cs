using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Garvora.UI.Controls;

/// <summary>The looks a plain control takes on: primary and icon buttons, text roles.</summary>
public static class ControlExtensions
{
    /// <summary>The main action: filled with the brand brush, white text.</summary>
    public static T Primary<T>(this T button) where T : Button
    {
        button.Classes.Add("primary");
        button.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Garvora.Brand.Brand.Brush"));
        button.Foreground = Brushes.White;
        return button;
    }

    /// <summary>A bare icon: no fill and no border until pointed at.</summary>
    public static T IconButton<T>(this T button) where T : Button
    {
        button.Classes.Add("icon");
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(6);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        return button;
    }

    /// <summary>Applies a text role (<c>Garvora.Text.Title</c>, <c>.Body</c>, ...): size, weight and brush from the theme.</summary>
    public static T TextRole<T>(this T text, string role) where T : TextBlock
    {
        text.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension(role));
        return text;
    }
}
