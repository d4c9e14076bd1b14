namespace DraviLin.Shared.Models;

/// <summary>
/// A refund of one of an order's payments. RefundedItemIds is blank for a payment-only refund;
/// Notes carries the refund proof marker.
/// </summary>
public class Refund
{
    public int Id { get; set; }

    public int BusinessId { get; set; }

    public int OrderId { get; set; }

    public int? PaymentId { get; set; }

    public decimal RefundAmount { get; set; }

    public string Status { get; set; } = string.Empty;

    public string? RefundedItemIds { get; set; }

    public string? Notes { get; set; }
}
