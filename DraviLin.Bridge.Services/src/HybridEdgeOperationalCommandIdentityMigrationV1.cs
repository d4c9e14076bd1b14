/*
 * Maintains a SQLite table that binds each journaled operation id to its idempotency key,
 * canonical envelope hash, business, node, receipt and local sequence. ApplyAsync runs the schema
 * script, which creates a STRICT table, a trigger that blocks updates and a trigger that rejects
 * inserts not matching a journal row. ValidateAsync then checks the column list and that both
 * triggers exist. InsertAsync writes one binding inside the caller's transaction. MatchesAsync
 * reports whether the rows found by the envelope's operation id or idempotency key form exactly
 * one row identical to that envelope. Both methods require the hash argument to be 64 lowercase
 * hex characters before any SQL runs.
 */
using System.Data.Common;

using DraviLin.Edge.Contracts.Commands;

using Microsoft.Data.Sqlite;
using System.IO;

using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Operational HTTP identifiers have independent durable namespaces. The
/// per-business simulator sequence may coincidentally repeat across
/// businesses, so a single foreign key into the sequence journal is not
/// enough.
/// </summary>
internal static class HybridEdgeOperationalCommandIdentityMigrationV1
{
    internal const string TableName =
        "hybrid_edge_command_v2_operational_identities";

    private static readonly string[] Columns =
    [
        "operation_id",
        "idempotency_key",
        "operational_envelope_sha256",
        "business_id",
        "node_id",
        "receipt_id",
        "local_sequence",
        "bound_at_utc"
    ];

    /// <summary>
    /// operation_id must be 36 lowercase characters, and local_sequence and receipt_id are unique
    /// across the whole table, not per business. bound_at_utc must be 28 characters shaped like
    /// yyyy-MM-ddTHH:mm:ss.fffffffZ, and its first 19 characters plus Z must parse with datetime(),
    /// which rejects a month of 13. Both triggers use RAISE(ROLLBACK), which aborts the whole
    /// enclosing transaction, not just the failing statement.
    /// </summary>
    internal static string CurrentSchemaSql =>
        @"CREATE TABLE IF NOT EXISTS hybrid_edge_command_v2_operational_identities (
    operation_id TEXT NOT NULL PRIMARY KEY
        CHECK (
            length(operation_id) = 36 AND
            operation_id = lower(operation_id)),
    idempotency_key TEXT NOT NULL UNIQUE
        CHECK (length(idempotency_key) BETWEEN 1 AND 160),
    operational_envelope_sha256 TEXT NOT NULL
        CHECK (
            length(operational_envelope_sha256) = 64 AND
            operational_envelope_sha256 =
                lower(operational_envelope_sha256) AND
            operational_envelope_sha256
                NOT GLOB '*[^0-9a-f]*'),
    business_id INTEGER NOT NULL CHECK (business_id > 0),
    node_id TEXT NOT NULL
        CHECK (length(node_id) BETWEEN 1 AND 128),
    receipt_id TEXT NOT NULL UNIQUE
        CHECK (length(receipt_id) BETWEEN 16 AND 128),
    local_sequence INTEGER NOT NULL UNIQUE
        CHECK (local_sequence > 0),
    bound_at_utc TEXT NOT NULL
        CHECK (
            length(bound_at_utc) = 28 AND
            bound_at_utc GLOB
                '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
            datetime(substr(bound_at_utc, 1, 19) || 'Z')
                IS NOT NULL),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE CASCADE
) STRICT;

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_command_v2_operational_identities_immutable
BEFORE UPDATE ON hybrid_edge_command_v2_operational_identities
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'operational command identity is immutable');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_command_v2_operational_identities_validate
BEFORE INSERT ON hybrid_edge_command_v2_operational_identities
BEGIN
    SELECT CASE WHEN NOT EXISTS (
        SELECT 1
        FROM hybrid_edge_command_v2_journal AS journal
        WHERE journal.operation_id = NEW.operation_id
          AND journal.idempotency_key = NEW.idempotency_key
          AND journal.business_id = NEW.business_id
          AND journal.node_id = NEW.node_id
          AND journal.receipt_id = NEW.receipt_id
          AND journal.local_sequence = NEW.local_sequence)
    THEN RAISE(
        ROLLBACK,
        'operational identity does not match its journal')
    END;
END;";

    /// <summary>
    /// Install the additive migration and prove the resulting schema. The
    /// caller owns opening and closing the single writer connection.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await using var command = connection.CreateCommand();
        // IF NOT EXISTS makes a rerun harmless but leaves an existing table of a different shape
        // untouched, which is why ValidateAsync runs afterwards.
        command.CommandText = CurrentSchemaSql;
        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        await ValidateAsync(connection, cancellationToken)
            .ConfigureAwait(false);
    }

    internal static string ComputeEnvelopeSha256(
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return envelope.ComputeCanonicalSha256();
    }

    internal static async Task InsertAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeOperationalCommandEnvelope envelope,
        string envelopeSha256,
        string receiptId,
        long localSequence,
        string boundAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(envelope);
        // Checked before the SQL runs, so a malformed hash surfaces as an ArgumentException naming
        // the parameter rather than as a CHECK constraint failure.
        RequireSha256(envelopeSha256, nameof(envelopeSha256));

        await using var command = connection.CreateCommand();
        // The insert joins the caller's transaction; a mismatch caught by the validate trigger
        // rolls back everything that transaction has written.
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO hybrid_edge_command_v2_operational_identities (
    operation_id,
    idempotency_key,
    operational_envelope_sha256,
    business_id,
    node_id,
    receipt_id,
    local_sequence,
    bound_at_utc)
