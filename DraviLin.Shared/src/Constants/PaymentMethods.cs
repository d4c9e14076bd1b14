/*
 * Defines four payment method names as constants and collects them in the All array.
 */
namespace DraviLin.Shared.Constants;

/// <summary>
/// Ödeme yöntemleri sabitleri
/// </summary>
public static class PaymentMethods
{
    public const string Cash = "Cash";
    public const string CreditCard = "CreditCard";
    public const string DebitCard = "DebitCard";
    public const string MobilePayment = "MobilePayment";
    
    public static readonly string[] All = { Cash, CreditCard, DebitCard, MobilePayment };
}
