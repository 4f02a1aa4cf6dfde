using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Kds.Board;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Repo;
using Garvora.Kds.Strings;
using Garvora.UI.Controls;

namespace Garvora.Kds.Ui;

/// <summary>
/// Body panels for the board's side views: stations, all-day counts,
/// recall and settings. Presentation only; changes go to the board
/// or to the callbacks passed in.
/// </summary>
public static class Panels
{
    /// <summary>
    /// Caps the panel at 356 high and scrolls past that, so a long station, recall or settings list
    /// cannot push the board off screen.
    /// </summary>
    private static Control PanelBox(KdsPalette c, Control content) =>
        Kit.Box(
            new ScrollViewer { Content = content, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, MaxHeight = 356 },
            c.Surface,
            12,
            c.Border,
            1,
            new Thickness(12));

    public static Control Stations(KdsPalette c, KdsUi ui, KdsBoard board)
    {
        // Locked state follows the preset id alone; a missing preset name falls back to the
        // generic stations title.
        var locked = ui.LockedPresetId is not null;
        var col = new StackPanel();
        if (locked)
        {
            col.Children.Add(Kit.Row(
                Kit.Text("🔒 " + (ui.LockedPresetName ?? KdsStrings.Stations), c.TextPrimary, 14, FontWeight.Bold),
                Kit.Gap(10),
                Kit.Chip(c, KdsStrings.PresetUnlock, false, "kds-preset-unlock", board.UnlockPreset, enabled: true)));
            col.Children.Add(Kit.Margin(
                Kit.Text(KdsStrings.PresetLockedHint, c.TextFaint, 11, italic: true), 0, 6, 0, 0));
        }
        else
        {
            col.Children.Add(Kit.Text(KdsStrings.StationsHint, c.TextMuted, 12, italic: true));
        }

        if (ui.Presets.Count > 0)
        {
            col.Children.Add(Kit.Margin(
                Kit.Text(KdsStrings.PresetsTitle, c.TextMuted, 12, FontWeight.Bold), 0, 10, 0, 6));
            // A preset chip shows as selected only when its id equals the locked id, so at most
            // one is ever highlighted.
            col.Children.Add(Kit.Flow(ui.Presets.Select(p => Kit.Chip(c,
                p.Name, p.Id == ui.LockedPresetId, "kds-preset-" + p.Id, () => board.LockToPreset(p),
                enabled: true))));
        }

        // While a preset is locked the station chips are feedback
        // only — unlock first to narrow further.
        var chips = new List<Control>
        {
            Kit.Chip(
                c, KdsStrings.AllStations, ui.StationIds.Count == 0, "kds-station-all",
                board.ClearStations, enabled: !locked),
        };
        // An empty StationIds set means every station, which is why the "All stations" chip above
        // is selected exactly when the set is empty.
        chips.AddRange(ui.Stations.Select(st => Kit.Chip(
            c, st.Name, ui.StationIds.Contains(st.Id), "kds-station-" + st.Id,
            () => board.ToggleStation(st.Id), enabled: !locked)));
        col.Children.Add(Kit.Margin(Kit.Flow(chips), 0, 10, 0, 0));
        return PanelBox(c, col);
    }

    public static Control AllDay(KdsPalette c, KdsUi ui) => PanelBox(
        c,
        ui.AllDay.Count == 0
            ? Kit.Text(KdsStrings.AllDayEmpty, c.TextMuted, 13)
            : Kit.Flow(ui.AllDay.Select(e => Kit.Box(
                Kit.Row(
                    Kit.Text(LineFlags.FormatLineQtySuffixed(e.Qty, e.SoldByWeight), c.Warn, 14, FontWeight.Bold),
                    Kit.Gap(6),
                    Kit.Text(e.Name, c.TextPrimary, 13)),
                c.SurfaceAlt,
                8,
                c.Border,
                1,
                new Thickness(12, 7)))));

    /// <summary>
    /// Elapsed time is nowMs minus BumpedAt, taken from one caller-supplied clock so every row in a
    /// render agrees.
    /// </summary>
    public static Control Recall(KdsPalette c, KdsUi ui, long nowMs, Action<RecallEntry> onRecall) => PanelBox(
        c,
        ui.Recall.Count == 0
            ? Kit.Text(KdsStrings.RecallEmpty, c.TextMuted, 13)
            : Kit.Flow(ui.Recall.Select(e => Kit.Box(
                Kit.Row(
                    Kit.Text(e.HeaderNo, c.TextPrimary, 13, FontWeight.Bold),
                    e.TableName is { } t ? Kit.Margin(Kit.Text(t, c.TextMuted, 12), 6, 0, 0, 0) : null,
                    Kit.Margin(
                        Kit.Text(KdsStrings.BumpedAgo + " " + KitchenLogic.FormatDuration(nowMs - e.BumpedAt), c.TextFaint, 11),
                        6,
                        0,
                        0,
                        0),
                    Kit.Margin(
                        Kit.Flat(
                            Kit.Text(KdsStrings.RecallAction, Colors.White, 12, FontWeight.Medium),
                            KdsPalette.Alpha(c.Sky, 0.5),
                            fg: null,
                            radius: 6,
                            testId: "kds-recall-" + e.OrderId,
                            click: () => onRecall(e),
                            pad: new Thickness(12, 5),
                            minWidth: 48,
                            minHeight: 48),
                        8,
                        0,
                        0,
                        0)),
                c.SurfaceAlt,
                8,
                c.Border,
                1,
                new Thickness(12, 5, 6, 5)))));