VALUES (
    $operationId,
    $idempotencyKey,
    $envelopeSha256,
    $businessId,
    $nodeId,
    $receiptId,
    $localSequence,
    $boundAtUtc);";
        command.Parameters.AddWithValue(
            "$operationId",
            envelope.OperationId);
        command.Parameters.AddWithValue(
            "$idempotencyKey",
            envelope.IdempotencyKey);
        command.Parameters.AddWithValue(
            "$envelopeSha256",
            envelopeSha256);
        command.Parameters.AddWithValue(
            "$businessId",
            envelope.Actor.BusinessId);
        command.Parameters.AddWithValue(
            "$nodeId",
            envelope.Actor.NodeId);
        command.Parameters.AddWithValue(
            "$receiptId",
            receiptId);
        command.Parameters.AddWithValue(
            "$localSequence",
            localSequence);
        command.Parameters.AddWithValue(
            "$boundAtUtc",
            boundAtUtc);

        // Any affected-row count other than exactly one is reported as InvalidDataException.
        if (await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) is not 1)
        {
            throw new InvalidDataException(
                "The operational command identity was not stored.");
        }
    }

    /// <summary>
    /// True only when both operation and protected idempotency identifiers
    /// are bound to exactly this envelope and actor scope.
    /// </summary>
    internal static async Task<bool> MatchesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeOperationalCommandEnvelope envelope,
        string envelopeSha256,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        RequireSha256(envelopeSha256, nameof(envelopeSha256));

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Because the rows are matched by either identifier, a row sharing only the operation id
        // or only the idempotency key is returned too. Both columns are unique, so at most two
        // rows come back.
        command.CommandText = @"SELECT
    operation_id,
    idempotency_key,
    operational_envelope_sha256,
    business_id,
    node_id
FROM hybrid_edge_command_v2_operational_identities
WHERE operation_id = $operationId
   OR idempotency_key = $idempotencyKey;";
        command.Parameters.AddWithValue(
            "$operationId",
            envelope.OperationId);
        command.Parameters.AddWithValue(
            "$idempotencyKey",
            envelope.IdempotencyKey);

        await using var reader = await command.ExecuteReaderAsync(
                cancellationToken)
            .ConfigureAwait(false);
        // Only count == 1 can return true, so exact needs to reflect just the last row read.
        // Example: the operation id is bound to one row and the idempotency key to another, giving
        // count 2 and false even if one row matches. No rows gives false.
        var count = 0;
        var exact = false;
        while (await reader.ReadAsync(cancellationToken)
                .ConfigureAwait(false))
        {
            count += 1;
            // Every stored field must equal the envelope, with the hash compared by its decoded
            // bytes through FixedSha256; a row holding the right operation id under a different
            // business still fails.
            exact =
                string.Equals(
                    reader.GetString(0),
                    envelope.OperationId,
                    StringComparison.Ordinal) &&
                string.Equals(
                    reader.GetString(1),
                    envelope.IdempotencyKey,
                    StringComparison.Ordinal) &&
                FixedSha256(reader.GetString(2), envelopeSha256) &&
                reader.GetInt32(3) ==
                    envelope.Actor.BusinessId &&
                string.Equals(
                    reader.GetString(4),
                    envelope.Actor.NodeId,
                    StringComparison.Ordinal);
        }

        return count == 1 && exact;
    }

    private static async Task ValidateAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using (var columns = connection.CreateCommand())
        {
            // table_info returns one row per column with the name at ordinal 1; a missing table
            // returns no rows, so the sequence comparison below fails.
            columns.CommandText =
                $"PRAGMA table_info(\"{TableName}\");";
            var actual = new List<string>();
            await using var reader = await columns.ExecuteReaderAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken)
                    .ConfigureAwait(false))
            {
                actual.Add(reader.GetString(1));
            }

            if (!actual.SequenceEqual(
                    Columns,
                    StringComparer.Ordinal))
            {
                throw new InvalidDataException(
                    "The operational command identity schema is invalid.");
            }
        }

        await using var triggers = connection.CreateCommand();
        // Only the presence of both trigger names is checked, not their bodies.
        triggers.CommandText = @"SELECT COUNT(*)
FROM sqlite_master
WHERE type = 'trigger'
  AND name IN (
    'trg_hybrid_edge_command_v2_operational_identities_immutable',
    'trg_hybrid_edge_command_v2_operational_identities_validate');";
        var count = Convert.ToInt32(
            await triggers.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false));
        if (count is not 2)
        {
            throw new InvalidDataException(
                "The operational command identity schema is incomplete.");
        }
    }

    /// <summary>
    /// Decodes both hex strings and compares the bytes with FixedTimeEquals, whose running time
    /// does not depend on where they differ. Bytes of different lengths compare false, and invalid
    /// hex returns false instead of throwing.
    /// </summary>
    private static bool FixedSha256(string left, string right)
    {
        try
        {
            return System.Security.Cryptography.CryptographicOperations
                .FixedTimeEquals(
                    Convert.FromHexString(left),
                    Convert.FromHexString(right));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static void RequireSha256(
        string value,
        string parameterName)
    {
        // Example: 64 characters containing an uppercase 'A' fail the lowercase check, and a 'g'
        // fails the character range check; a 63-character value fails the length check first.
        if (value.Length != 64 ||
            !string.Equals(
                value,
                value.ToLowerInvariant(),
                StringComparison.Ordinal) ||
            value.Any(character =>
                character is not
                    (>= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new ArgumentException(
                "A canonical SHA-256 value is required.",
                parameterName);
        }
    }
}
