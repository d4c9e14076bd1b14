/*
 * Records the reversal of one payment: amount, reason, operation id, user and time. Every
 * navigation is kept out of JSON, so serialized reversals carry only the ids.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Shared.Models;

public class PaymentReversal
{
    public int Id { get; set; }
    public int PaymentId { get; set; }
    public int OrderId { get; set; }
    public decimal Amount { get; set; }
    public string? SourceOperationId { get; set; }
    public string? Reason { get; set; }
    public DateTime ReversedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Non-nullable, unlike the user ids on the other models.
    /// </summary>
    public Guid ReversedByUserId { get; set; }
    public int BusinessId { get; set; }

    [JsonIgnore]
    public virtual Payment Payment { get; set; } = null!;
    [JsonIgnore]
    public virtual Order Order { get; set; } = null!;
    [JsonIgnore]
    public virtual User ReversedByUser { get; set; } = null!;
    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;
}
