/*
 * Holds the stored supplier ledger entry type strings, which of them can be reversed, and their
 * Turkish display labels.
 */
namespace DraviLin.Shared.Purchasing;

public static class SupplierLedgerEntryTypes
{
    public const string Purchase = "Purchase";
    public const string PurchaseCorrection = "PurchaseCorrection";
    public const string PurchaseReversal = "PurchaseReversal";
    public const string Payment = "Payment";
    public const string PaymentReversal = "PaymentReversal";
    public const string OpeningBalance = "OpeningBalance";
    public const string Adjustment = "Adjustment";
    public static bool IsReversible(string entryType)
    {
        // Only payments and opening balances can be reversed; purchases and adjustments cannot.
        return entryType == Payment || entryType == OpeningBalance;
    }
    public static string Label(string entryType) => entryType switch
    {
        Purchase => "Alış",
        PurchaseCorrection => "Alış düzeltmesi",
        PurchaseReversal => "Alış geri alındı",
        Payment => "Ödeme",
        PaymentReversal => "Ödeme geri alındı",
        OpeningBalance => "Devreden bakiye",
        Adjustment => "Düzeltme",
        _ => entryType,
    };
    /// <summary>
    /// Lists all seven types in their declared order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Purchase, PurchaseCorrection, PurchaseReversal,
        Payment, PaymentReversal, OpeningBalance, Adjustment,
    ];
}
