/*
 * Builds the sound settings controls for the kitchen display: two checkboxes, a pair of ring-mode
 * chips, a volume slider with a percent label, and a closing hint line. Each control starts from
 * the snapshot ui.Sound, but every change writes back by copying board.Ui.Sound at event time with
 * one field replaced. This means an edit made through one control keeps the edits already made
 * through the others. The slider shares a local dragging flag with its handlers, which decides
 * when a volume change is committed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Kds.Board;
using Garvora.Kds.Kitchen;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Kds.Ui;

/// <summary>Ton-Einstellungen eines Kitchen-Sets (Toggles + Lautstärke-Slider).</summary>
public static class KitchenSoundPanel
{
    public static Control Build(KdsPalette c, KdsUi ui, KdsBoard board)
    {
        var labels = KitchenSoundLabels.Of(GarvoraLanguage.Current);
        var p = ui.Sound;
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

        var chime = new CheckBox
        {
            IsChecked = p.NewChime,
            Content = Kit.Text(labels.NewChime, c.TextPrimary, 13),
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 48
        }.TestId("kds-sound-new-chime");
        AutomationProperties.SetName(chime, labels.NewChime);
        // GetValueOrDefault turns an indeterminate (null) check state into false.
        chime.Click += (_, __) => board.SetSoundPrefs(board.Ui.Sound with
            { NewChime = chime.IsChecked.GetValueOrDefault() });
        var late = new CheckBox
        {
            IsChecked = p.LateAlert,
            Content = Kit.Text(labels.LateAlert, c.TextPrimary, 13),
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 48
        }.TestId("kds-sound-late-alert");
        AutomationProperties.SetName(late, labels.LateAlert);
        late.Click += (_, __) => board.SetSoundPrefs(board.Ui.Sound with
            { LateAlert = late.IsChecked.GetValueOrDefault() });

        panel.Children.Add(Kit.Margin(Kit.Row(
                Kit.Text(labels.Title, c.TextMuted, 13),
                Kit.Gap(16), chime,
                Kit.Gap(20), late,
                Kit.Gap(28), Kit.Text(labels.Repeat, c.TextMuted, 13),
                Kit.Gap(10), Kit.Chip(c, labels.RingOnce, p.RingMode == KitchenRingMode.Once,
                    on: () => board.SetSoundPrefs(board.Ui.Sound with { RingMode = KitchenRingMode.Once }))
                    .TestId("kds-sound-ring-once"),
                Kit.Gap(8), Kit.Chip(c, labels.RingContinuous, p.RingMode == KitchenRingMode.Continuous,
                    on: () => board.SetSoundPrefs(board.Ui.Sound with { RingMode = KitchenRingMode.Continuous }))
                    .TestId("kds-sound-ring-continuous")), 0, 2, 0, 0));

        // Lautstärke-Slider mit Prozent-Anzeige; die Vorschau-Beep nach dem Loslassen (nicht
        // während des Ziehens — sonst quietscht der ganze Weg).
        var slider = new Slider
        {
            Minimum = 0, Maximum = 100, Value = p.Volume, MinWidth = 220,
            SmallChange = 5, LargeChange = 10, VerticalAlignment = VerticalAlignment.Center
        }.TestId("kds-sound-volume");
        AutomationProperties.SetName(slider, labels.Volume);
        var value = Kit.Text(p.Volume + "%", c.TextPrimary, 13);
        value.MinWidth = 40;
        value.Margin = new Thickness(8, 0, 0, 0);
        // This flag is set while the thumb is being dragged and is read by the ValueChanged
        // handler, so a drag commits only once, when it ends.
        var dragging = false;
        void CommitVolume()
        {
            // Rounds and clamps the slider value, so 47.6 becomes 48. If the result equals the
            // stored volume, it returns early, skipping both the save and the beep.
            var value = (int)System.Math.Round(System.Math.Clamp(slider.Value, 0, 100));
            if (value == board.Ui.Sound.Volume)
                return;
            board.SetSoundPrefs(board.Ui.Sound with { Volume = value });
            board.PreviewBeep();
        }

        // Registered for both tunnel and bubble, so the thumb's drag events are seen as they pass
        // through the slider.
        slider.AddHandler(Thumb.DragStartedEvent, (_, _) => dragging = true, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        slider.AddHandler(Thumb.DragCompletedEvent, (_, _) =>
        {
            dragging = false;
            CommitVolume();
        }, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        slider.ValueChanged += (_, e) =>
        {
            // The percent label follows every change, including those during a drag. Only the
            // commit waits for release, while keyboard or track clicks commit immediately.
            value.Text = (int)System.Math.Round(System.Math.Clamp(e.NewValue, 0, 100)) + "%";
            if (!dragging)
                CommitVolume();
        };
        var sliderPanel = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var sliderHeader = Kit.Row(Kit.Text(labels.Volume, c.TextMuted, 13), Kit.Gap(12));
        DockPanel.SetDock(sliderHeader, Dock.Left);
        DockPanel.SetDock(value, Dock.Right);
        sliderPanel.Children.Add(sliderHeader);
        sliderPanel.Children.Add(value);
        // The slider is added last so that DockPanel gives it the remaining width between the
        // header and the value label.
        sliderPanel.Children.Add(slider);
        panel.Children.Add(sliderPanel);
        // The hint text is added after the slider, so it sits beneath the volume row.
        panel.Children.Add(Kit.Text(labels.RepeatHint, c.TextFaint, 11, italic: true));
        return panel;
    }
}
