/*
 * Bundles an order's id, optional table id and name, order amount, amount due and order number
 * with a ReturnUrl string.
 */
namespace DraviLin.Shared.DTOs;

public class OrderTransferData
{
    public int OrderId { get; set; }
    public int? TableId { get; set; }
    public string? TableName { get; set; }
    public decimal OrderAmount { get; set; }
    public decimal AmountDue { get; set; }
    public string? OrderNumber { get; set; }
    public string ReturnUrl { get; set; } = string.Empty;
}
