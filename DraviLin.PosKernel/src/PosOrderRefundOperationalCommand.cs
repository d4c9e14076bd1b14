/*
 * Immutable refund request for one order, carrying items, tenders, ledger totals, requested and
 * change amounts, and the expected order version.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Generated record equality compares the two ImmutableArray members by underlying array reference,
/// not by their contents.
/// </summary>
public sealed record PosOrderRefundOperationalCommand(
    string AuthorizationProofSha256,
    decimal ChangeAmount,
    string CurrencyCode,
    long ExpectedOrderVersion,
    ImmutableArray<PosOrderRefundOperationalItem> Items,
    decimal LedgerTotalCaptured,
    decimal LedgerTotalReturned,
    string OrderStableSyncId,
    string Reason,
    decimal RequestedAmount,
    string SelectionKind,
    ImmutableArray<PosOrderRefundOperationalTender> Tenders);
