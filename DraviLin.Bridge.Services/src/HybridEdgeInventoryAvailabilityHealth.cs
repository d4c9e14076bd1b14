/*
 * Immutable record holding an availability state, isolated count, oldest time, per-line lifecycles
 * and last failure.
 */
namespace DraviLin.Bridge.Services;

public sealed record HybridEdgeInventoryAvailabilityHealth(
    string State,
    int IsolatedCount,
    DateTimeOffset? OldestAtUtc,
    IReadOnlyList<HybridEdgeInventoryAvailabilityIsolatedLineHealth> Lifecycles,
    HybridEdgeInventoryAvailabilityFailureHealth? LastFailure);
