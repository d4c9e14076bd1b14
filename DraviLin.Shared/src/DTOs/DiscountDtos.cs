/*
 * Defines the request and response shapes for applying and reversing order discounts, and the
 * history row that records each one. ApplyDiscountRequest checks each field with attributes. Its
 * Validate method adds rules that depend on DiscountType: an Amount request needs a positive
 * Amount, and a Percent request needs a PercentValue above 0 and at most 100.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class DiscountHistoryDto
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public int OrderId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Defaults to "Amount", the same default as the request's DiscountType.
    /// </summary>
    public string DiscountType { get; set; } = "Amount";
    public decimal? PercentValue { get; set; }
    public string? Reason { get; set; }
    public Guid AppliedByUserId { get; set; }
    public string? AppliedByUserName { get; set; }
    public DateTime AppliedAt { get; set; }
    public bool IsReversed { get; set; }
    public DateTime? ReversedAt { get; set; }
    public Guid? ReversedByUserId { get; set; }
    public string? ReversedByUserName { get; set; }
    public string? ReversalReason { get; set; }
    public string? SourceOperationId { get; set; }
    public string? ReversalSourceOperationId { get; set; }
}

public class ApplyDiscountRequest : IValidatableObject
{
    /// <summary>
    /// Sabit tutar indirimi (DiscountType="Amount"). "Percent" senaryosunda yok sayılır.
    /// </summary>
    [Range(0, 9_999_999.99, ErrorMessage = "İndirim tutarı 0 ile 9,999,999.99 arasında olmalıdır")]
    public decimal Amount { get; set; }

    [Required(ErrorMessage = "İndirim tipi zorunludur")]
    [RegularExpression("^(Amount|Percent)$", ErrorMessage = "İndirim tipi 'Amount' veya 'Percent' olmalıdır")]
    public string DiscountType { get; set; } = "Amount";

    /// <summary>
    /// Yüzde değeri (0.01 - 100) — DiscountType="Percent" senaryosunda zorunlu.
    /// </summary>
    [Range(0.01, 100, ErrorMessage = "Yüzde değeri 0.01 ile 100 arasında olmalıdır")]
    public decimal? PercentValue { get; set; }

    [MaxLength(300, ErrorMessage = "İndirim nedeni en fazla 300 karakter olabilir")]
    public string? Reason { get; set; }

    [MaxLength(128, ErrorMessage = "Kaynak işlem kimliği en fazla 128 karakter olabilir")]
    public string? SourceOperationId { get; set; }

    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // The comparison is ordinal, so only the exact casing "Amount" or "Percent" enters a
        // branch. Any other value yields nothing here and is left to the RegularExpression
        // attribute.
        if (string.Equals(DiscountType, "Amount", StringComparison.Ordinal))
        {
            // The Range attribute allows 0, so this check is what rejects a zero amount. For
            // example, Amount = 0 with type Amount yields one error on Amount.
            if (Amount <= 0)
            {
                // Passing the member name ties the message to the Amount field instead of to the
                // whole object.
                yield return new ValidationResult(
                    "Tutar indirimi için tutar sıfırdan büyük olmalıdır",
                    new[] { nameof(Amount) });
            }
        }
        else if (string.Equals(DiscountType, "Percent", StringComparison.Ordinal))
        {
            // Range passes a null nullable value, so a missing PercentValue is rejected only by
            // this check.
            if (!PercentValue.HasValue || PercentValue.Value <= 0 || PercentValue.Value > 100m)
            {
                yield return new ValidationResult(
                    "Yüzde indirimi için yüzde değeri 0.01 ile 100 arasında olmalıdır",
                    new[] { nameof(PercentValue) });
            }
        }
    }
}

public class ReverseDiscountRequest
{
    [MaxLength(300, ErrorMessage = "İptal nedeni en fazla 300 karakter olabilir")]
    public string? Reason { get; set; }

    [MaxLength(128, ErrorMessage = "Kaynak işlem kimliği en fazla 128 karakter olabilir")]
    public string? SourceOperationId { get; set; }
}

public class DiscountOperationResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public DiscountHistoryDto? DiscountHistory { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal UpdatedDiscountAmount { get; set; }
    public decimal UpdatedFinalAmount { get; set; }
    public decimal UpdatedAmountDue { get; set; }
}
