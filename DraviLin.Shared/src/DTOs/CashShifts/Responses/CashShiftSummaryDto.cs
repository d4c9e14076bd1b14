namespace DraviLin.Shared.DTOs.CashShifts.Responses;

public class CashShiftSummaryDto
{
    public int Id { get; set; }
    public Guid? SyncId { get; set; }
    public long Version { get; set; }
    public DateTime OpenedAt { get; set; }
    /// <summary>
    /// Stays null while the shift is open, as do the counted amount and difference below.
    /// </summary>
    public DateTime? ClosedAt { get; set; }
    public decimal OpeningAmount { get; set; }
    /// <summary>
    /// Computed by the system from the opening amount and shift transactions, unlike the counted
    /// amount the user enters.
    /// </summary>
    public decimal ExpectedClosingAmount { get; set; }
    
    /// <summary>
    /// Sayılan gerçek kapanış tutarı (Kullanıcı tarafından sayılıp girilen)
    /// </summary>
    public decimal? ActualClosingAmount { get; set; }
    
    /// <summary>
    /// Sistemde beklenen (ExpectedClosingAmount) ile kasada sayılan (ActualClosingAmount) arasındaki fark
    /// (Eksik/Fazla)
    /// </summary>
    public decimal? Difference { get; set; }
    
    public string? OpenedByUserName { get; set; }
    /// <summary>
    /// Starts as an empty list so a shift without transactions serializes as an empty array, not
    /// null.
    /// </summary>
    public List<CashShiftTransactionDto> Transactions { get; set; } = new();
}

public class CashShiftTransactionDto
{
    public int Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public int? OrderId { get; set; }
    /// <summary>
    /// Free text rather than an enum, so callers compare it as a string.
    /// </summary>
    public string? PaymentMethod { get; set; } // Ödemenin yapıldığı kanal (Nakit, Kredi Kartı vb.)
}
