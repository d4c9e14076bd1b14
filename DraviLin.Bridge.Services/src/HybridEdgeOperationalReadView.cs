/*
 * Records that carry a local operational read: who it is scoped to, the captured responses, the
 * lineage and tombstone history, and an Available/Unavailable result wrapping it. Responses keep
 * detached copies of their JSON, so they outlive the document they were read from.
 * WithBoundedHistory caps both history arrays at 256 entries. It keeps only tombstones whose
 * operation survived the cut, and records the untrimmed counts in a summary. Each record overrides
 * ToString so that identity and payload data stay out of logs.
 */
using System;
using System.Text.Json;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOperationalReadScope
{
    internal HybridEdgeOperationalReadScope(
        int businessId,
        string nodeId,
        string userId,
        string userScopeSha256,
        int roleVersion)
    {
        BusinessId = businessId;
        NodeId = nodeId;
        UserId = userId;
        UserScopeSha256 = userScopeSha256;
        RoleVersion = roleVersion;
    }

    public int BusinessId { get; }

    public string NodeId { get; }

    public string UserId { get; }

    public string UserScopeSha256 { get; }

    public int RoleVersion { get; }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every property; only BusinessId
    /// and RoleVersion appear, and the node, user and scope hash collapse into a redaction marker.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(HybridEdgeOperationalReadScope)} {{ " +
            $"{nameof(BusinessId)} = {BusinessId}, {nameof(RoleVersion)} = {RoleVersion}, " +
            "Identity = [REDACTED] }";
    }
}

internal sealed record HybridEdgeOperationalReadResponse
{
    internal HybridEdgeOperationalReadResponse(
        string requestKey,
        int status,
        JsonElement headers,
        JsonElement body)
    {
        RequestKey = requestKey;
        Status = status;
        // Clone detaches each element from its parent JsonDocument, so the response stays valid
        // after that document is disposed.
        Headers = headers.Clone();
        Body = body.Clone();
    }

    public string RequestKey { get; }

    public int Status { get; }

    public JsonElement Headers { get; }

    public JsonElement Body { get; }

    /// <summary>
    /// Headers and Body never appear in this text; only the key and status are shown.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(HybridEdgeOperationalReadResponse)} {{ " +
            $"{nameof(RequestKey)} = {RequestKey}, {nameof(Status)} = {Status}, " +
            "Data = [PROTECTED] }";
    }
}

internal sealed record HybridEdgeOperationalReadView
{
    internal const string LocalOperationalAuthority = "local-operational";
    internal const string NoStoreCacheControl = "no-store";

    /// <summary>
    /// Shorthand for a view with the fixed bundle type, no projected deltas, and empty lineage and
    /// tombstones.
    /// </summary>
    internal HybridEdgeOperationalReadView(
        string sourceGenerationId,
        string sourcePayloadSha256,
        HybridEdgeOperationalReadScope scope,
        bool hasUnprojectedDeltas,
        ImmutableArray<HybridEdgeOperationalReadResponse> responses)
        : this("pos-floor-screen-read-v1",
            sourceGenerationId,
            sourcePayloadSha256,
            scope,
            false,
            hasUnprojectedDeltas,
            responses,
            ImmutableArray<HybridEdgeOfflineReadLineageV1>.Empty,
            ImmutableArray<HybridEdgeOfflineReadTombstoneV1>.Empty)
    {
    }

    internal HybridEdgeOperationalReadView(
        string sourceBundleType,
        string sourceGenerationId,
        string sourcePayloadSha256,
        HybridEdgeOperationalReadScope scope,
        bool hasProjectedDeltas,
        bool hasUnprojectedDeltas,
        ImmutableArray<HybridEdgeOperationalReadResponse> responses,
        ImmutableArray<HybridEdgeOfflineReadLineageV1> lineage,
        ImmutableArray<HybridEdgeOfflineReadTombstoneV1> tombstones)
    {
        SourceBundleType = sourceBundleType;
        SourceGenerationId = sourceGenerationId;
        SourcePayloadSha256 = sourcePayloadSha256;
        Scope = scope;
        HasProjectedDeltas = hasProjectedDeltas;
        HasUnprojectedDeltas = hasUnprojectedDeltas;
        Responses = responses;
        Lineage = lineage;
        Tombstones = tombstones;
    }

