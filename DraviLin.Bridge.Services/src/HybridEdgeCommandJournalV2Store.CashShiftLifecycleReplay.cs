/*
 * Looks up a replay result for a cash shift lifecycle command that was already accepted. It
 * returns null if the envelope is not of that kind, or if neither the journal nor the compact
 * receipts table holds its operation id or idempotency key. That existence check runs before the
 * foreground writer turn is taken. Under the turn, an immediate transaction rereads the bindings
 * and passes them to the shared replay resolver. If no replay is found, the result is a conflict.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    public async Task<HybridEdgeCommandJournalV2AppendResult> ResolveAcceptedCashShiftLifecycleReplayAsync(
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operationalEnvelope);
        // Envelopes of other kinds get null, so the caller sees no replay.
        if (!IsCashShiftLifecycleOperationalEnvelope(operationalEnvelope))
        {
            return null;
        }

        await using SqliteConnection connection = await _database
            .OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using (SqliteCommand preflightCommand = connection.CreateCommand())
        {
            // A row in either table matching either identity field counts as a match, giving a
            // single 0 or 1.
            preflightCommand.CommandText =
                """
                SELECT EXISTS (
                    SELECT 1 FROM hybrid_edge_command_v2_journal
                    WHERE operation_id = $operationId OR idempotency_key = $idempotencyKey
                ) OR EXISTS (
                    SELECT 1 FROM hybrid_edge_command_v2_compact_receipts
                    WHERE operation_id = $operationId OR idempotency_key = $idempotencyKey
                );
                """;
            AddParameter(preflightCommand, "$operationId", operationalEnvelope.OperationId);
            AddParameter(preflightCommand, "$idempotencyKey", operationalEnvelope.IdempotencyKey);
            object scalarResult = await preflightCommand.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false);
            // Zero means nothing was recorded, so null is returned without waiting for the writer
            // turn.
            if (Convert.ToInt64(scalarResult, CultureInfo.InvariantCulture) == 0)
            {
                return null;
            }
        }

        using LocalNodeSqliteWriterTurn lease = await _database.WriterQueue
            .AcquireForegroundAsync(
                cancellationToken,
                nameof(ResolveAcceptedCashShiftLifecycleReplayAsync),
                "C:\\Users\\devuser\\gc-design-k\\src\\DraviLin.Bridge\\Services\\HybridEdgeCommandJournalV2Store.Replay.cs")
            .ConfigureAwait(false);
        // With deferred set to false, the transaction begins immediately and takes the write lock
        // while the writer turn is held.
        await using (SqliteTransaction transaction = connection.BeginTransaction(deferred: false))
        {
            try
            {
                // Bindings are read again inside the transaction because the preflight ran outside
                // it, before the writer turn.
                List<StoredBinding> liveBindings = await ReadByIdentityAsync(
                    connection,
                    transaction,
                    operationalEnvelope.OperationId,
                    operationalEnvelope.IdempotencyKey,
                    cancellationToken).ConfigureAwait(false);
                HybridEdgeCommandJournalV2AppendResult replay =
                    await TryResolveOperationalEnvelopeReplayAsync(
                        connection,
                        transaction,
                        liveBindings,
                        operationalEnvelope,
                        cancellationToken,
                        requireExactCurrentAuthority: false).ConfigureAwait(false);
                if (replay is not null)
                {
                    return replay;
                }

                // An identity that is recorded but yields no replay is reported as a conflict.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return Conflict(
                    nameof(ResolveAcceptedCashShiftLifecycleReplayAsync),
                    line: 137);
            }
            catch (Exception)
            {
                // Rolling back with CancellationToken.None keeps a cancelled token from stopping
                // the rollback before the exception is rethrown.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }
    }
}