    public static Control Settings(KdsPalette c, KdsUi ui, KdsBoard board, Action<KdsMode> onChangeMode)
    {
        var settings = ui.Settings;
        var presentation = ui.Appearance;
        var col = new StackPanel();
        col.Children.Add(Kit.Row(
            Kit.Text(KdsStrings.ModePickerTitle, c.TextMuted, 13),
            Kit.Gap(10),
            Kit.Chip(c, KdsStrings.ModeKitchen, ui.Mode == KdsMode.Kitchen, "kds-mode-kitchen", () => onChangeMode(KdsMode.Kitchen), enabled: true),
            Kit.Gap(8),
            Kit.Chip(c, KdsStrings.ModeExpo, ui.Mode == KdsMode.Expo, "kds-mode-expo", () => onChangeMode(KdsMode.Expo), enabled: true)));
        col.Children.Add(Kit.Margin(
            Kit.Text(KdsStrings.AppearanceFromAdmin, c.TextFaint, 11, italic: true),
            0,
            10,
            0,
            8));

        var row = new WrapPanel();
        // The right and bottom margins keep items apart both across and between wrapped lines of
        // the WrapPanel.
        void Pad(Control el)
        {
            el.Margin = new Thickness(0, 0, 20, 8);
            row.Children.Add(el);
        }

        // Handlers read board.Ui.Settings when clicked, not the captured settings, so a stale
        // snapshot cannot undo edits made since this panel was built. Warn accepts 1–120 minutes;
        // late accepts 1–240.
        Pad(InheritStepper(c, KdsStrings.WarnAfter, settings.WarnMinOverride, presentation.WarnMin, "kds-warn", 1, 120, v => board.UpdateSettings(board.Ui.Settings with { WarnMinOverride = v })));
        Pad(InheritStepper(c, KdsStrings.LateAfter, settings.LateMinOverride, presentation.LateMin, "kds-late", 1, 240, v => board.UpdateSettings(board.Ui.Settings with { LateMinOverride = v })));
        // Shows the effective value: the override if set, otherwise the account value.
        var hide = new CheckBox
        {
            IsChecked = KitchenLogic.EffectiveHideDone(settings, presentation),
            Content = Kit.Text(KdsStrings.HideDoneItems, c.TextPrimary, 13),
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 48,
        }.TestId("kds-hidedone-toggle");
        AutomationNameOf(hide, KdsStrings.HideDoneItems);
        // Click fires only on user input, so setting IsChecked above stores nothing. Any click
        // stores an explicit override, even one equal to the account value.
        hide.Click += (_, _) => board.UpdateSettings(board.Ui.Settings with
        {
            HideDoneOverride = hide.IsChecked == true,
        });
        // The chip is selected while no override exists; tapping it clears the override so the
        // account value applies again.
        Pad(Kit.Row(
            hide,
            Kit.Gap(8),
            Kit.Chip(
                c, KdsStrings.FromAccount, settings.HideDoneOverride is null, "kds-hidedone-inherit",
                () => board.UpdateSettings(board.Ui.Settings with { HideDoneOverride = null }),
                enabled: true)));

        // Kiosk lockdown sits next to the hide-done toggle. The hint
        // stays visible after enabling so the admin isn't flipping
        // this blind.
        var kiosk = new CheckBox
        {
            IsChecked = settings.KioskMode,
            Content = Kit.Column(
                Kit.Text(KdsStrings.KioskMode, c.TextPrimary, 13),
                Kit.Text(KdsStrings.KioskModeHint, c.TextFaint, 11, italic: true)),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 360,
            MinHeight = 48,
        }.TestId("kds-kiosk-toggle");
        AutomationNameOf(kiosk, KdsStrings.KioskMode);
        kiosk.Click += (_, _) => board.UpdateSettings(board.Ui.Settings with
        {
            KioskMode = kiosk.IsChecked == true,
        });
        Pad(kiosk);

        col.Children.Add(row);

        col.Children.Add(BrightnessRow(c, settings, board));
        return PanelBox(c, col);
    }

    /// <summary>
    /// Sets the accessible name that screen readers announce for the control.
    /// </summary>
    private static void AutomationNameOf(Control c, string name) =>
        AutomationProperties.SetName(c, name);

