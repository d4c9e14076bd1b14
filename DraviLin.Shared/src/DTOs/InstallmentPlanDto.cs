/*
 * Installment plan shapes: a read model with totals, paid and remaining amounts, a status and its
 * dated items, and a minimal create input that carries only the order, customer, total and count.
 */
namespace DraviLin.Shared.DTOs;

public class InstallmentPlanDto
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public string? OrderNumber { get; set; }
    public int CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public decimal TotalAmount { get; set; }
    public int InstallmentCount { get; set; }
    public decimal InstallmentAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal RemainingAmount { get; set; }
    public string Status { get; set; } = "Active";
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Starts empty, so a plan built without items enumerates none instead of being null.
    /// </summary>
    public List<InstallmentItemDto> Items { get; set; } = new();
}

public class InstallmentItemDto
{
    public int Id { get; set; }
    public int InstallmentNumber { get; set; }
    public decimal Amount { get; set; }
    public DateTime DueDate { get; set; }
    /// <summary>
    /// PaidDate and IsPaid are set independently, and nothing here keeps them consistent.
    /// </summary>
    public DateTime? PaidDate { get; set; }
    public bool IsPaid { get; set; }
}

public class CreateInstallmentPlanDto
{
    public int OrderId { get; set; }
    public int CustomerId { get; set; }
    public decimal TotalAmount { get; set; }
    public int InstallmentCount { get; set; }
}
