/*
 * Recovers one fenced payment at startup. It reads the startup runtime snapshot, checks that the
 * supervisor shows exactly one pending journal entry and no uncertain acks or outbox items, and
 * matches the business and node against the configured scope. It then requeues that payment,
 * dispatches once, and checks the stored status. It returns false when nothing qualifies and
 * throws when the scope or the acknowledgement does not match.
 */
namespace DraviLin.Bridge.Services;
/// <summary>
/// Recovers and dispatches the only fenced result-mismatch payment lane at startup.
/// </summary>
internal sealed class HybridEdgeFencedPaymentStartupRecoveryV1
{
    private readonly HybridEdgeBranchAuthorityStore _authorityStore;
    private readonly HybridEdgeCommandJournalV2Store _commandStore;
    private readonly HybridEdgeLocalCurrentPaymentDispatcherV1 _dispatcher;
    private readonly ConfigurationService _configurationService;

    public HybridEdgeFencedPaymentStartupRecoveryV1(
        HybridEdgeBranchAuthorityStore authorityStore,
        HybridEdgeCommandJournalV2Store commandStore,
        HybridEdgeLocalCurrentPaymentDispatcherV1 dispatcher,
        ConfigurationService configurationService)
    {
        _authorityStore = authorityStore;
        _commandStore = commandStore;
        _dispatcher = dispatcher;
        _configurationService = configurationService;
    }

    /// <summary>Dispatches the supervised payment only after its exact recovery is durable.</summary>
    internal async Task<bool> RecoverAndDispatchAsync(CancellationToken cancellationToken)
    {
        var runtime = await _authorityStore.ReadStartupReconciliationRuntimeSnapshotAsync(cancellationToken)
            .ConfigureAwait(false);
        var supervisor = runtime.Supervisor;
        // Any other supervisor state returns false before the store is touched, so requeueing is
        // only tried with a single pending entry.
        if (supervisor is null || !supervisor.DomainIntakeFenced || supervisor.PendingJournalCount != 1 ||
            supervisor.AckUncertainCount != 0 || supervisor.OutboxCount != 0)
        {
            return false;
        }
        var configuration = _configurationService.GetConfiguration();
        // A scope mismatch throws instead of returning false, because the fence belongs to another
        // business or node.
        if (configuration.BusinessId != supervisor.BusinessId ||
            !string.Equals(configuration.LocalNode?.NodeId, supervisor.NodeId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The fenced payment recovery does not match the paired Bridge scope.");
        }
        // This passes the supervisor's scope and journal high-water mark. Null means nothing was
        // requeued and is reported as false.
        var recovery = await _commandStore.TryRequeueSingleFencedResultMismatchPaymentAsync(
                supervisor.BusinessId, supervisor.NodeId, supervisor.JournalHighWater, cancellationToken)
            .ConfigureAwait(false);
        if (recovery is null)
        {
            return false;
        }
        // The requeued record is checked against the supervisor scope again before anything is
        // dispatched.
        if (recovery.BusinessId != supervisor.BusinessId ||
            !string.Equals(recovery.NodeId, supervisor.NodeId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The fenced payment recovery does not match the paired Bridge scope.");
        }
        var outcome = await _dispatcher.DispatchPendingWithoutRecoveryOnceAsync(cancellationToken)
            .ConfigureAwait(false);
        var status = await _commandStore.ReadStatusAsync(recovery.ReceiptId, cancellationToken)
            .ConfigureAwait(false);
        // Success needs four things: an applied response, a status row, the state "acked", and the
        // same operation id and local sequence as the requeued record.
        if (outcome.Kind != HybridEdgeCommandDispatchCycleKind.ResponseApplied || status is null ||
            status.TransportState != "acked" ||
            !string.Equals(status.OperationId, recovery.OperationId, StringComparison.Ordinal) ||
            status.LocalSequence != recovery.LocalSequence)
        {
            throw new InvalidOperationException("The fenced payment recovery did not obtain an exact verified Cloud acknowledgement.");
        }
        return true;
    }
}
