/*
 * Immutable snapshot of projection reconciliation: a reconciling flag, a status string and an
 * epoch identifier.
 */
namespace DraviLin.Bridge.Services;

public sealed record LocalNodeProjectionReconciliationHealth(
    bool IsReconciling,
    string Status,
    string EpochId);
