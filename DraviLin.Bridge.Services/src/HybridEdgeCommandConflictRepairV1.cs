/*
 * Immutable data-only records describing queued command conflicts, quarantined unsigned commands,
 * a page holding both kinds, and a repair request.
 */
using System.Collections.Generic;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeCommandConflictRepairQueueItemV1(
    int Version,
    string ReceiptId,
    string CommandType,
    string AggregateType,
    string AggregateId,
    long LocalSequence,
    string ConflictReasonCode,
    string ConflictResponseSha256,
    string OccurredAtUtc,
    int DependentCommandCount,
    string RequiredRepairPermission,
    bool CanResolve);

/// <summary>
/// Holds a subset of the queue item's fields, with ReasonCode in place of ConflictReasonCode.
/// </summary>
internal sealed record HybridEdgeCommandUnsignedQuarantineItemV1(
    int Version,
    string ReceiptId,
    string CommandType,
    string AggregateType,
    string AggregateId,
    long LocalSequence,
    string ReasonCode,
    string OccurredAtUtc);

/// <summary>
/// NextCursor is nullable, so a page may carry no cursor.
/// </summary>
internal sealed record HybridEdgeCommandConflictRepairQueueV1(
    int Version,
    IReadOnlyList<HybridEdgeCommandConflictRepairQueueItemV1> Items,
    long? NextCursor,
    IReadOnlyList<HybridEdgeCommandUnsignedQuarantineItemV1> UnsignedItems);

/// <summary>
/// Carries a ConflictResponseSha256 of the same name and type as the queue item's.
/// </summary>
internal sealed record HybridEdgeCommandConflictRepairRequestV1(
    int ContractVersion,
    string ResolutionType,
    string ConflictResponseSha256,
    bool ManualCompensationConfirmed);
