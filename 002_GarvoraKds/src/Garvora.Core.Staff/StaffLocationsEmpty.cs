namespace Garvora.Core.Staff;

/// <summary>
/// Why the signed-in person has no locations to show. Anything but <see cref="None"/> is a valid
/// "nothing assigned to you" state rather than a load failure, so the board shows it as a notice.
/// </summary>
public enum StaffLocationsEmpty
{
    /// <summary>The person has locations (or none were asked for).</summary>
    None,
    /// <summary>The account is staff, but no location is assigned to it.</summary>
    NotAssigned,
}
