/*
 * Runs two journal side effects one after the other inside the same SQLite connection and
 * transaction, and logs how long each took. It also declares two private records: one for a stored
 * pin row and one for the fields used to judge a live receipt-admission candidate. The timing log
 * is throttled through one static field shared by every composite instance.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store :
    IHybridEdgeCommandDispatchStoreV2,
    IHybridEdgeLocalCurrentPaymentJournalV1
{
    private sealed partial record CompactBinding;

    /// <summary>
    /// Positional record, so equality and hashing cover all twelve values.
    /// </summary>
    private sealed record StoredPin(
        int PinOrdinal,
        string BundleType,
        int BusinessId,
        long CacheBranchId,
        string UserScopeSha256,
        int RoleVersion,
        string NodeId,
        string DeviceId,
        string GenerationId,
        string SnapshotVersion,
        string PayloadSha256,
        string IntegrityState);

    private sealed record ReceiptAdmissionLiveCandidate(
        string OperationId,
        string IdempotencyKey,
        string CommandType,
        int CommandContractVersion,
        string TransportState,
        string LastErrorCode,
        bool IsAuthorized,
        long DispatchAttemptCount,
        long SafeAbandonedAttemptCount,
        long SafeFirstAbandonedAttemptCount,
        long SafeSecondTerminalDeferredAttemptCount,
        bool JournalTerminalEvidenceIsClear);

    /// <summary>
    /// Chains exactly two side effects; nesting composites allows longer chains.
    /// </summary>
    private sealed class CompositeTransactionalSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect _first;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect _second;
        /// <summary>
        /// Static, so one throttle state covers all composites; it is passed by reference to
        /// ShouldLog.
        /// </summary>
        private static long _nextTimingLogAt;

        public CompositeTransactionalSideEffect(
            IHybridEdgeCommandJournalV2TransactionalSideEffect first,
            IHybridEdgeCommandJournalV2TransactionalSideEffect second)
        {
            _first = first;
            _second = second;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            var started = HybridEdgeReadDiagnostics.Start();
            // The first effect finishes before the second starts, on the same transaction. If it
            // throws, the second never runs and the exception propagates.
            await _first.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
            // Only the first duration is stored. The second is derived at log time as total minus
            // first, e.g. 12 ms total minus 5 ms gives 7 ms.
            var firstMs = HybridEdgeReadDiagnostics.ElapsedMs(started);
            await _second.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
            // No timing is logged when either effect throws.
            if (HybridEdgeReadDiagnostics.ShouldLog(ref _nextTimingLogAt, started))
            {
                // Thread-pool counts are included beside the durations.
                HybridEdgeReadDiagnostics.TryWrite(() => Log.Information(
                    "Hybrid Edge journal effects timing. CommandType={CommandType}, LocalSequence={LocalSequence}, First={First}, FirstMs={FirstMs}, Second={Second}, SecondMs={SecondMs}, WorkerThreads={WorkerThreads}, PendingWorkItems={PendingWorkItems}",
                    context.Command.CommandType,
                    context.LocalSequence,
                    _first.GetType().Name,
                    firstMs,
                    _second.GetType().Name,
                    HybridEdgeReadDiagnostics.ElapsedMs(started) - firstMs,
                    ThreadPool.ThreadCount,
                    ThreadPool.PendingWorkItemCount));
            }
        }
    }
}
