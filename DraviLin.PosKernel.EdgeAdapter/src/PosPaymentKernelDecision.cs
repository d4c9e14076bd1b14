using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>Exact manual runtime order state, copied by Core into the pinned local state tuple.</summary>
public sealed record PosPaymentManualRuntimeOrderState(
    PosOpenOrderSnapshot Order,
    string RevenueCenterStableSyncId,
    bool HasCustomerOrOpenAccountLedgerHistory,
    bool IsCourierCollection,
    bool HasUnsupportedPaymentHistory,
    bool IsLocallyCreated,
    bool AllowsSignedOrderPresenceSkew = false,
    bool HasVerifiedRetainedCloudOriginBase = false,
    bool HasQualifiedItemReturnCollection = false);

/// <summary>
/// Register and cash-shift state for a manual payment. RegisterEpoch and CashShiftVersion are kept
/// separately, so the shift can be matched by both. ExpectedClosingAmount is a decimal in the
/// CurrencyCode unit, which avoids binary rounding in cash totals. IsOpen is carried as a flag
/// rather than implied by the record being present, so a closed shift can still be represented.
/// </summary>
public sealed record PosPaymentManualRuntimeCashShiftState(
    string RegisterStableSyncId,
    string CashShiftStableSyncId,
    long RegisterEpoch,
    long CashShiftVersion,
    decimal ExpectedClosingAmount,
    string CurrencyCode,
    bool IsOpen);

/// <summary>Current-revision kernel/policy/order facts used to finish the pending Core bind set. No local setup, outbox, journal, or cash-shift state completes here.</summary>
public sealed record PosPaymentManualRuntimeEvaluation(
    PosKernelExecutionContext Context,
    PosPaymentCreateCommand Command,
    PosPaymentCreateSnapshot Snapshot,
    PosPaymentCreateResult KernelResult,
    PosPaymentPolicyTenderV1 PinnedTender,
    PosPaymentOpenOrderV1 PinnedOrder);
