/*
 * Immutable records for local node data: one snapshot row of a read-model entity, and a quarantine
 * health report that lists the operations held back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

public sealed record LocalNodeReadModelSnapshot(
    string EntityType,
    string EntityId,
    string OperationType,
    string PayloadJson,
    string PayloadHash,
    long CloudSequence,
    DateTimeOffset OccurredAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Count is a separate value and is not computed from Operations; StockOnlyAcknowledgedCount is 0
/// when the caller omits it.
/// </summary>
public sealed record HybridEdgeReadProjectionQuarantineHealth(
    int Count,
    IReadOnlyList<HybridEdgeReadProjectionQuarantinedOperationHealth> Operations,
    int StockOnlyAcknowledgedCount = 0);

/// <summary>
/// OrderNumber and both table names are optional and default to null.
/// </summary>
public sealed record HybridEdgeReadProjectionQuarantinedOperationHealth(
    string OperationId,
    long LocalSequence,
    string CommandType,
    string TransportState,
    string Reason,
    IReadOnlyList<string> AggregateTypes,
    string? BlockedByOperationId,
    IReadOnlyList<string> BundleTypes,
    DateTimeOffset FirstObservedAtUtc,
    string? OrderNumber = null,
    string? TableName = null,
    string? TargetTableName = null);
