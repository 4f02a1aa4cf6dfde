using Avalonia.Media;
using Garvora.Kds.Kitchen;

namespace Garvora.Kds.Ui;

/// <summary>
/// These are the callbacks a card surface uses to hand ticket actions to its host. Members with
/// bodies are defaults, so a host must implement only the rest.
/// </summary>
public interface ITicketHost
{
    void ItemTap(Ticket ticket, TicketItem item);
    /// <summary>Open the serving-view overlay for <paramref name="item"/> (ticket detail + rail cells).</summary>
    void ItemServing(TicketItem item) { }
    void StartAll(Ticket ticket);
    void Bump(Ticket ticket);
    /// <summary>
    /// Same parameter list as ConfirmFn; keep the two in step.
    /// </summary>
    void Confirm(string title, string message, string confirmLabel, Color confirmColor,
        string? testId, Action onConfirm);

    /// <summary>The <b>multi-station</b> action context. Null =
    /// the caller falls back to the single-station checks and renders every
    /// control.</summary>
    KdsActionContext? Actions => null;

    /// <summary>The station's explicit ticket action, reaching every
    /// card surface. Default no-op for hosts predating it.</summary>
    void TicketAction(Ticket ticket, KdsTicketAction action) { }

    /// <summary>Fires a <b>held</b> course: the kitchen deliberately
    /// overrides the hold and releases the course now. Default no-op for hosts
    /// predating the workflow.</summary>
    void FireCourse(Ticket ticket, int course) { }

    /// <summary>A bump/fire hit the server's block. <c>block</c> is
    /// the server payload; the host explains which stations hold the ticket
    /// back. Default no-op for hosts predating the report.</summary>
    void ExplainBlocked(KdsActionBlock block) { }

    /// <summary>A <b>pinned</b> whole-ticket bump was blocked; the
    /// host offers the recovery. Default no-op for hosts predating it.</summary>
    void PinnedBumpBlocked(Ticket ticket) { }

    /// <summary>
    /// Reports false unless a host opts in to kitchen messages.
    /// </summary>
    bool CanReadKitchenMsgs => false;

    /// <summary>
    /// By default the read report is ignored.
    /// </summary>
    void KitchenMsgRead(Ticket ticket, KitchenMsg msg) { }

    /// <summary>
    /// The default returns a fresh empty set on every read, so no message is ever pending.
    /// </summary>
    IReadOnlySet<string> KitchenMsgPending => new HashSet<string>();
}
