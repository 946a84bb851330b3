using DraleNor.Core.Models;

namespace DraleNor.Core.Services;

/// <summary>Owns one-step undo state.</summary>
public sealed class UndoService
{
    private readonly object _gate = new();
    private CorrectionRecord? _last;

    public void Record(CorrectionRecord correction)
    {
        lock (_gate) _last = correction;
    }

    /// <summary>
    /// Hands back the last correction at most once, and only while it is no older than maximumAge.
    /// </summary>
    public CorrectionRecord? TakeIfRecent(TimeSpan maximumAge)
    {
        lock (_gate)
        {
            // A stale record is left in place rather than cleared; a later Record or
            // TryMarkAccepted replaces or removes it.
            if (_last is null || DateTimeOffset.UtcNow - _last.Timestamp > maximumAge) return null;
            var value = _last;
            _last = null;
            return value;
        }
    }

    /// <summary>Clears the undo point only when the queued undo operation is the very correction that accepted it.</summary>
    public bool TryMarkAccepted(CorrectionRecord correction)
    {
        lock (_gate)
        {
            // Record equality also accepts an equal copy, not just the same instance.
            if (!ReferenceEquals(_last, correction) && _last != correction) return false;
            _last = null;
            return true;
        }
    }
}
