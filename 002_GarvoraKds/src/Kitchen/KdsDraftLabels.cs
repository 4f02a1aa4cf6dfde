namespace Garvora.Kds.Kitchen;

/// <summary>Texts of the live-draft strip: orders a waiter is still typing. "{n}" is the order number.</summary>
public sealed record KdsDraftLabels(string Typing, string AddTo, string StripLabel)
{
    private static readonly KdsDraftLabels Ru = new(
        Typing: "Набирают заказ",
        AddTo: "Дозаказ к заказу {n}",
        StripLabel: "Заказы, которые сейчас набирают");

    private static readonly KdsDraftLabels En = new(
        Typing: "Being typed",
        AddTo: "Adding to order {n}",
        StripLabel: "Orders being typed right now");

    /// <summary>The labels for "ru"; English for any other language.</summary>
    public static KdsDraftLabels Of(string lang) => lang == "ru" ? Ru : En;
}
