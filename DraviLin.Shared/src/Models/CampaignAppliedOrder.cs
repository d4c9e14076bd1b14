namespace DraviLin.Shared.Models;

/// <summary>
/// A campaign applied to an order. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class CampaignAppliedOrder
{
    public int Id { get; set; }
}
