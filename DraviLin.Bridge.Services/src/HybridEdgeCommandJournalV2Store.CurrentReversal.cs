/*
 * Two read-only checks run on a caller-supplied SQLite connection and transaction. The first
 * confirms that a local current payment reversal left exactly the cash-movement rows its payload
 * and result evidence describe. The second confirms that a source operation has an acked journal
 * row whose stored command blob and ack response pass validation. Both report missing or
 * mismatched data as false rather than throwing, so the caller can branch on them within the same
 * transaction.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
{
    /// <summary>
    /// Non-cash reversals need no movement row and no cash evidence. Cash reversals need exactly
    /// one row that matches every payload, claim and evidence field and that has no unsettled
    /// earlier movement on the same shift.
    /// </summary>
    private static async Task<bool> HasDurableLocalCurrentReversalArtifactsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalCurrentReversalRecoveryCandidateV1 candidate,
        HybridEdgePosPaymentReversalPayloadV1 payload,
        HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1 evidence,
        string resultHash,
        CancellationToken cancellationToken)
    {
        // The command is reused for the second query, so the $operation parameter bound here also
        // applies there.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"SELECT COUNT(*) FROM hybrid_edge_local_current_cash_movements
WHERE source_operation_id=$operation;";
        AddParameter(command, "$operation", candidate.OperationId);
        var movementRows = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        // When the drawer is unaffected, any movement row or any cash evidence is a mismatch.
        if (!payload.AffectsCashDrawer)
        {
            return movementRows == 0 && evidence.CashMovement is null;
        }
        var claim = payload.CashClaim;
        var cash = evidence.CashMovement;
        // A cash reversal is rejected if it has zero or several movement rows, or if the claim or
        // the evidence is absent.
        if (movementRows != 1 || claim is null || cash is null)
        {
            return false;
        }
        // Checks that the single row is an Outflow in which the movement and refund amounts are
        // equal and the shift version rises by exactly one, for example 4 to 5. The NOT EXISTS
        // clause blocks the match when any lower-version movement on the same business, node and
        // shift has no matching journal row (the LEFT JOIN yields null) or has a journal state
        // other than acked, rejected or dependency_rejected.
        command.CommandText = @"SELECT COUNT(*) FROM hybrid_edge_local_current_cash_movements movement
WHERE source_operation_id=$operation AND business_id=$business AND node_id=$node
  AND order_stable_sync_id=$order AND payment_stable_sync_id=$source
  AND local_sequence=$sequence AND receipt_id=$receipt AND result_sha256=$result
  AND direction='Outflow' AND movement_amount=$amount AND refund_amount=$amount
  AND cash_shift_stable_sync_id=$shift AND register_stable_sync_id=$register AND register_epoch=$epoch
  AND previous_cash_shift_version=$previousVersion AND resulting_cash_shift_version=$previousVersion+1
  AND previous_expected_closing_amount=$previousAmount AND resulting_expected_closing_amount=$resultingAmount
  AND NOT EXISTS (
      SELECT 1 FROM hybrid_edge_local_current_cash_movements predecessor
      LEFT JOIN hybrid_edge_command_v2_journal journal ON journal.operation_id=predecessor.source_operation_id
        AND journal.business_id=predecessor.business_id AND journal.node_id=predecessor.node_id
        AND journal.local_sequence=predecessor.local_sequence AND journal.receipt_id=predecessor.receipt_id
        AND journal.deterministic_result_hash=predecessor.result_sha256
      WHERE predecessor.business_id=movement.business_id AND predecessor.node_id=movement.node_id
        AND predecessor.cash_shift_stable_sync_id=movement.cash_shift_stable_sync_id
        AND predecessor.resulting_cash_shift_version<movement.resulting_cash_shift_version
        AND (journal.operation_id IS NULL OR journal.transport_state NOT IN ('acked', 'rejected', 'dependency_rejected')));";
        AddParameter(command, "$business", candidate.BusinessId);
        AddParameter(command, "$node", candidate.NodeId);
        AddParameter(command, "$order", payload.OrderStableSyncId);
        AddParameter(command, "$source", payload.PaymentSourceOperationId);
        AddParameter(command, "$sequence", candidate.LocalSequence);
        AddParameter(command, "$receipt", candidate.ReceiptId);
        AddParameter(command, "$result", resultHash);
        // Amounts are compared as invariant two-decimal text, so 12.5 binds as "12.50" no matter
        // what the current culture is.
        AddParameter(command, "$amount", payload.Amount.ToString("0.00", CultureInfo.InvariantCulture));
        AddParameter(command, "$shift", claim.CashShiftSyncId);
        AddParameter(command, "$register", claim.RegisterSyncId);
        AddParameter(command, "$epoch", claim.RegisterEpoch);
        AddParameter(command, "$previousVersion", cash.PreviousCashShiftVersion);
        AddParameter(command, "$previousAmount", cash.PreviousExpectedClosingAmount.ToString("0.00", CultureInfo.InvariantCulture));
        AddParameter(command, "$resultingAmount", cash.ResultingExpectedClosingAmount.ToString("0.00", CultureInfo.InvariantCulture));
        // A count of exactly one means the row matches and nothing earlier on the shift is still
        // pending.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1;
    }

    /// <summary>
    /// Returns true only when an acked row exists within the blob length bounds, its command blob
    /// parses, and ValidateLocalCurrentOperationalAck returns without throwing.
    /// </summary>
    private static async Task<bool> HasValidLocalCurrentOperationalAckAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sourceOperationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The SQL rejects empty or oversized blobs before any bytes are read. The ack response
        // limit is passed in as a parameter.
        command.CommandText = @"SELECT operation_id,idempotency_key,receipt_id,local_sequence,business_id,node_id,device_id,user_id,
    role_version,aggregate_id,expected_aggregate_version,deterministic_result_hash,
    source_command_blob,source_ack_response_blob,response_sha256,command_type,
    command_sha256,command_payload_sha256,created_at_utc
FROM hybrid_edge_command_v2_journal WHERE operation_id=$operation AND transport_state='acked'
  AND length(source_command_blob) BETWEEN 1 AND 65536
  AND length(source_ack_response_blob) BETWEEN 1 AND $maximumAck;";
        AddParameter(command, "$operation", sourceOperationId);
        AddParameter(command, "$maximumAck", 98304);
        var commandBytes = Array.Empty<byte>();
        var responseBytes = Array.Empty<byte>();
        var paymentPayload = Array.Empty<byte>();
        byte[]? rentedPayment = null;
        try
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Index 12 is the command blob and 13 is the ack response. A missing row or a null
            // blob gives false.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) || reader.IsDBNull(12) || reader.IsDBNull(13))
            {
                return false;
            }
            commandBytes = (byte[])reader.GetValue(12);
            responseBytes = (byte[])reader.GetValue(13);
            // The parsed payload may be in a rented buffer, which is handed on to the claim and
            // cleaned up in the finally block.
            if (!HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1.TryReadStoredBlob(commandBytes, out paymentPayload, out rentedPayment))
            {
                return false;
            }
            // Columns 0 to 11 fill the claim, and the three trailing text fields are left empty
            // for this check.
            var candidate = new HybridEdgeLocalCurrentPaymentDispatchClaimV1(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetInt32(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetInt32(8),
                reader.GetString(9),
                reader.GetInt64(10),
                reader.GetString(11),
                paymentPayload,
                string.Empty,
                string.Empty,
                string.Empty,
                rentedPayment);
            // Columns 15 to 18 supply the command type, the two hashes and the creation time.
            // Column 14 supplies the stored response hash, which is checked against the response
            // bytes.
            ValidateLocalCurrentOperationalAck(
                candidate,
                reader.GetString(15),
                reader.GetString(16),
                reader.GetString(17),
                reader.GetString(18),
                responseBytes,
                reader.GetString(14));
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or JsonException or InvalidOperationException)
        {
            // Only these four exception types count as an invalid ack. Cancellation and database
            // errors still propagate.
            return false;
        }
        finally
        {
            // Every buffer is passed to Zero on every exit path, including early returns and
            // caught failures.
            Zero(commandBytes);
            Zero(responseBytes);
            Zero(paymentPayload);
            Zero(rentedPayment);
        }
    }
}
