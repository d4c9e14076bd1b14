/*
 * String codes for subscription payments, giving the provider and the kind of payment. PayTr has
 * the same "paytr" value as GuestPaymentProviders.PayTr but is a separate constant.
 */
namespace DraviLin.Shared.Models
{
    public static class SubscriptionPaymentProviders
    {
        public const string PayTr = "paytr";
        public const string Havale = "havale";
        public const string LemonSqueezy = "lemonsqueezy";
    }

    public static class SubscriptionPaymentKinds
    {
        public const string Checkout = "checkout";
        public const string Recurring = "recurring";
        public const string Recorded = "recorded";
    }
}
