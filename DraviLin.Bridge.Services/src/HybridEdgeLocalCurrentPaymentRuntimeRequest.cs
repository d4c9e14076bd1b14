using System;
using System.Collections.Immutable;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Current-payment-only shell DTO. Callers supply pre-issued identifiers, server-authorized policy/type/actor snapshots,
/// claim/value I/O results, and cash-state evidence; unlike the write-independent draft request, this DTO exposes no
/// mutable allocator/id_factory surface.
/// </summary>
internal sealed record HybridEdgeLocalCurrentPaymentRuntimeRequest(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    long ExpectedCurrentRevision,
    string PaymentStableSyncId,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    ImmutableArray<PosPaymentItemAllocation> PaidItems,
    PosPaymentCreateLocalCurrentCommandKind CommandKind,
    PosKernelBusinessPolicy Policy,
    PosPaymentTypePolicySnapshot PaymentType,
    PosPaymentLocalCurrentActor Actor,
    string OrderRevenueCenterStableSyncId,
    string? CustomerStableSyncId,
    bool? HasCustomerOrOpenAccountLedgerHistory,
    bool? IsCourierCollection,
    bool RequiresReceiptSideEffect,
    PosCashRegisterClaim? CashRegisterClaim = null,
    bool PrintReceipt = false,
    PosPaymentValueLedgerKind ValueLedgerKind = PosPaymentValueLedgerKind.None,
    string? ValueLedgerCustomerStableSyncId = null,
    PosPaymentLocalCurrentCashState? CashState = null);
