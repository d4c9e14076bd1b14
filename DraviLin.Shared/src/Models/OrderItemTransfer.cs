/*
 * Records a quantity of one order item moved from a source order to a target order, with the
 * operation id, the user and the time. Id has no default and stays Guid.Empty unless it is
 * assigned.
 */
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

public sealed class OrderItemTransfer : ITenantScopedEntity
{
    public Guid Id { get; set; }
    public int BusinessId { get; set; }
    public int SourceOrderId { get; set; }
    public int TargetOrderId { get; set; }
    public int OrderItemId { get; set; }
    public decimal Quantity { get; set; }
    public string SourceOperationId { get; set; } = string.Empty;
    public Guid? MovedByUserId { get; set; }
    public DateTime MovedAtUtc { get; set; }
}
