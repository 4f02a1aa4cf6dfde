using Garvora.Kds.Data;

namespace Garvora.Kds.Kitchen;

/// <summary>A modifier as the line shows it; a removal ("no onions") is drawn loud.</summary>
public sealed record KdsLineModifier(string Display, bool Removal);

/// <summary>The line's note; one that takes something away is drawn in the late colour.</summary>
public sealed record KdsLineNote(string Text, bool Removal);

/// <summary>
/// What a line shows under its name, from the line and the appearance: its modifiers (one wrapping
/// row in compact density, a row each otherwise), its note, and the state pill.
/// </summary>
public sealed record KdsLineView(IReadOnlyList<KdsLineModifier> Modifiers, bool Inline, KdsLineNote? Note, KitchenState? StateLabel)
{
    public static KdsLineView Of(TicketItem item, KdsAppearance ap)
    {
        var mods = ap.ShowOptions
            ? item.Options.Where(o => !string.IsNullOrWhiteSpace(o))
                .Select(o => new KdsLineModifier(o.Trim(), LineFlags.IsRemovalModifier(o))).ToList()
            : [];
        var note = ap.ShowNotes && !string.IsNullOrWhiteSpace(item.Note)
            ? new KdsLineNote(item.Note.Trim(), LineFlags.IsRemovalModifier(item.Note)) : null;
        return new KdsLineView(mods, ap.Density == KdsDensity.Compact, note, ap.ShowStateLabel ? item.State : null);
    }
}
