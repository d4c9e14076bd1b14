/*
 * Decides, inside the caller's SQLite transaction, whether an earlier journal entry for the same
 * order is a local-current payment command whose accepted ledger row and stored result match the
 * order version the caller expects. One query joins the command journal to the accepted payment
 * and refund ledgers. The stored command blob is then decoded, and its result is checked against
 * the expected version and, for reversals and refunds, against the ledger's source operation and
 * amount. A missing row, any mismatch, an undecodable result or a second matching row gives false,
 * and buffers holding command material are wiped before returning.
 */
using System;
using System.Buffers;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;
#pragma warning disable CA1416
namespace DraviLin.Bridge.Services;
internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Returns true only when exactly one predecessor row matches and its decoded result ends at
    /// expectedOrderVersion. The command is bound to the caller's transaction, so the read happens
    /// within it.
    /// </summary>
    private async Task<bool> PredecessorOwnsCompatiblePaymentWithResultAsync(SqliteConnection connection,
        SqliteTransaction transaction, string predecessorOperationId, int businessId, string nodeId, string orderId,
        long expectedOrderVersion, long localSequence, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand(); command.Transaction = transaction;
        // Creation commands need a matching accepted payment ledger row. Reversal and refund
        // commands need a matching accepted refund ledger row that also shares the idempotency
        // key. LIMIT 2 lets the method detect a second row, which it treats as ambiguous.
        command.CommandText = """
SELECT journal.source_command_blob, journal.command_type,
       reversal.payment_source_operation_id, reversal.amount
FROM hybrid_edge_command_v2_journal AS journal
LEFT JOIN hybrid_edge_local_current_order_payment_ledger AS payment
  ON payment.business_id = journal.business_id
 AND payment.node_id = journal.node_id
 AND payment.order_stable_sync_id = journal.aggregate_id
 AND payment.source_operation_id = journal.operation_id
 AND payment.result_sha256 = journal.deterministic_result_hash
 AND payment.status = 'Accepted'
LEFT JOIN hybrid_edge_local_current_order_refund_ledger AS reversal
  ON reversal.business_id = journal.business_id
 AND reversal.node_id = journal.node_id
 AND reversal.order_stable_sync_id = journal.aggregate_id
 AND reversal.source_operation_id = journal.operation_id
 AND reversal.result_sha256 = journal.deterministic_result_hash
 AND reversal.idempotency_key = journal.idempotency_key
 AND reversal.status = 'Accepted'
WHERE journal.operation_id = $operationId
  AND journal.business_id = $businessId
  AND journal.node_id = $nodeId
  AND journal.aggregate_type = 'order'
  AND journal.aggregate_id = $orderId
  AND journal.source_kind = 'local-current'
  AND journal.engine_version = 'pos-payment-local-current-v1'
  AND journal.command_contract_version = 1
  AND ((journal.command_type IN ('payment.cash-created', 'payment.manual-created')
        AND payment.source_operation_id IS NOT NULL)
       OR (journal.command_type IN ('payment.reversed', 'payment.refunded')
           AND reversal.source_operation_id IS NOT NULL))
  AND journal.expected_aggregate_version = $previousVersion
  AND journal.local_sequence > 0
  AND journal.local_sequence < $localSequence
  AND journal.source_command_blob IS NOT NULL
LIMIT 2;
""";
        AddParameter(command, "$operationId", predecessorOperationId);
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$orderId", orderId);
        // The predecessor must have been issued against the version just before the expected one.
        // For expectedOrderVersion 5, the journal row needs expected_aggregate_version 4, and its
        // result must report version 5.
        AddParameter(command, "$previousVersion", expectedOrderVersion - 1);
        AddParameter(command, "$localSequence", localSequence);
        // This is declared outside the try so the outer finally can zero the command blob however
        // the method exits.
        byte[]? rawMaterial=null;
        try
        {
            await using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            bool row=await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            // A NULL or non-blob value in column 0 skips every branch and ends in return false.
            object bytes=row?reader.GetValue(0):DBNull.Value;
            if(row && bytes is byte[] raw){rawMaterial=raw;
                // The command type chooses the decoding. Reversal and refund results each have
                // their own evidence shape, while the two creation types fall through to the
                // generic result evidence below.
                if(reader.GetString(1)=="payment.reversed")
                {
                    byte[]? reversalResultBytes=ReadCanonicalLocalResult(rawMaterial);
                    if(reversalResultBytes==null){return false;}
                    try
                    {
                        var decodedReversal=JsonSerializer.Deserialize<HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1>(reversalResultBytes);
                        // Columns 2 and 3 come from the joined refund ledger. The stored amount is
                        // text parsed with the invariant culture and must be positive and equal to
                        // the decoded amount; "12.50" parses to 12.50m, which equals 12.5m because
                        // decimal equality ignores trailing zeros. The final ReadAsync runs last,
                        // so a second row is probed only after every other check passes, and
                        // finding one makes the result false.
                        return decodedReversal!=null&&decodedReversal.ResultingOrderVersion==expectedOrderVersion
                            &&decodedReversal.PaymentSourceOperationId==reader.GetString(2)
                            &&decimal.TryParse(reader.GetString(3),NumberStyles.Number,CultureInfo.InvariantCulture,out var pendingReversedAmount)
                            &&pendingReversedAmount>0m&&decodedReversal.ReversedAmount==pendingReversedAmount
                            &&!await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch(JsonException)
                    {
                        // A malformed result blob is reported as not owning the payment instead of
                        // being thrown.
                        return false;
                    }
                    finally
                    {
                        // The decoded result copy is wiped here, separately from the raw blob that
                        // the outer finally clears.
                        CryptographicOperations.ZeroMemory(reversalResultBytes);
                    }
                }
                if(reader.GetString(1)=="payment.refunded")
                {
                    byte[]? refundResultBytes=ReadCanonicalLocalResult(rawMaterial);
                    if(refundResultBytes==null){return false;}
                    try
                    {
                        var decodedRefund=JsonSerializer.Deserialize<HybridEdgeLocalCurrentPaymentRefundResultEvidenceV1>(refundResultBytes);
                        // The same checks as the reversal branch apply here, compared against
                        // RefundedAmount instead of ReversedAmount.
                        return decodedRefund!=null&&decodedRefund.ResultingOrderVersion==expectedOrderVersion
                            &&decodedRefund.PaymentSourceOperationId==reader.GetString(2)
                            &&decimal.TryParse(reader.GetString(3),NumberStyles.Number,CultureInfo.InvariantCulture,out var pendingRefundAmount)
                            &&pendingRefundAmount>0m&&decodedRefund.RefundedAmount==pendingRefundAmount
                            &&!await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch(JsonException)
                    {
                        return false;
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(refundResultBytes);
                    }
                }
                // Only payment.cash-created and payment.manual-created reach this point, since the
                // query admits just four command types and the other two always return above.
                var resultEvidence=ReadResultEvidence(rawMaterial);
                // Creation results are checked only for the resulting version, because the join
                // already required the matching accepted payment row.
                return resultEvidence!=null&&resultEvidence.ResultingOrderVersion==expectedOrderVersion
                    &&!await reader.ReadAsync(cancellationToken).ConfigureAwait(false);}
            return false;
        }
        finally{if(rawMaterial!=null)CryptographicOperations.ZeroMemory(rawMaterial);}
    }
}
