/*
 * Reads one exact generation snapshot for each bundle pin of a typed POS command, inside a SQLite
 * transaction the caller already holds, and returns them as an immutable set. Pins of the cash
 * register fence bundle type go to a separate protected reader. Every other pin is read from the
 * local bundle cache store, which is given the verifier. If any read fails or is cancelled, the
 * snapshots already collected are disposed before the exception propagates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
namespace DraviLin.Bridge.Services
{
    internal sealed class HybridEdgeCommandJournalV2ExactGenerationReader : IHybridEdgeCommandJournalV2ExactGenerationReader
    {
        private readonly LocalNodeEdgeBundleCacheStore _cacheStore;
        private readonly HybridEdgeBundleVerifier _verifier;
        private readonly HybridEdgeCommandJournalV2ProtectedCashFenceGenerationReader
            _protectedCashFenceReader;
        public HybridEdgeCommandJournalV2ExactGenerationReader(
            LocalNodeEdgeBundleCacheStore cacheStore,
            HybridEdgeBundleVerifier verifier,
            HybridEdgeCommandJournalV2ProtectedCashFenceGenerationReader protectedCashFenceReader)
        {
            // Null dependencies are rejected here, so ReadAsync can use the fields without
            // checking them.
            _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
            _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
            _protectedCashFenceReader = protectedCashFenceReader
                ?? throw new ArgumentNullException(nameof(protectedCashFenceReader));
        }
        public async ValueTask<HybridEdgeCommandJournalV2ExactGenerationSet> ReadAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
            // The connection must be open and the transaction must belong to that same connection,
            // so cache reads join the caller's transaction; any other pairing throws before
            // anything is read.
            if (connection.State != ConnectionState.Open || !ReferenceEquals(transaction.Connection, connection))
            {
                throw new InvalidOperationException(
                    "The exact generation read must use the caller's open transaction.");
            }
            // Dispose already-owned snapshots on failure or cancellation.
            List<HybridEdgeCommandJournalV2ExactGeneration> generations = new(
                command.BundlePins.Length);
            try
            {
                foreach (HybridEdgeCommandDispatchBundlePinV2 pin in command.BundlePins)
                {
                    // Checked before each pin, so cancellation between reads stops the loop; an
                    // empty pin list skips the check and yields an empty set.
                    cancellationToken.ThrowIfCancellationRequested();
                    HybridEdgeCommandJournalV2ExactGeneration generation;
                    // The comparison is ordinal, so only an exact, case-sensitive match goes to
                    // the fence reader; any other spelling falls through to the cache store.
                    if (string.Equals(pin.BundleType, "pos-cash-register-fence-v2",
                            StringComparison.Ordinal))
                    {
                        // This reader gets the command, the pin and the lease binding, but not the
                        // connection or the transaction.
                        generation = await _protectedCashFenceReader.ReadAsync(
                            command, pin, offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        generation = await _cacheStore.ReadExactVerifiedGenerationAsync(
                            connection,
                            transaction,
                            command,
                            pin,
                            _verifier,
                            cancellationToken).ConfigureAwait(false);
                    }
                    // One snapshot is added per pin in loop order, so entry i of the set matches
                    // BundlePins[i].
                    generations.Add(generation);
                }
                // On success the snapshots are not disposed here; they are handed over inside the
                // returned set.
                return new HybridEdgeCommandJournalV2ExactGenerationSet(
                    ImmutableArray.CreateRange(generations));
            }
            catch
            {
                // A read that threw produced no snapshot, so only those from earlier pins are
                // disposed.
                foreach (HybridEdgeCommandJournalV2ExactGeneration generation in generations)
                {
                    generation.Dispose();
                }
                // A bare throw keeps the original exception and its stack trace, including
                // OperationCanceledException.
                throw;
            }
        }
    }
}
