/*
 * Tracks whether edge operation admission may run and ties that status to the configuration
 * session that started bootstrap, and checks or stores a binding between a device session and an
 * activation state. The readiness object keeps every field behind one lock, and callers that pass
 * a configuration are answered only for the session recorded by MarkInitializing. The binding
 * store writes the session revision, key generation and receipt hash into the configuration only
 * while it still matches the observed device session, then checks the saved result.
 */
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOperationAdmissionSigningIdentityV3(
    int BusinessId,
    string NodeId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId);

internal sealed class HybridEdgeOperationAdmissionStartupReadinessV3
{
    private readonly object gate = new();
    private bool isReady;
    private string? disabledReason = "edge_v3_bootstrap_not_started";
    /// <summary>
    /// Set only by MarkInitializing; MarkReady and MarkDisabled leave it as it is, so later session
    /// checks still compare against the last initializing session.
    /// </summary>
    private Configuration? initializingSession;

    internal bool IsReady { get { lock (gate) return isReady; } }
    internal string? DisabledReason { get { lock (gate) return disabledReason; } }

    internal void MarkInitializing(Configuration? session = null)
    {
        lock (gate)
        {
            isReady = false;
            disabledReason = "edge_v3_bootstrap_in_progress";
            initializingSession = session;
        }
    }
    /// <summary>
    /// Returns null when a different session is initializing, so a caller from another session gets
    /// no reason from this bootstrap; with no recorded session, or the same one, it returns the
    /// current reason.
    /// </summary>
    internal string? GetDisabledReasonForSession(Configuration expected)
    {
        lock (gate)
            return initializingSession is not null && !HybridEdgeWriterAuthorityEvidenceStore.SameSession(initializingSession, expected)
                ? null : disabledReason;
    }
    /// <summary>
    /// Ready needs both the flag and session ownership: after MarkInitializing(A) and MarkReady, a
    /// query for session B returns false.
    /// </summary>
    internal bool IsReadyForSession(Configuration expected)
    {
        lock (gate)
            return isReady && (initializingSession is null || HybridEdgeWriterAuthorityEvidenceStore.SameSession(initializingSession, expected));
    }
    /// <summary>
    /// Turns "in progress" into a timeout only if nothing has moved on since. If MarkReady set the
    /// reason to null or MarkDisabled replaced it, or another session now owns initialization, it
    /// changes nothing and returns false.
    /// </summary>
    internal bool MarkInitializationInterrupted(Configuration expected)
    {
        lock (gate)
        {
            if (!string.Equals(disabledReason, "edge_v3_bootstrap_in_progress", StringComparison.Ordinal)
                || initializingSession is null
                || !HybridEdgeWriterAuthorityEvidenceStore.SameSession(initializingSession, expected))
            {
                return false;
            }
            disabledReason = "edge_v3_registration_timeout";
            return true;
        }
    }
    internal void MarkReady()
    {
        lock (gate)
        {
            isReady = true;
            disabledReason = null;
        }
    }
    internal void MarkDisabled(string reasonCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reasonCode);
        lock (gate)
        {
            isReady = false;
            disabledReason = reasonCode;
        }
    }
}

internal sealed class HybridEdgeOperationAdmissionDeviceSessionBindingStoreV3
    : IHybridEdgeOperationAdmissionDeviceSessionBindingStoreV3
{
    private readonly ConfigurationService configurationService;
    public HybridEdgeOperationAdmissionDeviceSessionBindingStoreV3(ConfigurationService configurationService)
        => this.configurationService = configurationService
           ?? throw new ArgumentNullException(nameof(configurationService));

    /// <summary>
    /// The stored revision is compared with the configuration's own current DeviceSessionRevision,
    /// so a later revision change makes this false until the binding is stored again.
    /// </summary>
    public bool IsExactlyBound(Configuration configuration, HybridEdgeOperationAdmissionActivationStateV3 state)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(state);
        return configuration.BusinessId == state.BusinessId
            && configuration.DeviceId == state.CloudBridgeDeviceId
            && string.Equals(configuration.LocalNode.NodeId, state.NodeId, StringComparison.Ordinal)
            && configuration.HybridEdge.OperationAdmissionV3DeviceSessionRevision == configuration.DeviceSessionRevision
            && configuration.HybridEdge.OperationAdmissionV3KeyGeneration == state.KeyGeneration
            && string.Equals(
                configuration.HybridEdge.OperationAdmissionV3ActivationReceiptSha256,
                state.ActivationReceiptSha256,
                StringComparison.Ordinal);
    }

    public bool TryPersistExactBinding(
        Configuration observed,
        HybridEdgeOperationAdmissionActivationStateV3 state)
    {
        ArgumentNullException.ThrowIfNull(observed);
        ArgumentNullException.ThrowIfNull(state);
        // The predicate must hold before the mutation is applied, and the updated configuration is
        // checked again with IsExactlyBound, so a true result means the saved values match the
        // state.
        return configurationService.TryUpdateConfiguration(
                candidate => HasSameDeviceSession(candidate, observed, state),
                candidate =>
                {
                    candidate.HybridEdge.OperationAdmissionV3DeviceSessionRevision =
                        candidate.DeviceSessionRevision;
                    candidate.HybridEdge.OperationAdmissionV3KeyGeneration =
                        state.KeyGeneration;
                    candidate.HybridEdge.OperationAdmissionV3ActivationReceiptSha256 =
                        state.ActivationReceiptSha256;
                },
                out var updated)
            && IsExactlyBound(updated, state);
    }

    /// <summary>
    /// Guards against writing a binding into a configuration whose business, device, token,
    /// revision, API URL or node has changed since it was observed or no longer matches the
    /// activation state.
    /// </summary>
    private static bool HasSameDeviceSession(
        Configuration candidate,
        Configuration observed,
        HybridEdgeOperationAdmissionActivationStateV3 state)
        => candidate.BusinessId == observed.BusinessId
            && candidate.BusinessId == state.BusinessId
            && candidate.DeviceId == observed.DeviceId
            && candidate.DeviceId == state.CloudBridgeDeviceId
            && candidate.DeviceSessionRevision == observed.DeviceSessionRevision
            && string.Equals(
                candidate.DeviceToken,
                observed.DeviceToken,
                StringComparison.Ordinal)
            && string.Equals(
                BridgeRuntimeEnvironment.ResolveDevelopmentApiUrlOverrideFromEnvironment()
                ?? candidate.ApiUrl,
                observed.ApiUrl,
                StringComparison.Ordinal)
            && string.Equals(
                candidate.LocalNode.NodeId,
                observed.LocalNode.NodeId,
                StringComparison.Ordinal)
            && string.Equals(
                candidate.LocalNode.NodeId,
                state.NodeId,
                StringComparison.Ordinal);
}
