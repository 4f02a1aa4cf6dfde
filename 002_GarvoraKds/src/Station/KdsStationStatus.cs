namespace Garvora.Kds.Station;

/// <summary>The station as the screen shows it: prepared or not, for whom, and whether the backend stopped it.</summary>
public sealed record KdsStationStatus(bool Provisioned, string? OwnerId, string? Brand, bool Revoked, bool Refused);
