namespace DraviLin.Shared.DTOs.Reports;

/// <summary>
/// Commission of one payment method over the business-day window: the gross amount, the rate
/// and commission taken, and what remains.
/// </summary>
public class EndOfDayPaymentCommissionDto
{
    public string Method { get; set; } = string.Empty;

    public decimal GrossAmount { get; set; }

    public decimal CommissionRate { get; set; }

    public decimal CommissionAmount { get; set; }

    public decimal NetAmount { get; set; }
}
