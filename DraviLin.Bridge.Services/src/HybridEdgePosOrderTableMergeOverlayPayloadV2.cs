/*
 * Defines the canonical JSON record for one aggregate touched by a table merge, with one camelCase
 * property per record parameter. Writing goes through ToCanonicalJsonUtf8, which validates first
 * and then canonicalizes. Reading goes through Parse, which requires the bytes to already be
 * canonical, to carry exactly the expected top-level property names, to deserialize, and to pass
 * the same Validate. ComputeBundleBindingSha256 and HashState reuse the canonical encoding to
 * produce lowercase SHA-256 hex. Intermediate byte buffers are zeroed once used.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One aggregate's record of an accepted table merge: either order row (carrying that order's
/// resulting state) or one of the two table rows. Every record repeats the whole merge and the
/// bundle binding hash, so any one of them can be checked alone.
/// </summary>
internal sealed record HybridEdgePosOrderTableMergeOverlayPayloadV2(
    string OperationId,
    DateTimeOffset OccurredAtUtc,
    string AggregateType,
    string AggregateId,
    long PreviousAggregateVersion,
    long ResultingAggregateVersion,
    string SourceOrderStableSyncId,
    string TargetOrderStableSyncId,
    string SourceTableStableSyncId,
    string TargetTableStableSyncId,
    long PreviousSourceOrderVersion,
    long ResultingSourceOrderVersion,
    long PreviousTargetOrderVersion,
    long ResultingTargetOrderVersion,
    long PreviousSourceTableOccupancyVersion,
    long ResultingSourceTableOccupancyVersion,
    long PreviousTargetTableOccupancyVersion,
    long ResultingTargetTableOccupancyVersion,
    string SourceOrderStateSha256,
    string TargetOrderStateSha256,
    PosOrderMergeOrderState? ResultingOrderState,
    string? PreviousStatus,
    string? ResultingStatus,
    string? PreviousOccupyingOrderStableSyncId,
    string? ResultingOccupyingOrderStableSyncId,
    string CommandSha256,
    string KernelResultSha256,
    string BundleBindingSha256)
{
    /// <summary>
    /// Shared by serialization, hashing and parsing, so written and read property names always
    /// match PropertyNames.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Compared as sorted sets in Parse, so the order here does not matter. A record parameter
    /// missing from this list makes Parse reject every payload that serializes it.
    /// </summary>
    private static readonly string[] PropertyNames =
    [
        "operationId", "occurredAtUtc", "aggregateType", "aggregateId",
        "previousAggregateVersion", "resultingAggregateVersion", "sourceOrderStableSyncId",
        "targetOrderStableSyncId", "sourceTableStableSyncId", "targetTableStableSyncId",
        "previousSourceOrderVersion", "resultingSourceOrderVersion", "previousTargetOrderVersion",
        "resultingTargetOrderVersion", "previousSourceTableOccupancyVersion",
        "resultingSourceTableOccupancyVersion", "previousTargetTableOccupancyVersion",
        "resultingTargetTableOccupancyVersion", "sourceOrderStateSha256",
        "targetOrderStateSha256", "resultingOrderState", "previousStatus", "resultingStatus",
        "previousOccupyingOrderStableSyncId", "resultingOccupyingOrderStableSyncId",
        "commandSha256", "kernelResultSha256", "bundleBindingSha256",
    ];

    /// <summary>
    /// Validation runs before serialization, so an invalid record throws InvalidDataException
    /// instead of producing bytes. The returned buffer belongs to the caller and is not zeroed
    /// here.
    /// </summary>
    internal byte[] ToCanonicalJsonUtf8()
    {
        Validate();
        return Canonicalize(this);
    }

    /// <summary>SHA-256 of the canonical JSON of one resulting order state.</summary>
    internal static string HashState(PosOrderMergeOrderState state)
    {
        // Serializes, canonicalizes, then hashes to lowercase hex. canonical starts as an empty
        // array so the finally block can zero both buffers even if canonicalization throws.
        ArgumentNullException.ThrowIfNull(state);
        var json = JsonSerializer.SerializeToUtf8Bytes(state, Options);
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(json);
            return Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// The hash that binds the four records of one merge: the canonical form of this record with
    /// its own binding slot set to 64 zeros, so the hash never depends on itself.
    /// </summary>
    internal string ComputeBundleBindingSha256()
    {
        // Because the binding field is replaced before hashing, two records that differ only in
        // BundleBindingSha256 produce the same hash. This lets a stored value be recomputed and
        // compared. No validation happens on this path.
        var seed = Canonicalize(this with { BundleBindingSha256 = new string('0', 64) });
        try
        {
            return Convert.ToHexString(SHA256.HashData(seed)).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(seed);
        }
    }

    internal static HybridEdgePosOrderTableMergeOverlayPayloadV2 Parse(ReadOnlySpan<byte> canonicalPayload)
    {
        // The span is copied so the copy can be zeroed afterwards. A payload whose bytes differ in
        // any way from its canonical re-encoding, including in length, is rejected.
        var payload = canonicalPayload.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(payload);
            // Only the canonical encoding is accepted, so each record has one byte form.
            if (!CryptographicOperations.FixedTimeEquals(payload, canonical))
                throw Invalid();
            // The root must be an object whose property names, sorted ordinally, equal the sorted
            // expected names. A missing, extra or repeated name therefore fails. Only top-level
            // names are checked here; the nested order state is left to the deserializer and
            // Validate.
            using (var document = JsonDocument.Parse(payload))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.EnumerateObject().Select(property => property.Name)
                        .Order(StringComparer.Ordinal)
                        .SequenceEqual(PropertyNames.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                {
                    throw Invalid();
                }
            }
            var parsed = JsonSerializer.Deserialize<HybridEdgePosOrderTableMergeOverlayPayloadV2>(payload, Options)
                ?? throw Invalid();
            parsed.Validate();
            return parsed;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // JSON and argument failures are wrapped into the same message. InvalidDataException
            // thrown by Invalid or Validate passes through unwrapped.
            throw new InvalidDataException("The table merge overlay payload is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// An order record is one of the two orders and carries that order's resulting state; a
    /// table record is one of the two tables and carries its occupancy step instead.
    /// </summary>
    internal void Validate()
    {
        // Every id must be a canonical GUID, and source and target must differ for both the orders
        // and the tables. Each version pair must step by exactly one: aggregate 0→1 passes, while
        // 3→5 fails. The aggregate's previous version may be 0, but order and occupancy versions
        // must start at 1 or more. An order record names one of the two orders, carries that
        // order's state and leaves the status and occupancy fields null. A table record names one
        // of the two tables, has no order state, and has non-blank statuses.
        var isOrder = AggregateType == "order";
        var isTable = AggregateType == "table";
        if (!IsCanonicalId(OperationId) || !IsCanonicalId(AggregateId) ||
            !IsCanonicalId(SourceOrderStableSyncId) || !IsCanonicalId(TargetOrderStableSyncId) ||
            !IsCanonicalId(SourceTableStableSyncId) || !IsCanonicalId(TargetTableStableSyncId) ||
            SourceOrderStableSyncId == TargetOrderStableSyncId ||
            SourceTableStableSyncId == TargetTableStableSyncId ||
            OccurredAtUtc == default || OccurredAtUtc.Offset != TimeSpan.Zero ||
            PreviousAggregateVersion < 0 || ResultingAggregateVersion != PreviousAggregateVersion + 1 ||
            PreviousSourceOrderVersion <= 0 || ResultingSourceOrderVersion != PreviousSourceOrderVersion + 1 ||
            PreviousTargetOrderVersion <= 0 || ResultingTargetOrderVersion != PreviousTargetOrderVersion + 1 ||
            PreviousSourceTableOccupancyVersion <= 0 ||
            ResultingSourceTableOccupancyVersion != PreviousSourceTableOccupancyVersion + 1 ||
            PreviousTargetTableOccupancyVersion <= 0 ||
            ResultingTargetTableOccupancyVersion != PreviousTargetTableOccupancyVersion + 1 ||
            !IsSha(SourceOrderStateSha256) || !IsSha(TargetOrderStateSha256) ||
            !IsSha(CommandSha256) || !IsSha(KernelResultSha256) || !IsSha(BundleBindingSha256) ||
            !(isOrder || isTable) ||
            isOrder && (AggregateId != SourceOrderStableSyncId && AggregateId != TargetOrderStableSyncId ||
                ResultingOrderState?.Order is not { } order ||
                order.OrderStableSyncId != AggregateId ||
                PreviousStatus is not null || ResultingStatus is not null ||
                PreviousOccupyingOrderStableSyncId is not null ||
                ResultingOccupyingOrderStableSyncId is not null) ||
            isTable && (AggregateId != SourceTableStableSyncId && AggregateId != TargetTableStableSyncId ||
                ResultingOrderState is not null ||
                string.IsNullOrWhiteSpace(PreviousStatus) || string.IsNullOrWhiteSpace(ResultingStatus)))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Does no validation; callers decide whether to validate first. The intermediate JSON is
    /// zeroed, and the canonical result is handed to the caller.
    /// </summary>
    private static byte[] Canonicalize(HybridEdgePosOrderTableMergeOverlayPayloadV2 value)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        try
        {
            return DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(json);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    /// <summary>
    /// Accepts only the hyphenated 36-character form that round-trips exactly through
    /// ToString("D"). That output is lowercase, so uppercase digits fail, and the empty GUID is
    /// rejected.
    /// </summary>
    private static bool IsCanonicalId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Same lowercase-hex rule as the order-note service: exactly 64 characters of 0-9 and a-f.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static InvalidDataException Invalid() => new("The table merge overlay payload is invalid.");
}
