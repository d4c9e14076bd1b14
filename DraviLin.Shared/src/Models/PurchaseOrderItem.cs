namespace DraviLin.Shared.Models;

/// <summary>
/// One line of a purchase order. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class PurchaseOrderItem
{
    public int Id { get; set; }
}
