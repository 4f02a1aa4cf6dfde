using Garvora.Auth.Session;

namespace Garvora.Auth;

/// <summary>
/// Which locations the signed-in person works at: an owner all of the account's, a staff member only
/// those assigned to them (as the backend's sign-in answer lists).
/// </summary>
public sealed class StaffScope(SessionManager sessions)
{
    /// <summary>True for a staff member (any role but owner); false when nobody is signed in.</summary>
    public bool IsStaff => sessions.Current is { } s && !string.Equals(s.Role, "owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>The assigned location ids, or null when the person may see every location.</summary>
    public IReadOnlySet<string>? LocationIds =>
        IsStaff ? (sessions.Current!.LocationIds ?? []).ToHashSet() : null;
}
