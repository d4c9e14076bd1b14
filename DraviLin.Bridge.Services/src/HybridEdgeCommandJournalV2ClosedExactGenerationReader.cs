/*
 * Holds a single shared reader whose ReadAsync never produces a generation set. It first checks
 * its arguments and the cancellation token, then returns a task already faulted with
 * InvalidOperationException.
 */
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services
{
    internal sealed class HybridEdgeCommandJournalV2ClosedExactGenerationReader :
        IHybridEdgeCommandJournalV2ExactGenerationReader
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance.
        /// </summary>
        internal static readonly HybridEdgeCommandJournalV2ClosedExactGenerationReader Instance = new();

        private HybridEdgeCommandJournalV2ClosedExactGenerationReader()
        {
        }

        public ValueTask<HybridEdgeCommandJournalV2ExactGenerationSet> ReadAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken)
        {
            // These checks throw directly from the call, before any task exists; the
            // missing-reader error below only surfaces when the returned task is awaited.
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
            cancellationToken.ThrowIfCancellationRequested();

            return ValueTask.FromException<HybridEdgeCommandJournalV2ExactGenerationSet>(
                new InvalidOperationException(
                    "No transaction-bound exact-generation reader is registered for the Hybrid Edge V2 journal."));
        }
    }
}
