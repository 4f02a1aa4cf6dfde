/*
 * Binds a TicketCardView to hand-built tickets at a fixed clock and looks up header parts by
 * automation id. Part returns null when no control has the id, so Assert.Null checks that a part
 * is absent.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Garvora.Kds.Data;
using Garvora.Kds.Kitchen;
using Garvora.Kds.Ui;

namespace Garvora.Kds.Tests.Ui;

public class TicketCardHeaderTests
{
    /// <summary>A host that takes no ticket actions (so the card has no ⋯ menu).</summary>
    private sealed class PlainHost : ITicketHost
    {
        public void ItemTap(Ticket ticket, TicketItem item) { }
        public void StartAll(Ticket ticket) { }
        public void Bump(Ticket ticket) { }
        public void Confirm(string title, string message, string confirmLabel, Color confirmColor, string? testId, Action onConfirm) { }
    }

    private static Control? Part(TicketCardView card, string testId) =>
        card.GetLogicalDescendants().OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == testId);

    private static TicketCardView Bound(Ticket t, long now)
    {
        // PlainHost ignores every action, so the card shows no ticket menu.
        var card = new TicketCardView(new PlainHost());
        card.Bind(t, new KdsSettings(), KdsAppearance.Default, KdsPalette.Of(KdsAppearance.Default), false, false, now);
        return card;
    }

    [AvaloniaFact]
    public void TheHeaderNamesTheTableAndShowsTheEtaOnlyOnceTheTicketIsDue()
    {
        // The same now both sets the ticket times and is passed to Bind, so age, deadline and hold
        // are measured from one instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var t = new Ticket
        {
            OrderId = "o1", HeaderNo = "#101", TableName = "12", TabName = "B", Rush = true,
            AgeAnchorMs = now - 60_000, DeadlineMs = now + 20 * 60_000,
            Items = [new TicketItem { Key = "a", Name = "Soup" }],
        };

        // Made a minute ago with its deadline twenty minutes ahead, the ticket is due now, so it
        // shows its ETA next to the table and tab line, its number and the rush mark.
        var due = Bound(t, now);
        Assert.Contains("12 · B", ((TextBlock)Part(due, "kds-ticket-id-o1")!).Text);
        Assert.Equal("#101", ((TextBlock)Part(due, "kds-ticket-no-o1")!).Text);
        Assert.NotNull(Part(due, "kds-rush-o1"));
        Assert.NotNull(Part(due, "kds-eta-o1"));
        Assert.Null(Part(due, "kds-ticket-menu-o1"));

        // Scheduled for later: the hold chip says when it comes, the ETA waits.
        var held = Bound(t with { HoldReleaseMs = now + 30 * 60_000 }, now);
        Assert.Null(Part(held, "kds-eta-o1"));
        Assert.NotNull(Part(held, "kds-hold-until-o1"));
    }
}
