/*
 * Turns an accepted inventory order-lifecycle kernel result into a flat record, and turns that
 * record to and from canonical JSON. `Create` and `CreateLinked` gather identity fields from a
 * command and pass them to `CreateCore`. `CreateCore` copies the reservation, deltas, warnings and
 * hashes out of the result. Every instance, whether built from a result or read back by `Parse`,
 * passes through `Validate`, which checks the cross-field rules in one pass. `Parse` keeps a
 * process-wide bounded cache of parsed values, keyed by the SHA-256 of the input bytes and shared
 * under one lock.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.PosKernel.Inventory;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Carrier for the two-version inventory lifecycle promotion.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePosInventoryOrderLifecycleOverlayV2(
    string OperationStableSyncId,
    string CommandSha256,
    string KernelResultSha256,
    int BusinessId,
    string? BranchId,
    string OrderStableSyncId,
    string OrderItemStableSyncId,
    string Action,
    long PreviousLifecycleVersion,
    long ResultingLifecycleVersion,
    DateTimeOffset OccurredAtUtc,
    PosInventoryCatalogRevisionSnapshotV2 Catalog,
    ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> CatalogAvailability,
    PosInventoryReservationSnapshotV2 Reservation,
    ImmutableArray<PosInventoryReservationComponentDeltaIntentV2> ComponentDeltas,
    ImmutableArray<PosInventoryAvailabilityWarningV2> Warnings,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? AuthorityReceiptSha256 = null)
{
    internal const string ProjectionKind = "pos-inventory-order-lifecycle-v2";
    /// <summary>
    /// Both limits bound the `Parse` cache: at most 128 entries and at most 16 MiB of input bytes
    /// in total.
    /// </summary>
    private const int MaximumParsedEntries = 128;
    private const int MaximumParsedBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Guards `Parsed`, `ParsedOrder` and `_parsedBytes` together, so the three always agree on
    /// which entries are held and how many bytes they count.
    /// </summary>
    private static readonly object ParsedGate = new();
    private static readonly Dictionary<string, ParsedEntry> Parsed = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys in insertion order; eviction takes from the front, so the oldest entry leaves first
    /// even if it was read recently.
    /// </summary>
    private static readonly Queue<string> ParsedOrder = new();
    private static int _parsedBytes;

    /// <summary>
    /// Uses the command's own `OperationId` as the overlay's operation id.
    /// </summary>
    internal static HybridEdgePosInventoryOrderLifecycleOverlayV2 Create(
        HybridEdgeTypedPosCommandV2 command,
        PosInventoryOrderLifecycleResultV2 result,
        PosInventoryCatalogRevisionSnapshotV2 catalog,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> catalogAvailability)
    {
        ArgumentNullException.ThrowIfNull(command);
        return CreateCore(
            command.OperationId,
            command.BusinessId,
            command.BranchId,
            command.CreatedAtUtc,
            catalog,
            catalogAvailability,
            result);
    }

    /// <summary>
    /// Builds an overlay for a second operation raised by a parent command. The parent supplies the
    /// business, branch and time, and the caller supplies the operation id.
    /// </summary>
    internal static HybridEdgePosInventoryOrderLifecycleOverlayV2 CreateLinked(
        HybridEdgeTypedPosCommandV2 parentCommand,
        string linkedOperationStableSyncId,
        PosInventoryOrderLifecycleResultV2 result,
        PosInventoryCatalogRevisionSnapshotV2 catalog,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> catalogAvailability)
    {
        ArgumentNullException.ThrowIfNull(parentCommand);
        ArgumentException.ThrowIfNullOrWhiteSpace(linkedOperationStableSyncId);
        // The reservation must belong to the parent's business and to the order named by the
        // parent's aggregate id.
        if (result.ResultingReservation is null
            || parentCommand.BusinessId != result.ResultingReservation.BusinessId
            || !string.Equals(
                parentCommand.AggregateId,
                result.ResultingReservation.OrderStableSyncId,
                StringComparison.Ordinal))
        {
            throw Invalid();
        }

        return CreateCore(
            linkedOperationStableSyncId,
            parentCommand.BusinessId,
            parentCommand.BranchId,
            parentCommand.CreatedAtUtc,
            catalog,
            catalogAvailability,
            result);
    }

    private static HybridEdgePosInventoryOrderLifecycleOverlayV2 CreateCore(
        string operationStableSyncId,
        int businessId,
        long? branchId,
        DateTimeOffset occurredAtUtc,
        PosInventoryCatalogRevisionSnapshotV2 catalog,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> catalogAvailability,
        PosInventoryOrderLifecycleResultV2 result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Only a fresh accepted result with a reservation and both hashes can become an overlay;
        // duplicates are rejected here.
        if (result.Disposition != PosInventoryOrderLifecycleDispositionV2.Accepted
            || result.IsDuplicate
            || result.ResultingReservation is null
            || result.CommandSha256 is null
            || result.ResultSha256 is null)
        {
            throw Invalid();
        }
        // `Single()` throws unless the result carries exactly one lifecycle event intent. That
        // intent supplies both the action name and the authority receipt hash.
        return Validate(new HybridEdgePosInventoryOrderLifecycleOverlayV2(
            operationStableSyncId,
            result.CommandSha256,
            result.ResultSha256,
            businessId,
            branchId?.ToString(CultureInfo.InvariantCulture),
            result.ResultingReservation.OrderStableSyncId,
            result.ResultingReservation.OrderItemStableSyncId,
            result.LifecycleEventIntents.Single().Action.ToString(),
            result.PreviousLifecycleVersion,
            result.ResultingLifecycleVersion,
            occurredAtUtc,
            catalog,
            catalogAvailability,
            result.ResultingReservation,
            result.ComponentDeltaIntents,
            result.Warnings,
            result.LifecycleEventIntents.Single().AuthorityReceiptSha256));
    }

    internal byte[] GetCanonicalJsonUtf8()
    {
        // The receipt hash property is left out when null, so its absence is part of the canonical
        // form.
        var raw = JsonSerializer.SerializeToUtf8Bytes(this);
        try
        {
            // The serializer output is re-encoded through the canonical writer. The same bytes,
            // hashed, form the key that `Parse` uses for this value.
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            // The intermediate buffer is cleared whether canonicalization succeeds or throws.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Parses bytes that must already be the canonical JSON of a v2 overlay.
    /// </summary>
    internal static HybridEdgePosInventoryOrderLifecycleOverlayV2 Parse(ReadOnlySpan<byte> canonicalUtf8)
    {
        // Input larger than the whole cache budget could never be held, so it is parsed each time
        // without touching the cache.
        if (canonicalUtf8.Length > MaximumParsedBytes)
        {
            return ParseCore(canonicalUtf8);
        }
        // Identical byte sequences share one cache entry and one parsed instance.
        var key = Convert.ToHexString(SHA256.HashData(canonicalUtf8));
        lock (ParsedGate)
        {
            if (Parsed.TryGetValue(key, out var entry))
            {
                return entry.Value;
            }
        }

        // Parsing happens outside the lock, so another thread may add the same key meanwhile. The
        // second lookup below returns that thread's instance and keeps counts from being added
        // twice.
        var parsed = ParseCore(canonicalUtf8);
        lock (ParsedGate)
        {
            if (Parsed.ContainsKey(key))
            {
                return Parsed[key].Value;
            }

            // For example, with 10 MiB held and a new 8 MiB input, oldest entries are removed
            // until at most 8 MiB remain. The loop ends because the input is no larger than the
            // limit, and an empty cache holds zero bytes.
            while (Parsed.Count >= MaximumParsedEntries
                || _parsedBytes + canonicalUtf8.Length > MaximumParsedBytes)
            {
                var oldest = ParsedOrder.Dequeue();
                if (Parsed.Remove(oldest, out var removed))
                {
                    _parsedBytes -= removed.Bytes;
                }
            }
            Parsed.Add(key, new ParsedEntry(parsed, canonicalUtf8.Length));
            ParsedOrder.Enqueue(key);
            _parsedBytes += canonicalUtf8.Length;
            return parsed;
        }
    }

    private static HybridEdgePosInventoryOrderLifecycleOverlayV2 ParseCore(ReadOnlySpan<byte> canonicalUtf8)
    {
        // The span is copied so the canonicalizer and the deserializer can work on an array that
        // this method can clear afterwards.
        var raw = canonicalUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            // Input must already be byte-for-byte canonical; the same content with other spacing
            // or key order is rejected.
            if (!CryptographicOperations.FixedTimeEquals(raw, canonical))
            {
                throw Invalid();
            }

            // The record disallows unmapped members, so unknown JSON properties fail here as a
            // `JsonException`.
            var value = JsonSerializer.Deserialize<HybridEdgePosInventoryOrderLifecycleOverlayV2>(raw)
                ?? throw Invalid();
            return Validate(value);
        }
        catch (Exception ex) when (
            ex is JsonException or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw Invalid(ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgePosInventoryOrderLifecycleOverlayV2 Validate(
        HybridEdgePosInventoryOrderLifecycleOverlayV2 value)
    {
        var reservation = value.Reservation;
        // Builds the union of component keys from the catalog and the reservation, without
        // duplicates and in ordinal order. `CatalogAvailability` must list exactly this sequence.
        var catalogComponents = value.Catalog.Components
            .Select(component => component.ComponentKeySha256)
            .Concat(reservation.Components.Select(component => component.ComponentKeySha256))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);
        // All rules must hold together; any one failing rejects the whole value. For example,
        // previous version 4 requires resulting version 5, and the reservation and every delta
        // must also carry 5.
        if (CanonicalGuid(value.OperationStableSyncId)
            && Sha(value.CommandSha256)
            && Sha(value.KernelResultSha256)
            && value.BusinessId > 0
            && CanonicalBranch(value.BranchId)
            && CanonicalGuid(value.OrderStableSyncId)
            && CanonicalGuid(value.OrderItemStableSyncId)
            && Enum.TryParse<PosInventoryOrderLifecycleActionV2>(
                value.Action,
                ignoreCase: false,
                out var action)
            && Enum.IsDefined(action)
            && value.PreviousLifecycleVersion >= 0
            && value.ResultingLifecycleVersion == value.PreviousLifecycleVersion + 1
            && value.OccurredAtUtc != default
            && value.OccurredAtUtc.Offset == TimeSpan.Zero
            && PosInventoryOrderLifecycleKernelV2.IsValidCatalogSnapshot(value.Catalog)
            && value.Catalog.BusinessId == value.BusinessId
            && string.Equals(value.Catalog.BranchId, value.BranchId, StringComparison.Ordinal)
            && string.Equals(
                value.Catalog.CatalogRevisionSha256,
                reservation.CatalogRevisionSha256,
                StringComparison.Ordinal)
            && PosInventoryOrderLifecycleKernelV2.IsValidAvailabilitySnapshot(value.CatalogAvailability)
            && value.CatalogAvailability.Select(component => component.ComponentKeySha256)
                .SequenceEqual(catalogComponents, StringComparer.Ordinal)
            && reservation.BusinessId == value.BusinessId
            && string.Equals(reservation.BranchId, value.BranchId, StringComparison.Ordinal)
            && string.Equals(
                reservation.OrderStableSyncId,
                value.OrderStableSyncId,
                StringComparison.Ordinal)
            && string.Equals(
                reservation.OrderItemStableSyncId,
                value.OrderItemStableSyncId,
                StringComparison.Ordinal)
            && reservation.LifecycleVersion == value.ResultingLifecycleVersion
            && !reservation.Components.IsDefault
            && !value.ComponentDeltas.IsDefault
            && !value.Warnings.IsDefault
            && (value.AuthorityReceiptSha256 is null || Sha(value.AuthorityReceiptSha256))
            && (action == PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste
                || value.AuthorityReceiptSha256 is null)
            && reservation.Components
                .Select(component => component.ComponentKeySha256)
                .SequenceEqual(
                    reservation.Components
                        .Select(component => component.ComponentKeySha256)
                        .Order(StringComparer.Ordinal),
                    StringComparer.Ordinal)
            && !value.ComponentDeltas.Any(delta =>
                delta.ResultingLifecycleVersion != value.ResultingLifecycleVersion
                || !string.Equals(
                    delta.OrderStableSyncId,
                    value.OrderStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    delta.OrderItemStableSyncId,
                    value.OrderItemStableSyncId,
                    StringComparison.Ordinal)))
        {
            return value;
        }
        throw Invalid();
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated 36-character form of a non-empty GUID. An uppercase
    /// input parses, but it differs from `ToString("D")`, so it fails.
    /// </summary>
    private static bool CanonicalGuid(string? value)
    {
        return value is not null
            && Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty
            && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Null means no branch. Otherwise the value must be a positive integer written with no sign,
    /// spaces or leading zeros: "007" parses to 7, but "7" differs from "007", so it is rejected.
    /// </summary>
    private static bool CanonicalBranch(string? value)
    {
        return value is null
            || (int.TryParse(
                    value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var parsed)
                && parsed > 0
                && string.Equals(
                    value,
                    parsed.ToString(CultureInfo.InvariantCulture),
                    StringComparison.Ordinal));
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters, the form of a hex SHA-256 digest.
    /// </summary>
    private static bool Sha(string? value) => value is { Length: 64 } && value.All(static character =>
        character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// One fixed message is used for every rejection, so callers cannot tell which rule failed.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The inventory lifecycle overlay is invalid.", inner);

    /// <summary>
    /// `Bytes` is the input length charged against the cache byte budget and given back when the
    /// entry is evicted.
    /// </summary>
    private sealed record ParsedEntry(
        HybridEdgePosInventoryOrderLifecycleOverlayV2 Value,
        int Bytes);
}
