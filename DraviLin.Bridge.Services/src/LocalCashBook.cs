namespace DraviLin.Bridge.Services;

// Per-day extras counters beside the running cash window balance, bundled into one
// record so the book's API stays within parameter-count rules.
internal sealed record LocalCashDayExtras(decimal TipsReceived,
                                          decimal TipsPaidOut,
                                          decimal CourierPayouts,
                                          decimal PendingTipsReceived,
                                          decimal PendingTipsPaidOut,
                                          decimal PendingCourierPayouts,
                                          decimal SupplierPayments = 0m,
                                          decimal StaffAdvances = 0m,
                                          decimal PendingSupplierPayments = 0m,
                                          decimal PendingStaffAdvances = 0m);

// A cash handover from a closing shift to a receiving shift.
internal sealed record LocalCashHandoverRecord(string ToShiftSyncId,
                                               string FromShiftSyncId,
                                               string FromCloudShiftSyncId,
                                               string GiverUserId,
                                               string ReceiverUserId,
                                               decimal HandedOverAmount,
                                               decimal ReceivedAmount,
                                               DateTimeOffset AtUtc)
{
    /// <summary>
    /// Positive when the receiving shift counted more than the giver handed over, negative when it
    /// counted less. For example, 500 handed over and 480 received gives -20, and 500 handed over
    /// and 520 received gives +20.
    /// </summary>
    internal decimal Difference => ReceivedAmount - HandedOverAmount;
}

/// <summary>
/// Both views of one handover, the closing shift and the opened receiving shift, are returned
/// together so the caller gets each side from the same operation.
/// </summary>
internal sealed record LocalCashHandoverResult(LocalCashShiftView Closed, LocalCashShiftView Opened);
