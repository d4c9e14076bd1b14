/*
 * Enumerations for campaigns: the campaign kind, what a rule tests, include or exclude, and a rule
 * target's disposition. Every value is set explicitly, so reordering members keeps their numbers.
 */
namespace DraviLin.Shared.Models
{
    public enum CampaignRuleOperator
    {
        Include = 0,
        Exclude = 1
    }
    public enum CampaignRuleTargetDisposition
    {
        RetainRule = 0,
        PruneRule = 1,
        SuppressCampaign = 2
    }

    public enum CampaignRuleType
    {
        Product = 0,
        Category = 1,
        MinimumQuantity = 2,
        MinimumAmount = 3,
        OrderType = 4,
        PaymentMethod = 5,
        CustomerType = 6,
        TableArea = 7
    }

    public enum CampaignType
    {
        Percentage = 0,
        FixedAmount = 1,
        BuyXGetY = 2,
        FreeProduct = 3
    }
}
