/*
 * Holds the string identifiers for versioned bundle types: hybrid-edge authority, LAN and
 * offline-user bundles, and POS bundles. Each version of the same bundle, such as the three floor
 * versions, is a separate constant with its own string, so a consumer matches an exact version.
 * IsOperationalReadModel sorts a bundle type string into the operational read-model group or out
 * of it.
 */
namespace DraviLin.Edge.Contracts.Bundles;

public static class EdgeBundleTypes
{
    public const string HybridEdgeWriterAuthorityV1 = "hybrid-edge-writer-authority-v1";
    public const string HybridEdgeLanLeaderV1 = "hybrid-edge-lan-leader-v1";
    public const string HybridEdgeLanSessionV1 = "hybrid-edge-lan-session-v1";
    public const string HybridEdgeOfflineUserProvisionProofV1 = "hybrid-edge-offline-user-provision-proof-v1";
    public const string HybridEdgeOfflineUserNodeVerifierV1 = "hybrid-edge-offline-user-node-verifier-v1";
    public const string PosBootstrapV1 = "pos-bootstrap-v1";
    public const string PosCatalogV1 = "pos-catalog-v1";
    public const string PosCashRegisterFenceV1 = "pos-cash-register-fence-v1";
    /// <summary>
    /// V2 is a different value from V1, so any code that matches on the V1 string does not accept
    /// V2.
    /// </summary>
    public const string PosCashRegisterFenceV2 = "pos-cash-register-fence-v2";
    public const string PosCashShiftLifecycleSnapshotV1 = "pos-cash-shift-lifecycle-snapshot-v1";
    public const string PosFloorV1 = "pos-floor-v1";
    public const string PosFloorV2 = "pos-floor-v2";
    public const string PosFloorV3 = "pos-floor-v3";
    public const string PosFloorScreenReadV1 = "pos-floor-screen-read-v1";
    public const string PosPaymentOpenOrdersV1 = "pos-payment-open-orders-v1";
    public const string PosPaymentPolicyV1 = "pos-payment-policy-v1";
    public const string PosOrderRefundIntentV1 = "pos-order-refund-intent-v1";
    public const string PosPaymentReversalTargetsV1 = "pos-payment-reversal-targets-v1";
    public const string PosPaymentReversalTargetsV2 = "pos-payment-reversal-targets-v2";
    public const string PosDiscountLedgerV1 = "pos-discount-ledger-v1";
    public const string PosInventoryAuthorityV1 = "pos-inventory-authority-v1";
    public const string PosInventoryOrderLifecycleCatalogV2 = "pos-inventory-order-lifecycle-catalog-v2";
    public const string PosAggregateOverlayCanonicalInclusionV1 = "pos-aggregate-overlay-canonical-inclusion-v1";
    public const string PosCashReadV1 = "pos-cash-read-v1";
    public const string PosCustomerReadV1 = "pos-customer-read-v1";
    public const string PosFinanceReadV1 = "pos-finance-read-v1";
    public const string PosPaymentsReadV1 = "pos-payments-read-v1";
    public const string PosPaymentStateReadV1 = "pos-payment-state-read-v1";
    public const string PosPrinterSettingsReadV1 = "pos-printer-settings-read-v1";
    public const string PosQrMenuReadV1 = "pos-qr-menu-read-v1";
    public const string PosIdentitySettingsReadV1 = "pos-identity-settings-read-v1";
    public const string PosStockRecipeReadV1 = "pos-stock-recipe-read-v1";

    /// <summary>
    /// Constant string patterns compare with ordinal, case-sensitive equality, so
    /// "POS-CASH-READ-V1" returns false and a null argument returns false. The ten listed types are
    /// every "-read-v1" constant in this class. Types such as PosFloorV3 or PosPaymentPolicyV1 fall
    /// outside the group.
    /// </summary>
    public static bool IsOperationalReadModel(string bundleType) => bundleType is
        PosFloorScreenReadV1 or
        PosStockRecipeReadV1 or
        PosCashReadV1 or
        PosCustomerReadV1 or
        PosPaymentsReadV1 or
        PosFinanceReadV1 or
        PosQrMenuReadV1 or
        PosPaymentStateReadV1 or
        PosPrinterSettingsReadV1 or
        PosIdentitySettingsReadV1;
}
