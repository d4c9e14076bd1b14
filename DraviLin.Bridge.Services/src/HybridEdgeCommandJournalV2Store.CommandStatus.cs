/*
 * Reads the runtime status of one journaled command, found either by receipt id or by operational
 * identity (operation id, idempotency key and envelope hash), within one business and optionally
 * one branch. Both entry points fill the two placeholders of the shared UNION ALL query with a
 * match condition, one for live journal rows and one for compacted receipts. They then pass that
 * query and a parameter-binding callback to the private reader. The reader parses the tenant as a
 * positive business id, binds business and branch, maps the first row to a status record and
 * throws if a second row follows. Timestamps and the response body are parsed leniently, so
 * unreadable values become null.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
{
    // Live rows first, then compacted receipts, which keep only their terminal outcome.
    private const string CommandStatusSelect = """
        SELECT journal.receipt_id, journal.command_type, journal.transport_state, journal.last_error_code,
               journal.next_attempt_at_utc, journal.acked_at_utc, journal.updated_at_utc,
               (SELECT COUNT(*) FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
                WHERE attempt.operation_id = journal.operation_id),
               journal.cloud_receipt_id, journal.server_watermark, journal.canonical_response_body
        FROM hybrid_edge_command_v2_journal AS journal
        WHERE {0} AND journal.business_id = $businessId
          AND ($branchId IS NULL OR journal.branch_id IS NULL OR journal.branch_id = $branchId)
        UNION ALL
        SELECT receipt.receipt_id, receipt.command_type, receipt.terminal_state, NULL,
               NULL, receipt.terminal_at_utc, receipt.terminal_at_utc, 0,
               receipt.cloud_receipt_id, receipt.server_watermark, NULL
        FROM hybrid_edge_command_v2_compact_receipts AS receipt
        WHERE {1} AND receipt.business_id = $businessId
          AND ($branchId IS NULL OR receipt.branch_id IS NULL OR receipt.branch_id = $branchId)
        LIMIT 2;
        """;

    /// <summary>
    /// The status of the command journaled under this receipt id for the tenant and branch; null
    /// when none is, or the tenant is not a business id.
    /// </summary>
    internal Task<HybridEdgeRuntimeCommandStatus?> ReadRuntimeCommandStatusAsync(
        string receiptId,
        string? tenantId,
        int? branchId,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace receipt ids are rejected before any connection is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(receiptId);
        // The journal condition replaces {0} and the receipt condition replaces {1}; both use the
        // single $receiptId parameter that the callback binds.
        return ReadRuntimeCommandStatusAsync(
            string.Format(CultureInfo.InvariantCulture, CommandStatusSelect,
                "journal.receipt_id = $receiptId", "receipt.receipt_id = $receiptId"),
            tenantId,
            branchId,
            command => AddParameter(command, "$receiptId", receiptId),
            cancellationToken);
    }

    /// <summary>
    /// The status of the command journaled under this exact operational identity: operation id,
    /// idempotency key and operational envelope hash, for the tenant and branch.
    /// </summary>
    internal Task<HybridEdgeRuntimeCommandStatus?> ReadRuntimeCommandStatusByOperationalIdentityAsync(
        HybridEdgeOperationalCommandStatusIdentityV6 identity,
        string tenantId,
        int? branchId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Each half matches the operation id and idempotency key together, and also requires an
        // identity row with the same envelope hash. Journal rows check the live identity table and
        // receipts check the compact one. A matching operation id with a different envelope hash
        // therefore yields no status.
        return ReadRuntimeCommandStatusAsync(
            string.Format(CultureInfo.InvariantCulture, CommandStatusSelect,
                """
                journal.operation_id = $operationId AND journal.idempotency_key = $idempotencyKey
                  AND EXISTS (SELECT 1 FROM hybrid_edge_command_v2_operational_identities AS identity
                              WHERE identity.operation_id = journal.operation_id
                                AND identity.operational_envelope_sha256 = $envelopeSha256)
                """,
                """
                receipt.operation_id = $operationId AND receipt.idempotency_key = $idempotencyKey
                  AND EXISTS (SELECT 1 FROM hybrid_edge_command_v2_compact_operational_identities_v1 AS identity
                              WHERE identity.operation_id = receipt.operation_id
                                AND identity.operational_envelope_sha256 = $envelopeSha256)
                """),
            tenantId,
            branchId,
            command =>
            {
                // These are bound inside the callback, after the reader has bound the shared
                // business and branch parameters.
                AddParameter(command, "$operationId", identity.OperationId);
                AddParameter(command, "$idempotencyKey", identity.IdempotencyKey);
                AddParameter(command, "$envelopeSha256", identity.OperationalEnvelopeSha256);
            },
            cancellationToken);
    }

    private async Task<HybridEdgeRuntimeCommandStatus?> ReadRuntimeCommandStatusAsync(
        string sql,
        string? tenantId,
        int? branchId,
        Action<SqliteCommand> bind,
        CancellationToken cancellationToken)
    {
        // NumberStyles.None accepts only plain digits. "12" gives 12, while " 12", "+12", "-3" or
        // a null tenant fail to parse, and "0" fails the positive check. All of these return null
        // without touching the database.
        if (!int.TryParse(tenantId, NumberStyles.None, CultureInfo.InvariantCulture, out var businessId) ||
            businessId <= 0)
        {
            return null;
        }
        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        AddParameter(command, "$businessId", businessId);
        // A null branch makes the "$branchId IS NULL" test true, so rows of every branch match; a
        // given branch also matches rows stored with no branch.
        AddParameter(command, "$branchId", branchId);
        bind(command);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // Neither the journal nor the compacted receipts hold a matching row.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            return null;
        }
        // Column 2 holds the transport state for journal rows and the terminal state for compacted
        // receipts, so one field covers both sources.
        var transportState = reader.GetString(2);
        // Column 7 counts dispatch attempts and is always 0 for compacted receipts. The terminal
        // flag is true only for acked, rejected and dependency_rejected; any other state gives
        // false. The watermark is read as a raw value and turned into text, so 42 becomes "42".
        var status = new HybridEdgeRuntimeCommandStatus(
            reader.GetString(0),
            reader.GetString(1),
            transportState,
            reader.IsDBNull(3) ? null : reader.GetString(3),
            ReadStatusTimestamp(reader, 4),
            ReadStatusTimestamp(reader, 5),
            ReadStatusTimestamp(reader, 6),
            reader.GetInt64(7),
            transportState is "acked" or "rejected" or "dependency_rejected",
            reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9) ? null : Convert.ToString(reader.GetValue(9), CultureInfo.InvariantCulture),
            ReadStatusBody(reader, 10));
        // One receipt or identity names one command; a second row means the journal cannot answer.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException("The Hybrid Edge V2 command status is ambiguous.");
        }
        return status;
    }

    /// <summary>
    /// Text without an offset is taken as UTC, and every value is converted to UTC. Null columns
    /// and unparsable text both give null rather than throwing.
    /// </summary>
    private static DateTimeOffset? ReadStatusTimestamp(SqliteDataReader reader, int ordinal) =>
        !reader.IsDBNull(ordinal) && DateTimeOffset.TryParse(
            reader.GetString(ordinal),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var value)
            ? value
            : null;

    /// <summary>
    /// The body may be stored as bytes or as text, and either form is parsed as JSON.
    /// </summary>
    private static JsonElement? ReadStatusBody(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }
        try
        {
            var value = reader.GetValue(ordinal);
            using var document = value is byte[] bytes
                ? JsonDocument.Parse(bytes)
                : JsonDocument.Parse(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "null");
            // Clone copies the root element so it stays valid after the document is disposed at
            // the end of the using scope.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Malformed JSON yields a null body instead of failing the whole status read.
            return null;
        }
    }
}
