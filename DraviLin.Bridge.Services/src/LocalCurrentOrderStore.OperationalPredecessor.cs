/*
 * Resolves, inside the caller's SQLite transaction, the predecessor record for a locally operated
 * current order whose latest revision came from one accepted captured payment. Checks run from
 * cheap to costly: header, snapshot and payment-ledger facts first, then that both journal tables
 * exist, then a lookup of exactly one matching journal row joined to its operational identity, and
 * last a comparison of the stored command blob against the capture. On success the result ties the
 * operation, receipt, result hash, order and revision together. Each failed check returns null,
 * and the blob buffer is zeroed after use.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    private static async Task<HybridEdgeLocalOperationalOrderPredecessorV1?> ResolveOperationalCurrentOrderPredecessorAsync(
        LocalCurrentOrderKey key,
        LocalCurrentOrderSnapshot snapshot,
        Header header,
        string sourceKind,
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> payments,
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // A predecessor needs a local-operation source, no pending migration, and at least
        // revision 2, because the row sought is the one before the current revision. The header's
        // last operation id and result hash must also pass IsPredecessorGuid and IsSha256.
        if (!string.Equals(sourceKind, "local-operation", StringComparison.Ordinal)
            || header.MigrationPending
            || snapshot.Revision <= 1L
            || !IsPredecessorGuid(header.LastOperationId)
            || !IsSha256(header.LastResultSha256))
        {
            return null;
        }

        // Take(2) is enough to tell one capture from many. Zero captures and two or more both
        // return null, so the check does not depend on which capture comes first.
        LocalCurrentOrderPaymentLedgerFact[] captures = payments
            .Where(static fact => fact.Lifecycle == LocalCurrentOrderPaymentLifecycle.Captured)
            .Take(2)
            .ToArray();
        if (captures.Length != 1)
        {
            return null;
        }

        LocalCurrentOrderPaymentLedgerFact capture = captures[0];
        // The capture must be the accepted local-operation payment whose sync id and result hash
        // equal the header's last operation. It must also have a captured amount above zero in the
        // snapshot's currency code.
        if (capture is not
            {
                SourceKind: "local-operation",
                PaymentStableSyncId: var operationId,
                ResultSha256: var resultSha256,
                Status: "Accepted",
            } ||
            !string.Equals(operationId, header.LastOperationId, StringComparison.Ordinal) ||
            !string.Equals(resultSha256, header.LastResultSha256, StringComparison.Ordinal) ||
            !capture.Captured.HasValue ||
            capture.Captured.GetValueOrDefault() <= 0m ||
            !string.Equals(capture.CurrencyCode, snapshot.CurrencyCode, StringComparison.Ordinal))
        {
            return null;
        }

        // The filters bind the journal row to this order's key, to the header's operation and
        // result hash, and to the expected version one below the current revision. LIMIT 2 lets a
        // second match be detected below.
        const string sql =
            """
            SELECT journal.receipt_id, journal.local_sequence,
                   journal.command_type, journal.idempotency_key,
                   journal.command_sha256, journal.command_payload_sha256,
                   journal.source_command_blob,
                   identity.operational_envelope_sha256
            FROM hybrid_edge_command_v2_journal AS journal
            JOIN hybrid_edge_command_v2_operational_identities AS identity
              ON identity.operation_id = journal.operation_id
             AND identity.idempotency_key = journal.idempotency_key
             AND identity.business_id = journal.business_id
             AND identity.node_id = journal.node_id
             AND identity.receipt_id = journal.receipt_id
             AND identity.local_sequence = journal.local_sequence
            WHERE journal.operation_id = $operationId
              AND journal.business_id = $businessId
              AND journal.node_id = $nodeId
              AND journal.branch_id IS NULL
              AND journal.aggregate_type = 'order'
              AND journal.aggregate_id = $orderStableSyncId
              AND journal.expected_aggregate_version = $expectedVersion
              AND journal.deterministic_result_hash = $resultSha256
              AND journal.source_kind = 'local-current'
              AND journal.command_type IN ('payment.manual-created', 'payment.cash-created')
              AND journal.command_contract_version = 1
              AND journal.engine_version = 'pos-payment-local-current-v1'
              AND journal.transport_state IN ('pending', 'dispatching', 'ack_uncertain', 'acked')
              AND typeof(journal.source_command_blob) = 'blob'
              AND length(journal.source_command_blob) BETWEEN 1 AND $maximumBlobBytes
            LIMIT 2;
            """;

        // Counting sqlite_schema rows for both names gives 2 only when both tables exist. A
        // database without them therefore yields null instead of a failing query.
        await using SqliteCommand tableCommand = connection.CreateCommand();
        tableCommand.Transaction = transaction;
        tableCommand.CommandText =
            """
            SELECT COUNT(*) FROM sqlite_schema
            WHERE type = 'table' AND name IN ($journalTable, $identityTable);
            """;
        AddParameter(tableCommand, "$journalTable", "hybrid_edge_command_v2_journal");
        AddParameter(tableCommand, "$identityTable", "hybrid_edge_command_v2_operational_identities");
        object? tableCountValue = await tableCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        if (Convert.ToInt32(tableCountValue, CultureInfo.InvariantCulture) != 2)
        {
            return null;
        }

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        AddKeyParameters(command, key);
        AddParameter(command, "$operationId", header.LastOperationId);
        AddParameter(command, "$resultSha256", header.LastResultSha256);
        // For example, a snapshot at revision 5 matches the command that expected aggregate
        // version 4.
        AddParameter(command, "$expectedVersion", snapshot.Revision - 1L);
        AddParameter(command, "$maximumBlobBytes", 49216);

        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // No row, or a NULL in any of the eight selected columns, rejects the match.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || Enumerable.Range(0, 8).Any(reader.IsDBNull))
        {
            return null;
        }

        string receiptId = reader.GetString(0);
        long operationSequence = reader.GetInt64(1);
        string commandType = reader.GetString(2);
        string idempotencyKey = reader.GetString(3);
        string commandSha256 = reader.GetString(4);
        string payloadSha256 = reader.GetString(5);
        // This byte copy of the command blob is zeroed in the finally block on every exit path,
        // including early null returns.
        byte[] commandBlob = reader.GetFieldValue<byte[]>(6);
        try
        {
            // The row's own ids and hashes must be well formed, and its idempotency key must equal
            // the capture's. The final ReadAsync returning true means a second row matched, which
            // is ambiguous, so it also returns null.
            if (!IsPredecessorGuid(receiptId)
                || operationSequence <= 0
                || !IsSha256(commandSha256)
                || !IsSha256(payloadSha256)
                || !IsSha256(reader.GetString(7))
                || !string.Equals(idempotencyKey, capture.IdempotencyKey, StringComparison.Ordinal)
                || await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return null;
            }

            // A predecessor is built only when IsExactCurrentPaymentSource accepts the blob
            // against the row's command type and hashes, the capture and the snapshot. It carries
            // the current revision, not the expected one.
            return IsExactCurrentPaymentSource(
                commandBlob,
                header.LastOperationId,
                commandType,
                commandSha256,
                payloadSha256,
                capture,
                snapshot)
                ? new HybridEdgeLocalOperationalOrderPredecessorV1(
                    header.LastOperationId,
                    receiptId,
                    header.LastResultSha256,
                    key.OrderStableSyncId,
                    snapshot.Revision)
                : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(commandBlob);
        }
    }
}
