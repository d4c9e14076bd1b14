namespace DraviLin.Shared.DTOs;

/// <summary>
/// Card payment details of a subscription. Nothing in this program reads its fields, so none are held.
/// </summary>
public class SubscriptionCardPaymentDto
{
}
