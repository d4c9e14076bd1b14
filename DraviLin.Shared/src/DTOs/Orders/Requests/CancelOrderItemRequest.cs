namespace DraviLin.Shared.DTOs.Orders.Requests;

public class CancelOrderItemRequest
{
    /// <summary>
    /// Never null by default, so an omitted reason arrives as empty rather than missing.
    /// </summary>
    public string Reason { get; set; } = string.Empty; // Default to empty string
}
