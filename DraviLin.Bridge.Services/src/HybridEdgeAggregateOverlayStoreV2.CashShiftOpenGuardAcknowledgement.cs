/*
 * Reads, inside the caller's SQLite transaction, whether a cash shift's open guard is
 * acknowledged, and connects the command journal's transactional write hook to the overlay store.
 * The side-effect wrapper holds one overlay write and passes it, with the journal's connection,
 * transaction and context, to the store's apply step. The acknowledgement read rebuilds its SQL on
 * each attempt. When a table is missing, it either retries with a narrower query or answers false.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Holds one write so the journal can apply it inside the journal's own transaction.
    /// </summary>
    private sealed class TransactionalSideEffect(
        HybridEdgeAggregateOverlayStoreV2 store,
        HybridEdgeAggregateOverlayWriteV2 write)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            return store.ApplyAsync(connection, transaction, write, context, cancellationToken);
        }
    }

    private static async Task<bool> ReadCashShiftOpenGuardAcknowledgementForLockAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string shiftId,
        DateTimeOffset? absenceCapturedAtUtc,
        CancellationToken cancellationToken)
    {
        ValidateScope(businessId, nodeId, "cash-shift", shiftId);
        // The transaction must belong to this connection, otherwise the read is rejected as an
        // invalid overlay.
        if (!ReferenceEquals(transaction.Connection, connection))
            throw InvalidOverlay(null);

        // The first attempt uses the receipt-membership form of the query. A missing cash
        // movements table turns that form off and causes exactly one retry, because the flag is
        // only cleared while it is still true.
        bool hasReceiptMemberships = true;
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$shiftId", shiftId);
        // A null capture time is bound as SQL NULL instead of a formatted timestamp.
        AddParameter(command, "$absenceCapturedAtUtc",
            absenceCapturedAtUtc.HasValue
                ? (object)HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(
                    absenceCapturedAtUtc.Value)
                : DBNull.Value);
        AddParameter(command, "$maximumAckBytes", 98304);
        while (true)
        {
            command.CommandText = BuildCashShiftOpenGuardAcknowledgementSql(hasReceiptMemberships);
            try
            {
                object? scalar = await command.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Any scalar other than 1 reads as not acknowledged, including null, which
                // converts to 0.
                return Convert.ToInt64(scalar) == 1L;
            }
            catch (SqliteException exception) when (hasReceiptMemberships
                && IsMissingLocalCurrentCashTable(
                    exception, "hybrid_edge_local_current_cash_movements"))
            {
                hasReceiptMemberships = false;
            }
            catch (SqliteException exception)
                when (IsMissingLocalCurrentCashTable(
                          exception, "hybrid_edge_command_v2_journal")
                      || IsMissingLocalCurrentCashTable(
                          exception,
                          "hybrid_edge_command_v2_aggregate_claims"))
            {
                // If the journal or claims table is missing, the read answers false instead of
                // throwing.
                return false;
            }
        }
    }
}
