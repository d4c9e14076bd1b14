/*
 * Builds an immutable, validated record of an operation marked "included", together with the
 * canonical claims and lineage entries that belong to it. The constructor first checks the scalar
 * fields and array bounds. It then sorts the claims and inventory lineage into a fixed order.
 * ValidateTopology cross-checks the claims against the operation's own digests, its primary
 * aggregate and its lineage. Last, the constructor recomputes the claim vector digest from the
 * sorted claims and rejects any mismatch with the supplied one.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// With System.Text.Json, unknown JSON properties cause deserialization to fail instead of being
/// ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosAggregateOverlayCanonicalInclusionOperationV1
{
    [JsonConstructor]
    public PosAggregateOverlayCanonicalInclusionOperationV1(string disposition, string operationId, string originalAttemptId,
        string originalRequestSha256, string terminalReceiptId, string idempotencyKeySha256, string commandType,
        string commandSha256, string commandPayloadSha256, string kernelInputSha256, string kernelResultSha256,
        string primaryAggregateType, string primaryAggregateId, long resultingPrimaryAggregateVersion,
        string terminalResultSha256, string claimVectorSha256,
        ImmutableArray<PosAggregateOverlayCanonicalClaimV1> claims,
        ImmutableArray<PosAggregateOverlayInventoryLineageV1> inventoryLineage,
        PosAggregateOverlayCashLineageV1? cashLineage)
    {
        // Fails fast: disposition must be exactly "included", the version must be positive, and
        // claims must hold 1 to 32 entries. A default (uninitialized) ImmutableArray is rejected
        // for both arrays. cashLineage alone may be null.
        if (!string.Equals(disposition, "included", StringComparison.Ordinal) || resultingPrimaryAggregateVersion <= 0
            || claims.IsDefault || claims.Length is 0 or > 32 || inventoryLineage.IsDefault)
            throw new ArgumentException("The inclusion operation is invalid.");
        Disposition = disposition;
        OperationId = Guard.Guid(operationId, nameof(operationId));
        OriginalAttemptId = Guard.Guid(originalAttemptId, nameof(originalAttemptId));
        OriginalRequestSha256 = Guard.Sha(originalRequestSha256, nameof(originalRequestSha256));
        TerminalReceiptId = Guard.Guid(terminalReceiptId, nameof(terminalReceiptId));
        IdempotencyKeySha256 = Guard.Sha(idempotencyKeySha256, nameof(idempotencyKeySha256));
        CommandType = Guard.Identity(commandType, 80, nameof(commandType));
        CommandSha256 = Guard.Sha(commandSha256, nameof(commandSha256));
        CommandPayloadSha256 = Guard.Sha(commandPayloadSha256, nameof(commandPayloadSha256));
        KernelInputSha256 = Guard.Sha(kernelInputSha256, nameof(kernelInputSha256));
        KernelResultSha256 = Guard.Sha(kernelResultSha256, nameof(kernelResultSha256));
        PrimaryAggregateType = Guard.AggregateType(primaryAggregateType);
        PrimaryAggregateId = Guard.Guid(primaryAggregateId, nameof(primaryAggregateId));
        // This value is only checked to be positive here; ValidateTopology also requires it to
        // equal the primary claim's resulting version.
        ResultingPrimaryAggregateVersion = resultingPrimaryAggregateVersion;
        TerminalResultSha256 = Guard.Sha(terminalResultSha256, nameof(terminalResultSha256));
        // Claims are stored sorted by type, then id. ClaimOrdinal is later checked against this
        // sorted position, not the caller's order. For example, input [order-item-inventory:b,
        // cash-shift:a] is stored as [cash-shift:a, order-item-inventory:b], so the cash-shift
        // claim must carry ordinal 0.
        Claims = NormalizeClaims(claims);
        // The storage order is by LifecycleOperationId. The topology check re-sorts by
        // OrderItemId, so this order does not affect validation.
        InventoryLineage = inventoryLineage.OrderBy(static value => value.LifecycleOperationId, StringComparer.Ordinal).ToImmutableArray();
        CashLineage = cashLineage;
        // This must run after every property it reads is assigned: Claims, InventoryLineage,
        // CashLineage, OperationId, the primary aggregate fields and both result digests.
        ValidateTopology();
        ClaimVectorSha256 = Guard.Sha(claimVectorSha256, nameof(claimVectorSha256));
        // Because the digest is computed over normalized claims, the same set of claims supplied
        // in any order yields the same value.
        if (!string.Equals(ClaimVectorSha256, ComputeClaimVectorSha256(Claims), StringComparison.Ordinal))
            throw new ArgumentException("The inclusion claim vector digest is invalid.");
    }

    public string Disposition { get; }

    public string OperationId { get; }

    public string OriginalAttemptId { get; }

    public string OriginalRequestSha256 { get; }

    public string TerminalReceiptId { get; }

    public string IdempotencyKeySha256 { get; }

    public string CommandType { get; }

    public string CommandSha256 { get; }

    public string CommandPayloadSha256 { get; }

    public string KernelInputSha256 { get; }

    public string KernelResultSha256 { get; }

    public string PrimaryAggregateType { get; }

    public string PrimaryAggregateId { get; }

    public long ResultingPrimaryAggregateVersion { get; }

    public string TerminalResultSha256 { get; }

    public string ClaimVectorSha256 { get; }

    [JsonInclude]
    public ImmutableArray<PosAggregateOverlayCanonicalClaimV1> Claims { get; }

    [JsonInclude]
    public ImmutableArray<PosAggregateOverlayInventoryLineageV1> InventoryLineage { get; }

    public PosAggregateOverlayCashLineageV1? CashLineage { get; }

    /// <summary>
    /// Sorts the claims, then writes each one as a JSON object with five fields. The array is
    /// canonicalized and its SHA-256 is returned as hex. ClaimOrdinal, BundleSize and
    /// PreviousAggregateVersion are not written, so they do not change the digest.
    /// </summary>
    public static string ComputeClaimVectorSha256(ImmutableArray<PosAggregateOverlayCanonicalClaimV1> claims)
    {
        var normalized = NormalizeClaims(claims);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartArray();
            foreach (var claim in normalized)
            {
                writer.WriteStartObject();
                writer.WriteString("aggregateId", claim.AggregateId);
                writer.WriteString("aggregateType", claim.AggregateType);
                writer.WriteString("canonicalAckSha256", claim.CanonicalAckSha256);
                writer.WriteString("kernelResultSha256", claim.KernelResultSha256);
                writer.WriteNumber("resultingAggregateVersion", claim.ResultingAggregateVersion);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        var source = buffer.ToArray();
        // Starts as an empty array so the finally block can zero it even when canonicalization
        // throws before assigning it.
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(source);
            return CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            // Both byte buffers are cleared once the hex string has been produced.
            CryptographicOperations.ZeroMemory(source);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private void ValidateTopology()
    {
        // Rejects the claims if any of these fail: every BundleSize equals the claim count;
        // ordinals run 0, 1, 2, … in sorted order; type:id pairs are unique; every claim carries
        // this operation's kernel result digest; and every claim's ack equals
        // TerminalResultSha256.
        if (Claims.Any(value => value.BundleSize != Claims.Length)
            || !Claims.Select(static (value, index) => value.ClaimOrdinal == index).All(static value => value)
            || Claims.DistinctBy(static value => value.AggregateType + ":" + value.AggregateId, StringComparer.Ordinal).Count() != Claims.Length
            || Claims.Any(value => !string.Equals(value.KernelResultSha256, KernelResultSha256, StringComparison.Ordinal)
                || !string.Equals(value.CanonicalAckSha256, TerminalResultSha256, StringComparison.Ordinal)))
            throw new ArgumentException("The inclusion claim topology is invalid.");
        // The uniqueness check above means SingleOrDefault cannot hit duplicates here. It returns
        // null only when no claim matches the primary type and id.
        var primary = Claims.SingleOrDefault(value => string.Equals(value.AggregateType, PrimaryAggregateType, StringComparison.Ordinal)
            && string.Equals(value.AggregateId, PrimaryAggregateId, StringComparison.Ordinal));
        if (primary is null || primary.ResultingAggregateVersion != ResultingPrimaryAggregateVersion)
            throw new ArgumentException("The primary inclusion claim is invalid.");
        // Each order-item-inventory claim must map one-to-one to a lineage entry by id. For
        // example, claim ids {b, a} and OrderItemIds {a, b} both sort to [a, b] and match. Every
        // lineage entry must also point back to this operation and its terminal result.
        var items = Claims.Where(static value => string.Equals(value.AggregateType, "order-item-inventory", StringComparison.Ordinal))
            .OrderBy(static value => value.AggregateId, StringComparer.Ordinal).ToArray();
        if (items.Length != InventoryLineage.Length
            || !items.Select(static value => value.AggregateId).SequenceEqual(InventoryLineage
                .OrderBy(static value => value.OrderItemId, StringComparer.Ordinal).Select(static value => value.OrderItemId), StringComparer.Ordinal)
            || InventoryLineage.Any(value => !string.Equals(value.ParentOperationId, OperationId, StringComparison.Ordinal)
                || !string.Equals(value.ParentCanonicalResultSha256, TerminalResultSha256, StringComparison.Ordinal)))
            throw new ArgumentException("The inventory claim lineage is incomplete.");
        // Cash-shift claims are collected first, and the primary claim is then excluded. A
        // cash-shift primary therefore needs no cash lineage.
        var cashClaims = Claims.Where(static value => string.Equals(value.AggregateType, "cash-shift", StringComparison.Ordinal)).ToArray();
        var cash = cashClaims.Where(value => !string.Equals(value.AggregateType, PrimaryAggregateType, StringComparison.Ordinal)
            || !string.Equals(value.AggregateId, PrimaryAggregateId, StringComparison.Ordinal)).ToArray();
        // Without cash lineage, no secondary cash-shift claim may exist. With it, exactly one must
        // exist, and its id and previous and resulting versions must equal the lineage values. The
        // lineage's payment source must also be this operation.
        if ((CashLineage is null && cash.Length != 0)
            || (CashLineage is not null && (cash.Length != 1
                || !string.Equals(CashLineage.PaymentSourceOperationId, OperationId, StringComparison.Ordinal)
                || !string.Equals(CashLineage.CashShiftStableSyncId, cash[0].AggregateId, StringComparison.Ordinal)
                || CashLineage.PreviousCashShiftVersion != cash[0].PreviousAggregateVersion
                || CashLineage.ResultingCashShiftVersion != cash[0].ResultingAggregateVersion)))
            throw new ArgumentException("The cash claim lineage is incomplete.");
    }

    /// <summary>
    /// Sorting is ordinal by type, then id. A default array throws here as well, which covers
    /// direct calls to ComputeClaimVectorSha256.
    /// </summary>
    private static ImmutableArray<PosAggregateOverlayCanonicalClaimV1> NormalizeClaims(
        ImmutableArray<PosAggregateOverlayCanonicalClaimV1> claims) => claims.IsDefault
        ? throw new ArgumentException("Canonical claims are required.")
        : claims.OrderBy(static value => value.AggregateType, StringComparer.Ordinal)
            .ThenBy(static value => value.AggregateId, StringComparer.Ordinal).ToImmutableArray();
}
