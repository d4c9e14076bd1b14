using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// A proof-addressed payment predecessor projection.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentOpenOrderV1
{
    /// <summary>Stable open-order synchronization identifier.</summary>
    public string SyncId { get; }

    /// <summary>Open-order mutation version.</summary>
    public int Version { get; }

    /// <summary>Exactly Open: paid, rejected and closed orders are never returned.</summary>
    public string Status { get; }

    /// <summary>Normal POS order class excluding self-service commerce.</summary>
    public string OrderType { get; }

    /// <summary>Optional source revenue center; never identity or tenant scope.</summary>
    public string? RevenueCenterStableSyncId { get; }

    /// <summary>Order-open receipt predecessor required to record a payment.</summary>
    public PosPaymentOpenOrderPredecessorReceiptV1 PredecessorReceipt { get; }

    /// <summary>Canonical exact payable total and amount-paid predecessor.</summary>
    public PosPaymentOpenOrderFinancialStateV1 Financial { get; }

    /// <summary>Server risk evidence consumed by the canonical finance mediator.</summary>
    public PosPaymentOpenOrderRiskStateV1 Risk { get; }

    /// <summary>Creates a proof-bound projection of an exact open predecessor.</summary>
    public PosPaymentOpenOrderV1(
        string syncId,
        int version,
        string status,
        string orderType,
        string? revenueCenterStableSyncId,
        PosPaymentOpenOrderPredecessorReceiptV1 predecessorReceipt,
        PosPaymentOpenOrderFinancialStateV1 financial,
        PosPaymentOpenOrderRiskStateV1 risk)
    {
        SyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(syncId, nameof(syncId));
        // Zero and negative versions are refused, so the receipt check below can only match a real
        // version.
        if (version <= 0) throw new ArgumentOutOfRangeException(nameof(version), "Order version must be positive.");
        // Ordinal comparison means "open" or "OPEN" is refused; only the exact string passes.
        if (!string.Equals(status, "Open", StringComparison.Ordinal))
        {
            throw new ArgumentException("Only an exact open order can be included in payment authority.", nameof(status));
        }

        Version = version;
        Status = status;
        OrderType = PosBundleContractGuardV1.ValidateAllowlistedValue(
            orderType, PosFloorContractValuesV1.OrderTypes, maximumUtf8Bytes: 20, nameof(orderType));
        // Null means no revenue center and is kept as null; any non-null value, including an empty
        // one, must pass the sync-ID check.
        RevenueCenterStableSyncId = revenueCenterStableSyncId is null
            ? null
            : PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
                revenueCenterStableSyncId, nameof(revenueCenterStableSyncId));
        PredecessorReceipt = predecessorReceipt ?? throw new ArgumentNullException(nameof(predecessorReceipt));
        // The receipt must name this exact order and version; a receipt from an earlier or later
        // version of the same order, or from another order, is refused.
        if (!string.Equals(PredecessorReceipt.AggregateId, SyncId, StringComparison.Ordinal) ||
            PredecessorReceipt.ResultingAggregateVersion != Version)
        {
            throw new ArgumentException(
                "The payment predecessor receipt does not bind the exact open-order version.",
                nameof(predecessorReceipt));
        }

        Financial = financial ?? throw new ArgumentNullException(nameof(financial));
        Risk = risk ?? throw new ArgumentNullException(nameof(risk));
    }
}

