/*
 * Collects disposable items and disposes them as one group in reverse order of addition, so later
 * items are undone first.
 */
namespace InFalsusChartAudio;

public sealed class PatchSet : IDisposable {
    private readonly List<IDisposable> items = new();
    public int Count => items.Count;
    public void Add(IDisposable item) => items.Add(item ?? throw new ArgumentNullException(nameof(item)));
    public void Dispose() {
        var errors = new List<Exception>();
        for (int i = items.Count - 1; i >= 0; i--) {
            // An item is removed only when its disposal succeeds, so calling Dispose again retries
            // just the failed items; all failures are thrown together once the loop ends.
            try { items[i].Dispose(); items.RemoveAt(i); } catch (Exception ex) { errors.Add(ex); }
        }
        if (errors.Count > 0) throw new AggregateException("Native patch cleanup failed", errors);
    }
}
