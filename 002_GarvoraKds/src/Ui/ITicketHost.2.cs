using System;
using Avalonia.Media;
using Garvora.Kds.Kitchen;

namespace Garvora.Kds.Ui;

/// <summary>
/// Что карточка билета умеет спросить у экрана.
/// </summary>
public interface ITicketHost
{
    void ItemTap(Ticket ticket, TicketItem item);

    void StartAll(Ticket ticket);

    void Bump(Ticket ticket);

    /// <summary>
    /// Same parameter list as ConfirmFn; keep the two in step.
    /// </summary>
    void Confirm(string title, string message, string confirmLabel, Color confirmColor,
                 string testId, Action onConfirm);
}
