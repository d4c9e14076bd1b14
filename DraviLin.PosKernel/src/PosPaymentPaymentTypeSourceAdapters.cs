/*
 * Declares two immutable records holding a payment bundle pin and one payment type's policy
 * values, with no behavior beyond record equality.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares every field, so pins differ when any identifier, version or hash
/// differs; BranchId may be null.
/// </summary>
public sealed record PosPaymentBundlePinSnapshot(
    string BundleType,
    int BusinessId,
    long? BranchId,
    string UserScopeSha256,
    int RoleVersion,
    string NodeId,
    string DeviceId,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256);

/// <summary>
/// RequiredValueLedgerKind defaults to None when omitted; equality on
/// AllowedRevenueCenterStableSyncIds compares array references, not elements.
/// </summary>
public sealed record PosPaymentTypePolicySnapshot(
    string SnapshotSha256,
    string PaymentTypeStableSyncId,
    string PaymentTypeName,
    bool IsActive,
    PosPaymentTenderCategory Category,
    PosPaymentCollectionMode CollectionMode,
    decimal MinimumAmount,
    decimal MaximumAmount,
    bool AllowsPartialPayment,
    bool RequiresApproval,
    decimal CommissionRate,
    decimal FixedCommissionAmount,
    bool PrintReceipt,
    bool AffectsCashDrawer,
    bool IsRevenueCenterRestricted,
    ImmutableArray<string> AllowedRevenueCenterStableSyncIds,
    PosPaymentValueLedgerKind RequiredValueLedgerKind = PosPaymentValueLedgerKind.None);
