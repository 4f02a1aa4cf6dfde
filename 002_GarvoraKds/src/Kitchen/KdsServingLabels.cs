namespace Garvora.Kds.Kitchen;

/// <summary>
/// Texts of the serving view (a dish's read-only card) and the prep-counter band. Templates carry
/// placeholders: "{w}" the output weight, "{n}" minutes or portions.
/// </summary>
public sealed record KdsServingLabels(
    string Title,
    string Prep,
    string Loading,
    string Unavailable,
    string Output,
    string CookingTime,
    string Description,
    string Composition,
    string NoComposition,
    string Addons,
    string Videos,
    string ReadOnly,
    string Close,
    string Gross,
    string Net,
    string ForPortions,
    string G,
    string Kg,
    string Ml,
    string L,
    string Pcs)
{
    private static readonly KdsServingLabels Ru = new(
        Title: "Технологическая карта",
        Prep: "Заготовить",
        Loading: "Загрузка…",
        Unavailable: "Карта блюда недоступна.",
        Output: "Выход {w}",
        CookingTime: "{n} мин",
        Description: "Описание",
        Composition: "Состав",
        NoComposition: "Состав не указан.",
        Addons: "Добавки",
        Videos: "Видео",
        ReadOnly: "Только просмотр — карта меняется в админке.",
        Close: "Закрыть",
        Gross: "Брутто",
        Net: "Нетто",
        ForPortions: "На {n} порц.",
        G: "г", Kg: "кг", Ml: "мл", L: "л", Pcs: "шт");

    private static readonly KdsServingLabels En = new(
        Title: "Recipe card",
        Prep: "To prep",
        Loading: "Loading…",
        Unavailable: "The dish card isn't available.",
        Output: "Yield {w}",
        CookingTime: "{n} min",
        Description: "Description",
        Composition: "Ingredients",
        NoComposition: "No ingredients listed.",
        Addons: "Add-ons",
        Videos: "Videos",
        ReadOnly: "View only — the card is edited in the admin panel.",
        Close: "Close",
        Gross: "Gross",
        Net: "Net",
        ForPortions: "For {n} portions",
        G: "g", Kg: "kg", Ml: "ml", L: "l", Pcs: "pcs");

    /// <summary>The labels for "ru"; English for any other language.</summary>
    public static KdsServingLabels Of(string lang) => lang == "ru" ? Ru : En;

    /// <summary>
    /// The unit as shown: the backend's codes (g, kg, ml, l, pcs) in this language, empty for none,
    /// and any other unit as it came.
    /// </summary>
    public string Unit(string? unit) => unit?.Trim().ToLowerInvariant() switch
    {
        null or "" => "",
        "g" => G,
        "kg" => Kg,
        "ml" => Ml,
        "l" => L,
        "pcs" => Pcs,
        _ => unit.Trim(),
    };
}
