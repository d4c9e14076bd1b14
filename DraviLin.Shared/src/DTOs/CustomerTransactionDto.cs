namespace DraviLin.Shared.DTOs;

/// <summary>
/// One row of a customer's account ledger as the cloud's customer read returns it. Amount is
/// signed: debits and reversals are negative.
/// </summary>
public class CustomerTransactionDto
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string Type { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public bool IsReversed { get; set; }
    public string? SourceOperationId { get; set; }
    public DateTime CreatedAt { get; set; }
}
