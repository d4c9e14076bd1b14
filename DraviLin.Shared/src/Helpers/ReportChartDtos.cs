using DraviLin.Shared.Enums;

namespace DraviLin.Shared.Helpers;

/// <summary>
/// One payment tender row joined with the order it settles, used as input for
/// per-method payment aggregation.
/// </summary>
public sealed class PaymentAggregationRow
{
    public int OrderId { get; set; }
    public decimal FinalAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public int PaymentId { get; set; }

    /// <summary>Whether the row falls inside the report range.</summary>
    public bool IsInReportRange { get; set; } = true;
    /// <summary>
    /// Only a date is kept here; the range decision itself is carried by IsInReportRange.
    /// </summary>
    public DateTime PaymentDate { get; set; }

    /// <summary>Presentation label of the payment type; a display snapshot.</summary>
    public string? PaymentTypeName { get; set; }

    /// <summary>Tender category of the payment type.</summary>
    public PaymentTenderCategory? PaymentTypeCategory { get; set; }
    public bool AffectsCashDrawer { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// OriginalPaymentId links a reversal row to the payment it reverses.
    /// </summary>
    public bool IsReversed { get; set; }
    public int? OriginalPaymentId { get; set; }
}

/// <summary>
/// Per-method payment totals built from tender rows.
/// </summary>
public sealed class PaymentMethodAggregation
{
    /// <summary>Normalized key for the tender method.</summary>
    public string Method { get; set; } = string.Empty;
    /// <summary>
    /// Counts tender rows, not orders, so one order paid in two rows counts twice here.
    /// </summary>
    public int TransactionCount { get; set; }
    /// <summary>Net tender total.</summary>
    public decimal TotalAmount { get; set; }

    /// <summary>Total of tender that affects the cash drawer.</summary>
    public decimal DrawerAffectingTotal { get; set; }
    /// <summary>Credit-card tender total.</summary>
    public decimal CardTotal { get; set; }

    /// <summary>Cash-like tender that does not touch the drawer.</summary>
    public decimal UndrawnCashTotal { get; set; }

    /// <summary>Drawer-affecting money plus undrawn cash-like tender, rounded with the POS money policy.</summary>
    public decimal CashTotal => MoneyRounding.RoundMoney(DrawerAffectingTotal + UndrawnCashTotal);
}
