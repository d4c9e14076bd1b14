/*
 * String status codes for a payment provider account: draft, test-verified, live or disabled.
 */
namespace DraviLin.Shared.Models
{
    public static class PaymentProviderAccountStatuses
    {
        public const string Draft = "draft";
        public const string TestVerified = "test-verified";
        public const string Live = "live";
        public const string Disabled = "disabled";
    }
}
