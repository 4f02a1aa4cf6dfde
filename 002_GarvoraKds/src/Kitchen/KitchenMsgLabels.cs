namespace Garvora.Kds.Kitchen;

/// <summary>
/// Texts of the kitchen-message band on a ticket. <see cref="From"/> carries "{name}" for the sender;
/// <see cref="UnknownSender"/> stands in when the message names nobody.
/// </summary>
public sealed record KitchenMsgLabels(string MarkRead, string From, string UnknownSender)
{
    private static readonly KitchenMsgLabels Ru = new(
        MarkRead: "Прочитано",
        From: "от {name}",
        UnknownSender: "сотрудник");

    private static readonly KitchenMsgLabels En = new(
        MarkRead: "Read",
        From: "from {name}",
        UnknownSender: "staff");

    /// <summary>The labels for "ru"; English for any other language.</summary>
    public static KitchenMsgLabels For(string lang) => lang == "ru" ? Ru : En;
}
