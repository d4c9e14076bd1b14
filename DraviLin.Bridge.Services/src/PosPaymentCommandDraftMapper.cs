/*
 * Defines immutable records for a payment command draft: identifiers linking the payment to an
 * order and a payment type, the amount and currency, the paid item allocations and claims, and
 * optional customer-financial and courier-collection parts that default to null.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosPaymentCommandDraftV2(
    string CommandType,
    string PaymentStableSyncId,
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    bool PrintReceipt,
    ImmutableArray<PosPaymentItemAllocation> PaidItems,
    PosCashRegisterClaim CashClaim,
    HybridEdgePosPaymentValueLedgerClaimV1 ValueLedgerClaim,
    string PaymentSourceOperationId,
    string Reason,
    HybridEdgeCustomerFinancialMutationV1? CustomerFinancialMutation = null,
    HybridEdgePosPaymentCourierCollectionV1? CourierCollection = null);

internal sealed record HybridEdgePosPaymentCourierCollectionV1(string? Notes)
{
    /// <summary>
    /// The record does not check Notes against this character limit itself.
    /// </summary>
    internal const int MaximumNotesLength = 500;
}
