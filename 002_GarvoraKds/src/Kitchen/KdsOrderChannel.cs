namespace Garvora.Kds.Kitchen;

/// <summary>The kind of channel an order arrived through.</summary>
public enum KdsOrderChannelClass
{
    /// <summary>Taken by staff (POS, waiter): nothing the kitchen needs to be told.</summary>
    Suppressed,
    Kiosk,
    Web,
    Qr,
    Phone,
    /// <summary>A delivery marketplace; its name rides in <see cref="KdsOrderChannel.Label"/>.</summary>
    Marketplace,
}

/// <summary>An order's arrival channel: its class and the raw source it came as.</summary>
public sealed record KdsOrderChannel(KdsOrderChannelClass Class, string? Label)
{
    /// <summary>Classifies the ticket's source; anything unknown is a marketplace.</summary>
    public static KdsOrderChannel Of(Ticket t)
    {
        var src = t.Source?.Trim();
        var cls = src?.ToLowerInvariant() switch
        {
            null or "" or "pos" or "waiter" or "staff" => KdsOrderChannelClass.Suppressed,
            "kiosk" => KdsOrderChannelClass.Kiosk,
            "web" or "site" or "online" or "app" => KdsOrderChannelClass.Web,
            "qr" => KdsOrderChannelClass.Qr,
            "phone" or "call" => KdsOrderChannelClass.Phone,
            _ => KdsOrderChannelClass.Marketplace,
        };
        return new KdsOrderChannel(cls, string.IsNullOrEmpty(src) ? null : src);
    }
}
