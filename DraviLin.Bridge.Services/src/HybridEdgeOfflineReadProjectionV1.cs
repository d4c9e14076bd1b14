using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOfflineReadProjectionResultV1(
    ImmutableArray<HybridEdgeOperationalReadResponse> Responses,
    ImmutableArray<HybridEdgeOfflineReadLineageV1> Lineage,
    ImmutableArray<HybridEdgeOfflineReadTombstoneV1> Tombstones)
{
    /// <summary>
    /// Defaults to empty instead of a default ImmutableArray, so readers can enumerate it without
    /// an IsDefault check when the initializer is omitted.
    /// </summary>
    internal ImmutableArray<HybridEdgeOfflineReadQuarantineV1> Quarantined { get; init; } = ImmutableArray<HybridEdgeOfflineReadQuarantineV1>.Empty;
    internal bool CloudOwnsAcknowledged { get; init; }
    /// <summary>
    /// Same empty default as Quarantined; isolated changes are kept apart from quarantined ones.
    /// </summary>
    internal ImmutableArray<HybridEdgeOfflineReadIsolationV1> Isolated { get; init; } = ImmutableArray<HybridEdgeOfflineReadIsolationV1>.Empty;
}

internal sealed record HybridEdgeOfflineReadIsolationV1(string Kind, string Subject, string Detail);

/// <summary>
/// A same-priority offline change that cannot safely reconcile must not masquerade as a sendable
/// command or a cloud rejection. Keep the sanitized identity so the authenticated read model can
/// surface the singular local-reconcile conflict.
/// </summary>
internal sealed record HybridEdgeOfflineReadQuarantineV1(
    string OperationId,
    long LocalSequence,
    string CommandType,
    string TransportState,
    string Reason,
    ImmutableArray<string> AggregateTypes,
    string BlockedByOperationId)
{
    internal string? OrderNumber { get; init; }
    internal string? TableName { get; init; }
    internal string? TargetTableName { get; init; }

    /// <summary>
    /// Only LocalSequence and Reason are printed; operation, order, table and blocking identities
    /// stay out of logs and exception text.
    /// </summary>
    public override string ToString() => $"{nameof(HybridEdgeOfflineReadQuarantineV1)} {{ " +
        $"LocalSequence = {LocalSequence}, Reason = {Reason}, " +
        "Identity = [REDACTED] }";
}

/// <summary>
/// The shared exception marker for a read-base that legitimately moved before cloud owner
/// acknowledgement. Callers may retry selection, but must not infer this from Message text.
/// </summary>
internal static class HybridEdgeOfflineReadBaseMismatchV1
{
    private const string ReasonKey = "DraviLin.HybridEdge.OfflineReadBaseMismatch";

    /// <summary>
    /// The reason goes into Exception.Data under a fixed key so callers can detect the moved base
    /// without parsing Message. A null detail drops the trailing sentence.
    /// </summary>
    internal static InvalidDataException Create(string reason, string? detail) => new(detail is null
        ? "The offline read projection base moved: " + reason + "."
        : "The offline read projection base moved: " + reason + ". " + detail)
    {
        Data = { [ReasonKey] = reason },
    };

    internal static bool TryGetReason(Exception exception, out string reason)
    {
        // Data lookups return null for a missing key, and a non-string value also yields empty, so
        // any exception not built by Create reports false.
        reason = exception.Data[ReasonKey] as string ?? string.Empty;
        return reason.Length > 0;
    }
}

internal sealed record HybridEdgeOfflineReadBaseVersionV1(string AggregateType, string AggregateId, long Version)
{
    /// <summary>When the signed base last changed the aggregate, where the base says so.</summary>
    internal DateTimeOffset? AggregateUpdatedAtUtc { get; init; }
}

/// <summary>Sanitized release receipt for a lineage-owned customer created while offline.</summary>
internal sealed record HybridEdgeLocalCustomerCreateReadProvenanceV1(
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string CommandSha256,
    string ResultSha256,
    string TransportState);
