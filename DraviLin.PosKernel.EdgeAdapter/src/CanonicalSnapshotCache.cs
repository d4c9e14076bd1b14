/*
 * Caches up to 32 snapshots keyed by digest, business, user scope and role version, and evicts the
 * oldest insertions first until both the entry count and the summed source-byte size fit. Every
 * read and write runs under one lock.
 */
using System.Collections.Generic;

namespace DraviLin.PosKernel.EdgeAdapter;
internal sealed class CanonicalSnapshotCache<T> where T : class
{
    private readonly object _gate = new();
    private readonly Dictionary<Key, Entry> _entries = [];
    private readonly Queue<Key> _insertionOrder = [];
    private const int MaximumEntries = 32;
    private const int MaximumSourceBytes = 8 * 1024 * 1024;
    private int _sourceBytes;
    internal bool TryGet(Key key, out T snapshot)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var entry)) { snapshot = entry.Snapshot; return true; }
        }
        snapshot = null!;
        return false;
    }
    internal T Add(Key key, int sourceBytes, T snapshot)
    {
        // Sizes that are zero, negative or above the byte cap skip the cache, and the caller gets
        // its own snapshot back uncached.
        if (sourceBytes <= 0 || sourceBytes > MaximumSourceBytes) return snapshot;
        lock (_gate)
        {
            // When two callers add the same key, the second gets the snapshot stored first, so
            // every caller shares one instance per key.
            if (_entries.TryGetValue(key, out var existing)) return existing.Snapshot;
            while (_entries.Count >= MaximumEntries || _sourceBytes + sourceBytes > MaximumSourceBytes)
            {
                var evictedKey = _insertionOrder.Dequeue();
                if (_entries.Remove(evictedKey, out var evicted)) _sourceBytes -= evicted.SourceBytes;
            }
            _entries.Add(key, new Entry(snapshot, sourceBytes));
            _insertionOrder.Enqueue(key);
            _sourceBytes += sourceBytes;
            return snapshot;
        }
    }
    internal readonly record struct Key(string Digest, int BusinessId, string UserScope, int RoleVersion);
    private sealed record Entry(T Snapshot, int SourceBytes);
}
