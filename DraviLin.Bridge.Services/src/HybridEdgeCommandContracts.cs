/*
 * Declares the seams the command journal and its dispatcher depend on, so dispatch jitter, wake-up
 * signalling, protection of stored values, fault points, cloud status inquiry and per-command
 * evidence can each be supplied separately. Several members take a SqliteConnection together with
 * a SqliteTransaction, so their reads and writes run inside a transaction that the caller has
 * already opened and will commit or roll back. The generation set returned by the exact generation
 * reader is the same type that both kernel evidence evaluators accept. The verified side-effect
 * factory returns the same side-effect type whose ApplyAsync runs inside that transaction.
 */
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    internal interface IHybridEdgeCommandDispatchJitterSource
    {
        double NextUnitInterval();
    }

    internal interface IHybridEdgeCommandDispatchWakeSignal
    {
        void Signal();
        Task<bool> WaitAsync(TimeSpan delay, CancellationToken cancellationToken);

        /// <summary>
        /// Signals for callers on an async path. A cancelled caller does not signal; otherwise it
        /// is the same latch as Signal.
        /// </summary>
        Task SignalAsync(CancellationToken cancellationToken)
        {
            // The check has to come before Signal, because swapping the two would set the latch
            // even for a cancelled caller. The method is not async, so the cancellation is thrown
            // synchronously rather than returned as a faulted task.
            cancellationToken.ThrowIfCancellationRequested();
            Signal();
            // Signal is synchronous, so an already completed task is returned and awaiting it does
            // no further work.
            return Task.CompletedTask;
        }
    }

    internal interface IHybridEdgeCommandJournalV2ExactGenerationReader
    {
        /// <summary>
        /// The read runs in the caller's transaction, so the generations it returns come from the
        /// same transaction the caller goes on to write in.
        /// </summary>
        ValueTask<HybridEdgeCommandJournalV2ExactGenerationSet> ReadAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeCommandJournalV2FaultInjector
    {
        void ThrowIfRequested(HybridEdgeCommandJournalV2FaultPoint point);
    }

    internal interface IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
    {
        ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeCommandJournalV2NewIntakeAdmission
    {
        HybridEdgePosCommandDescriptorV2 Require(HybridEdgeTypedPosCommandV2 command);
    }

    internal interface IHybridEdgeCommandJournalV2Protector
    {
        string KeyId { get; }
        /// <summary>
        /// Protect and Unprotect both take a protection context alongside the bytes, and KeyId
        /// exposes which key is in use.
        /// </summary>
        byte[] Protect(ReadOnlySpan<byte> plaintext, HybridEdgeCommandJournalV2ProtectionContext context);
        byte[] Unprotect(ReadOnlySpan<byte> protectedValue, HybridEdgeCommandJournalV2ProtectionContext context);
    }

    internal interface IHybridEdgeCommandJournalV2RuntimePolicyAdmission
    {
        ValueTask<HybridEdgeCommandJournalV2RuntimePolicyAdmissionLease> AcquireAsync(
            HybridEdgeCommandJournalV2AppendRequest request,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
    {
        /// <summary>
        /// Unlike the evaluator above, this one also receives the connection and transaction, so
        /// its evaluation can query the database inside the same transaction as the append.
        /// </summary>
        ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
    {
        /// <summary>
        /// Both the factory and the side effect it returns receive a transaction, so building the
        /// side effect and applying it can work against the same uncommitted state.
        /// </summary>
        ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeCommandStatusInquiryCloudClientV2
    {
        /// <summary>
        /// Prepare is synchronous and takes a plain authority, while InquireAsync takes a prepared
        /// authority type together with the inquiry request.
        /// </summary>
        HybridEdgeCommandCloudPreparation Prepare(HybridEdgeCommandCloudAuthority authority);
        Task<HybridEdgeCommandStatusInquiryCloudResultV2> InquireAsync(
            HybridEdgePreparedCommandCloudAuthority authority,
            HybridEdgeCommandStatusInquiryRequestV2 inquiry,
            CancellationToken cancellationToken);
    }
}
