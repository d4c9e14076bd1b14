/*
 * Builds the bridge's local node health report and LAN readiness from the stored configuration,
 * the runtime descriptor and a set of optional status services. GetHealth and GetReadiness both
 * start from the managed LAN gateway decision and pass it to CreateReadiness, which gives the
 * readiness service one combined context. The health report also folds in a section per subsystem,
 * built by the private Create...Health helpers. A service that was not supplied becomes a null
 * section or a fail-closed default rather than an error. Counts from callers are clamped to
 * non-negative values before they are reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Command dispatch section of the health report; CreateCommandDispatchHealth fills it only with
/// state, pending-state and reason values from its allowed lists, or else with a fixed unhealthy
/// report.
/// </summary>
public sealed record LocalNodeHybridEdgeCommandDispatchHealth(
   string State,
   bool IsRunning,
   DateTimeOffset? StartedAtUtc,
   DateTimeOffset? LastAttemptUtc,
   DateTimeOffset? LastSuccessUtc,
   string PendingState,
   string ReasonCode,
   int ConsecutiveFailureCount,
   DateTimeOffset? NextAttemptUtc);

public sealed class LocalNodeStatusProvider
{
   private readonly ConfigurationService _configurationService;
   private readonly string _version;
   /// <summary>
   /// Captured once when the provider is built and reported unchanged as StartedAtUtc on every
   /// health call.
   /// </summary>
   private readonly DateTimeOffset _startedAtUtc = DateTimeOffset.UtcNow;
   private readonly BridgeRuntimeDescriptor _runtimeDescriptor;
   private readonly HybridEdgeBundleCacheMaintenanceStatus? _cacheMaintenanceStatus;
    private readonly HybridEdgeCommandDispatchWorkerHealth? _commandDispatchHealth;
    private readonly HybridEdgeManagedLanGatewayStatusProvider? _managedLanGatewayStatus;
    private readonly HybridEdgeCloudConnectivityState? _cloudConnectivityState;
    private readonly HybridEdgeLanReadinessService? _readinessService;
    private readonly HybridEdgeExternalChannelIngressBridgeClient? _externalChannelIngress;
    private readonly HybridEdgeBranchAuthorityRenewalState? _branchAuthorityRenewalState;
    private readonly HybridEdgeBundlePrincipalLeaseRejections? _principalLeaseRejections;
    private readonly HybridEdgeReadProjectionQuarantineRegistry? _readProjectionQuarantine;
    private readonly HybridEdgeInventoryAvailabilityIsolationRegistry? _inventoryAvailability;
    private readonly BridgeCloudClock? _cloudClock;
    /// <summary>
    /// Reported in place of the worker's own reason whenever its snapshot holds a value outside the
    /// allowed lists.
    /// </summary>
    private const string DispatchHealthInvalidReason = "edge_command_dispatch_health_invalid";

    /// <summary>
    /// What this build serves to terminals, which turn features on by them; the ones not yet
    /// announced stay out.
    /// </summary>
    private static readonly IReadOnlyList<string> ServedCapabilities =
       HybridEdgeBridgeCapabilitiesV1.All.Except(HybridEdgeBridgeCapabilitiesV1.NotYetAnnounced, StringComparer.Ordinal).ToArray();

   /// <summary>
   /// Leaves every optional status service null, so their health sections come back null and
   /// GetReadiness returns the unregistered readiness.
   /// </summary>
   public LocalNodeStatusProvider(ConfigurationService configurationService, BridgeRuntimeDescriptor? runtimeDescriptor = null)
      : this(configurationService, runtimeDescriptor, null)
   {
   }

    internal LocalNodeStatusProvider(
        ConfigurationService configurationService,
        BridgeRuntimeDescriptor? runtimeDescriptor,
        HybridEdgeBundleCacheMaintenanceStatus? cacheMaintenanceStatus,
        HybridEdgeCommandDispatchWorkerHealth? commandDispatchHealth = null,
        HybridEdgeManagedLanGatewayStatusProvider? managedLanGatewayStatus = null,
        HybridEdgeCloudConnectivityState? cloudConnectivityState = null,
        HybridEdgeLanReadinessService? readinessService = null,
        HybridEdgeExternalChannelIngressBridgeClient? externalChannelIngress = null,
        HybridEdgeBranchAuthorityRenewalState? branchAuthorityRenewalState = null,
        HybridEdgeBundlePrincipalLeaseRejections? principalLeaseRejections = null,
        HybridEdgeReadProjectionQuarantineRegistry? readProjectionQuarantine = null,
        HybridEdgeInventoryAvailabilityIsolationRegistry? inventoryAvailability = null,
        BridgeCloudClock? cloudClock = null)
   {
      _configurationService = configurationService;
      // Falls back to "unknown" when the executing assembly carries no version.
      _version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
      // Without an explicit descriptor, the runtime mode, fingerprints and print sink flag come
      // from the process environment.
      _runtimeDescriptor = runtimeDescriptor ?? BridgeRuntimeEnvironment.ResolveRuntimeDescriptorFromEnvironment();
        _cacheMaintenanceStatus = cacheMaintenanceStatus;
        _commandDispatchHealth = commandDispatchHealth;
        _managedLanGatewayStatus = managedLanGatewayStatus;
        _cloudConnectivityState = cloudConnectivityState;
        _readinessService = readinessService;
        _externalChannelIngress = externalChannelIngress;
        _branchAuthorityRenewalState = branchAuthorityRenewalState;
        _principalLeaseRejections = principalLeaseRejections;
        _readProjectionQuarantine = readProjectionQuarantine;
        _inventoryAvailability = inventoryAvailability;
      _cloudClock = cloudClock;
   }

   /// <summary>
   /// Three-valued: null means no connectivity state is registered, as distinct from a known true
   /// or false reachability.
   /// </summary>
   internal bool? IsCloudReachable()
   {
      return _cloudConnectivityState?.GetSnapshot().IsReachable;
   }

   public LocalNodeHealthResponse GetHealth(
      string host,
      int port,
      bool isRunning,
      int pendingSyncCount = 0,
      IReadOnlyDictionary<string, int>? syncStatusCounts = null,
      IReadOnlyDictionary<string, int>? printerJobStatusCounts = null,
      HybridEdgeRuntimeAvailability? projectionAvailability = null)
   {
      var configuration = _configurationService.GetConfiguration();
      var node = configuration.LocalNode ?? new LocalNodeConfiguration();
      node.EnsureDefaults();
      // A negative pending count from the caller is reported as 0, both in the response and inside
      // the readiness.
      var effectivePendingSyncCount = Math.Max(0, pendingSyncCount);
      // Fetched once, so LanAccessEnabled, the gateway section and the readiness all reflect the
      // same decision.
      var managedGateway = GetManagedGatewayDecision();
      // Readiness here is evaluated with no principal session, no admissions, no last cloud sync
      // time and no requested operation. It is null when no readiness service is registered,
      // because only GetReadiness substitutes the unregistered fallback.
      var readiness = CreateReadiness(managedGateway, null, Array.Empty<HybridEdgeOperationAdmissionV1>(), effectivePendingSyncCount, syncStatusCounts, null, projectionAvailability, null);

      // Status follows only the isRunning flag, and ProtectedRoutesRequireLease is true in every
      // case. Sync counts fall back to a single "pending" entry holding the clamped count only
      // when the caller passes null or an empty map; printer counts fall back to an empty map.
      // SyncOutcomes, BridgeUpdate, CloudBundleRefresh and StalledSync are always null here.
      // CloudUtc reads the cloud clock once and is null when no clock is registered or it yields
      // no time.
      return new LocalNodeHealthResponse(
         Status: isRunning ? "healthy" : "stopped",
         Enabled: node.Enabled,
         NodeId: node.NodeId ?? string.Empty,
         Host: host,
         Port: port,
         LanAccessEnabled: managedGateway.LanAccessEnabled,
         ProtectedRoutesRequireLease: true,
         BusinessId: configuration.BusinessId,
         BusinessName: configuration.BusinessName,
         Version: _version,
         StartedAtUtc: _startedAtUtc,
         CheckedAtUtc: DateTimeOffset.UtcNow,
         PendingSyncCount: effectivePendingSyncCount,
         SyncStatusCounts: NormalizeCounts(syncStatusCounts, new Dictionary<string, int>
         {
            ["pending"] = effectivePendingSyncCount
         }),
         PrinterJobStatusCounts: NormalizeCounts(printerJobStatusCounts, new Dictionary<string, int>()),
         RuntimeMode: _runtimeDescriptor.RuntimeMode,
         RuntimeInstanceFingerprint: _runtimeDescriptor.RuntimeInstanceFingerprint,
         RuntimeStorageFingerprint: _runtimeDescriptor.RuntimeStorageFingerprint,
         FilePrintSinkEnabled: _runtimeDescriptor.FilePrintSinkEnabled,
         ProjectionReconciliation: new LocalNodeProjectionReconciliationHealth(
            projectionAvailability?.IsReconciling ?? false,
            projectionAvailability?.Status,
            projectionAvailability?.EpochId),
         EdgeBundleCacheMaintenance: CreateCacheMaintenanceHealth(),
           CommandDispatch: CreateCommandDispatchHealth(),
           ManagedLanGateway: CreateManagedGatewayHealth(managedGateway),
           Readiness: readiness,
           BranchAuthority: projectionAvailability?.BranchAuthority,
           ExternalChannelIngress: _externalChannelIngress?.GetHealth(),
           BranchAuthorityRenewal: CreateBranchAuthorityRenewalHealth(),
           PrincipalLeaseRejectedDeviceIds: _principalLeaseRejections?.ReadRejectedDeviceIds(),
           ReadProjectionQuarantine: _readProjectionQuarantine?.GetHealth(),
           SyncOutcomes: null,
           BridgeUpdate: null,
           Capabilities: ServedCapabilities,
           CloudBundleRefresh: null,
           StalledSync: null,
           InventoryAvailability: _inventoryAvailability?.GetHealth(),
           CloudUtc: _cloudClock?.TryGetCloudUtcNow() is { } frozenCloudNow
              ? BridgeCloudClock.FormatUtc(frozenCloudNow)
              : null,
           Clock: _cloudClock?.GetHealth(),
           PhaseTiming: HybridEdgeFieldTiming.Snapshot());
   }

   public HybridEdgeLanReadinessV1 GetReadiness(
      HybridEdgeLanPrincipalSessionBindingV1? principalSession,
      IReadOnlyList<HybridEdgeOperationAdmissionV1> admissions,
      int pendingSyncCount,
      IReadOnlyDictionary<string, int>? syncStatusCounts,
      DateTimeOffset? lastCloudSyncUtc,
      HybridEdgeRuntimeAvailability? projectionAvailability,
      string? requestedOperation = null)
   {
      // A null from CreateReadiness, which happens only without a readiness service, is replaced
      // by a fixed LanUnavailable readiness, so callers always get a value.
      var managedGateway = GetManagedGatewayDecision();
      return CreateReadiness(
         managedGateway,
         principalSession,
         admissions,
            Math.Max(0, pendingSyncCount),
            syncStatusCounts,
            lastCloudSyncUtc,
            projectionAvailability,
            requestedOperation)
         ?? CreateUnregisteredReadiness(pendingSyncCount, syncStatusCounts, projectionAvailability);
   }

   /// <summary>
   /// Without a registered gateway status provider, a fail-closed decision stands in, with
   /// LoopbackFallback mode and the managed_lan_gateway_not_registered reason.
   /// </summary>
   private HybridEdgeManagedLanGatewayDecision GetManagedGatewayDecision()
   {
      return _managedLanGatewayStatus?.GetDecision() ?? HybridEdgeManagedLanGatewayDecision.FailClosed(
         runtimeMode: "LoopbackFallback",
         reason: "managed_lan_gateway_not_registered");
   }

   private HybridEdgeLanReadinessV1? CreateReadiness(HybridEdgeManagedLanGatewayDecision managedGateway, HybridEdgeLanPrincipalSessionBindingV1? principalSession, IReadOnlyList<HybridEdgeOperationAdmissionV1> admissions, int pendingSyncCount, IReadOnlyDictionary<string, int>? syncStatusCounts, DateTimeOffset? lastCloudSyncUtc, HybridEdgeRuntimeAvailability? projectionAvailability, string? requestedOperation)
   {
      // Returning null lets GetReadiness substitute the unregistered readiness while GetHealth
      // reports none.
      if (_readinessService is null)
      {
         return null;
      }

      // Sums every key matching the journal's "ack_uncertain" case-insensitively, since the input
      // dictionary may hold differently cased duplicates; negative values count as 0, e.g.
      // {"ack_uncertain":2,"ACK_UNCERTAIN":-1} gives 2.
      var unconfirmedAcks = syncStatusCounts is null
         ? 0
         : syncStatusCounts
            .Where(pair => pair.Key.Equals("ack_uncertain", StringComparison.OrdinalIgnoreCase))
            .Sum(pair => Math.Max(0, pair.Value));

      // When no connectivity state is registered, a fallback snapshot carrying the
      // cloud_connectivity_not_registered reason is used. VersionCompatible is false only when the
      // gateway state is exactly WaitingForRuntimeIntegrity; any other state, including
      // unrecognised ones, counts as compatible.
      return _readinessService.Evaluate(new HybridEdgeLanReadinessContext(
         managedGateway,
         _cloudConnectivityState?.GetSnapshot()
            ?? new HybridEdgeCloudConnectivitySnapshot(false, null, null, "cloud_connectivity_not_registered"),
         principalSession,
         admissions,
         pendingSyncCount,
         unconfirmedAcks,
         lastCloudSyncUtc,
         projectionAvailability?.IsReconciling ?? false,
         managedGateway.QuarantineReason,
         VersionCompatible: managedGateway.State != "WaitingForRuntimeIntegrity",
         requestedOperation,
         OperationalAuthorityFailureReason: projectionAvailability?.OperationalAuthorityFailureReason));
   }

   /// <summary>
   /// Fixed readiness used when no readiness service exists: LAN unavailable in LoopbackFallback
   /// mode with no admissions. The pending count, unconfirmed acks and reconciliation flag still
   /// come from the inputs.
   /// </summary>
   private static HybridEdgeLanReadinessV1 CreateUnregisteredReadiness(
      int pendingSyncCount,
      IReadOnlyDictionary<string, int>? syncStatusCounts,
      HybridEdgeRuntimeAvailability? projectionAvailability)
   {
      // Same case-insensitive ack_uncertain sum as in CreateReadiness, with each value clamped at
      // 0.
      var unconfirmedAcks = syncStatusCounts is null
         ? 0
         : syncStatusCounts
            .Where(pair => pair.Key.Equals("ack_uncertain", StringComparison.OrdinalIgnoreCase))
            .Sum(pair => Math.Max(0, pair.Value));

      return new HybridEdgeLanReadinessV1(
         "LanUnavailable",
         "managed_lan_readiness_not_registered",
         "LoopbackFallback",
         false,
         false,
         null,
         null,
         Math.Max(0, pendingSyncCount),
         unconfirmedAcks,
         null,
         null,
         projectionAvailability?.IsReconciling ?? false,
         null,
         false,
         null,
         Array.Empty<HybridEdgeOperationAdmissionV1>());
   }

   /// <summary>
   /// Copies the decision into the health section; the leader node and fencing epoch are null when
   /// the decision names no leader.
   /// </summary>
   private static HybridEdgeManagedLanGatewayHealth CreateManagedGatewayHealth(HybridEdgeManagedLanGatewayDecision decision)
   {
      return new HybridEdgeManagedLanGatewayHealth(
         decision.State,
         decision.Reason,
         decision.LanAccessEnabled,
         decision.Leader?.NodeId,
         decision.Leader?.FencingEpoch,
         decision.QuarantineReason);
   }

   private HybridEdgeBranchAuthorityRenewalHealth? CreateBranchAuthorityRenewalHealth()
   {
      if (_branchAuthorityRenewalState is null)
      {
         return null;
      }

      var snapshot = _branchAuthorityRenewalState.GetSnapshot();
      // Checked in order: an unobserved renewal is not_observed whatever the other flags say, and
      // a successful one is healthy. A failed one is degraded if operational authority is still
      // available, otherwise unavailable. For example, Observed=true, Succeeded=false and
      // OperationalAuthorityAvailable=true gives degraded.
      var state = !snapshot.Observed
         ? "not_observed"
         : snapshot.Succeeded
            ? "healthy"
            : snapshot.OperationalAuthorityAvailable
               ? "degraded"
               : "unavailable";
      return new HybridEdgeBranchAuthorityRenewalHealth(
         state,
         snapshot.Reason,
         snapshot.AttemptCount,
         snapshot.ObservedAtUtc,
         snapshot.OperationalAuthorityAvailable);
   }

   private LocalNodeHybridEdgeCommandDispatchHealth? CreateCommandDispatchHealth()
   {
      if (_commandDispatchHealth is null)
      {
         return null;
      }

      var snapshot = _commandDispatchHealth.GetSnapshot();
      // Any single value outside its allowed list discards all the snapshot's status fields, so
      // unrecognised strings from the worker never reach the report. The comparisons are exact and
      // case-sensitive, and a null state or pending state also fails them.
      if (!IsAllowedDispatchState(snapshot.State)
          || !IsAllowedDispatchPendingState(snapshot.PendingState)
          || !IsAllowedDispatchReason(snapshot.ReasonCode))
      {
         // Timestamps are kept, the failure count is raised to at least 1, and the next attempt is
         // dropped. For example, state "paused" with 0 failures is reported as unhealthy with 1
         // failure and reason edge_command_dispatch_health_invalid.
         return new LocalNodeHybridEdgeCommandDispatchHealth(
            State: "unhealthy",
            IsRunning: false,
            StartedAtUtc: snapshot.StartedAtUtc,
            LastAttemptUtc: snapshot.LastAttemptUtc,
            LastSuccessUtc: snapshot.LastSuccessUtc,
            PendingState: "unknown",
            ReasonCode: DispatchHealthInvalidReason,
            ConsecutiveFailureCount: Math.Max(snapshot.ConsecutiveFailureCount, 1),
            NextAttemptUtc: null);
      }

      // Valid snapshots pass through, and only a negative failure count is changed, clamped to 0.
      return new LocalNodeHybridEdgeCommandDispatchHealth(
         State: snapshot.State,
         IsRunning: snapshot.IsRunning,
         StartedAtUtc: snapshot.StartedAtUtc,
         LastAttemptUtc: snapshot.LastAttemptUtc,
         LastSuccessUtc: snapshot.LastSuccessUtc,
         PendingState: snapshot.PendingState,
         ReasonCode: snapshot.ReasonCode,
         ConsecutiveFailureCount: Math.Max(0, snapshot.ConsecutiveFailureCount),
         NextAttemptUtc: snapshot.NextAttemptUtc);
   }

   /// <summary>
   /// Only these exact states pass; anything else makes CreateCommandDispatchHealth report
   /// unhealthy.
   /// </summary>
   private static bool IsAllowedDispatchState(string state)
   {
      return state is "not_started"
            or "starting"
            or "degraded"
            or "running"
            or "healthy"
            or "stopped"
            or "unhealthy";
   }

   private static bool IsAllowedDispatchPendingState(string pendingState)
   {
      return pendingState is "unknown"
            or "not_due"
            or "none"
            or "drain_pending"
            or "ack_uncertain"
            or "retry_pending"
            or "authority_unavailable"
            or "authentication_required";
   }

   /// <summary>
   /// A null reason is accepted, unlike the state and pending-state checks, where null fails.
   /// </summary>
   private static bool IsAllowedDispatchReason(string? reasonCode)
   {
      return reasonCode is null
            or "edge_command_dispatch_authority_unavailable"
            or "edge_command_dispatch_ack_uncertain"
            or "edge_command_dispatch_cycle_failed"
            or "edge_command_dispatch_integrity_failed"
            or "edge_command_dispatch_wait_failed";
   }

   /// <summary>
   /// Passes the maintenance snapshot through field by field, or null when no maintenance status is
   /// registered.
   /// </summary>
   private LocalNodeEdgeBundleCacheMaintenanceHealth? CreateCacheMaintenanceHealth()
   {
      if (_cacheMaintenanceStatus is null)
      {
         return null;
      }

      var snapshot = _cacheMaintenanceStatus.GetSnapshot();
      return new LocalNodeEdgeBundleCacheMaintenanceHealth(
         snapshot.State,
         snapshot.LastAttemptUtc,
         snapshot.LastSuccessUtc,
         snapshot.DeletedCount,
         snapshot.ReasonCode);
   }

   /// <summary>
   /// Empty or null input returns the fallback unchanged. Otherwise blank keys are dropped and
   /// negatives become 0. Keys that differ only by case are merged and their counts summed.
   /// </summary>
   private static IReadOnlyDictionary<string, int> NormalizeCounts(
      IReadOnlyDictionary<string, int>? counts,
      IReadOnlyDictionary<string, int> fallback)
   {
      // The fallback is returned only for null or empty input; a non-empty map whose keys are all
      // blank yields an empty map instead.
      if (counts is null || counts.Count == 0)
      {
         return fallback;
      }

      // The merged entry keeps the first key seen in its group. For example, {"Sent":2,"sent":-3,"
      // ":5} becomes {"Sent":2}.
      return counts
         .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
         .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
         .ToDictionary(group => group.Key, group => group.Sum(pair => Math.Max(0, pair.Value)), StringComparer.OrdinalIgnoreCase);
   }
}
