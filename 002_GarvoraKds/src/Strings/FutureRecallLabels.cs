using Garvora.UI.Localization;

namespace Garvora.Kds.Strings;

/// <summary>
/// Texts of the Upcoming panel (orders scheduled for later) and the Recall panel's line view.
/// "{time}" is a kitchen clock time.
/// </summary>
public sealed record FutureRecallLabels(
    string Upcoming,
    string UpcomingEmpty,
    string DueAt,
    string RailAt,
    string FireNow,
    string RecallView,
    string RecallViewHide,
    string RecallLine,
    string LineServed,
    string RecallNothing)
{
    private static readonly FutureRecallLabels Ru = new(
        Upcoming: "Предстоящие",
        UpcomingEmpty: "Заказов на потом нет",
        DueAt: "к {time}",
        RailAt: "на доску в {time}",
        FireNow: "Начать сейчас",
        RecallView: "Позиции",
        RecallViewHide: "Скрыть",
        RecallLine: "Вернуть",
        LineServed: "Отдано",
        RecallNothing: "Возвращать нечего");

    private static readonly FutureRecallLabels En = new(
        Upcoming: "Upcoming",
        UpcomingEmpty: "No orders scheduled for later",
        DueAt: "due {time}",
        RailAt: "on the board at {time}",
        FireNow: "Fire now",
        RecallView: "Items",
        RecallViewHide: "Hide",
        RecallLine: "Recall",
        LineServed: "Served",
        RecallNothing: "Nothing to recall");

    /// <summary>The labels for the current language, read on each call.</summary>
    public static FutureRecallLabels Current => GarvoraLanguage.Current == "ru" ? Ru : En;
}
