using System.Globalization;

namespace Garvora.Kds.Kitchen;

/// <summary>One ingredient of a kitchen card: gross per portion and net (null when not given), in its unit.</summary>
public sealed record KcComponent(string ProductId, string Name, IReadOnlyDictionary<string, string>? NameTranslations,
    double Gross, double? Net, string? Unit);

/// <summary>An add-on of the dish with its own ingredients.</summary>
public sealed record KcAddon(string Name, IReadOnlyDictionary<string, string>? NameTranslations, IReadOnlyList<KcComponent> Components);

/// <summary>A how-to video linked from the card.</summary>
public sealed record KcVideo(string Id, string Url, string? Title);

/// <summary>A dish's kitchen card (recipe), composed in the admin and shown read-only at the line.</summary>
public sealed record KitchenCard
{
    public double? WeightGrams { get; init; }

    public int? CookingTime { get; init; }

    public string? Description { get; init; }

    public IReadOnlyDictionary<string, string>? DescriptionTranslations { get; init; }

    public IReadOnlyList<KcComponent> Components { get; init; } = [];

    public IReadOnlyList<KcAddon> Addons { get; init; } = [];

    public IReadOnlyList<KcVideo> Videos { get; init; } = [];
}

/// <summary>The serving view of a line: its name and portions, and its card once fetched (null while
/// <see cref="Loading"/>, or when the dish has none).</summary>
public sealed record KdsServingView(string Name, double Quantity, KitchenCard? Card, bool Loading);

/// <summary>A product the queued tickets need prepped, summed across them.</summary>
public sealed record PrepCounter(string ProductId, string Name, string? Unit, double Qty);

/// <summary>Formats and translations for kitchen cards.</summary>
public static class KitchenCards
{
    /// <summary>A quantity without noise: at most two decimals, no trailing zeros ("120", "0.5", "1.33").</summary>
    public static string FormatQty(double q) => Math.Round(q, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The text in <paramref name="locale"/> when translated, else the card's own text.</summary>
    public static string Localized(string text, IReadOnlyDictionary<string, string>? translations, string locale) =>
        translations is not null && translations.TryGetValue(locale, out var t) && !string.IsNullOrWhiteSpace(t) ? t : text;
}
