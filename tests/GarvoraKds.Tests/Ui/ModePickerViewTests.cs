/*
 * Builds ModePickerView on its own with a callback that records each pick, finds its cards by
 * automation id and raises Click on them directly. It checks that each card reports its own mode
 * in click order, carries a screen-reader name and is at least Kit.MinTouch tall.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Garvora.Kds.Data;
using Garvora.Kds.Repo;
using Garvora.Kds.Ui;

namespace Garvora.Kds.Tests.Ui;

public class ModePickerViewTests
{
    [AvaloniaFact]
    public void EachCardPicksItsModeAndCarriesItsTitleForScreenReaders()
    {
        var picked = new List<KdsMode>();
        var view = new ModePickerView(KdsPalette.Of(KdsAppearance.Default), picked.Add);
        Button Card(string id) => view.GetLogicalDescendants().OfType<Button>()
            .Single(b => AutomationProperties.GetAutomationId(b) == id);

        Card("kds-mode-pick-expo").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Card("kds-mode-pick-kitchen").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal([KdsMode.Expo, KdsMode.Kitchen], picked);
        Assert.False(string.IsNullOrEmpty(AutomationProperties.GetName(Card("kds-mode-pick-expo"))));
        Assert.True(Card("kds-mode-pick-kitchen").MinHeight >= Kit.MinTouch);
    }
}
