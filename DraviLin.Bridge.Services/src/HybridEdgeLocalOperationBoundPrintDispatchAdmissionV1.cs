namespace DraviLin.Bridge.Services;

/// <summary>
/// Decides whether a pending operation-bound job may print now: it waits while the cloud's runtime
/// policy has printer dispatch off; it is quarantined when it belongs to another business, node or
/// Bridge device than the paired one, or when its full-offline shift authority is no longer the
/// one it was written under. A job of a paired Bridge's own print authority needs no shift proof.
/// </summary>
internal sealed class HybridEdgeLocalOperationBoundPrintDispatchAdmissionV1 : IHybridEdgeLocalOperationBoundPrintDispatchAdmissionV1
{
    internal const string DispatchDisabledReason = "local_operation_bound_print_dispatch_disabled";
    internal const string ScopeMismatchReason = "local_operation_bound_print_scope_mismatch";
    internal const string ShiftAuthorityUnavailableReason = "local_operation_bound_print_shift_authority_unavailable";
    internal const string ShiftAuthorityMismatchReason = "local_operation_bound_print_shift_authority_mismatch";
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgeLocalOperationBoundPrintShiftAuthorityProofSourceV1 _proofSource;

    internal HybridEdgeLocalOperationBoundPrintDispatchAdmissionV1(
        ConfigurationService configuration, IHybridEdgeLocalOperationBoundPrintShiftAuthorityProofSourceV1 proofSource)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _proofSource = proofSource ?? throw new ArgumentNullException(nameof(proofSource));
    }

    public async ValueTask<HybridEdgeLocalOperationBoundPrintDispatchDecisionV1> EvaluateAsync(
        HybridEdgeLocalOperationBoundPrintJobV1 job, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        var configuration = _configuration.GetConfiguration();
        if (!configuration.HybridEdge.PrinterDispatchEnabled)
        {
            return HybridEdgeLocalOperationBoundPrintDispatchDecisionV1.Deferred(DispatchDisabledReason);
        }

        if (configuration.BusinessId != job.BusinessId ||
            !string.Equals(configuration.LocalNode?.NodeId, job.NodeId, StringComparison.Ordinal) ||
            configuration.DeviceId != job.CloudBridgeDeviceId)
        {
            return HybridEdgeLocalOperationBoundPrintDispatchDecisionV1.Quarantined(ScopeMismatchReason);
        }

        if (string.Equals(job.FullOfflineProfileId, HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.ProfileId, StringComparison.Ordinal))
        {
            return HybridEdgeLocalOperationBoundPrintDispatchDecisionV1.Allowed();
        }

        HybridEdgeVerifiedFullOfflineShiftAuthorityV1 authority;
        try
        {
            authority = await _proofSource.LoadAsync(job, nowUtc, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            return HybridEdgeLocalOperationBoundPrintDispatchDecisionV1.Quarantined(ShiftAuthorityUnavailableReason);
        }

        return HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(authority.PayloadSha256, job.ShiftAuthorityPayloadSha256)
            ? HybridEdgeLocalOperationBoundPrintDispatchDecisionV1.Allowed()
            : HybridEdgeLocalOperationBoundPrintDispatchDecisionV1.Quarantined(ShiftAuthorityMismatchReason);
    }
}
