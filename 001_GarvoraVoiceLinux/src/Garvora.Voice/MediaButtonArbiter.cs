namespace Garvora.Voice;

/// <summary>
/// Hands the voice keys to one holder at a time: the highest priority, the latest on a tie. A holder
/// that is outranked is revoked and granted again when the one above it leaves.
/// </summary>
public sealed class MediaButtonArbiter
{
    public static MediaButtonArbiter Shared { get; } = new();

    /// <summary>Something that listens for the voice keys while it holds them.</summary>
    public interface IHolder
    {
        void OnGranted();

        void OnRevoked();
    }

    readonly List<(IHolder Holder, int Priority)> _holders = [];
    readonly object _gate = new();
    IHolder? _granted;

    public void Acquire(IHolder holder, int priority = 0)
    {
        lock (_gate)
        {
            _holders.RemoveAll(h => ReferenceEquals(h.Holder, holder));
            _holders.Add((holder, priority));
        }
        Regrant();
    }

    public void Release(IHolder holder)
    {
        lock (_gate) _holders.RemoveAll(h => ReferenceEquals(h.Holder, holder));
        Regrant();
    }

    void Regrant()
    {
        IHolder? top = null, old;
        lock (_gate)
        {
            var best = int.MinValue;
            // ">=" lets the later of equal priorities win.
            foreach (var (h, p) in _holders)
                if (p >= best) { best = p; top = h; }
            old = _granted;
            if (ReferenceEquals(old, top)) return;
            _granted = top;
        }
        // The callbacks attach and detach key handlers, so they run outside the lock.
        old?.OnRevoked();
        top?.OnGranted();
    }
}
