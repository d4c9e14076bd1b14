/*
 * Carries a courier reassignment as before-and-after pairs of courier identifier, user identifier
 * and display name.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Positional sealed record, so equality compares all six values.
/// </summary>
public sealed record PosDeliveryCourierTransition(string PreviousCourierStableSyncId,
    string ResultingCourierStableSyncId, string PreviousCourierUserStableSyncId, string ResultingCourierUserStableSyncId,
    string PreviousCourierName, string ResultingCourierName);
