/*
 * Defines the request, caller and result types for reading a command's status from journal v2 by
 * receipt id. A lookup carries only a receipt id. A principal carries business, node and user ids
 * and a permission check, which comes either from a granted-permission set or from a delegate. A
 * result is either Found, with a summary and an optional realtime binding, or NotFound, with
 * neither. The ToString overrides keep receipt ids, identity fields and permissions out of their
 * text. The realtime binding resolves its stream name and entity type from the command type
 * through HybridEdgeCommandJournalV2Store.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The constructor is private, so ByReceiptId is the only way to build one; the id is stored as
/// given, without validation or trimming.
/// </summary>
internal sealed class HybridEdgeCommandJournalV2CommandStatusLookup
{
    private HybridEdgeCommandJournalV2CommandStatusLookup(string receiptId)
    {
        ReceiptId = receiptId;
    }

    internal string ReceiptId { get; }

    internal static HybridEdgeCommandJournalV2CommandStatusLookup ByReceiptId(
        string receiptId)
    {
        return new HybridEdgeCommandJournalV2CommandStatusLookup(receiptId);
    }

    public override string ToString()
    {
        return "HybridEdgeCommandJournalV2CommandStatusLookup { ReceiptId = [REDACTED] }}";
    }
}

internal sealed class HybridEdgeCommandJournalV2CommandStatusPrincipal
{
    /// <summary>
    /// Every HasPermission call goes through this delegate, whichever constructor or factory
    /// supplied it.
    /// </summary>
    private readonly Func<string, bool> _hasPermission;

    /// <summary>
    /// Builds a principal from a fixed permission list, with no device or role version and no
    /// business-owner flag.
    /// </summary>
    internal HybridEdgeCommandJournalV2CommandStatusPrincipal(
        int businessId,
        string nodeId,
        string userId,
        IEnumerable<string> grantedUserPermissions)
        : this(
            businessId,
            nodeId,
            userId,
            deviceId: null,
            roleVersion: null,
            isBusinessOwner: false,
            CreatePermissionEvaluator(grantedUserPermissions))
    {
    }

    private HybridEdgeCommandJournalV2CommandStatusPrincipal(
        int businessId,
        string nodeId,
        string userId,
        string? deviceId,
        int? roleVersion,
        bool isBusinessOwner,
        Func<string, bool> hasPermission)
    {
        BusinessId = businessId;
        NodeId = nodeId;
        UserId = userId;
        DeviceId = deviceId;
        RoleVersion = roleVersion;
        IsBusinessOwner = isBusinessOwner;
        _hasPermission = hasPermission;
    }

    internal int BusinessId { get; }

    internal string NodeId { get; }

    internal string UserId { get; }

    internal string? DeviceId { get; }

    internal int? RoleVersion { get; }

    internal bool IsBusinessOwner { get; }

    internal bool HasPermission(string permission) => _hasPermission(permission);

    /// <summary>
    /// Unlike the set-based constructor, this delegate is called on every HasPermission check, so
    /// its answers can change over the principal's lifetime.
    /// </summary>
    internal static HybridEdgeCommandJournalV2CommandStatusPrincipal
        FromAuthoritativePermissionEvaluator(
            int businessId,
            string nodeId,
            string userId,
            Func<string, bool> hasPermission)
    {
        ArgumentNullException.ThrowIfNull(hasPermission);
        return new HybridEdgeCommandJournalV2CommandStatusPrincipal(
            businessId,
            nodeId,
            userId,
            deviceId: null,
            roleVersion: null,
            isBusinessOwner: false,
            hasPermission);
    }

    /// <summary>
    /// The only factory that sets a device id, a role version and the business-owner flag; the flag
    /// defaults to false.
    /// </summary>
    internal static HybridEdgeCommandJournalV2CommandStatusPrincipal
        FromExactOperationalActor(
            int businessId,
            string nodeId,
            string deviceId,
            string userId,
            int roleVersion,
            Func<string, bool> hasPermission,
            bool isBusinessOwner = false)
    {
        ArgumentNullException.ThrowIfNull(hasPermission);
        return new HybridEdgeCommandJournalV2CommandStatusPrincipal(
            businessId,
            nodeId,
            userId,
            deviceId,
            roleVersion,
            isBusinessOwner,
            hasPermission);
    }

    /// <summary>
    /// Only BusinessId is printed; node, user, device and permission details are replaced by fixed
    /// text.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(HybridEdgeCommandJournalV2CommandStatusPrincipal)} {{ " +
               $"BusinessId = {BusinessId}, Identity = [REDACTED], " +
               "Permissions = [REDACTED] }}";
    }

    /// <summary>
    /// The list is enumerated once into an immutable set, so later changes to the source do not
    /// affect the principal. Duplicates collapse, and matching is ordinal, so a grant of
    /// "Orders.Read" does not satisfy a check for "orders.read".
    /// </summary>
    private static Func<string, bool> CreatePermissionEvaluator(
        IEnumerable<string> grantedUserPermissions)
    {
        ArgumentNullException.ThrowIfNull(grantedUserPermissions);
        var permissions = grantedUserPermissions.ToImmutableHashSet(
            StringComparer.Ordinal);
        return permissions.Contains;
    }
}

/// <summary>
/// Has an explicit constructor and Deconstruct, so it is built and taken apart in the same order as
/// the four parameters; equality compares these four values.
/// </summary>
internal sealed record HybridEdgeCommandJournalV2CommandStatusSummary
{
    public HybridEdgeCommandJournalV2CommandStatusSummary(
        int Version,
        string ReceiptId,
        string TransportState,
        string UpdatedAtUtc)
    {
        this.Version = Version;
        this.ReceiptId = ReceiptId;
        this.TransportState = TransportState;
        this.UpdatedAtUtc = UpdatedAtUtc;
    }

    public int Version { get; init; }

    public string ReceiptId { get; init; }

    public string TransportState { get; init; }

    public string UpdatedAtUtc { get; init; }

    public void Deconstruct(
        out int Version,
        out string ReceiptId,
        out string TransportState,
        out string UpdatedAtUtc)
    {
        Version = this.Version;
        ReceiptId = this.ReceiptId;
        TransportState = this.TransportState;
        UpdatedAtUtc = this.UpdatedAtUtc;
    }
}

internal sealed record HybridEdgeCommandStatusRealtimeBinding
{
    public HybridEdgeCommandStatusRealtimeBinding(
        string CommandType,
        string AggregateType,
        string AggregateId,
        string StreamName,
        string EntityType)
    {
        this.CommandType = CommandType;
        this.AggregateType = AggregateType;
        this.AggregateId = AggregateId;
        this.StreamName = StreamName;
        this.EntityType = EntityType;
    }

    public string CommandType { get; init; }

    public string AggregateType { get; init; }

    public string AggregateId { get; init; }

    public string StreamName { get; init; }

    public string EntityType { get; init; }

    /// <summary>
    /// Rejects null, empty or whitespace arguments and stores the three ids trimmed. The stream
    /// name and entity type are not supplied by callers; they always come from the store's
    /// resolution of the command type.
    /// </summary>
    internal static HybridEdgeCommandStatusRealtimeBinding Create(
        string commandType,
        string aggregateType,
        string aggregateId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commandType);
        ArgumentException.ThrowIfNullOrWhiteSpace(aggregateType);
        ArgumentException.ThrowIfNullOrWhiteSpace(aggregateId);
        var (streamName, entityType) =
            HybridEdgeCommandJournalV2Store.ResolveDomainRealtimeBinding(commandType);
        return new HybridEdgeCommandStatusRealtimeBinding(
            commandType.Trim(),
            aggregateType.Trim(),
            aggregateId.Trim(),
            streamName,
            entityType);
    }

    public void Deconstruct(
        out string CommandType,
        out string AggregateType,
        out string AggregateId,
        out string StreamName,
        out string EntityType)
    {
        CommandType = this.CommandType;
        AggregateType = this.AggregateType;
        AggregateId = this.AggregateId;
        StreamName = this.StreamName;
        EntityType = this.EntityType;
    }
}

internal sealed record HybridEdgeCommandJournalV2CommandStatusResult
{
    public HybridEdgeCommandJournalV2CommandStatusResult(
        HybridEdgeCommandJournalV2CommandStatusResultKind Kind,
        HybridEdgeCommandJournalV2CommandStatusSummary? Summary,
        HybridEdgeCommandStatusRealtimeBinding? RealtimeBinding = null)
    {
        this.Kind = Kind;
        this.Summary = Summary;
        this.RealtimeBinding = RealtimeBinding;
    }

    /// <summary>
    /// The constructor does not check that Kind and Summary agree; Found and NotFound are the
    /// factories that produce the matching pairs.
    /// </summary>
    public HybridEdgeCommandJournalV2CommandStatusResultKind Kind { get; init; }

    public HybridEdgeCommandJournalV2CommandStatusSummary? Summary { get; init; }

    public HybridEdgeCommandStatusRealtimeBinding? RealtimeBinding { get; init; }

    /// <summary>
    /// A Found result must carry a summary; the realtime binding stays optional.
    /// </summary>
    internal static HybridEdgeCommandJournalV2CommandStatusResult Found(
        HybridEdgeCommandJournalV2CommandStatusSummary summary,
        HybridEdgeCommandStatusRealtimeBinding? realtimeBinding = null)
    {
        ArgumentNullException.ThrowIfNull(summary);
        return new HybridEdgeCommandJournalV2CommandStatusResult(
            HybridEdgeCommandJournalV2CommandStatusResultKind.Found,
            summary,
            realtimeBinding);
    }

    /// <summary>
    /// NotFound always carries neither a summary nor a binding, so callers can branch on Kind
    /// alone.
    /// </summary>
    internal static HybridEdgeCommandJournalV2CommandStatusResult NotFound()
    {
        return new HybridEdgeCommandJournalV2CommandStatusResult(
            HybridEdgeCommandJournalV2CommandStatusResultKind.NotFound,
            Summary: null,
            RealtimeBinding: null);
    }

    public void Deconstruct(
        out HybridEdgeCommandJournalV2CommandStatusResultKind Kind,
        out HybridEdgeCommandJournalV2CommandStatusSummary? Summary,
        out HybridEdgeCommandStatusRealtimeBinding? RealtimeBinding)
    {
        Kind = this.Kind;
        Summary = this.Summary;
        RealtimeBinding = this.RealtimeBinding;
    }
}
