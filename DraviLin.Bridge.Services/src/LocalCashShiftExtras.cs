/*
 * Immutable records for a shift's extra cash entries and a per-user tip balance.
 */
namespace DraviLin.Bridge.Services;

internal sealed record LocalCashShiftExtras(string ShiftSyncId, IReadOnlyList<LocalCashExtraEntry> Entries);

internal sealed record LocalCashTipBalance(string UserId, decimal Received, decimal PaidOut)
{
    /// <summary>
    /// Received 50 and PaidOut 20 give 30; the result is negative when PaidOut exceeds Received.
    /// </summary>
    internal decimal Remaining => Received - PaidOut;
}
