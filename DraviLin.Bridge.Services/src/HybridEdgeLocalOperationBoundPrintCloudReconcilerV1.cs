/*
 * Ties a locally printed operation to its Cloud job and execution attempt, reports the print
 * through the reporter, and only after a successful report has the store confirm the local record.
 * ReconcileAsync first binds the job in the store, while RetryNextPendingAsync rebuilds a binding
 * from the next pending job the store returns; both finish in ReportAndConfirmAsync. When the
 * reporter returns false nothing is confirmed and Pending is returned, so a later retry can report
 * again. ReportSatisfiedSourceOperationAsync reports without any store write.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Marks a local physical receipt complete only after the Cloud has a claim.
/// </summary>
internal sealed class HybridEdgeLocalOperationBoundPrintCloudReconcilerV1
{
    private readonly HybridEdgeLocalOperationBoundPrintJobStoreV1 _store;
    private readonly IHybridEdgeLocalOperationBoundPrintCloudResultReporterV1 _reporter;
    private readonly TimeProvider _timeProvider;

    internal HybridEdgeLocalOperationBoundPrintCloudReconcilerV1(
        HybridEdgeLocalOperationBoundPrintJobStoreV1 store,
        IHybridEdgeLocalOperationBoundPrintCloudResultReporterV1 reporter,
        TimeProvider timeProvider)
    {
        // Every dependency is required; a null argument fails construction instead of the first
        // call.
        _store = store
            ?? throw new ArgumentNullException(nameof(store));
        _reporter = reporter
            ?? throw new ArgumentNullException(nameof(reporter));
        _timeProvider = timeProvider
            ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Sends fresh binding evidence after Cloud admission commits.
    /// </summary>
    internal async Task<HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1> ReconcileAsync(
        HybridEdgeLocalOperationBoundPrintCloudBindingV1 binding,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(binding);
        cancellationToken.ThrowIfCancellationRequested();
        // Taken once and passed to the store as the bind time.
        var now = GetUtcNow();
        var bound = await _store
            .BindCloudAsync(binding, now, cancellationToken)
            .ConfigureAwait(false);
        // A job the store already shows as reconciled needs no second report to the Cloud.
        if (bound.State == "reconciled")
        {
            return HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1
                .AlreadyReconciled;
        }

        return await ReportAndConfirmAsync(binding, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Retries the oldest locally recorded pending Cloud claim binding.
    /// </summary>
    internal async Task<HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1> RetryNextPendingAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var job = await _store
            .ReadNextCloudReconciliationPendingAsync(cancellationToken)
            .ConfigureAwait(false);
        // An empty queue is a normal result, reported as NoWork rather than thrown.
        if (job is null)
        {
            return HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1
                .NoWork;
        }

        // Throws InvalidDataException when the stored job lacks its Cloud fields, ending this
        // retry instead of reporting an incomplete binding.
        var binding = CreateCloudBinding(job);
        return await ReportAndConfirmAsync(binding, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Repairs a satisfied polling or start command without changing Cloud state.
    /// </summary>
    internal async Task<HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1> ReportSatisfiedSourceOperationAsync(
        HybridEdgeLocalOperationBoundPrintCloudBindingV1 binding,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(binding);
        // Checked with the store's static validation before reporting, even though this path
        // writes nothing locally.
        HybridEdgeLocalOperationBoundPrintJobStoreV1.ValidateCloudBinding(
            binding);
        cancellationToken.ThrowIfCancellationRequested();
        var reported = await _reporter
            .ReportPrintedAsync(binding, cancellationToken)
            .ConfigureAwait(false);
        // The outcome depends only on the reporter's answer; local state is unchanged either way.
        return reported
            ? HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1.Reconciled
            : HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1
                .Pending;
    }

    private async Task<HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1> ReportAndConfirmAsync(
        HybridEdgeLocalOperationBoundPrintCloudBindingV1 binding,
        CancellationToken cancellationToken)
    {
        var reported = await _reporter
            .ReportPrintedAsync(binding, cancellationToken)
            .ConfigureAwait(false);
        // Nothing is confirmed locally, so a later retry can send the report again.
        if (!reported)
        {
            return HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1
                .Pending;
        }

        // CancellationToken.None keeps a cancellation that arrives after the Cloud accepted the
        // report from leaving the local record unconfirmed; a fresh timestamp is used here, not
        // the bind time.
        await _store
            .ConfirmCloudReconciliationAsync(
                binding,
                GetUtcNow(),
                CancellationToken.None)
            .ConfigureAwait(false);
        return HybridEdgeLocalOperationBoundPrintCloudReconciliationOutcomeV1
            .Reconciled;
    }

    private static HybridEdgeLocalOperationBoundPrintCloudBindingV1 CreateCloudBinding(
        HybridEdgeLocalOperationBoundPrintJobV1 job)
    {
        // "is not > 0" rejects both a null and a non-positive job id, so a job with
        // ReconciledCloudJobId 0 or no CloudBoundAtUtc throws here. CloudBoundAtUtc is only
        // checked and is not copied into the binding.
        if (job.State != "cloud_reconciliation_pending" ||
            job.ReconciledCloudJobId is not > 0 ||
            job.ReconciledCloudExecutionAttemptId is null ||
            job.ReconciledCloudExecutionAttemptId == Guid.Empty ||
            job.CloudBoundAtUtc is null)
        {
            throw new InvalidDataException(
                "The pending local print Cloud binding is incomplete.");
        }

        return new HybridEdgeLocalOperationBoundPrintCloudBindingV1(
            job.ReconciledCloudJobId.Value,
            job.ReconciledCloudExecutionAttemptId.Value,
            job.LineageReceiptId,
            job.BusinessId,
            job.NodeId,
            job.CloudBridgeDeviceId,
            job.SourceOperationId,
            job.JobType,
            job.PrinterId,
            job.TargetPrinterName,
            job.CanonicalPayloadSha256);
    }

    /// <summary>
    /// Each timestamp the reconciler uses comes from the injected TimeProvider and passes the
    /// guard's RequireUtc check before use.
    /// </summary>
    private DateTimeOffset GetUtcNow()
    {
        var value = _timeProvider.GetUtcNow();
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            value,
            nameof(_timeProvider));
        return value;
    }
}
