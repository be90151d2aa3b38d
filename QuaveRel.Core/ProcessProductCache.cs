/*
 * Memoizes one product string per process id, reusing it only while the stored identity still
 * matches the caller's and its lifetime has not elapsed at the supplied now.
 */
namespace QuaveRel.Core;

public sealed class ProcessProductCache
{
    public const int MaximumEntries = 256, SuccessLifetimeMilliseconds = 5000, FailureLifetimeMilliseconds = 1000;
    private readonly object sync = new();
    private readonly Dictionary<int, Entry> entries = [];
    public int Count { get { lock (sync) return entries.Count; } }
    public string Read(ProcessMetadataIdentity? identity, long now, Func<ProcessProductRead> read)
    {
        // Without a positive id, start time and non-blank name there is no reliable key, so every
        // call reads uncached.
        if (identity is not { ProcessId: > 0, StartedAtUtcTicks: > 0 } proc || string.IsNullOrWhiteSpace(proc.ProcessName)) return Product(read());
        lock (sync) if (entries.TryGetValue(proc.ProcessId, out var cached) && cached.Identity == proc && Fresh(cached, now)) return cached.Product;
        // The reader runs outside the lock, so concurrent misses may both read; the later write
        // wins.
        var result = read(); var product = Product(result);
        lock (sync)
        {
            foreach (var key in entries.Where(x => !Fresh(x.Value, now)).Select(x => x.Key).ToArray()) entries.Remove(key);
            // Evicts the oldest read only when adding a new id at capacity; replacing an existing
            // id never evicts.
            if (!entries.ContainsKey(proc.ProcessId) && entries.Count >= MaximumEntries) entries.Remove(entries.MinBy(x => x.Value.ReadAt).Key);
            entries[proc.ProcessId] = new(proc, product, now, result.Succeeded ? SuccessLifetimeMilliseconds : FailureLifetimeMilliseconds);
        }
        return product;
    }
    /// <summary>
    /// A now earlier than ReadAt counts as stale, so a clock moving backwards forces a fresh read.
    /// </summary>
    private static bool Fresh(Entry entry, long now) => now >= entry.ReadAt && now - entry.ReadAt < entry.Lifetime;
    private static string Product(ProcessProductRead result) => result.Succeeded ? result.Product : "";
    private sealed record Entry(ProcessMetadataIdentity Identity, string Product, long ReadAt, int Lifetime);
}
