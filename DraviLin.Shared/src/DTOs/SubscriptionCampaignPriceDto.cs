namespace DraviLin.Shared.DTOs;

/// <summary>
/// One price of a subscription campaign. Nothing in this program reads its fields, so none are held.
/// </summary>
public class SubscriptionCampaignPriceDto
{
}
