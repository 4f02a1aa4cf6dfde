namespace Garvora.Kds.Repo;

/// <summary>What this screen shows: the kitchen's tickets or the expo hand-off queue.</summary>
public enum KdsMode
{
    Kitchen,
    Expo,
}
