using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOperationAdmissionRegistrationSagaMigrationV3
{
    internal const string MigrationId =
        "20260804_0052_hybrid_edge_operation_admission_registration_saga_v3";

    internal const string TableName =
        "hybrid_edge_operation_admission_registration_saga_v3";

    /// <summary>
    /// This text is what the migration actually executes. Column lengths pin the formats: 64 is a
    /// lowercase hex SHA-256 and 36 is a hyphenated Guid string. The 28 fits a round-trip "O"
    /// timestamp such as 2024-01-01T00:00:00.0000000Z.
    /// </summary>
    private const string TableSql = """
        CREATE TABLE hybrid_edge_operation_admission_registration_saga_v3 (
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            cloud_bridge_device_id TEXT NOT NULL
                CHECK (length(cloud_bridge_device_id) = 36),
            device_session_revision INTEGER NOT NULL
                CHECK (device_session_revision > 0),
            device_token_sha256 TEXT NOT NULL
                CHECK (length(device_token_sha256) = 64),
            api_url_sha256 TEXT NOT NULL
                CHECK (length(api_url_sha256) = 64),
            status TEXT NOT NULL
                CHECK (status IN ('prepared', 'cloud_acked')),
            protection_key_id TEXT NOT NULL
                CHECK (length(protection_key_id) BETWEEN 1 AND 128),
            protected_challenge_blob BLOB NOT NULL
                CHECK (length(protected_challenge_blob) BETWEEN 1 AND 131072),
            challenge_sha256 TEXT NOT NULL
                CHECK (length(challenge_sha256) = 64),
            protected_proof_blob BLOB NOT NULL
                CHECK (length(protected_proof_blob) BETWEEN 1 AND 131072),
            proof_sha256 TEXT NOT NULL
                CHECK (length(proof_sha256) = 64),
            protected_request_blob BLOB NOT NULL
                CHECK (length(protected_request_blob) BETWEEN 1 AND 262144),
            request_sha256 TEXT NOT NULL
                CHECK (length(request_sha256) = 64),
            protected_activation_receipt_blob BLOB NULL
                CHECK (protected_activation_receipt_blob IS NULL OR
                       length(protected_activation_receipt_blob)
                            BETWEEN 1 AND 131072),
            activation_receipt_sha256 TEXT NULL
                CHECK (activation_receipt_sha256 IS NULL OR
                       length(activation_receipt_sha256) = 64),
            created_at_utc TEXT NOT NULL CHECK (length(created_at_utc) = 28),
            updated_at_utc TEXT NOT NULL CHECK (length(updated_at_utc) = 28),
            PRIMARY KEY (
                business_id, node_id, cloud_bridge_device_id,
                device_session_revision),
            CHECK (
                (status = 'prepared' AND
                 protected_activation_receipt_blob IS NULL AND
                 activation_receipt_sha256 IS NULL) OR
                (status = 'cloud_acked' AND
                 protected_activation_receipt_blob IS NOT NULL AND
                 activation_receipt_sha256 IS NOT NULL))
        ) STRICT;
        """;

    /// <summary>
    /// This copy of the schema is not referenced inside this class. It must stay identical to
    /// TableSql apart from the trailing semicolon and indentation.
    /// </summary>
    internal const string CurrentSchemaSql =
        "CREATE TABLE " +
        "hybrid_edge_operation_admission_registration_saga_v3 (\n" +
        "    business_id INTEGER NOT NULL CHECK (business_id > 0),\n" +
        "    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),\n" +
        "    cloud_bridge_device_id TEXT NOT NULL\n" +
        "        CHECK (length(cloud_bridge_device_id) = 36),\n" +
        "    device_session_revision INTEGER NOT NULL\n" +
        "        CHECK (device_session_revision > 0),\n" +
        "    device_token_sha256 TEXT NOT NULL\n" +
        "        CHECK (length(device_token_sha256) = 64),\n" +
        "    api_url_sha256 TEXT NOT NULL\n" +
        "        CHECK (length(api_url_sha256) = 64),\n" +
        "    status TEXT NOT NULL\n" +
        "        CHECK (status IN ('prepared', 'cloud_acked')),\n" +
        "    protection_key_id TEXT NOT NULL\n" +
        "        CHECK (length(protection_key_id) BETWEEN 1 AND 128),\n" +
        "    protected_challenge_blob BLOB NOT NULL\n" +
        "        CHECK (length(protected_challenge_blob) BETWEEN 1 AND 131072),\n" +
        "    challenge_sha256 TEXT NOT NULL\n" +
        "        CHECK (length(challenge_sha256) = 64),\n" +
        "    protected_proof_blob BLOB NOT NULL\n" +
        "        CHECK (length(protected_proof_blob) BETWEEN 1 AND 131072),\n" +
        "    proof_sha256 TEXT NOT NULL\n" +
        "        CHECK (length(proof_sha256) = 64),\n" +
        "    protected_request_blob BLOB NOT NULL\n" +
        "        CHECK (length(protected_request_blob) BETWEEN 1 AND 262144),\n" +
        "    request_sha256 TEXT NOT NULL\n" +
        "        CHECK (length(request_sha256) = 64),\n" +
        "    protected_activation_receipt_blob BLOB NULL\n" +
        "        CHECK (protected_activation_receipt_blob IS NULL OR\n" +
        "               length(protected_activation_receipt_blob)\n" +
        "                    BETWEEN 1 AND 131072),\n" +
        "    activation_receipt_sha256 TEXT NULL\n" +
        "        CHECK (activation_receipt_sha256 IS NULL OR\n" +
        "               length(activation_receipt_sha256) = 64),\n" +
        "    created_at_utc TEXT NOT NULL CHECK (length(created_at_utc) = 28),\n" +
        "    updated_at_utc TEXT NOT NULL CHECK (length(updated_at_utc) = 28),\n" +
        "    PRIMARY KEY (\n" +
        "        business_id, node_id, cloud_bridge_device_id,\n" +
        "        device_session_revision),\n" +
        "    CHECK (\n" +
        "        (status = 'prepared' AND\n" +
        "         protected_activation_receipt_blob IS NULL AND\n" +
        "         activation_receipt_sha256 IS NULL) OR\n" +
        "        (status = 'cloud_acked' AND\n" +
        "         protected_activation_receipt_blob IS NOT NULL AND\n" +
        "         activation_receipt_sha256 IS NOT NULL))\n" +
        ") STRICT;";

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var markers = await ReadCountAsync(
            connection,
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $value;",
            MigrationId,
            cancellationToken)
            .ConfigureAwait(false);
        var objects = await ReadCountAsync(
            connection,
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $value;",
            TableName,
            cancellationToken)
            .ConfigureAwait(false);
        // The table is trusted only when both the marker and the table exist. Even then, its
        // stored SQL is checked against the expected shape before startup continues.
        if (markers == 1 && objects == 1)
        {
            var sql = await ReadTableSqlAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            if (!IsExpectedTableSql(sql))
                throw new InvalidDataException(
                    "The operation-admission registration saga schema is invalid.");
            // Returning here without rewriting anything keeps a second run idempotent. A table
            // that already matches is left exactly as it is.
            return;
        }
        // Any other mix means the database is half set up or was edited outside this migration.
        // Examples are a marker with no table, a table with no marker, or a count above one.
        // Startup stops rather than guessing.
        if (markers != 0 || objects != 0)
            throw new InvalidDataException(
                "The operation-admission registration saga migration is " +
                "partial or ambiguous.");
        // An immediate transaction takes the write lock up front. The CREATE and the marker insert
        // then land together or not at all, so neither can exist without the other.
        await using var transaction = connection.BeginTransaction(
            deferred: false);
        try
        {
            await using var create = connection.CreateCommand();
            create.Transaction = transaction;
            create.CommandText = TableSql;
            await create.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            await using var marker = connection.CreateCommand();
            marker.Transaction = transaction;
            marker.CommandText =
                "INSERT INTO schema_migrations (id, applied_at_utc)\n" +
                "VALUES ($id, $now);";
            marker.Parameters.AddWithValue("$id", MigrationId);
            marker.Parameters.AddWithValue(
                "$now",
                DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            // A count other than one would leave the marker state uncertain. The throw rolls back
            // the table along with it.
            if (await marker.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) != 1)
                throw new InvalidDataException(
                    "The operation-admission registration saga marker was " +
                    "not written exactly once.");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled caller still undoes the
            // CREATE. Otherwise the next start would find a table with no marker and refuse to
            // run.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    private static async Task<long> ReadCountAsync(
        SqliteConnection connection,
        string sql,
        string value,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$value", value);
        // COUNT(*) comes back as a boxed long. Converting it through Convert keeps the comparisons
        // above independent of the boxed type.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false));
    }

    private static async Task<string?> ReadTableSqlAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $name;";
        command.Parameters.AddWithValue("$name", TableName);
        // When no row is found the scalar is null, and Convert.ToString returns an empty string,
        // which the check above rejects.
        return Convert.ToString(await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false));
    }

    private static bool IsExpectedTableSql(string? actualSql)
    {
        var normalized = Normalize(actualSql);
        // SQLite keeps the CREATE text roughly as it was written, so it is compared after
        // collapsing whitespace. A table missing STRICT, or with a different name or prefix, fails
        // here.
        if (string.IsNullOrWhiteSpace(normalized) ||
            !normalized.StartsWith(
                "CREATE TABLE " +
                "hybrid_edge_operation_admission_registration_saga_v3 (",
                StringComparison.Ordinal) ||
            !normalized.EndsWith(") STRICT", StringComparison.Ordinal))
            return false;
        // Each column and constraint must appear word for word after normalization. The fragments
        // are not checked for order or for extra clauses, so added text alongside them still
        // passes. Any edit to TableSql must be mirrored here, or existing databases will be
        // rejected at startup.
        return new[]
        {
            "business_id INTEGER NOT NULL CHECK (business_id > 0)",
            "node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128)",
            "cloud_bridge_device_id TEXT NOT NULL CHECK (length(cloud_bridge_device_id) = 36)",
            "device_session_revision INTEGER NOT NULL CHECK (device_session_revision > 0)",
            "device_token_sha256 TEXT NOT NULL CHECK (length(device_token_sha256) = 64)",
            "api_url_sha256 TEXT NOT NULL CHECK (length(api_url_sha256) = 64)",
            "status TEXT NOT NULL CHECK (status IN ('prepared', 'cloud_acked'))",
            "protection_key_id TEXT NOT NULL CHECK (length(protection_key_id) BETWEEN 1 AND 128)",
            "protected_challenge_blob BLOB NOT NULL CHECK (length(protected_challenge_blob) BETWEEN 1 AND 131072)",
            "challenge_sha256 TEXT NOT NULL CHECK (length(challenge_sha256) = 64)",
            "protected_proof_blob BLOB NOT NULL CHECK (length(protected_proof_blob) BETWEEN 1 AND 131072)",
            "proof_sha256 TEXT NOT NULL CHECK (length(proof_sha256) = 64)",
            "protected_request_blob BLOB NOT NULL CHECK (length(protected_request_blob) BETWEEN 1 AND 262144)",
            "request_sha256 TEXT NOT NULL CHECK (length(request_sha256) = 64)",
            "protected_activation_receipt_blob BLOB NULL CHECK (protected_activation_receipt_blob IS NULL OR length(protected_activation_receipt_blob) BETWEEN 1 AND 131072)",
            "activation_receipt_sha256 TEXT NULL CHECK (activation_receipt_sha256 IS NULL OR length(activation_receipt_sha256) = 64)",
            "created_at_utc TEXT NOT NULL CHECK (length(created_at_utc) = 28)",
            "updated_at_utc TEXT NOT NULL CHECK (length(updated_at_utc) = 28)",
            "PRIMARY KEY ( business_id, node_id, cloud_bridge_device_id, device_session_revision)",
            "CHECK ( (status = 'prepared' AND protected_activation_receipt_blob IS NULL AND activation_receipt_sha256 IS NULL) OR (status = 'cloud_acked' AND protected_activation_receipt_blob IS NOT NULL AND activation_receipt_sha256 IS NOT NULL))",
        }.All(fragment => normalized.Contains(fragment, StringComparison.Ordinal));
    }

    /// <summary>
    /// Trailing semicolons are trimmed and every whitespace run becomes a single space. For
    /// example, "(\n    business_id" becomes "( business_id", which is why the primary-key fragment
    /// keeps a space after "(". A null input becomes an empty string, which the caller rejects.
    /// </summary>
    private static string Normalize(string? value) =>
        Regex.Replace(value?.Trim().TrimEnd(';') ?? string.Empty, "\\s+", " ")
            .Trim();
}
