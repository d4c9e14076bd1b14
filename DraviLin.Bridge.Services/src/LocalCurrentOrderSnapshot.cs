/*
 * Holds one local order at a given revision as an immutable record of identity, status, currency,
 * money totals, line items, delivery flags and ledger states.
 */
#pragma warning disable CA1416

using System.Collections.Immutable;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Trailing parameters are optional; the three ledger states default to Unknown when a caller omits
/// them.
/// </summary>
internal sealed record LocalCurrentOrderSnapshot(
    string OrderStableSyncId,
    long Revision,
    string Status,
    string CurrencyCode,
    decimal TotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal AmountPaid,
    decimal AmountDue,
    decimal ChangeAmount,
    ImmutableArray<LocalCurrentOrderItemFact> Items,
    bool MigrationPending = false,
    string? TableStableSyncId = null,
    string? OrderType = null,
    string? DeliveryStatus = null,
    bool IsPrePaid = false,
    bool IsActuallyDelivered = false,
    bool IsDeliveryWorkflowBypassed = false,
    LocalCurrentOrderFactState PaymentLedgerState = LocalCurrentOrderFactState.Unknown,
    LocalCurrentOrderFactState RefundLedgerState = LocalCurrentOrderFactState.Unknown,
    LocalCurrentOrderFactState StockMovementState = LocalCurrentOrderFactState.Unknown)
{
    /// <summary>
    /// Returns FinalAmount as stored, not recomputed from the other totals.
    /// </summary>
    internal decimal CurrentAmount => FinalAmount;
}
