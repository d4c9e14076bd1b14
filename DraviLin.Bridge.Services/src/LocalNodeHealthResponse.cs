/*
 * Holds one immutable snapshot of a local node's health: status, network and lease settings,
 * business identity, version and timing, sync and printer-job counts, runtime fingerprints and
 * projection reconciliation, followed by optional sections for other subsystems.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The first twenty parameters must be passed, even nullable ones such as BusinessId. Every later
/// one defaults to null, so a caller can leave out sections it does not have. Record equality
/// compares the dictionaries and lists by reference, so two snapshots with equal counts but
/// separate collection instances compare unequal.
/// </summary>
public sealed record LocalNodeHealthResponse(
    string Status,
    bool Enabled,
    string NodeId,
    string Host,
    int Port,
    bool LanAccessEnabled,
    bool ProtectedRoutesRequireLease,
    int? BusinessId,
    string? BusinessName,
    string Version,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CheckedAtUtc,
    int PendingSyncCount,
    IReadOnlyDictionary<string, int> SyncStatusCounts,
    IReadOnlyDictionary<string, int> PrinterJobStatusCounts,
    string? RuntimeMode,
    string? RuntimeInstanceFingerprint,
    string? RuntimeStorageFingerprint,
    bool FilePrintSinkEnabled,
    LocalNodeProjectionReconciliationHealth ProjectionReconciliation,
    LocalNodeEdgeBundleCacheMaintenanceHealth? EdgeBundleCacheMaintenance = null,
    LocalNodeHybridEdgeCommandDispatchHealth? CommandDispatch = null,
    HybridEdgeManagedLanGatewayHealth? ManagedLanGateway = null,
    HybridEdgeLanReadinessV1? Readiness = null,
    HybridEdgeBranchAuthorityStateV1? BranchAuthority = null,
    HybridEdgeExternalChannelIngressHealth? ExternalChannelIngress = null,
    HybridEdgeBranchAuthorityRenewalHealth? BranchAuthorityRenewal = null,
    IReadOnlyList<string>? PrincipalLeaseRejectedDeviceIds = null,
    HybridEdgeReadProjectionQuarantineHealth? ReadProjectionQuarantine = null,
    HybridEdgeSyncOutcomesHealth? SyncOutcomes = null,
    BridgeWaitingUpdateV1? BridgeUpdate = null,
    IReadOnlyList<string>? Capabilities = null,
    HybridEdgeCloudBundleRefreshHealth? CloudBundleRefresh = null,
    HybridEdgeStalledSyncHealth? StalledSync = null,
    HybridEdgeInventoryAvailabilityHealth? InventoryAvailability = null,
    string? CloudUtc = null,
    LocalNodeClockHealth? Clock = null,
    HybridEdgePhaseTimingHealth? PhaseTiming = null
);