/// <summary>
/// Durable read capability for the exact open-order predecessor set.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentOpenOrdersPayloadV1
{
    /// <summary>2 MiB canonical payload byte bound.</summary>
    public const int MaximumCanonicalPayloadBytes = 2 * 1024 * 1024;

    /// <summary>The predecessor cardinality cap.</summary>
    public const int MaximumOpenOrderCount = 10_000;

    /// <summary>Payment open-order bundle contract version.</summary>
    public int ContractVersion => 1;

    /// <summary>Canonical payment open-order bundle type.</summary>
    public string BundleType => "pos-payment-open-orders-v1";

    /// <summary>Schema-v5 exact user/device/role scope.</summary>
    public PosPaymentContractScopeV1 Scope { get; }

    /// <summary>Finance-effect identity selected before order/payment KV reads.</summary>
    public string SnapshotSyncId { get; }

    /// <summary>Monotonic predecessor snapshot version.</summary>
    public long SnapshotVersion { get; }

    /// <summary>
    /// The array is only assigned in the constructor, after the bound, uniqueness and ordering
    /// checks.
    /// </summary>
    private readonly ImmutableArray<PosPaymentOpenOrderV1> openOrders;

    /// <summary>Immutable sync-ID-ordered predecessor capability.</summary>
    [JsonInclude]
    public ImmutableArray<PosPaymentOpenOrderV1> OpenOrders => openOrders;

    /// <summary>Creates an ordered predecessor payload.</summary>
    public PosPaymentOpenOrdersPayloadV1(
        PosPaymentContractScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        ImmutableArray<PosPaymentOpenOrderV1> openOrders)
        : this(
            1,
            "pos-payment-open-orders-v1",
            scope,
            snapshotSyncId,
            snapshotVersion,
            openOrders)
    {
    }

    /// <summary>Canonical JSON constructor.</summary>
    [JsonConstructor]
    public PosPaymentOpenOrdersPayloadV1(
        int contractVersion,
        string bundleType,
        PosPaymentContractScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        ImmutableArray<PosPaymentOpenOrderV1> openOrders)
    {
        // The header is checked first, so a payload of another type or version fails before any
        // field is read.
        ValidateHeader(contractVersion, bundleType);
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        SnapshotSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(snapshotSyncId, nameof(snapshotSyncId));
        SnapshotVersion = PosSignedPaymentContractGuardV1.ValidatePositive(snapshotVersion, nameof(snapshotVersion));
        // The count cap is applied to the materialized array before uniqueness and sorting, so
        // those passes never run over more than 10,000 entries.
        var materialized = PosBundleContractGuardV1.MaterializeBounded(
            openOrders, MaximumOpenOrderCount, nameof(openOrders));
        // Duplicates are rejected rather than collapsed, because two entries for one sync ID would
        // give two competing predecessors for the same order.
        PosBundleContractGuardV1.EnsureUnique(materialized, item => item.SyncId, nameof(openOrders));
        // Order is fixed by ordinal sync-ID comparison, so the same set of orders always
        // serializes to the same bytes and hash, whatever order the caller supplied them in.
        this.openOrders = materialized.OrderBy(item => item.SyncId, System.StringComparer.Ordinal).ToImmutableArray();
    }

    /// <summary>Exact UTF-8 payload body covered by the finance write capsule.</summary>
    public byte[] GetCanonicalJsonUtf8() =>
        PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);

    /// <summary>Captured predecessor-set typed-envelope address.</summary>
    public string ComputeCanonicalSha256() =>
        PosSignedPaymentPayloadCanonicalizerV1.ComputeSha256(this);

    private static void ValidateHeader(int contractVersion, string bundleType)
    {
        // Only version 1 is accepted; a later version is refused rather than read under version 1
        // rules.
        if (contractVersion != 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion), "The payment open-order contract version is unsupported.");
        }

        if (!string.Equals(bundleType, "pos-payment-open-orders-v1", StringComparison.Ordinal))
        {
            throw new ArgumentException("The payment open-order bundle type is invalid.", nameof(bundleType));
        }
    }
}

/// <summary>Strict exact-UTF-8 validator for open-order predecessor payloads.</summary>
public static class PosPaymentOpenOrdersPayloadV1Validator
{
    /// <summary>Parses and independently validates without mutating a body.</summary>
    public static PosPaymentOpenOrdersPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // The size is checked before parsing, so an oversized body is refused without being
        // materialized.
        EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        return PosBundlePayloadParserV1.ParseAndValidate<PosPaymentOpenOrdersPayloadV1>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            payload => payload.Scope.BusinessId,
            payload => payload.Scope.UserScopeSha256,
            payload => payload.Scope.RoleVersion);
    }

    /// <summary>Checks the byte bound before parser materialization.</summary>
    public static void EnsureCanonicalPayloadSize(int canonicalPayloadBytes)
    {
        // The cast to uint makes a negative length wrap to a large value, so it fails the same
        // bound; exactly 2,097,152 bytes is still accepted.
        if ((uint)canonicalPayloadBytes > PosPaymentOpenOrdersPayloadV1.MaximumCanonicalPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(canonicalPayloadBytes),
                "The canonical payment open-order payload exceeds its byte bound.");
        }
    }
}
