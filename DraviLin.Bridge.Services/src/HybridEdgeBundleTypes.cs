/*
 * Gives the Bridge its own names for the edge bundle kinds, each bound to the shared contract
 * constant. Because these are const, the wire strings are compiled into every caller.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The bundle kinds the Local Node fetches, caches or verifies, by their wire names. Each value is
/// the contract constant of that kind.
/// </summary>
internal static class HybridEdgeBundleTypes
{
    internal const string PosBootstrap = EdgeBundleTypes.PosBootstrapV1;
    internal const string PosCatalog = EdgeBundleTypes.PosCatalogV1;
    internal const string PosFloor = EdgeBundleTypes.PosFloorV1;
    /// <summary>
    /// The floor bundle appears in three versions. The plain PosFloor name is the V1 constant.
    /// </summary>
    internal const string PosFloorV2 = EdgeBundleTypes.PosFloorV2;
    internal const string PosFloorV3 = EdgeBundleTypes.PosFloorV3;
    internal const string PosPaymentPolicy = EdgeBundleTypes.PosPaymentPolicyV1;
    internal const string PosPaymentOpenOrders = EdgeBundleTypes.PosPaymentOpenOrdersV1;
    internal const string PosPaymentReversalTargetsV2 = EdgeBundleTypes.PosPaymentReversalTargetsV2;
    internal const string PosDiscountLedger = EdgeBundleTypes.PosDiscountLedgerV1;
    internal const string PosInventoryAuthority = EdgeBundleTypes.PosInventoryAuthorityV1;
    /// <summary>
    /// Some unsuffixed names stand for a later contract version: this one, PosCashRegisterFence and
    /// PosPaymentReversalTargetsV2's peers map to V2 constants.
    /// </summary>
    internal const string PosInventoryOrderLifecycleCatalog = EdgeBundleTypes.PosInventoryOrderLifecycleCatalogV2;
    internal const string PosCashShiftLifecycleSnapshot = EdgeBundleTypes.PosCashShiftLifecycleSnapshotV1;
    internal const string PosCashRegisterFence = EdgeBundleTypes.PosCashRegisterFenceV2;
    internal const string PosAggregateOverlayCanonicalInclusion = EdgeBundleTypes.PosAggregateOverlayCanonicalInclusionV1;
}
