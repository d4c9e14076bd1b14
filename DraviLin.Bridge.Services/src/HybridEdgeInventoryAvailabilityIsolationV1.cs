/*
 * Immutable positional records holding failure and isolated-line health data, compared by the
 * value of all their fields.
 */
using System;

namespace DraviLin.Bridge.Services;

public sealed record HybridEdgeInventoryAvailabilityFailureHealth(
    string FailureType,
    string Reason,
    bool Active,
    DateTimeOffset FirstObservedAtUtc,
    DateTimeOffset LastObservedAtUtc);

public sealed record HybridEdgeInventoryAvailabilityIsolatedLineHealth(
    string ParentOperationId,
    string LifecycleOperationId,
    long LocalSequence,
    string CommandType,
    string Reason,
    DateTimeOffset FirstObservedAtUtc);

/// <summary>
/// Same identifying fields as the isolated-line health record, but without its observation time.
/// </summary>
internal sealed record HybridEdgeInventoryAvailabilityIsolationV1(
    string ParentOperationId,
    string LifecycleOperationId,
    long LocalSequence,
    string CommandType,
    string Reason);
