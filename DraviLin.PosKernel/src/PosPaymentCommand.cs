/*
 * Immutable records that carry a payment creation request. The request holds the order and payment
 * ids, the expected order version, the amount and currency, the permission lease and fencing
 * epoch, and the item allocations with their expected versions. It can also carry an optional cash
 * register claim and a value-ledger kind with its customer.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public sealed record PosPaymentCreateCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string PaymentStableSyncId,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    string PermissionLeaseId,
    long AuthorizationFencingEpoch,
    ImmutableArray<PosPaymentItemAllocation> PaidItems,
    bool PrintReceipt = false,
    PosCashRegisterClaim? CashRegisterClaim = null,
    PosPaymentValueLedgerKind ValueLedgerKind = PosPaymentValueLedgerKind.None,
    string? ValueLedgerCustomerStableSyncId = null);

public sealed record PosPaymentItemAllocation(
    string OrderItemStableSyncId,
    long ExpectedItemVersion,
    decimal Quantity);

public sealed record PosCashRegisterClaim(
    string RegisterStableSyncId,
    string CashShiftStableSyncId,
    long RegisterEpoch,
    long CashShiftVersion,
    decimal ExpectedClosingAmount);
