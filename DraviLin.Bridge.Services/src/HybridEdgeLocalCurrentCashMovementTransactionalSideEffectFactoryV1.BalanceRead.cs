/*
 * Reads the single current cash balance row for one business, node and cash shift inside the
 * caller's SQLite transaction. It returns null in four cases: the query fails with an error that
 * IsMissingBalanceSchema accepts, no row matches, TryCreateBalanceRow yields null, or two rows
 * match. Callers therefore see each of these as no usable balance.
 */
using System.Data.Common;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1 :
    IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1,
    IHybridEdgeLocalCurrentCashStateReaderV1
{
    private static async Task<CashBalanceRow?> TryReadBalanceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string cashShiftStableSyncId,
        CancellationToken cancellationToken)
    {
        // LIMIT 2 is enough to tell one match from several without reading every duplicate.
        const string sql = @"SELECT business_id, node_id, cash_shift_stable_sync_id,
       register_stable_sync_id, register_epoch, cash_shift_version,
       expected_closing_amount, currency_code, is_open,
       last_operation_id, last_payment_stable_sync_id,
       last_order_stable_sync_id, last_receipt_id,
       last_local_sequence, last_result_sha256, updated_at_utc
FROM hybrid_edge_local_current_cash_balances
WHERE business_id = $businessId
  AND node_id = $nodeId
  AND cash_shift_stable_sync_id = $cashShiftStableSyncId
LIMIT 2;";
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects commands on a connection with an open transaction unless
        // that transaction is set here.
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue("$cashShiftStableSyncId", cashShiftStableSyncId);

        SqliteDataReader reader;
        try
        {
            reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception) when (IsMissingBalanceSchema(exception))
        {
            return null;
        }

        await using (reader)
        {
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            var first = TryCreateBalanceRow(reader);
            // A second row means the key is ambiguous, so even a valid first row is dropped.
            if (first is null || await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            return first;
        }
    }
}
