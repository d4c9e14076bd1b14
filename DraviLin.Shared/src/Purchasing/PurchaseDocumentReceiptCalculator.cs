/*
 * Checks a requested stock receipt against each purchase document line's recorded balance and
 * turns accepted quantities into quantity and cost effects. Balances are validated first, and any
 * bad one rejects the whole call with a single issue. Receipts are then checked one by one,
 * collecting an issue per bad line. Cost is prorated so that posted cost tracks the received share
 * of quantity, and effects are returned only when no issue was found.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Shared.Purchasing;

public static class PurchaseDocumentReceiptCalculator
{
    public static PurchaseDocumentReceiptCalculation Calculate(
        IReadOnlyList<PurchaseDocumentReceiptBalance> balances,
        IReadOnlyList<PurchaseDocumentReceiveLine> receipts)
    {
        var issues = new List<PurchaseDocumentIssue>();
        var effects = new List<PurchaseDocumentReceiptEffect>();
        // Null lists, or more than 500 entries in either list, end the call before any line is
        // examined.
        if (balances is null || receipts is null || balances.Count > 500 || receipts.Count > 500)
        {
            return Invalid("receipt_lines_invalid", "Belgenin giriş kalemleri geçersiz.");
        }

        var byLine = new Dictionary<Guid, PurchaseDocumentReceiptBalance>();
        foreach (var balance in balances)
        {
            // TryAdd runs before the amount checks, so a repeated LineId fails as a duplicate; a
            // zero base quantity is rejected because it is later used as a divisor.
            if (balance is null
                || balance.LineId == Guid.Empty
                || !byLine.TryAdd(balance.LineId, balance)
                || !ValidQuantity(balance.BaseQuantity)
                || balance.BaseQuantity == 0
                || !ValidQuantity(balance.PostedBaseQuantity)
                || balance.PostedBaseQuantity > balance.BaseQuantity
                || !ValidMoney(balance.BaseCurrencyCost)
                || !ValidMoney(balance.PostedCost)
                || balance.PostedCost > balance.BaseCurrencyCost)
            {
                return Invalid("receipt_balance_invalid", "Belgenin kayıtlı miktar ve maliyet bilgisi tutarsız.");
            }
        }

        // An empty balance list with no receipts passes and yields no effects and no issues.
        if (balances.Count > 0 && receipts.Count == 0)
        {
            return Invalid("receipt_quantity_required", "Stoklara girecek miktarları belirtiniz.");
        }

        var seen = new HashSet<Guid>();
        foreach (var receipt in receipts)
        {
            // seen.Add also runs for invalid lines, so a second receipt for the same line is
            // flagged even when the first one was fine.
            if (receipt is null
                || !seen.Add(receipt.LineId)
                || !ValidQuantity(receipt.BaseQuantity)
                || receipt.BaseQuantity == 0)
            {
                issues.Add(new(
                    receipt?.LineId,
                    "quantity",
                    "receipt_quantity_invalid",
                    "Her kalem için bir kez, pozitif ve geçerli temel birim miktarı giriniz."));
                continue;
            }

            if (!byLine.TryGetValue(receipt.LineId, out var balance))
            {
                issues.Add(new(receipt.LineId, "quantity", "receipt_line_invalid", "Giriş miktarı belgedeki stok kalemine ait olmalıdır."));
                continue;
            }

            var remaining = balance.BaseQuantity - balance.PostedBaseQuantity;
            if (receipt.BaseQuantity > remaining)
            {
                issues.Add(new(
                    receipt.LineId,
                    "quantity",
                    "quantity_exceeds_remaining",
                    "Giriş miktarı belgenin kalan miktarını aşamaz."));
                continue;
            }

            // Cost is prorated on the cumulative quantity rather than on this receipt alone, so
            // rounding is absorbed by the delta: cost 100.00 over 3 units with 1 posted at 33.33,
            // receiving 1 gives round(100*2/3)=66.67 and a delta of 33.34.
            var proratedCost = decimal.Round(
                balance.BaseCurrencyCost * (balance.PostedBaseQuantity + receipt.BaseQuantity) / balance.BaseQuantity,
                2,
                MidpointRounding.AwayFromZero);
            var delta = proratedCost - balance.PostedCost;
            // A negative delta means earlier postings took more cost than the prorated share
            // allows.
            if (delta < 0)
            {
                issues.Add(new(
                    receipt.LineId,
                    "cost",
                    "receipt_cost_inconsistent",
                    "Önceki giriş maliyeti belgenin alınan payını aşıyor; mevcut belgeyi kontrol ediniz."));
                continue;
            }

            effects.Add(new(receipt.LineId, receipt.BaseQuantity, delta));
        }

        // Any issue discards every collected effect, so callers get no partial receipt.
        return new(
            issues.Count == 0 ? effects : Array.Empty<PurchaseDocumentReceiptEffect>(),
            issues);
    }

    /// <summary>
    /// Quantities allow three decimals and money two; the decimal.Round equality rejects finer
    /// values, e.g. 1.2345 fails ValidQuantity.
    /// </summary>
    private static bool ValidQuantity(decimal value) =>
        value >= 0 && value <= 999_999_999.999m && decimal.Round(value, 3) == value;

    private static bool ValidMoney(decimal value) =>
        value >= 0 && value <= 999_999_999_999.99m && decimal.Round(value, 2) == value;

    private static PurchaseDocumentReceiptCalculation Invalid(string code, string message) =>
        new(Array.Empty<PurchaseDocumentReceiptEffect>(), new[]
        {
            new PurchaseDocumentIssue(null, "lines", code, message),
        });
}
