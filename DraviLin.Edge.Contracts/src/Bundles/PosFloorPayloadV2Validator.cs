/*
 * Parses floor payload JSON and checks it against an expected business, user scope and role
 * version, keeping up to eight parsed results in a shared in-memory cache. A cache key combines
 * the input's SHA-256 digest with the expected scope values, so the same bytes read under another
 * scope are parsed again. Oldest-inserted entries are evicted when either the entry count or the
 * byte budget would be exceeded, and failed parses are dropped so a later call can retry. The
 * records below check order-detail invariants in their constructors and reject unknown JSON
 * members.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

public static class PosFloorPayloadV2Validator
{
    /// <summary>
    /// Both limits are checked together: evicting stops only once there are fewer than eight
    /// entries and the new input fits in the byte budget.
    /// </summary>
    private const int MaximumParsedEntries = 8;
    private const int MaximumParsedInputBytes = 8 * 1024 * 1024;
    private static readonly object ParsedGate = new();
    private static readonly Dictionary<ParsedKey, ParsedEntry> ParsedEntries = [];
    /// <summary>
    /// Holds keys in insertion order; cache hits do not move a key, so eviction is first-in
    /// first-out rather than least recently used.
    /// </summary>
    private static readonly LinkedList<ParsedKey> ParsedOrder = [];
    /// <summary>
    /// Sum of the Bytes of every cached entry; it is changed only while ParsedGate is held.
    /// </summary>
    private static int _parsedInputBytes;

    public static PosFloorPayloadV2 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // The size check runs before any copying or hashing.
        PosFloorPayloadV1Validator.EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        return ReadValidatedPayload(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion);
    }

    /// <summary>
    /// Plugs the floor payload's scope selectors and the V1 financial-shape check into the shared
    /// bundle parser.
    /// </summary>
    private static PosFloorPayloadV2 ParseCore(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
        => PosBundlePayloadParserV1.ParseAndValidate<PosFloorPayloadV2>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            payload => payload.Scope.BusinessId,
            payload => payload.Scope.UserScopeSha256,
            payload => payload.Scope.RoleVersion,
            PosFloorPayloadV1Validator.ValidateRequiredFinancialShape);

    private static PosFloorPayloadV2 ReadValidatedPayload(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int businessId,
        string userScope,
        int roleVersion)
    {
        // Works on a private copy that this method can clear; whichever side owns the copy at the
        // end zeroes it.
        byte[] input = canonicalUtf8Json.ToArray();
        var retained = false;
        try
        {
            // An input larger than the whole budget could never be cached, so it is parsed
            // directly and its copy is zeroed in the finally block.
            if (input.Length > MaximumParsedInputBytes)
            {
                return ParseCore(input, businessId, userScope, roleVersion);
            }
            var key = new ParsedKey(
                Convert.ToHexString(SHA256.HashData(input)),
                businessId,
                userScope,
                roleVersion);
            ParsedEntry entry;
            lock (ParsedGate)
            {
                // On a hit, the new copy is never retained and is zeroed in the finally block,
                // while the cached Lazy keeps using the buffer it was given first.
                if (!ParsedEntries.TryGetValue(key, out entry!))
                {
                    // Example: if cached entries total 6 MiB and the input is 3 MiB, then 6 + 3
                    // exceeds 8 MiB, so the oldest keys are removed until the new input fits.
                    while (ParsedEntries.Count >= MaximumParsedEntries ||
                           _parsedInputBytes + input.Length > MaximumParsedInputBytes)
                    {
                        ParsedKey oldest = ParsedOrder.First!.Value;
                        ParsedOrder.RemoveFirst();
                        if (ParsedEntries.Remove(oldest, out ParsedEntry? removed))
                            _parsedInputBytes -= removed.Bytes;
                    }
                    // ExecutionAndPublication runs the parse once per entry, while concurrent
                    // callers with the same key wait for that result; the factory zeroes the
                    // buffer once parsing ends.
                    entry = new ParsedEntry(
                        new Lazy<PosFloorPayloadV2>(
                            () =>
                            {
                                try { return ParseCore(input, businessId, userScope, roleVersion); }
                                finally { CryptographicOperations.ZeroMemory(input); }
                            },
                            LazyThreadSafetyMode.ExecutionAndPublication),
                        input.Length,
                        ParsedOrder.AddLast(key));
                    // From here the Lazy owns the buffer, so the outer finally must not clear it
                    // before the parse has run.
                    retained = true;
                    ParsedEntries.Add(key, entry);
                    _parsedInputBytes += input.Length;
                }
            }
            // Callers with an equal key get the same payload instance back.
            try { return entry.Payload.Value; }
            catch
            {
                lock (ParsedGate)
                {
                    // With ExecutionAndPublication a Lazy keeps rethrowing the first exception, so
                    // the failed entry is removed; the reference check stops this from removing a
                    // newer entry stored under the same key.
                    if (ParsedEntries.TryGetValue(key, out ParsedEntry? current) && ReferenceEquals(current, entry))
                    {
                        ParsedEntries.Remove(key);
                        ParsedOrder.Remove(entry.OrderNode);
                        _parsedInputBytes -= entry.Bytes;
                    }
                }
                throw;
            }
        }
        finally
        {
            if (!retained)
                CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// Bytes lets eviction subtract the exact amount that was added, and OrderNode lets a failed
    /// entry be unlinked without searching the list.
    /// </summary>
    private sealed record ParsedEntry(
        Lazy<PosFloorPayloadV2> Payload,
        int Bytes,
        LinkedListNode<ParsedKey> OrderNode);

    /// <summary>
    /// Value equality over all four fields makes the scope part of the cache identity.
    /// </summary>
    private readonly record struct ParsedKey(
        string Digest,
        int BusinessId,
        string UserScope,
        int RoleVersion);
}

/// <summary>
/// Unknown JSON properties fail deserialization instead of being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOrderDetailsV2
{
    public const int MaximumOpenOrderCount = 10_000;

    public PosFloorOrderDetailsV2(
        System.Collections.Immutable.ImmutableArray<PosFloorOpenOrderV2> openOrders,
        PosFloorOpenOrderV2? targetedOrder = null,
        PosFloorTargetedOrderReadV1? targetedOrderRead = null)
    {
        // Caps the list at 10,000 orders and then requires each SyncId to be unique.
        var materialized = PosBundleContractGuardV1.MaterializeBounded(
            openOrders, MaximumOpenOrderCount, nameof(openOrders));
        PosBundleContractGuardV1.EnsureUnique(
            materialized, item => item.SyncId, nameof(openOrders));
        // A targeted order is kept apart from the indexed list, so having the same SyncId in both
        // is rejected.
        if (targetedOrder is not null &&
            materialized.Any(item => string.Equals(
                item.SyncId, targetedOrder.SyncId, StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                "The targeted order must not duplicate an indexed open order.",
                nameof(targetedOrder));
        }
        if (targetedOrderRead is not null)
        {
            var exact = materialized.Where(item => string.Equals(
                item.SyncId, targetedOrderRead.OrderStableSyncId, StringComparison.Ordinal)).Take(2).ToArray();
            // The read is rejected if its id matches more than one indexed order, if a targeted
            // order has a different id, or if the matching order's Version is above
            // ExpectedOrderVersion.
            if (exact.Length > 1 ||
                (targetedOrder is not null &&
                    !string.Equals(targetedOrder.SyncId, targetedOrderRead.OrderStableSyncId, StringComparison.Ordinal)) ||
                (targetedOrder is not null && targetedOrder.Version > targetedOrderRead.ExpectedOrderVersion) ||
                (exact.SingleOrDefault() is { } indexedExact &&
                    indexedExact.Version > targetedOrderRead.ExpectedOrderVersion))
            {
                throw new ArgumentException(
                    "The targeted order read does not match its exact order detail.",
                    nameof(targetedOrderRead));
            }
        }
        // Newest first, using UpdatedAtUtc or CreatedAtUtc when it is null; ties fall back to
        // SyncId in descending ordinal order, so the order does not depend on input order.
        OpenOrders = materialized.OrderByDescending(
                item => item.UpdatedAtUtc ?? item.CreatedAtUtc)
            .ThenByDescending(item => item.SyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        TargetedOrder = targetedOrder;
        TargetedOrderRead = targetedOrderRead;
    }

    [System.Text.Json.Serialization.JsonInclude]
    public System.Collections.Immutable.ImmutableArray<PosFloorOpenOrderV2> OpenOrders { get; }
    /// <summary>
    /// Left out of the JSON when null, so payloads without a targeted order have no such property.
    /// </summary>
    [System.Text.Json.Serialization.JsonInclude]
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PosFloorOpenOrderV2? TargetedOrder { get; }

    [System.Text.Json.Serialization.JsonInclude]
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PosFloorTargetedOrderReadV1? TargetedOrderRead { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorTargetedOrderReadV1
{
    [System.Text.Json.Serialization.JsonConstructor]
    public PosFloorTargetedOrderReadV1(string orderStableSyncId, long expectedOrderVersion)
    {
        // The id must be a non-empty GUID written exactly as ToString("D") writes it, so an
        // upper-case id fails the round-trip comparison. The version must lie between 1 and
        // int.MaxValue even though it is stored as a long.
        if (!Guid.TryParseExact(orderStableSyncId, "D", out Guid parsed) ||
            parsed == Guid.Empty ||
            !string.Equals(orderStableSyncId, parsed.ToString("D"), StringComparison.Ordinal) ||
            expectedOrderVersion is <= 0 or > int.MaxValue)
        {
            throw new ArgumentException(
                "The targeted floor order read is invalid.", nameof(orderStableSyncId));
        }
        OrderStableSyncId = orderStableSyncId;
        ExpectedOrderVersion = expectedOrderVersion;
    }

    public string OrderStableSyncId { get; }
    public long ExpectedOrderVersion { get; }
}