    /// <summary>
    /// Authority and CacheControl are constants rather than stored values, so every view reports
    /// the same pair.
    /// </summary>
    public string Authority => LocalOperationalAuthority;

    public string CacheControl => NoStoreCacheControl;

    public string SourceBundleType { get; }

    public string SourceGenerationId { get; }

    public string SourcePayloadSha256 { get; }

    public HybridEdgeOperationalReadScope Scope { get; }

    public bool HasProjectedDeltas { get; }

    public bool HasUnprojectedDeltas { get; }

    public ImmutableArray<HybridEdgeOperationalReadResponse> Responses { get; }

    public ImmutableArray<HybridEdgeOfflineReadLineageV1> Lineage { get; }

    public ImmutableArray<HybridEdgeOfflineReadTombstoneV1> Tombstones { get; }

    /// <summary>
    /// Stays null unless WithBoundedHistory trimmed something, and a null value is left out when
    /// writing JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HybridEdgeOperationalReadHistorySummary? HistorySummary { get; init; }

    /// <summary>
    /// Returns this unchanged, summary included, when both arrays already hold 256 or fewer
    /// entries.
    /// </summary>
    internal HybridEdgeOperationalReadView WithBoundedHistory()
    {
        if (Lineage.Length <= 256
            && Tombstones.Length <= 256)
        {
            return this;
        }

        // Keeps the last 256 lineage entries; if lineage is already within the cap, it passes
        // through whole.
        var lineage = Lineage
            .TakeLast(256)
            .ToImmutableArray();
        var operations = lineage
            .Select(static value => value.OperationId)
            .ToHashSet(StringComparer.Ordinal);
        // Example: 300 lineage and 10 tombstones keep lineage 45 to 300; a tombstone whose
        // operation fell among the first 44 is dropped even though tombstones were under the cap.
        var tombstones = Tombstones
            .Where(value => operations.Contains(value.OperationId))
            .TakeLast(256)
            .ToImmutableArray();
        return new HybridEdgeOperationalReadView(
            SourceBundleType,
            SourceGenerationId,
            SourcePayloadSha256,
            Scope,
            HasProjectedDeltas,
            HasUnprojectedDeltas,
            Responses,
            lineage,
            tombstones)
        {
            OrderStableSyncId = OrderStableSyncId,
            HistorySummary = new HybridEdgeOperationalReadHistorySummary(
                Lineage.Length,
                Lineage.Count(static value => value.ProjectionDisposition == "applied"),
                Tombstones.Length)
        };
    }

    /// <summary>
    /// Never written to JSON.
    /// </summary>
    [JsonIgnore]
    public string? OrderStableSyncId { get; init; }

    /// <summary>
    /// Shows only the authority, the delta flag and the number of responses; the source identifiers
    /// are masked.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(HybridEdgeOperationalReadView)} {{ " +
            $"{nameof(Authority)} = {Authority}, " +
            $"{nameof(HasUnprojectedDeltas)} = {HasUnprojectedDeltas}, " +
            $"{nameof(Responses)} = {Responses.Length}, Source = [PROTECTED] }}";
    }
}

internal sealed record HybridEdgeOperationalReadHistorySummary(
    int OperationCount,
    int AppliedOperationCount,
    int TombstoneCount);

internal sealed record HybridEdgeOperationalReadResult(
    HybridEdgeOperationalReadKind Kind,
    string Reason,
    HybridEdgeOperationalReadView? View)
{
    /// <summary>
    /// Wraps a view with a fixed reason code.
    /// </summary>
    internal static HybridEdgeOperationalReadResult Available(
        HybridEdgeOperationalReadView view)
    {
        return new HybridEdgeOperationalReadResult(
            HybridEdgeOperationalReadKind.Available,
            "edge_pos_operational_read_local_operational",
            view);
    }

    /// <summary>
    /// Carries no view, so callers must check Kind before reading View.
    /// </summary>
    internal static HybridEdgeOperationalReadResult Unavailable()
    {
        return new HybridEdgeOperationalReadResult(
            HybridEdgeOperationalReadKind.Unavailable,
            "edge_pos_operational_read_invalid_overlay",
            View: null);
    }
}
