using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.DTOs.Reports
{
    /// <summary>
    /// Request body for updating the business-day settings: the cut-off in minutes
    /// and, optionally, whether order numbers restart daily. A null field keeps the
    /// current setting.
    /// </summary>
    public sealed class UpdateBusinessDaySettingsRequest
    {
        /// <summary>
        /// Not nullable, so a body that leaves it out binds as zero rather than keeping the current
        /// cut-off.
        /// </summary>
        public int CutoffMinutes { get; set; }
        /// <summary>
        /// Null keeps the current daily-numbering setting; only true or false changes it.
        /// </summary>
        public bool? DailyOrderNumbers { get; set; }
    }

    /// <summary>
    /// End-of-day report: sales, cash shifts, courier, tip, commission and
    /// gift-card figures for one business-day window.
    /// </summary>
    public class EndOfDaySummaryDto
    {
    /// <summary>
    /// Cash shifts of the business-day window. Empty when the business has no cash shifts.
    /// </summary>
    public List<EndOfDayShiftSummaryDto> CashShifts { get; set; } = new();

    /// <summary>
    /// Commission per payment method over the business-day window.
    /// </summary>
    public List<EndOfDayPaymentCommissionDto> PaymentCommissions { get; set; } = new();

    /// <summary>
    /// Parameterless constructor keeps the type creatable by System.Text.Json deserialization.
    /// </summary>
    public EndOfDaySummaryDto() { }

    /// <summary>
    /// Sales summary of the window.
    /// </summary>
    public DailySalesReportDto? DailySales { get; set; }

    /// <summary>
    /// True when the period has any sales data.
    /// </summary>
    public bool HasSalesData { get; set; }

    /// <summary>
    /// True when the period has any cash-shift data.
    /// </summary>
    public bool HasCashShiftData { get; set; }

    /// <summary>
    /// True when the period has sales or cash-shift data. Not serialized.
    /// </summary>
    [JsonIgnore]
    public bool HasAnyData => HasSalesData || HasCashShiftData;

    /// <summary>
    /// Total cash IN over the period.
    /// </summary>
    public decimal TotalCashIn { get; set; }

    /// <summary>
    /// Total cash OUT over the period.
    /// </summary>
    public decimal TotalCashOut { get; set; }

    /// <summary>
    /// Cash difference over the period.
    /// </summary>
    public decimal CashDifference { get; set; }

    /// <summary>
    /// Number of cash shifts in the window.
    /// </summary>
    public int ShiftCount { get; set; }

    /// <summary>
    /// Cash that couriers handed over during the window.
    /// </summary>
    public decimal CourierCashHandedOver { get; set; }

    /// <summary>
    /// Cash couriers are still holding.
    /// </summary>
    public decimal CourierCashOutstanding { get; set; }

    /// <summary>Number of couriers with cash in the window.</summary>
    public int CourierCashCourierCount { get; set; }

    /// <summary>
    /// Tips received over the window.
    /// </summary>
    public decimal TipsReceived { get; set; }

    /// <summary>
    /// Tips paid out over the window.
    /// </summary>
    public decimal TipsPaidOut { get; set; }

    /// <summary>
    /// Courier payouts over the window.
    /// </summary>
    public decimal CourierPayouts { get; set; }

    /// <summary>
    /// Supplier payments made in cash over the window.
    /// </summary>
    public decimal SupplierCashPayments { get; set; }

    /// <summary>
    /// Staff advances paid in cash over the window.
    /// </summary>
    public decimal StaffCashAdvances { get; set; }

    /// <summary>
    /// Prepayment gift-card summary of the window; null when not available.
    /// </summary>
    public GiftCardPrepaymentSummaryDto? GiftCardPrepayment { get; set; }

    /// <summary>
    /// Total commission over the period.
    /// </summary>
    public decimal TotalCommission { get; set; }

    /// <summary>
    /// Report date.
    /// </summary>
    public DateTime ReportDate { get; set; }

    /// <summary>
    /// Business-day cut-off in minutes that produced this window.
    /// </summary>
    public int BusinessDayCutoffMinutes { get; set; }

    /// <summary>
    /// Business-day window start as a UTC instant; may be null.
    /// </summary>
    public DateTime? BusinessDayStartUtc { get; set; }

    /// <summary>
    /// Business-day window end as a UTC instant. See
    /// <see cref="BusinessDayStartUtc"/>.
    /// </summary>
    public DateTime? BusinessDayEndUtc { get; set; }
    }

    /// <summary>
    /// Prepayment gift-card figures of a period: issued value by payment method,
    /// and redeemed value.
    /// </summary>
    public class GiftCardPrepaymentSummaryDto
    {
        /// <summary>
        /// Parameterless constructor keeps the type creatable by System.Text.Json deserialization.
        /// </summary>
        public GiftCardPrepaymentSummaryDto() { }

        /// <summary>Total value issued across the period.</summary>
        public decimal Total { get; set; }

        /// <summary>Number of issuances summed into <see cref="Total"/>.</summary>
        public int Count { get; set; }

        /// <summary>Issued value received in cash.</summary>
        public decimal Cash { get; set; }

        /// <summary>Issued value received by card.</summary>
        public decimal Card { get; set; }

        /// <summary>Issued value received by bank transfer.</summary>
        public decimal BankTransfer { get; set; }

        /// <summary>Issued value received by any other method.</summary>
        public decimal Other { get; set; }

        /// <summary>Issued value with no recorded payment method.</summary>
        public decimal Unrecorded { get; set; }

        /// <summary>Value redeemed in the window.</summary>
        public decimal Redeemed { get; set; }
    }

    /// <summary>
    /// View of one cash shift for the end-of-day report.
    /// </summary>
    public class EndOfDayShiftSummaryDto
    {
        /// <summary>
        /// Parameterless constructor keeps the type creatable by System.Text.Json deserialization.
        /// </summary>
        public EndOfDayShiftSummaryDto() { }

        public int Id { get; set; }
        public DateTime OpenedAt { get; set; }
        /// <summary>
        /// Null while the shift is still open; read together with IsOpen.
        /// </summary>
        public DateTime? ClosedAt { get; set; }
        public decimal OpeningAmount { get; set; }
        public decimal ExpectedClosingAmount { get; set; }
        /// <summary>
        /// Null until the shift is counted at closing, so Difference is also null then.
        /// </summary>
        public decimal? ActualClosingAmount { get; set; }
        /// <summary>
        /// Nullable like ActualClosingAmount; treat null as not yet known, not as zero.
        /// </summary>
        public decimal? Difference { get; set; }
        /// <summary>Null when the shift has no attributed user.</summary>
        public string? OpenedByUserName { get; set; }
        /// <summary>
        /// Null while the shift is open or when no user is attributed to the close.
        /// </summary>
        public string? ClosedByUserName { get; set; }
        public bool IsOpen { get; set; }
        /// <summary>
        /// Sum of the shift's cash-in movements.
        /// </summary>
        public decimal CashInTotal { get; set; }
        /// <summary>
        /// Sum of the shift's cash-out movements, paired with CashInTotal.
        /// </summary>
        public decimal CashOutTotal { get; set; }
        public int MovementCount { get; set; }

        /// <summary>
        /// Opening amount of the day.
        /// </summary>
        public decimal DayOpeningAmount { get; set; }
        /// <summary>
        /// Closing amount of the day.
        /// </summary>
        public decimal DayClosingAmount { get; set; }

        /// <summary>
        /// A shift can cross the cut-off, so it may open before the window or close after it; these
        /// flags say which ends fall inside.
        /// </summary>
        public bool OpenedInDay { get; set; }
        public bool ClosedInDay { get; set; }
    }
}
