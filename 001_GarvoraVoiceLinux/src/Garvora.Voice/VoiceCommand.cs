namespace Garvora.Voice;

/// <summary>
/// What the action handler made of the words: an answer to show and speak, or a command that still
/// waits for a confirm (<see cref="NeedsConfirm"/>) or a pick among candidates. A command with nothing
/// left to ask is final.
/// </summary>
public sealed record VoiceCommand(string? Reply)
{
    public bool IsError { get; init; }

    public bool NeedsConfirm { get; init; }

    /// <summary>Dishes that match one spoken name; the user picks one.</summary>
    public IReadOnlyList<VoiceDishCandidate>? Candidates { get; init; }

    /// <summary>Locations that match; the user picks one.</summary>
    public IReadOnlyList<VoiceLocationCandidate>? LocationCandidates { get; init; }

    /// <summary>The picks made so far, handed back to the handler with the command.</summary>
    public string? ItemId { get; init; }

    public string? LocationId { get; init; }

    /// <summary>True while the user still has to confirm or pick.</summary>
    public bool IsPending => NeedsConfirm || Candidates is { Count: > 0 } || LocationCandidates is { Count: > 0 };
}

/// <summary>One dish a spoken name may mean.</summary>
public sealed record VoiceDishCandidate(string ItemId, string ItemName, string? CategoryName);

/// <summary>One location a spoken name may mean.</summary>
public sealed record VoiceLocationCandidate(string LocationId, string LocationName);
