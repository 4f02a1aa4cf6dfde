namespace Garvora.Kds.Logic;

using Garvora.Kds.Strings;

/// <summary>Тексты жизненного цикла по кодам бэкенда.</summary>
public static class Lifecycle
{
    /// <summary>Перевод кода причины возврата (`RefundReason.code`).</summary>
    public static string Reason(string? code) => code?.Trim() switch
    {
        "customer_unavailable" => KdsStrings.LifecycleReasonCustomerUnavailable,
        "refused" => KdsStrings.LifecycleReasonRefused,
        "courier_issue" => KdsStrings.LifecycleReasonCourierIssue,
        "dispatcher" => KdsStrings.LifecycleReasonDispatcher,
        "order_cancelled" => KdsStrings.LifecycleReasonOrderCancelled,
        _ => KdsStrings.LifecycleReasonOther,
    };

    /// <summary>Перевод кода отказа.</summary>
    public static string Reject(string code) => code switch
    {
        "stale_assignment" => KdsStrings.LifecycleRejStale,
        "order_closed" => KdsStrings.LifecycleRejClosed,
        "no_open_return" => KdsStrings.LifecycleRejNoOpenReturn,
        "self_receive" => KdsStrings.LifecycleSelfReceive,
        "unauthorized" or "write_forbidden" => KdsStrings.LifecycleRejForbidden,
        "no_credentials" => KdsStrings.LifecycleRejNoSession,
        "changed" => KdsStrings.LifecycleDialogStale,
        "read" => KdsStrings.LifecycleReadError,
        _ => KdsStrings.LifecycleRejGeneric,
    };
}
