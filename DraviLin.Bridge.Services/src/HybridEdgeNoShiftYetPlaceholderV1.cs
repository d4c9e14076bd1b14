namespace DraviLin.Bridge.Services;

/// <summary>
/// Canonical shift identifier for edge-local work before a canonical shift is
/// created or reconciled. Callers must not reuse this integer as a real shift.
/// </summary>
internal static class HybridEdgeNoShiftYetPlaceholderV1
{
    /// <summary>
    /// int.MaxValue is used as the sentinel so that an int or a long holding the same value both
    /// compare equal to it.
    /// </summary>
    internal const int NoShiftYetCashShiftId = int.MaxValue;

    internal static bool IsPlaceholder(int cashShiftId)
    {
        return cashShiftId == NoShiftYetCashShiftId;
    }

    /// <summary>
    /// Only the exact value int.MaxValue matches; larger long values are not treated as the
    /// placeholder.
    /// </summary>
    internal static bool IsPlaceholder(long cashShiftId)
    {
        return cashShiftId == NoShiftYetCashShiftId;
    }
}
