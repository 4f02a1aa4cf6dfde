using System.Globalization;
using Garvora.Kds.Data;

namespace Garvora.Kds.Kitchen;

/// <summary>Where a line shows its dish's own allergen codes.</summary>
public enum DishPlate
{
    None,
    /// <summary>A muted badge under the line's name.</summary>
    RowBadge,
}

/// <summary>The ticket's allergy band: shown, with which guest codes and note, and the lines that hit them.</summary>
public sealed record KdsAllergyView(bool Band, IReadOnlyList<string> BandCodes, string? BandNote, IReadOnlyList<string> MatchedLines);

/// <summary>One line's allergen warnings: guest codes the dish contains, and the rest of its own codes.</summary>
public sealed record KdsLineAllergyView(IReadOnlyList<string> Match, DishPlate DishPlate, IReadOnlyList<string> DishCodes);

/// <summary>
/// Guest allergies against the dishes: the ticket's band, each line's match badge, and the
/// allergen names. Codes compare trimmed and case-blind.
/// </summary>
public static class KdsGuestAllergy
{
    // The fourteen allergens the menu codes name; other codes show as they came.
    private static readonly Dictionary<string, (string En, string Ru)> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gluten"] = ("gluten", "глютен"),
        ["crustaceans"] = ("crustaceans", "ракообразные"),
        ["eggs"] = ("eggs", "яйца"),
        ["egg"] = ("eggs", "яйца"),
        ["fish"] = ("fish", "рыба"),
        ["peanuts"] = ("peanuts", "арахис"),
        ["soy"] = ("soy", "соя"),
        ["milk"] = ("milk", "молоко"),
        ["nuts"] = ("tree nuts", "орехи"),
        ["celery"] = ("celery", "сельдерей"),
        ["mustard"] = ("mustard", "горчица"),
        ["sesame"] = ("sesame", "кунжут"),
        ["sulphites"] = ("sulphites", "сульфиты"),
        ["lupin"] = ("lupin", "люпин"),
        ["molluscs"] = ("molluscs", "моллюски"),
    };

    private static List<string> Clean(IEnumerable<string>? codes) =>
        (codes ?? []).Select(c => c.Trim().ToLowerInvariant()).Where(c => c.Length > 0).Distinct().ToList();

    private static bool Live(KitchenState? s) => s is not (KitchenState.Done or KitchenState.Cancelled);

    /// <summary>
    /// The band shows when the guest declared codes or a note. <paramref name="lines"/> (name,
    /// state, dish codes) names the live lines that contain a declared code.
    /// </summary>
    public static KdsAllergyView View(GuestAllergy? guest, KdsDishAllergensMode mode,
        IReadOnlyList<(string Name, KitchenState? State, IReadOnlyList<string> Codes)> lines)
    {
        var codes = Clean(guest?.Codes);
        var note = string.IsNullOrWhiteSpace(guest?.Note) ? null : guest.Note.Trim();
        var matched = lines.Where(l => LineView(l.State, l.Codes, guest, mode).Match.Count > 0).Select(l => l.Name).ToList();
        return new KdsAllergyView(codes.Count > 0 || note is not null, codes, note, matched);
    }

    /// <summary>
    /// A live line whose dish contains a code the guest declared gets those codes as a match (always,
    /// whatever the mode). With dish allergens on rows, the dish's other codes show as a muted badge.
    /// Done and cancelled lines warn no more.
    /// </summary>
    public static KdsLineAllergyView LineView(KitchenState? state, IReadOnlyList<string> dishCodes, GuestAllergy? guest,
        KdsDishAllergensMode mode)
    {
        if (!Live(state)) return new KdsLineAllergyView([], DishPlate.None, []);
        var dish = Clean(dishCodes);
        var declared = Clean(guest?.Codes);
        var match = dish.Where(declared.Contains).ToList();
        var rest = dish.Except(match).ToList();
        var plate = mode == KdsDishAllergensMode.Rows && rest.Count > 0 ? DishPlate.RowBadge : DishPlate.None;
        return new KdsLineAllergyView(match, plate, plate == DishPlate.None ? [] : rest);
    }

    /// <summary>The codes as names in <paramref name="locale"/> ("ru", else English), comma-joined.</summary>
    public static string Names(IReadOnlyList<string> codes, string locale) =>
        string.Join(", ", codes.Select(c => Known.TryGetValue(c.Trim(), out var n) ? (locale == "ru" ? n.Ru : n.En) : c.Trim()));

    /// <summary>
    /// Time to or past the promised time, sign left to the caller: whole minutes rounded up
    /// ("12 min"; the last seconds still read "1 min"), and "h:mm" from an hour on.
    /// </summary>
    public static string FormatEta(long deltaMs, string minutesSuffix)
    {
        var min = (Math.Abs(deltaMs) + 59_999) / 60_000;
        return min >= 60
            ? string.Create(CultureInfo.InvariantCulture, $"{min / 60}:{min % 60:00}")
            : min.ToString(CultureInfo.InvariantCulture) + " " + minutesSuffix;
    }
}
