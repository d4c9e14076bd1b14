namespace DraviLin.Bridge.Services;

/// <summary>
/// One read of the singleton row of hybrid_edge_branch_authority_supervisor_v1: the domain-intake
/// fence, the authority it was taken for and the pending local work it recorded.
/// </summary>
internal sealed record HybridEdgeBranchAuthoritySupervisorSnapshot(
    bool DomainIntakeFenced,
    int BusinessId,
    int? BranchId,
    string NodeId,
    Guid BridgeDeviceId,
    long AuthorityEpoch,
    string AuthorityStateDigestSha256,
    long FenceRevision,
    DateTimeOffset? FencedAtUtc,
    string? PendingSnapshotSha256,
    int PendingJournalCount,
    int AckUncertainCount,
    int OutboxCount,
    long JournalHighWater);
