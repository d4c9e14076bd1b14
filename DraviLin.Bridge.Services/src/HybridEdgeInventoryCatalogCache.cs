/*
 * Caches validated inventory-order lifecycle catalog payloads so that identical canonical JSON
 * checked against the same bindings is validated only once. The cache key is the SHA-256 hex
 * digest of the input plus every expected binding value. The cache holds at most 16 entries and 16
 * MiB of input in total, and evicts the oldest entries first. The lookup and the insert are
 * separate locked sections, and validation runs between them without the lock. If the validator
 * throws, the exception propagates and nothing is cached.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeInventoryCatalogCache
{
    private const int MaximumEntries = 16;
    private const int MaximumInputBytes = 16 * 1024 * 1024;
    private static readonly object Gate = new();
    private static readonly Dictionary<Key, Entry> Entries = new();
    private static readonly Queue<Key> InsertionOrder = new();
    private static int _inputBytes;

    internal static PosInventoryOrderLifecycleCatalogPayloadV2 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedBranchId,
        string expectedNodeId,
        string expectedDeviceStableSyncId,
        string expectedUserStableSyncId,
        string expectedUserScopeSha256,
        long expectedRoleVersion)
    {
        // Rejecting empty input and input over 16 MiB means any accepted input fits the byte
        // budget on its own, so the eviction loop below always ends.
        if (canonicalUtf8Json.Length is <= 0 or > MaximumInputBytes)
            throw new ArgumentOutOfRangeException(nameof(canonicalUtf8Json));
        // Binding values are part of the key, so the same bytes validated for another business,
        // node, device, user, scope or role version miss the cache and are validated again.
        var key = new Key(Convert.ToHexString(SHA256.HashData(canonicalUtf8Json.Span)),
            expectedBusinessId, expectedBranchId, expectedNodeId,
            expectedDeviceStableSyncId, expectedUserStableSyncId,
            expectedUserScopeSha256, expectedRoleVersion);
        lock (Gate)
            if (Entries.TryGetValue(key, out var exact))
                return exact.Payload;

        var payload = PosInventoryOrderLifecycleCatalogPayloadV2Validator.ParseAndValidate(
            canonicalUtf8Json, expectedBusinessId, expectedBranchId, expectedNodeId,
            expectedDeviceStableSyncId, expectedUserStableSyncId,
            expectedUserScopeSha256, expectedRoleVersion);

        lock (Gate)
        {
            // Another caller may have validated and stored the same key while the lock was
            // released; that stored payload is returned and this one is dropped.
            if (Entries.TryGetValue(key, out var existing)) return existing.Payload;
            // Example: with 15 entries holding 10 MiB, a 7 MiB input gives 10 + 7 > 16 MiB, so the
            // oldest entries are evicted until the new input fits.
            while (Entries.Count >= MaximumEntries ||
                   _inputBytes + canonicalUtf8Json.Length > MaximumInputBytes)
            {
                var evicted = InsertionOrder.Dequeue();
                if (Entries.Remove(evicted, out var old)) _inputBytes -= old.Bytes;
            }
            Entries.Add(key, new Entry(payload, canonicalUtf8Json.Length));
            InsertionOrder.Enqueue(key);
            _inputBytes += canonicalUtf8Json.Length;
        }
        return payload;
    }

    /// <summary>
    /// Bytes records the input length so eviction can subtract it from the running total.
    /// </summary>
    private sealed record Entry(PosInventoryOrderLifecycleCatalogPayloadV2 Payload, int Bytes);
    private readonly record struct Key(
        string Digest,
        int BusinessId,
        string BranchId,
        string NodeId,
        string DeviceId,
        string UserId,
        string UserScope,
        long RoleVersion);
}
