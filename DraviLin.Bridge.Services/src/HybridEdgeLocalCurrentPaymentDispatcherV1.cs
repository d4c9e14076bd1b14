namespace DraviLin.Bridge.Services;

/// <summary>
/// Sends locally accepted payments to the cloud one journal claim at a time and records the
/// verified answer on the claim. An answer that cannot be verified leaves the claim pending again
/// for a later retry, so a payment is never dropped or sent as settled without proof.
/// </summary>
internal sealed class HybridEdgeLocalCurrentPaymentDispatcherV1
{
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    private readonly IHybridEdgeLocalCurrentPaymentJournalV1 _journal;
    private readonly IHybridEdgeLocalCurrentPaymentCloudSenderV1 _cloudSender;
    private readonly ConfigurationService _configurationService;
    private readonly TimeProvider _timeProvider;
    private readonly string _dispatcherId = Guid.NewGuid().ToString("D");

    internal HybridEdgeLocalCurrentPaymentDispatcherV1(
        IHybridEdgeLocalCurrentPaymentJournalV1 journal,
        IHybridEdgeLocalCurrentPaymentCloudSenderV1 cloudSender,
        ConfigurationService configurationService,
        TimeProvider? timeProvider = null)
    {
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _cloudSender = cloudSender ?? throw new ArgumentNullException(nameof(cloudSender));
        _configurationService = configurationService
            ?? throw new ArgumentNullException(nameof(configurationService));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// The worker's cycle: first puts one recoverable cash payment back in line, then dispatches.
    /// </summary>
    internal async Task<HybridEdgeCommandDispatchCycleResult> DispatchPendingOnceAsync(
        CancellationToken cancellationToken)
    {
        await _journal.TryRequeueSingleRecoverableCashPaymentAsync(cancellationToken).ConfigureAwait(false);
        return await DispatchPendingWithoutRecoveryOnceAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Claims the next due payment and sends it. Idle when nothing is due; AuthorityUnavailable
    /// when the Bridge is not paired; ResponseApplied when the cloud answer was verified; and
    /// AckUncertain when the outcome is not known.
    /// </summary>
    internal async Task<HybridEdgeCommandDispatchCycleResult> DispatchPendingWithoutRecoveryOnceAsync(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var configuration = _configurationService.GetConfiguration();
        if (string.IsNullOrWhiteSpace(configuration.ApiUrl) || string.IsNullOrWhiteSpace(configuration.DeviceToken))
        {
            return new HybridEdgeCommandDispatchCycleResult(
                HybridEdgeCommandDispatchCycleKind.AuthorityUnavailable,
                "edge_local_current_payment_dispatch_unpaired");
        }

        var claim = await _journal.ClaimNextPendingAsync(_dispatcherId, cancellationToken).ConfigureAwait(false);
        if (claim is null)
        {
            return new HybridEdgeCommandDispatchCycleResult(
                HybridEdgeCommandDispatchCycleKind.Idle,
                "edge_local_current_payment_dispatch_idle",
                await _journal.ReadNextLocalCurrentPaymentDueAsync(cancellationToken).ConfigureAwait(false));
        }

        // From here the claim must always be completed, so completion ignores cancellation.
        var preparation = _cloudSender.Prepare(new HybridEdgeCommandCloudAuthority(
            configuration.ApiUrl,
            configuration.DeviceToken,
            claim.DeviceId,
            BridgeDeviceSessionEvidence.Capture(configuration)));
        if (!preparation.IsPrepared || preparation.Authority is null)
        {
            await _journal.CompleteClaimAsync(claim, Retry(preparation.Reason), CancellationToken.None)
                .ConfigureAwait(false);
            return new HybridEdgeCommandDispatchCycleResult(
                HybridEdgeCommandDispatchCycleKind.AuthorityUnavailable,
                preparation.Reason);
        }

        HybridEdgeLocalCurrentPaymentCloudSendResultV1 sent;
        try
        {
            sent = await _cloudSender.SendAsync(preparation.Authority, claim, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException)
        {
            sent = HybridEdgeLocalCurrentPaymentCloudSendResultV1.Uncertain(
                exception is OperationCanceledException
                    ? "edge_local_current_payment_send_cancelled"
                    : "edge_local_current_payment_send_failed");
        }

        await _journal.CompleteClaimAsync(claim, Complete(sent), CancellationToken.None).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return sent.Kind == HybridEdgeLocalCurrentPaymentCloudSendKindV1.Verified
            ? new HybridEdgeCommandDispatchCycleResult(HybridEdgeCommandDispatchCycleKind.ResponseApplied, sent.Reason)
            : new HybridEdgeCommandDispatchCycleResult(HybridEdgeCommandDispatchCycleKind.AckUncertain, sent.Reason);
    }

    /// <summary>
    /// Applied or replayed acks the claim; a deferral or an unknown outcome retries; a conflict
    /// is quarantined for review; a rejection is final.
    /// </summary>
    private HybridEdgeLocalCurrentPaymentDispatchCompletionV1 Complete(HybridEdgeLocalCurrentPaymentCloudSendResultV1 sent)
    {
        if (sent.Kind != HybridEdgeLocalCurrentPaymentCloudSendKindV1.Verified || sent.ResponseClass is not { } responseClass)
        {
            return Retry(sent.Reason);
        }

        return responseClass switch
        {
            HybridEdgeLocalCurrentPaymentResponseClassV1.AppliedOrReplayed => new(
                HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Acked, sent.Reason, Response: sent.Response),
            HybridEdgeLocalCurrentPaymentResponseClassV1.Conflict => new(
                HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Quarantined, sent.Reason, Response: sent.Response),
            HybridEdgeLocalCurrentPaymentResponseClassV1.Rejected => new(
                HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Rejected, sent.Reason, Response: sent.Response),
            _ => Retry(sent.Reason) with { Response = sent.Response }
        };
    }

    private HybridEdgeLocalCurrentPaymentDispatchCompletionV1 Retry(string reason) =>
        new(
            HybridEdgeLocalCurrentPaymentDispatchCompletionKindV1.Retry,
            reason,
            _timeProvider.GetUtcNow().Add(RetryDelay));
}
