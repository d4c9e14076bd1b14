/*
 * Records the state captured when a payment is created: the order, the payment-type policy, the
 * authorization lease and envelope identifiers, customer and history flags, cash state and the
 * open-register fence, together with a SHA-256 string. The two trailing flags default to false and
 * are left out of JSON when false.
 */
namespace DraviLin.PosKernel;

using System.Collections.Immutable;
using System.Text.Json.Serialization;

/// <summary>
/// Record equality compares BundlePins through ImmutableArray's own equality, which looks at the
/// underlying array reference, so two snapshots holding equal but separately built pin arrays are
/// not equal.
/// </summary>
public sealed record PosPaymentCreateSnapshot(
    string SnapshotSha256,
    ImmutableArray<PosPaymentBundlePinSnapshot> BundlePins,
    PosOpenOrderSnapshot Order,
    PosPaymentTypePolicySnapshot PaymentType,
    PosPaymentAuthorizationLeaseSnapshot AuthorizationLease,
    string AuthorizationCloudBridgeDeviceId,
    string AuthorizationBridgeTokenId,
    string AuthorizationParentPrincipalLeaseId,
    string EnvelopePermissionLeaseId,
    long EnvelopeAuthorizationFencingEpoch,
    string OrderRevenueCenterStableSyncId,
    string CustomerStableSyncId,
    bool HasCustomerOrOpenAccountLedgerHistory,
    bool IsCourierCollection,
    bool HasUnsupportedPaymentHistory,
    bool RequiresReceiptSideEffect,
    PosPaymentCreateCashStateSnapshot CashState,
    PosOpenCashRegisterFenceSnapshot OpenCashRegisterFence,
    // Serialize-when-true only, so SnapshotSha256 for every existing payment stays
    // byte-for-byte unchanged while the flag is false.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool HasQualifiedItemReturnCollection = false,
    // WhenWritingDefault keeps SnapshotSha256 byte-for-byte unchanged for payments
    // that have no refund history at all.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool HasOnlyPaymentRefundHistory = false);

/// <summary>
/// The record does no validation, so any epoch, version, amount or currency code is stored exactly
/// as passed in.
/// </summary>
public sealed record PosPaymentCreateCashStateSnapshot(
    string RegisterStableSyncId,
    string CashShiftStableSyncId,
    long RegisterEpoch,
    long CashShiftVersion,
    decimal ExpectedClosingAmount,
    string CurrencyCode,
    bool IsOpen);
