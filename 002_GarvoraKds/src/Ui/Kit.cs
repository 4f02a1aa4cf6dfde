/*
 * Builds the small Avalonia controls the kitchen display is assembled from: text blocks, brushes,
 * flat buttons, bordered boxes, handoff chips and simple row, column and wrap layouts. Every flat
 * button shares one ControlTheme that is built once when the class is first used; Toolbar and Chip
 * pass their colours and sizes to Flat, and HandoffChips composes Text and Box. Several methods
 * accept alias parameters, and each method resolves its aliases before doing anything else, so an
 * alias always wins over its plain parameter. Row and Column skip null children, so optional parts
 * such as HandoffChips can be passed straight in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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

namespace Garvora.Kds.Ui;

/// <summary>
/// Thin helpers that avoid repeating Avalonia ceremony at every call-site.
/// Small factories for the KDS surface: brushes from a <see cref="Color"/>, flat
/// controls with the correct testid/automation name, and layout gaps.
/// </summary>
public static class Kit
{
    /// <summary>
    /// Toolbar passes this as its minimum width and height; Flat's own 48 defaults are a separate
    /// literal, so changing this value does not change them.
    /// </summary>
    public const double MinTouch = 48;

    /// <summary>Keyboard focus-ring colour used by flat buttons.</summary>
    public static readonly Color FocusRing = Color.FromUInt32(0xFF38BDF8);

    /// <summary>
    /// Each call allocates a new immutable brush; nothing is cached, so two calls with the same
    /// colour give two distinct brush objects.
    /// </summary>
    public static IBrush Brush(Color c) => new ImmutableSolidColorBrush(c);

    public static TextBlock Text(string text, Color color, double size,
        FontWeight? weight = null, bool wrap = false, bool ellipsis = false, bool italic = false)
    {
        // The text is centred vertically so it lines up inside horizontal rows, and the weight
        // falls back to Normal when none is given.
        var t = new TextBlock
        {
            Text = text,
            Foreground = Brush(color),
            FontSize = size,
            FontWeight = weight ?? FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // These three flags only ever turn a setting on; when a flag is false the TextBlock
        // default stays. Wrap and ellipsis can both be set together.
        if (wrap) t.TextWrapping = TextWrapping.Wrap;
        if (ellipsis) t.TextTrimming = TextTrimming.CharacterEllipsis;
        if (italic) t.FontStyle = FontStyle.Italic;
        return t;
    }

    // ── Flat buttons ─────────────────────────────────────────────────────
    // The stock Avalonia Fluent button lightens its fill on hover and moves
    // its content when pressed. This template keeps the fill, border and
    // content position fixed; pressed and disabled states only dim the
    // content presenter.
    static readonly ControlTheme FlatTheme = BuildFlatTheme();

    /// <summary>
    /// The template is a bare ContentPresenter whose content, background, border, radius, padding
    /// and alignment are all template-bound to the Button. Values set on the Button are therefore
    /// drawn by the presenter, which is why no hover state appears.
    /// </summary>
    static ControlTheme BuildFlatTheme()
    {
        var theme = new ControlTheme(typeof(Button));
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
        // A hand cursor is set on every flat button, whatever it is used for.
        theme.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        // The nested selector targets the presenter inside a pressed button's template. Because
        // that presenter also draws the fill and border, opacity 0.75 dims them along with the
        // content.
        theme.Children.Add(new Style(x => x.Nesting().Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.75) }
        });
        theme.Children.Add(new Style(x => x.Nesting().Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.45) }
        });
        return theme;
    }

    /// <summary>
    /// A tappable tablet-button look: flat fill, optional border.
    /// Keyboard focus draws a light ring.
    /// </summary>
    /// <remarks>Callers name some arguments differently (<c>cornerRadius</c>, <c>action</c>, <c>pad</c>,
    /// <c>minW</c>/<c>minH</c>, <c>accessibilityName</c>/<c>automationName</c>/<c>name</c>); each alias,
    /// when given, wins over its plain parameter.</remarks>
    public static Button Flat(Control content, Color bg, Color? border = null, double radius = 0,
        string? testId = null, Action? onClick = null, Thickness? padding = null,
        double minWidth = 48, double minHeight = 48, string? a11y = null,
        double borderWidth = 1, double? cornerRadius = null, Action? action = null, Thickness? pad = null,
        double? minW = null, double? minH = null, string? accessibilityName = null, string? automationName = null,
        string? name = null)
    {
        // Aliases are resolved before any control is built. For example, cornerRadius 12 together
        // with radius 4 gives a radius of 12; minW alone overrides only the width and leaves
        // minHeight as it was.
        radius = cornerRadius ?? radius;
        onClick = action ?? onClick;
        padding = pad ?? padding;
        (minWidth, minHeight) = (minW ?? minWidth, minH ?? minHeight);
        // Precedence runs accessibilityName, then automationName, then name, then a11y; the first
        // non-null value is used.
        a11y = accessibilityName ?? automationName ?? name ?? a11y;
        // With no border colour the brush is transparent and the thickness is 0, so borderWidth is
        // ignored.
        var borderBrush = border is { } b ? Brush(b) : Brushes.Transparent;
        var thickness = new Thickness(border is null ? 0 : borderWidth);
        var btn = new Button
        {
            Theme = FlatTheme,
            Content = content,
            Background = Brush(bg),
            BorderBrush = borderBrush,
            BorderThickness = thickness,
            CornerRadius = new CornerRadius(radius),
            Padding = padding ?? new Thickness(14, 8),
            MinWidth = minWidth,
            MinHeight = minHeight,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        if (testId is not null) btn.TestId(testId);
        // Without an explicit name, the automation name falls back to the TextBlock's text.
        // Content that is not a TextBlock gets no name from this method.
        if (a11y is not null) btn.A11yName(a11y);
        else if (content is TextBlock tb && tb.Text is { } label)
            AutomationProperties.SetName(btn, label);

        // The focus ring appears only for Tab or arrow-key navigation, not for pointer focus. The
        // ring is never thinner than 1, so a borderless button shows a 1-pixel ring, while a
        // borderWidth of 2 keeps a 2-pixel ring.
        btn.GotFocus += (_, e) =>
        {
            if (e.NavigationMethod == NavigationMethod.Tab ||
                e.NavigationMethod == NavigationMethod.Directional)
            {
                btn.BorderBrush = Brush(FocusRing);
                btn.BorderThickness = new Thickness(Math.Max(1, thickness.Left));
            }
        };
        // This restores the brush and thickness captured when the button was created. Any border
        // change a caller makes afterwards is replaced by those captured values on the next focus
        // loss.
        btn.LostFocus += (_, _) =>
        {
            btn.BorderBrush = borderBrush;
            btn.BorderThickness = thickness;
        };

        // The handler reads the onClick value resolved above; when it is null, a click does
        // nothing.
        btn.Click += (_, _) => onClick?.Invoke();
        return btn;
    }

    /// <summary>Nav-rail toolbar button.</summary>
    public static Button Toolbar(KdsPalette c, string label, bool active, string testId,
        Action onClick, string? a11y = null, string? accessibilityName = null)
    {
        // An active button gets sky-coloured text, a 20% sky fill and a sky border; an inactive
        // one uses the surface fill and the normal border.
        a11y = accessibilityName ?? a11y;
        var fg = active ? c.Sky : c.TextPrimary;
        var content = Text(label, fg, 14, FontWeight.Medium);
        return Flat(content,
            active ? KdsPalette.Alpha(c.Sky, 0.20) : c.Surface,
            active ? c.Sky : c.Border,
            10, testId, onClick, minWidth: MinTouch, minHeight: MinTouch, a11y: a11y);
    }

    /// <summary>Bordered filter chip.</summary>
    public static Button Chip(KdsPalette c, string label, bool selected,
        string? testId = null, Action? onClick = null, bool enabled = true, Action? on = null)
    {
        // The chip is pill-shaped with radius 24, and a selected chip uses a stronger 35% sky
        // fill.
        onClick = on ?? onClick;
        var b = Flat(Text(label, c.TextPrimary, 13), selected ? KdsPalette.Alpha(c.Sky, 0.35) : c.SurfaceAlt,
            selected ? c.Sky : c.Border, radius: 24, testId, onClick,
            padding: new Thickness(16, 7));
        // When a chip is disabled, the flat theme's disabled style dims it to 0.45 opacity.
        b.IsEnabled = enabled;
        return b;
    }

    /// <summary>
    /// Curb / cutlery / pickup-shelf chips an order carries, or null when it
    /// carries none.
    /// </summary>
    public static Control? HandoffChips(KdsPalette c, Garvora.Core.Orders.OrderHandoffExtras x,
        string orderId, bool expo = false)
    {
        // An empty set of extras returns null, so a caller using Row or Column adds nothing.
        // Otherwise the chips appear in a fixed order: curbside, cutlery, shelf.
        if (x.IsEmpty) return null;
        var chips = new WrapPanel();
        if (x.Curbside is { } curb)
        {
            // If the summary comes back empty, the generic curbside label is used instead, and an
            // arrived car appends the arrived label.
            var n = Garvora.Core.Orders.OrderHandoff.Summary(curb, Strings.KdsStrings.HandoffSpot);
            if (n.Length == 0) n = Strings.KdsStrings.HandoffCurbside;
            var label = "🚗 " + n + (curb.Arrived ? " · " + Strings.KdsStrings.HandoffArrived : "");
            // An arrived car is shown as black text on the Fresh colour; a car that has not
            // arrived uses primary text on a 35% sky fill.
            var chip = Text(label, curb.Arrived ? Colors.Black : c.TextPrimary,
                c.Sp(12), FontWeight.Bold, wrap: true);
            // The expo flag switches only the test-id prefix between "expo-" and "kds-". The right
            // and bottom margins space the chips apart inside the WrapPanel.
            chips.Children.Add(Box(chip,
                bg: curb.Arrived ? c.Fresh : KdsPalette.Alpha(c.Sky, 0.35),
                radius: 4, padding: new Thickness(6, 2)).TestId(
                    expo ? "expo-curbside-" + orderId : "kds-curbside-" + orderId)
                .Margin(0, 0, 6, 4));
        }
        if (x.Cutlery is { } forks)
        {
            // A count of 0 shows the no-cutlery label; any other count is printed with invariant
            // digits, so 3 becomes "🍴 3".
            var label = forks == 0 ? "🚫🍴 " + Strings.KdsStrings.HandoffNoCutlery
                : "🍴 " + forks.ToString(CultureInfo.InvariantCulture);
            chips.Children.Add(Box(
                Text(label, c.TextPrimary, c.Sp(12), FontWeight.Bold),
                bg: KdsPalette.Alpha(c.TextFaint, 0.25),
                radius: 4, padding: new Thickness(6, 2)).TestId(
                    expo ? "expo-cutlery-" + orderId : "kds-cutlery-" + orderId)
                .Margin(0, 0, 6, 4));
        }
        // The shelf value is shown as given, in black on the Warn colour.
        if (x.PickupShelf is { } shelf)
        {
            var n = "📦 " + shelf;
            var chip = Text(n, Colors.Black, c.Sp(12), FontWeight.Bold);
            chips.Children.Add(Box(chip, bg: c.Warn, radius: 4,
                padding: new Thickness(6, 2)).TestId(
                    expo ? "expo-shelf-" + orderId : "kds-shelf-" + orderId)
                .Margin(0, 0, 6, 4));
        }
        return chips;
    }

    /// <summary>Simple padded rounded rect around a child.</summary>
    /// <remarks><c>Thickness</c> is another name for the padding, <c>cornerRadius</c> for the radius and
    /// <c>color</c> for the border colour, as some callers write them.</remarks>
    public static Border Box(Control? child, Color bg, double radius = 0,
        Color? border = null, double borderWidth = 1, Thickness? padding = null,
        Thickness? Thickness = null, double? cornerRadius = null, Color? color = null)
    {
        (padding, radius, border) = (Thickness ?? padding, cornerRadius ?? radius, color ?? border);
        // With no border colour, no border brush is set and the thickness is 0, so borderWidth has
        // no effect; padding defaults to 0.
        var r = new UiaBorder
        {
            Child = child,
            Background = Brush(bg),
            BorderBrush = border is { } b ? Brush(b) : null,
            BorderThickness = border is null ? new Thickness(0) : new Thickness(borderWidth),
            CornerRadius = new CornerRadius(radius),
            Padding = padding ?? new Thickness(0),
        };
        return r;
    }

    public static WrapPanel Flow(IEnumerable<Control> items)
    {
        var p = new WrapPanel();
        foreach (var it in items)
        {
            // Each item's existing margin is replaced with 8 on the right and bottom, so margins
            // set earlier are lost.
            it.Margin = new Thickness(0, 0, 8, 8);
            p.Children.Add(it);
        }
        return p;
    }

    public static StackPanel Row(params Control?[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Null children are skipped, so conditional parts can be passed inline.
        foreach (var c in children)
            if (c is not null) p.Children.Add(c);
        return p;
    }

    public static StackPanel Column(params Control?[] children)
    {
        var p = new StackPanel();
        // Null children are skipped here too, which lets optional sections be passed without
        // checks.
        foreach (var c in children)
            if (c is not null) p.Children.Add(c);
        return p;
    }

    /// <summary>
    /// The gap is an empty fixed-size Border used purely as spacing, 8 by 8 by default.
    /// </summary>
    public static Control Gap(double w = 8, double h = 8) => new Border { Width = w, Height = h };

    public static T Margin<T>(this T el, double l = 0, double t = 0, double r = 0, double b = 0,
        double? left = null, double? top = null)
        where T : Control
    {
        // left and top override l and t; right and bottom have no aliases. Returning the element
        // lets calls chain, as in Box(...).TestId(...).Margin(...).
        el.Margin = new Thickness(left ?? l, top ?? t, r, b);
        return el;
    }
}
