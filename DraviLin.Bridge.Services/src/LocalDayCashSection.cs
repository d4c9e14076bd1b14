using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>The cash half of the day summary, assembled from the local register:
/// the shifts that operated in the period and the courier-cash reconciliation
/// derived from their own events.</summary>
internal sealed record LocalDayCashSection(
    IReadOnlyList<LocalDayCashShift> Shifts,
    int ShiftCount,
    decimal TotalCashIn,
    decimal TotalCashOut,
    decimal CashDifference,
    decimal CourierCashHandedOver,
    decimal CourierCashOutstanding,
    int CourierCashCourierCount,
    // Whether a CLOUD read informed the figures. Cash truth is local by
    // concept — a register that closed offline is still true — but the summary
    // says which side it came from, exactly as the operations summary does.
    bool CloudFiguresKnown,
    int LocalPendingCount,
    // The cash period VIEW also carries the remaining per-form cash totals. The
    // "in the drawer" money is already in Total cash in; these say what kind of
    // money it was.
    decimal TipsReceived = 0m,
    decimal TipsPaidOut = 0m,
    decimal CourierPayouts = 0m,
    decimal SupplierCashPayments = 0m,
    decimal StaffCashAdvances = 0m);
