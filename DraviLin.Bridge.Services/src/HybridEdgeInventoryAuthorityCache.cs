/*
 * Checks POS inventory authority bundles and caches their parsed payloads.
 * TryPrepareVerifiedEnvelope compares the envelope manifest with the cache key and decodes the
 * canonical payload. It then checks the scope's user id against the key's user-scope hash and
 * passes everything to ParseAndValidate, turning the listed exception types into false.
 * ParseAndValidate keys each entry by the payload's SHA-256 hex plus every expected value and
 * evicts oldest-first until the entry and byte limits fit. It runs the validator lazily outside
 * the lock. Gate guards all shared state.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeInventoryAuthorityCache
{
    private const int MaximumEntries = 16;
    private const int MaximumInputBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Running total of Bytes over the entries in Entries; changed only under Gate, together with
    /// Entries.
    /// </summary>
    private static int _inputBytes;
    private static readonly object Gate = new();
    private static readonly Dictionary<Key, Entry> Entries = [];
    /// <summary>
    /// Keys ordered oldest first, used for eviction; each Entry keeps its own node so it can be
    /// unlinked directly.
    /// </summary>
    private static readonly LinkedList<Key> InsertionOrder = new();
    private sealed record Entry(
        Lazy<PosInventoryAuthorityPayloadV1> Payload,
        int Bytes,
        LinkedListNode<Key> OrderNode);
    /// <summary>
    /// Besides the digest, every expected value is part of the key, so identical bytes checked
    /// against different expectations get separate entries.
    /// </summary>
    private readonly record struct Key(
        string Digest,
        int BusinessId,
        int? BranchId,
        string NodeId,
        string DeviceId,
        string UserId,
        string UserScope,
        int RoleVersion);

    internal static bool TryPrepareVerifiedEnvelope(
        EdgeBundleEnvelopeV1 envelope,
        LocalNodeEdgeBundleCacheKey key)
    {
        // Any manifest field that differs from the key rejects the envelope before anything is
        // decoded.
        if (key.BundleType != "pos-inventory-authority-v1" ||
            envelope.Manifest.BundleType != key.BundleType ||
            envelope.Manifest.BusinessId != key.BusinessId ||
            envelope.Manifest.BranchId != key.BranchId ||
            envelope.Manifest.UserScopeSha256 != key.UserScopeSha256 ||
            envelope.Manifest.RoleVersion != key.RoleVersion)
        {
            return false;
        }

        // Starts empty so the finally block can zero it even when decoding fails before
        // assignment.
        byte[] canonical = [];
        try
        {
            if (!HybridEdgePosPaymentBundleValidation.TryDecodeCanonicalPayload(
                    envelope,
                    out canonical))
            {
                return false;
            }

            using var document = System.Text.Json.JsonDocument.Parse(canonical);
            var scope = document.RootElement.GetProperty("scope");
            string userId = scope.GetProperty("userStableSyncId").GetString()!;
            string? nodeId = scope.GetProperty("nodeId").GetString();
            // The user id must parse as a hyphenated "D" GUID, be non-empty, and hash to the key's
            // user-scope value.
            if (nodeId == null ||
                !Guid.TryParseExact(userId, "D", out Guid parsedUserId) ||
                parsedUserId == Guid.Empty ||
                EdgeUserScopeV1.ComputeSha256(parsedUserId) != key.UserScopeSha256)
            {
                return false;
            }

            // The checked casts turn out-of-range ids into OverflowException, which the filter
            // below maps to false; the returned payload is discarded, so the call serves to
            // validate and fill the cache.
            ParseAndValidate(
                canonical,
                checked((int)key.BusinessId),
                key.BranchId is { } branchId ? checked((int)branchId) : null,
                nodeId,
                key.DeviceId,
                userId,
                key.UserScopeSha256,
                key.RoleVersion);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException
            or InvalidOperationException or System.Text.Json.JsonException
            or KeyNotFoundException or OverflowException)
        {
            return false;
        }
        finally
        {
            // Wipes the decoded bytes on every exit, including success.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                canonical);
        }
    }

    internal static PosInventoryAuthorityPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        int? expectedBranchId,
        string expectedNodeId,
        string expectedDeviceId,
        string expectedUserStableSyncId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // The input may not be empty or exceed the whole byte budget, which also guarantees the
        // eviction loop below can always make room.
        if (canonicalUtf8Json.Length <= 0 ||
            canonicalUtf8Json.Length > MaximumInputBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(canonicalUtf8Json));
        }

        var key = new Key(
            Convert.ToHexString(SHA256.HashData(canonicalUtf8Json.Span)),
            expectedBusinessId,
            expectedBranchId,
            expectedNodeId,
            expectedDeviceId,
            expectedUserStableSyncId,
            expectedUserScopeSha256,
            expectedRoleVersion);
        Entry entry;
        lock (Gate)
        {
            if (!Entries.TryGetValue(key, out entry!))
            {
                // For example, with 10 MiB cached and an 8 MiB input, 18 MiB exceeds 16 MiB, so
                // the oldest entries go until the total fits; an empty cache always fits, so First
                // is never null here.
                while (Entries.Count >= MaximumEntries ||
                       _inputBytes + canonicalUtf8Json.Length > MaximumInputBytes)
                {
                    Key evicted = InsertionOrder.First!.Value;
                    InsertionOrder.RemoveFirst();
                    if (Entries.Remove(evicted, out Entry? removed))
                    {
                        _inputBytes -= removed.Bytes;
                    }
                }
                // The entry is created inside the lock but validated later;
                // ExecutionAndPublication makes concurrent callers with the same key run the
                // validator once.
                entry = new Entry(
                    new Lazy<PosInventoryAuthorityPayloadV1>(
                        () => PosInventoryAuthorityPayloadV1Validator.ParseAndValidate(
                            canonicalUtf8Json,
                            expectedBusinessId,
                            expectedBranchId,
                            expectedNodeId,
                            expectedDeviceId,
                            expectedUserStableSyncId,
                            expectedUserScopeSha256,
                            expectedRoleVersion),
                        LazyThreadSafetyMode.ExecutionAndPublication),
                    canonicalUtf8Json.Length,
                    InsertionOrder.AddLast(key));
                Entries.Add(key, entry);
                _inputBytes += canonicalUtf8Json.Length;
            }
        }

        try
        {
            // Evaluated outside the lock so a slow parse does not block callers with other keys.
            return entry.Payload.Value;
        }
        catch
        {
            lock (Gate)
            {
                // Lazy keeps a thrown exception, so the failed entry is dropped to let a later
                // call retry. The reference check avoids removing a newer entry stored under the
                // same key after this one was evicted.
                if (Entries.TryGetValue(key, out Entry? current) &&
                    ReferenceEquals(current, entry))
                {
                    Entries.Remove(key);
                    InsertionOrder.Remove(entry.OrderNode);
                    _inputBytes -= entry.Bytes;
                }
            }
            throw;
        }
    }
}