    private static Control BrightnessRow(KdsPalette c, KdsSettings s, KdsBoard board)
    {
        // A negative Brightness means follow the system; the label then shows a dash and the
        // slider sits at full.
        var inherited = s.Brightness < 0;
        var value = Kit.Text(
            inherited ? "—" : ((int)(s.Brightness * 100)) + "%",
            c.TextPrimary,
            13);
        value.MinWidth = 40;
        // The 0.05 minimum, repeated in both clamps below, keeps a stored brightness at 5% or
        // more.
        var slider = new Slider
        {
            Minimum = 0.05,
            Maximum = 1,
            Value = inherited ? 1 : s.Brightness,
            MinWidth = 220,
            VerticalAlignment = VerticalAlignment.Center,
        }.TestId("kds-brightness-slider");
        AutomationNameOf(slider, KdsStrings.Brightness);
        // A drag streams values, which would mean one full settings
        // write per frame. Coalesce: the label shows every value; the
        // board gets the final value on DragCompleted.
        var dragging = false;
        // Clamps again in case the slider reports a value outside its range, and rebuilds from the
        // board's current settings.
        void Commit() => board.UpdateSettings(board.Ui.Settings with
        {
            Brightness = (float)Math.Clamp(slider.Value, 0.05, 1.0),
        });
        // The thumb's drag events come from inside the slider's template, so bubbling routes must
        // be included to reach this handler.
        slider.AddHandler(
            Thumb.DragStartedEvent,
            (_, _) => dragging = true,
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            false);
        slider.AddHandler(
            Thumb.DragCompletedEvent,
            (_, _) =>
            {
                dragging = false;
                Commit();
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble,
            false);
        // Attached after Value is set, so building the panel does not write settings. Keyboard or
        // track-click changes commit at once; drag changes wait for DragCompleted.
        slider.ValueChanged += (_, e) =>
        {
            value.Text = ((int)(Math.Clamp(e.NewValue, 0.05, 1.0) * 100)) + "%";
            if (!dragging)
            {
                Commit();
            }
        };

        var row = new DockPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
        };
        var left = Kit.Row(
            Kit.Text(KdsStrings.Brightness, c.TextMuted, 13),
            Kit.Gap(8),
            Kit.Chip(
                c,
                KdsStrings.BrightnessSystem,
                inherited,
                "kds-brightness-system",
                () => board.UpdateSettings(board.Ui.Settings with { Brightness = -1f }),
                enabled: true),
            Kit.Gap(12));
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(value, Dock.Right);
        value.Margin = new Thickness(8, 0, 0, 0);
        // Order matters: the DockPanel's last child fills the remaining width, so the slider must
        // be added after the docked label and value.
        row.Children.Add(left);
        row.Children.Add(value);
        row.Children.Add(slider);
        return row;
    }

    /// <summary>
    /// Inherit-from-account stepper: <c>–</c> / value / <c>+</c> /
    /// minutes / <c>Inherit</c>. While <paramref name="over"/> is null
    /// the value shows what the account would apply and <c>+</c>/<c>–</c>
    /// start an override one step from that value. Tapping Inherit
    /// clears the override so a later account change flows through again.
    /// </summary>
    private static Control InheritStepper(
        KdsPalette c,
        string label,
        int? over,
        int inherited,
        string testId,
        int min,
        int max,
        Action<int?> onChange)
    {
        // Steps start from whatever is shown. With no override and an account value of 10, "–"
        // stores an override of 9.
        var value = over ?? inherited;

        Control Round(string l, Action a)
        {
            // 48px touch targets, each with its own accessible name.
            return Kit.Flat(
                Kit.Text(l, c.TextPrimary, 18, FontWeight.Bold),
                c.SurfaceAlt,
                fg: null,
                radius: 8,
                testId: null,
                click: a,
                pad: new Thickness(0),
                minWidth: 48,
                minHeight: 48,
                automationName: label + " " + l);
        }

        // Invariant culture keeps the digits the same whatever the device locale.
        var v = Kit.Text(value.ToString(CultureInfo.InvariantCulture), c.TextPrimary, 15, FontWeight.Bold).TestId(testId + "-value");
        v.MinWidth = 28;
        v.TextAlignment = TextAlignment.Center;
        v.Margin = new Thickness(6, 0, 6, 0);
        return Kit.Row(
            Kit.Text(label, c.TextMuted, 13),
            Kit.Gap(8),
            Round("–", () => onChange(Math.Max(value - 1, min))),
            v,
            Round("+", () => onChange(Math.Min(value + 1, max))),
            Kit.Gap(4),
            Kit.Text(KdsStrings.MinutesSuffix, c.TextFaint, 12),
            Kit.Gap(8),
            Kit.Chip(
                c, KdsStrings.FromAccount, over is null, testId + "-inherit", () => onChange(null), enabled: true));
    }
}
