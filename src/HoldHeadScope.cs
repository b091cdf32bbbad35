/*
 * Tracks a current target pointer, which is set only for registered ids, and the code can save and
 * restore it around nested calls.
 */
namespace InFalsusChartAudio;

public sealed class HoldHeadScope {
    private readonly HashSet<long> ids = new();
    private nint queue;
    public int Count => ids.Count;
    public void Register(long id) => ids.Add(id);

    /// <summary>
    /// Returns the old value so the caller can put it back with Restore; an inactive call or an
    /// unregistered id sets the target to zero.
    /// </summary>
    public nint Enter(bool active, long id, nint target) {
        nint previous = queue;
        queue = active && ids.Contains(id) ? target : nint.Zero;
        return previous;
    }
    public void Restore(nint previous) => queue = previous;
    /// <summary>
    /// True only for event type 1 on keys 0 to 5, and only for the exact target pointer that Enter
    /// set.
    /// </summary>
    public bool Owns(nint target, byte eventType, int keyIndex) =>
        queue != nint.Zero && queue == target && eventType == 1 && keyIndex is >= 0 and < 6;
}
