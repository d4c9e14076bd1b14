/*
 * Defines the canonical JSON record for one aggregate touched when an order moves from one table
 * to another. It has a smaller property set than the merge record. Records are written through
 * ToCanonicalJsonUtf8, which validates and then canonicalizes, and read through Parse, which
 * requires canonical bytes, the exact top-level property names, and the same Validate.
 * ComputeBundleBindingSha256 hashes the record with its binding field set to zeros, and temporary
 * buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One aggregate's record of an accepted order table move: the order row or one of the two
/// table rows. Every record repeats the whole move (ids, versions, hashes) and the bundle
/// binding hash, so any one of them can be checked alone.
/// </summary>
internal sealed record HybridEdgePosOrderTableMoveOverlayPayloadV2(
    string OperationId,
    DateTimeOffset OccurredAtUtc,
    string AggregateType,
    string AggregateId,
    long PreviousAggregateVersion,
    long ResultingAggregateVersion,
    string OrderStableSyncId,
    string SourceTableStableSyncId,
    string TargetTableStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    long PreviousSourceTableOccupancyVersion,
    long ResultingSourceTableOccupancyVersion,
    long PreviousTargetTableOccupancyVersion,
    long ResultingTargetTableOccupancyVersion,
    string? PreviousStatus,
    string? ResultingStatus,
    string? PreviousOccupyingOrderStableSyncId,
    string? ResultingOccupyingOrderStableSyncId,
    string CommandSha256,
    string KernelResultSha256,
    string BundleBindingSha256)
{
    /// <summary>
    /// Shared by serialization and parsing so property names match PropertyNames in both
    /// directions.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Matched as sorted sets in Parse. A record parameter absent here makes every serialized
    /// payload fail parsing.
    /// </summary>
    private static readonly string[] PropertyNames =
    [
        "operationId", "occurredAtUtc", "aggregateType", "aggregateId",
        "previousAggregateVersion", "resultingAggregateVersion", "orderStableSyncId",
        "sourceTableStableSyncId", "targetTableStableSyncId", "previousOrderVersion",
        "resultingOrderVersion", "previousSourceTableOccupancyVersion",
        "resultingSourceTableOccupancyVersion", "previousTargetTableOccupancyVersion",
        "resultingTargetTableOccupancyVersion", "previousStatus", "resultingStatus",
        "previousOccupyingOrderStableSyncId", "resultingOccupyingOrderStableSyncId",
        "commandSha256", "kernelResultSha256", "bundleBindingSha256",
    ];

    /// <summary>
    /// Validates before serializing, so only records that pass Validate are ever written. The
    /// returned bytes are owned by the caller.
    /// </summary>
    internal byte[] ToCanonicalJsonUtf8()
    {
        Validate();
        return Canonicalize(this);
    }

    /// <summary>
    /// The hash that binds the three records of one move: the canonical form of this record with
    /// its own binding slot set to 64 zeros, so the hash never depends on itself.
    /// </summary>
    internal string ComputeBundleBindingSha256()
    {
        // The binding slot is replaced with zeros before hashing, so the stored binding value
        // never affects the hash. Canonicalize does not validate on this path.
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

    internal static HybridEdgePosOrderTableMoveOverlayPayloadV2 Parse(ReadOnlySpan<byte> canonicalPayload)
    {
        // Copied so the buffer can be zeroed in the finally block. Any byte difference from the
        // canonical re-encoding rejects the payload.
        var payload = canonicalPayload.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(payload);
            // Only the canonical encoding is accepted, so each record has one byte form.
            if (!CryptographicOperations.FixedTimeEquals(payload, canonical))
                throw Invalid();
            // Sorted ordinal comparison of top-level names: a missing, unknown or repeated
            // property name fails.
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
            var parsed = JsonSerializer.Deserialize<HybridEdgePosOrderTableMoveOverlayPayloadV2>(payload, Options)
                ?? throw Invalid();
            parsed.Validate();
            return parsed;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // JSON and argument errors are wrapped. InvalidDataException from Invalid or Validate
            // is rethrown as is.
            throw new InvalidDataException("The table move overlay payload is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// An order record carries no table status; a table record names one of the two tables and
    /// its occupancy step.
    /// </summary>
    internal void Validate()
    {
        // Ids must be canonical GUIDs and the two tables must differ. Every version pair steps by
        // exactly one, and order and occupancy versions start at 1 or more. An order record must
        // name the order and share its previous version: if PreviousOrderVersion is 4, the
        // aggregate must step 4→5. A table record names one of the two tables, with non-blank
        // statuses, and its aggregate version is not tied to its occupancy version.
        var isOrder = AggregateType == "order";
        var isTable = AggregateType == "table";
        if (!IsCanonicalId(OperationId) || !IsCanonicalId(AggregateId) ||
            !IsCanonicalId(OrderStableSyncId) || !IsCanonicalId(SourceTableStableSyncId) ||
            !IsCanonicalId(TargetTableStableSyncId) ||
            SourceTableStableSyncId == TargetTableStableSyncId ||
            OccurredAtUtc == default || OccurredAtUtc.Offset != TimeSpan.Zero ||
            PreviousAggregateVersion < 0 || ResultingAggregateVersion != PreviousAggregateVersion + 1 ||
            PreviousOrderVersion <= 0 || ResultingOrderVersion != PreviousOrderVersion + 1 ||
            PreviousSourceTableOccupancyVersion <= 0 ||
            ResultingSourceTableOccupancyVersion != PreviousSourceTableOccupancyVersion + 1 ||
            PreviousTargetTableOccupancyVersion <= 0 ||
            ResultingTargetTableOccupancyVersion != PreviousTargetTableOccupancyVersion + 1 ||
            !IsSha(CommandSha256) || !IsSha(KernelResultSha256) || !IsSha(BundleBindingSha256) ||
            !(isOrder || isTable) ||
            isOrder && (AggregateId != OrderStableSyncId ||
                PreviousAggregateVersion != PreviousOrderVersion ||
                PreviousStatus is not null || ResultingStatus is not null ||
                PreviousOccupyingOrderStableSyncId is not null ||
                ResultingOccupyingOrderStableSyncId is not null) ||
            isTable && (AggregateId != SourceTableStableSyncId && AggregateId != TargetTableStableSyncId ||
                string.IsNullOrWhiteSpace(PreviousStatus) || string.IsNullOrWhiteSpace(ResultingStatus)))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Serializes with camelCase names and canonicalizes. Only the intermediate JSON is zeroed
    /// here.
    /// </summary>
    private static byte[] Canonicalize(HybridEdgePosOrderTableMoveOverlayPayloadV2 value)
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
    /// Only the lowercase hyphenated form accepted by the "D" round trip passes, and the empty GUID
    /// fails.
    /// </summary>
    private static bool IsCanonicalId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 lowercase hex characters.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// One fixed message, shared by Parse and Validate.
    /// </summary>
    private static InvalidDataException Invalid() => new("The table move overlay payload is invalid.");
}
