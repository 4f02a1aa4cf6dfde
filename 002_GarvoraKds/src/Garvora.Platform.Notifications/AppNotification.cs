namespace Garvora.Platform.Notifications;

/// <summary>One desktop notification as the app posts it.</summary>
public sealed record AppNotification
{
    public string Title { get; init; } = "";

    public string Body { get; init; } = "";

    /// <summary>What the notification is about (type, ids); travels with it as <c>x-garvora-*</c> hints.</summary>
    public IReadOnlyDictionary<string, string> Data { get; init; } = new Dictionary<string, string>();

    /// <summary>A later notification with the same key replaces the earlier one instead of adding another.</summary>
    public string? CollapseKey { get; init; }

    /// <summary>Urgent: stays on screen until seen.</summary>
    public bool High { get; init; }

    /// <summary>The desktop plays no sound for it (the app rings on its own).</summary>
    public bool Silent { get; init; }
}
