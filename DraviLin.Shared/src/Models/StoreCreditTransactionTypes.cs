/*
 * Capitalised string codes, so case-sensitive comparisons must use exactly Grant, Redeem or
 * Refund.
 */
namespace DraviLin.Shared.Models
{
    public static class StoreCreditTransactionTypes
    {
        public const string Grant = "Grant";
        public const string Redeem = "Redeem";
        public const string Refund = "Refund";
    }
}
