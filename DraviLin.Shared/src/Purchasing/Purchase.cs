/*
 * Records holding each line's ordered and already-posted base quantity and cost, what one receipt
 * adds per line, and the receipt's effects together with any issues found.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentReceiptBalance(
    Guid LineId,
    decimal BaseQuantity,
    decimal PostedBaseQuantity,
    decimal BaseCurrencyCost,
    decimal PostedCost);

public sealed record PurchaseDocumentReceiptEffect(
    Guid LineId,
    decimal Quantity,
    decimal Cost);

public sealed record PurchaseDocumentReceiptCalculation(
    IReadOnlyList<PurchaseDocumentReceiptEffect> Effects,
    IReadOnlyList<PurchaseDocumentIssue> Issues)
{
    /// <summary>
    /// Only issues decide validity; the effects list is not checked.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
}
