using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Garvora.UI.Controls;
using Garvora.Kds.Repo;
using Garvora.Kds.Strings;

namespace Garvora.Kds.Ui;

/// <summary>
/// Small factories for the KDS surface: brushes from a <see cref="Color"/>, flat
/// controls with the correct testid/automation name, and layout gaps.
/// </summary>
public static class Kit
{
    /// <summary>Minimum touch target (48dp).</summary>
    public const double MinTouch = 48;

    public static readonly Color FocusRing = Color.FromUInt32(0xFF38BDF8);

    /// <summary>
    /// Each call returns a new immutable brush; comparing brushes by reference never matches.
    /// </summary>
    public static IBrush Brush(Color c) => new ImmutableSolidColorBrush(c);

    /// <summary>One <see cref="ControlTheme"/> for every KDS button: a bare
    /// <see cref="ContentPresenter"/> template bound to the button's own Background,
    /// BorderBrush, thickness, corner radius and padding, so the instance paint set in
    /// <see cref="Flat"/> is what reaches the screen. Applied via <see cref="StyledElement.Theme"/>.</summary>
    private static readonly ControlTheme FlatTheme = BuildFlatTheme();

    /// <summary>
    /// Replacing the whole template removes the default button chrome. Only the bindings below
    /// carry the instance's paint to the screen.
    /// </summary>
    private static ControlTheme BuildFlatTheme()
    {
        var theme = new ControlTheme(typeof(Button));
        // The presenter is registered under PART_ContentPresenter in the template scope so the
        // Button can find its content host.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<Button>((b, scope) => new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.ContentProperty] = b[!ContentControl.ContentProperty],
                [!ContentPresenter.ContentTemplateProperty] = b[!ContentControl.ContentTemplateProperty],
                [!ContentPresenter.BackgroundProperty] = b[!TemplatedControl.BackgroundProperty],
                [!ContentPresenter.BorderBrushProperty] = b[!TemplatedControl.BorderBrushProperty],
                [!ContentPresenter.BorderThicknessProperty] = b[!TemplatedControl.BorderThicknessProperty],
                [!ContentPresenter.CornerRadiusProperty] = b[!TemplatedControl.CornerRadiusProperty],
                [!ContentPresenter.PaddingProperty] = b[!TemplatedControl.PaddingProperty],
                [!ContentPresenter.HorizontalContentAlignmentProperty] = b[!ContentControl.HorizontalContentAlignmentProperty],
                [!ContentPresenter.VerticalContentAlignmentProperty] = b[!ContentControl.VerticalContentAlignmentProperty],
            }.RegisterInNameScope(scope))));
        // The click affordance the fluent theme gave a template-less Button:
        // hand cursor, plus dimming while pressed or disabled.
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        // Opacity is set on the template's presenter, not the button, so these states dim the
        // painted surface: 0.75 while pressed, 0.45 while disabled.
        theme.Children.Add(new Style(x => x.Nesting().Class(":pressed").Template().OfType<ContentPresenter>()) { Setters = { new Setter(Visual.OpacityProperty, 0.75) } });
        theme.Children.Add(new Style(x => x.Nesting().Class(":disabled").Template().OfType<ContentPresenter>()) { Setters = { new Setter(Visual.OpacityProperty, 0.45) } });
        return theme;
    }

    public static TextBlock Text(string text, Color color, double size, FontWeight? weight = null,
        bool wrap = false, bool ellipsis = false) => new()
        {
            Text = text, Foreground = Brush(color), FontSize = size,
            FontWeight = weight ?? FontWeight.Regular, VerticalAlignment = VerticalAlignment.Center,
            // Single-line by default; body copy opts into wrap.
            TextTrimming = ellipsis ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };

    /// <summary>
    /// With no border colour the thickness stays 0, whatever borderWidth is.
    /// </summary>
    public static Border Box(Control child, Color bg, double radius = 0, Color? border = null,
        double borderWidth = 1, Thickness? padding = null) => new UiaBorder
        {
            Child = child, Background = Brush(bg), CornerRadius = new CornerRadius(radius),
            BorderBrush = border is { } b ? Brush(b) : null,
            BorderThickness = border is null ? new Thickness(0) : new Thickness(borderWidth),
            Padding = padding ?? new Thickness(0),
        };

    /// <summary>Flat (tablet-large) button. <c>testId</c> + automation name always land — callers pass a localized
    /// <paramref name="a11y"/> label (the button's own text is used when <paramref name="content"/> is one).</summary>
    public static Button Flat(Control content, Color bg, Color? border, double radius, string testId,
        Action onClick, Thickness? padding = null, double minWidth = MinTouch, double minHeight = MinTouch,
        string? a11y = null, double borderWidth = 1)
    {
        // Paint goes through FlatTheme's template, which binds the instance's
        // Background/BorderBrush set here.
        var borderBrush = border is { } b ? Brush(b) : Brushes.Transparent;
        // Captured once so LostFocus can restore the exact thickness the caller asked for.
        var thickness = new Thickness(border is null ? 0 : borderWidth);
        var btn = new Button
        {
            Theme = FlatTheme, Content = content,
            Background = Brush(bg), BorderBrush = borderBrush,
            BorderThickness = thickness, CornerRadius = new CornerRadius(radius),
            Padding = padding ?? new Thickness(14, 8),
            MinWidth = minWidth, MinHeight = minHeight,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // A null testId just skips the tag.
        if (testId != null) btn.TestId(testId);
        if (a11y != null) btn.A11yName(a11y);
        else if (content is TextBlock tb && tb.Text is string t) AutomationProperties.SetName(btn, t);
        // Keyboard focus ring lands on the existing border — no re-layout.
        btn.GotFocus += (_, e) =>
        {
            // Only keyboard focus (tabbing or arrow navigation) earns the ring;
            // pointer and programmatic focus must not ring.
            if (e.NavigationMethod is not (NavigationMethod.Tab or NavigationMethod.Directional)) return;
            // The ring reuses the border, so the button's size and layout stay the same.
            btn.BorderBrush = Brush(FocusRing);
            // At least 1 wide, so a borderless button still shows the ring: 0 becomes 1, 2 stays
            // 2. Only Left is read because Flat always sets a uniform thickness.
            btn.BorderThickness = new Thickness(Math.Max(1, thickness.Left));
        };
        // Restores the captured paint on any focus loss, whether or not a ring was drawn.
        btn.LostFocus += (_, _) => { btn.BorderBrush = borderBrush; btn.BorderThickness = thickness; };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>Toolbar button: accent-outlined when <paramref name="active"/>.</summary>
    public static Button Toolbar(KdsPalette c, string label, bool active, string testId, Action onClick, string? a11y = null) =>
        Flat(Text(label, active ? c.Sky : c.TextPrimary, 14, FontWeight.Medium), active ? KdsPalette.Alpha(c.Sky, 0.20) : c.Surface,
            active ? c.Sky : c.Border, 10, testId, onClick, a11y: a11y);

    /// <summary>Setup chip (pairing screens): selected chips carry the sky accent.</summary>
    public static Button Chip(KdsPalette c, string label, bool selected, string testId, Action onClick, bool enabled = true)
    {
        // Radius 24 gives the chip its pill shape.
        var chip = Flat(Text(label, c.TextPrimary, 13), selected ? KdsPalette.Alpha(c.Sky, 0.35) : c.SurfaceAlt,
            selected ? c.Sky : c.Border, 24, testId, onClick, new Thickness(16, 7));
        // A disabled chip takes the theme's 0.45 disabled dimming.
        chip.IsEnabled = enabled;
        return chip;
    }

    public static WrapPanel Flow(IEnumerable<Control> items)
    {
        var p = new WrapPanel();
        foreach (var child in items)
        {
            // This overwrites any margin the child already had, leaving an 8-unit gap on the right
            // and below each item.
            child.Margin = new Thickness(0, 0, 8, 8);
            p.Children.Add(child);
        }
        return p;
    }

    public static StackPanel Row(params Control?[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Null entries are skipped so callers can pass optional children inline.
        foreach (var c in children) if (c != null) p.Children.Add(c);
        return p;
    }

    public static StackPanel Column(params Control?[] children)
    {
        var p = new StackPanel();
        foreach (var c in children) if (c != null) p.Children.Add(c);
        return p;
    }

    /// <summary>
    /// An empty fixed-size Border used only as spacing.
    /// </summary>
    public static Control Gap(double w = 8, double h = 8) => new Border { Width = w, Height = h };

    /// <summary>
    /// Returns the same element so calls can be chained inside builder expressions.
    /// </summary>
    public static T Margin<T>(this T el, double l, double t, double r, double b) where T : Control
    {
        el.Margin = new Thickness(l, t, r, b);
        return el;
    }
}
