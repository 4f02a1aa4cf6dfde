/*
 * Posts one silent, high-priority system notification per newly flashed order while the board is
 * hidden. OnNewOrders walks the board's FlashIds, skips ids already posted by this instance, and
 * builds the body from the ticket's header number and table name. Posting is fire-and-forget;
 * failures are only logged.
 */
using Garvora.Core.Support;
using Garvora.Kds.Board;
using Garvora.Kds.Strings;
using Garvora.Platform.Notifications;

namespace Garvora.Kds.Platform;

/// <summary>
/// Новые заказы, пока доска скрыта, — системным уведомлением (без системного звука).
/// Каждый заказ уведомляется один раз.
/// </summary>
public sealed class NewOrderNotifier
{
    private readonly NotificationCenter _center;
    private readonly Func<bool> _boardHidden;
    private readonly ICoreLog? _log;
    private readonly HashSet<string> _posted = new();

    public NewOrderNotifier(NotificationCenter center, Func<bool> boardHidden, ICoreLog? log = null)
    {
        _center = center; _boardHidden = boardHidden; _log = log;
    }

    public int Posted { get; private set; }

    public void OnNewOrders(KdsBoard? board)
    {
        // While the board is visible, nothing is posted or remembered, so an order flashed then
        // can still be notified once the board hides.
        if (board is null || !_boardHidden()) return;
        var ui = board.Ui;
        foreach (var id in ui.FlashIds)
        {
            // Add returns false for an id already posted, so that id is skipped.
            if (!_posted.Add(id)) continue;
            var ticket = ui.Tickets.FirstOrDefault(x => x.OrderId == id);
            // Header "12" with table "T4" gives "12 · T4", and with no table just "12". With no
            // matching ticket, the body falls back to EmptyRailHint.
            var hint = ticket is null ? null
                : string.IsNullOrEmpty(ticket.TableName) ? ticket.HeaderNo
                : ticket.HeaderNo + " · " + ticket.TableName;
            Posted++;
            _ = _center.PostAsync(new AppNotification
            {
                Data = new Dictionary<string, string>
                {
                    ["type"] = "kds.order", ["orderId"] = id, ["eventId"] = "kds-new-" + id
                },
                Title = KdsStrings.AppTitle,
                Body = hint ?? KdsStrings.EmptyRailHint,
                CollapseKey = "order:" + id,
                High = true,
                Silent = true,
            }).ContinueWith(r =>
            {
                if (r.Exception is { } ex)
                    _log?.Warn("notify", "уведомление нового заказа: " + ex.GetBaseException().Message);
            }, TaskScheduler.Default);
        }
        // чтобы набор не рос без конца
        if (_posted.Count > 500) _posted.Clear();
    }
}
