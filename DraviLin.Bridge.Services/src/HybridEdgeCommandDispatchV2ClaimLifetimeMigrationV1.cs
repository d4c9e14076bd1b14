/*
 * Upgrades one SQLite claims table so that a claim may last up to 3600000000 units of 10^-7 s
 * instead of 300000000, while keeping every other column rule, trigger and index the same.
 * TryApplyIfEligibleAsync first checks the store outside any transaction: the required tables, the
 * profile metadata value, and whether the table text matches one of the two known definitions.
 * Only then does it open a transaction and call ApplyCurrentSchemaAsync. That method either just
 * records the marker row or rebuilds the table through a temporary copy. Every path that returns
 * normally ends in ValidateCurrentSchemaAsync, which re-reads the stored definitions and the
 * foreign-key state before the caller commits.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reconciles the Bridge operational database's dispatch-claims table with the
/// current claim-lifetime contract, migrating an eligible predecessor table
/// and recording the migration marker.
/// </summary>
internal static class HybridEdgeCommandDispatchV2ClaimLifetimeMigrationV1
{
    /// <summary>
    /// Marker id written to schema_migrations. Exactly one row with this id must exist once the
    /// schema is current, and more than one row is treated as corrupt data.
    /// </summary>
    internal const string MigrationId =
        "20260914_0124_hybrid_edge_command_v2_claim_lifetime_v1";

    private const string ClaimsTableName =
        "hybrid_edge_command_v2_dispatch_claims";
    private const string ClaimsExpiryIndexName =
        "ix_hybrid_edge_command_v2_dispatch_claims_expiry";
    /// <summary>
    /// Created as a TEMP table during the rebuild so the rows survive DROP TABLE. It is dropped
    /// again in the same batch, before the transaction ends.
    /// </summary>
    private const string ClaimsStagingTableName =
        "hybrid_edge_command_v2_dispatch_claims_0124_staging";
    /// <summary>
    /// The metadata row under this key must equal CurrentOperationalProfileId by ordinal comparison
    /// before any change is attempted.
    /// </summary>
    private const string CurrentOperationalProfileMetadataKey =
        "hybrid_edge_current_operational_profile_v1";
    private const string CurrentOperationalProfileId =
        "hybrid-edge-current-operational-db-v3";

    /// <summary>
    /// Compared textually against sqlite_master after normalization, so this text must stay
    /// identical to what the rebuild batch creates from it.
    /// </summary>
    private const string ClaimsExpiryIndexSql =
        """
        CREATE INDEX ix_hybrid_edge_command_v2_dispatch_claims_expiry
        ON hybrid_edge_command_v2_dispatch_claims (expires_at_utc);
        """;

    /// <summary>
    /// Target table definition. Each timestamp must be exactly 28 characters in the form
    /// YYYY-MM-DDTHH:MM:SS.fffffffZ. The strftime round trip must reproduce the first 19
    /// characters, so a date or time that SQLite would normalize to another value is refused. The
    /// last CHECK measures the lifetime in 10^-7 s units: whole seconds from unixepoch times
    /// 10000000, plus the seven fraction digits at positions 21–27. For example, 10:00:00.0000000
    /// to 10:06:00.0000000 on the same day gives 360 × 10000000 = 3600000000, the largest allowed
    /// value; one unit more is rejected.
    /// </summary>
    private const string CurrentClaimsTableSql =
        """
        CREATE TABLE hybrid_edge_command_v2_dispatch_claims (
            operation_id TEXT PRIMARY KEY,
            attempt_id TEXT NOT NULL UNIQUE,
            dispatcher_id TEXT NOT NULL
                CHECK (
                    length(dispatcher_id) BETWEEN 1 AND 128 AND
                    dispatcher_id = trim(dispatcher_id) AND
                    instr(dispatcher_id, char(0)) = 0 AND
                    instr(dispatcher_id, char(9)) = 0 AND
                    instr(dispatcher_id, char(10)) = 0 AND
                    instr(dispatcher_id, char(13)) = 0),
            claim_token_sha256 TEXT NOT NULL
                CHECK (
                    length(claim_token_sha256) = 64 AND
                    claim_token_sha256 =
                        lower(claim_token_sha256) AND
                    claim_token_sha256 NOT GLOB '*[^0-9a-f]*'),
            claimed_at_utc TEXT NOT NULL
                CHECK (
                    length(claimed_at_utc) = 28 AND
                    claimed_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(
                        substr(claimed_at_utc, 1, 19) || 'Z')
                        IS NOT NULL AND
                    strftime(
                        '%Y-%m-%dT%H:%M:%S',
                        substr(claimed_at_utc, 1, 19) || 'Z',
                        '+0 seconds') =
                        substr(claimed_at_utc, 1, 19)),
            expires_at_utc TEXT NOT NULL
                CHECK (
                    length(expires_at_utc) = 28 AND
                    expires_at_utc GLOB
                        '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(
                        substr(expires_at_utc, 1, 19) || 'Z')
                        IS NOT NULL AND
                    strftime(
                        '%Y-%m-%dT%H:%M:%S',
                        substr(expires_at_utc, 1, 19) || 'Z',
                        '+0 seconds') =
                        substr(expires_at_utc, 1, 19)),
            FOREIGN KEY (attempt_id, operation_id)
                REFERENCES hybrid_edge_command_v2_dispatch_attempts (
                    attempt_id,
                    operation_id)
                ON DELETE RESTRICT,
            FOREIGN KEY (operation_id)
                REFERENCES hybrid_edge_command_v2_journal (operation_id)
                ON DELETE RESTRICT,
            CHECK (expires_at_utc > claimed_at_utc),
            CHECK (
                (
                    unixepoch(expires_at_utc) * 10000000 +
                    CAST(substr(expires_at_utc, 21, 7) AS INTEGER)
                ) -
                (
                    unixepoch(claimed_at_utc) * 10000000 +
                    CAST(substr(claimed_at_utc, 21, 7) AS INTEGER)
                ) BETWEEN 1 AND 3600000000)
        );
        """;

    /// <summary>
    /// Each Name and Sql pair must match sqlite_master exactly. The rebuild recreates entries 0–2
    /// by index, so a new entry also needs its own line in that batch. Updates are always refused.
    /// Deletes are refused while the attempt is prepared, send_started or response_verified.
    /// Inserts need a prepared attempt for the same operation whose journal row is dispatching.
    /// </summary>
    private static readonly (string Name, string Sql)[] ClaimTriggers =
    [
        (
            "trg_hybrid_edge_command_v2_dispatch_claims_immutable",
            """
            CREATE TRIGGER
                trg_hybrid_edge_command_v2_dispatch_claims_immutable
            BEFORE UPDATE ON hybrid_edge_command_v2_dispatch_claims
            BEGIN
                SELECT RAISE(
                    ROLLBACK,
                    'hybrid edge V2 dispatch claim is immutable');
            END;
            """),
        (
            "trg_hybrid_edge_command_v2_dispatch_claims_delete_guard",
            """
            CREATE TRIGGER
                trg_hybrid_edge_command_v2_dispatch_claims_delete_guard
            BEFORE DELETE ON hybrid_edge_command_v2_dispatch_claims
            WHEN EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
                WHERE attempt.attempt_id = OLD.attempt_id
                  AND attempt.attempt_state IN (
                      'prepared',
                      'send_started',
                      'response_verified')
            )
            BEGIN
                SELECT RAISE(
                    ROLLBACK,
                    'active hybrid edge V2 dispatch claim cannot be deleted');
            END;
            """),
        (
            "trg_hybrid_edge_command_v2_dispatch_claims_validate_insert",
            """
            CREATE TRIGGER
                trg_hybrid_edge_command_v2_dispatch_claims_validate_insert
            BEFORE INSERT ON hybrid_edge_command_v2_dispatch_claims
            WHEN NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_dispatch_attempts AS attempt
                INNER JOIN hybrid_edge_command_v2_journal AS journal
                    ON journal.operation_id = attempt.operation_id
                WHERE attempt.attempt_id = NEW.attempt_id
                  AND attempt.operation_id = NEW.operation_id
                  AND attempt.attempt_state = 'prepared'
                  AND journal.transport_state = 'dispatching'
            )
            BEGIN
                SELECT RAISE(
                    ROLLBACK,
                    'hybrid edge V2 dispatch claim binding is invalid');
            END;
            """)
    ];

    /// <summary>
    /// Returns false without changing anything when the store is not eligible. Otherwise it runs
    /// ApplyCurrentSchemaAsync in its own transaction and returns that result. Any exception from
    /// the apply step, including cancellation, rolls the transaction back and is rethrown.
    /// </summary>
    internal static async Task<bool> TryApplyIfEligibleAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The eligibility queries run with no transaction assigned, so they have to happen before
        // BeginTransaction opens one on this connection.
        if (!await IsEligibleCurrentStoreAsync(connection, cancellationToken)
                .ConfigureAwait(false))
        {
            return false;
        }

        await using var transaction = connection.BeginTransaction();

        try
        {
            var changed = await ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);

            return changed;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the failure came from the
            // caller's token being cancelled.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);

            throw;
        }
    }

    /// <summary>
    /// Works inside a transaction it does not commit. Current table with no marker: writes the
    /// marker and returns true. Current table with one marker: validates only and returns false.
    /// Legacy table with no marker: rebuilds and returns true. A missing table, unknown table text,
    /// a legacy table with a marker, or two or more markers each throw InvalidDataException.
    /// </summary>
    internal static async Task<bool> ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        var tableSql = await ReadSchemaObjectSqlAsync(
                connection,
                transaction,
                "table",
                ClaimsTableName,
                cancellationToken)
            .ConfigureAwait(false);

        // This method does not depend on the eligibility check, so a missing table is reported as
        // an error rather than skipped.
        if (tableSql is null)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 dispatch-claims table is missing.");
        }

        var migrationCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);

        if (migrationCount > 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 claim-lifetime migration marker is ambiguous.");
        }

        if (SqlEquals(tableSql, CurrentClaimsTableSql))
        {
            if (migrationCount == 0)
            {
                // The marker is inserted before validation, because validation demands exactly one
                // marker row.
                await InsertMarkerAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);

                await ValidateCurrentSchemaAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);

                return true;
            }

            await ValidateCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            return false;
        }

        if (!SqlEquals(tableSql, LegacyClaimsTableSql))
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 dispatch-claims table is not an eligible claim-lifetime predecessor.");
        }

        // A marker next to a predecessor table means the recorded migration and the actual schema
        // disagree, so nothing is rebuilt.
        if (migrationCount != 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 claim-lifetime marker exists for a predecessor table.");
        }

        // Row count before the rebuild, compared afterwards to show that the copy back kept every
        // claim.
        var beforeCount = await CountClaimsAsync(
                connection,
                transaction,
                ClaimsTableName,
                cancellationToken)
            .ConfigureAwait(false);

        // SQLite's ALTER TABLE cannot change a CHECK constraint, so the table is rebuilt in one
        // batch. Rows go to a TEMP copy, and the old triggers, index and table are dropped; IF
        // EXISTS tolerates a predecessor that lacks any of them. The target table is then created
        // and refilled, and only after that are the index and triggers recreated. Recreating the
        // insert trigger after the refill keeps it from rejecting existing claims whose attempt is
        // no longer prepared. Rows accepted under the legacy definition already meet its tighter
        // 300000000 bound and otherwise identical CHECKs, so the refill passes.
        await ExecuteAsync(
                connection,
                transaction,
                $"""
                CREATE TEMP TABLE {ClaimsStagingTableName} AS
                SELECT operation_id,
                       attempt_id,
                       dispatcher_id,
                       claim_token_sha256,
                       claimed_at_utc,
                       expires_at_utc
                FROM {ClaimsTableName};

                DROP TRIGGER IF EXISTS
                    trg_hybrid_edge_command_v2_dispatch_claims_immutable;
                DROP TRIGGER IF EXISTS
                    trg_hybrid_edge_command_v2_dispatch_claims_delete_guard;
                DROP TRIGGER IF EXISTS
                    trg_hybrid_edge_command_v2_dispatch_claims_validate_insert;
                DROP INDEX IF EXISTS {ClaimsExpiryIndexName};
                DROP TABLE {ClaimsTableName};

                {CurrentClaimsTableSql}

                INSERT INTO {ClaimsTableName} (
                    operation_id,
                    attempt_id,
                    dispatcher_id,
                    claim_token_sha256,
                    claimed_at_utc,
                    expires_at_utc)
                SELECT operation_id,
                       attempt_id,
                       dispatcher_id,
                       claim_token_sha256,
                       claimed_at_utc,
                       expires_at_utc
                FROM {ClaimsStagingTableName};

                DROP TABLE {ClaimsStagingTableName};

                {ClaimsExpiryIndexSql}
                {ClaimTriggers[0].Sql}
                {ClaimTriggers[1].Sql}
                {ClaimTriggers[2].Sql}
                """,
                cancellationToken)
            .ConfigureAwait(false);

        var afterCount = await CountClaimsAsync(
                connection,
                transaction,
                ClaimsTableName,
                cancellationToken)
            .ConfigureAwait(false);

        // Throwing here leaves the rebuild uncommitted; TryApplyIfEligibleAsync then rolls the
        // whole batch back.
        if (beforeCount != afterCount)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 claim-lifetime migration did not preserve every claim row.");
        }

        await InsertMarkerAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        await ValidateCurrentSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// Requires schema_migrations, the claims table and local_node_metadata, plus the exact profile
    /// value and a claims table matching either known definition. Anything else yields false rather
    /// than an error, so other stores are left untouched.
    /// </summary>
    private static async Task<bool> IsEligibleCurrentStoreAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "schema_migrations", cancellationToken)
                .ConfigureAwait(false) ||
            !await TableExistsAsync(
                    connection,
                    ClaimsTableName,
                    cancellationToken)
                .ConfigureAwait(false) ||
            !await TableExistsAsync(
                    connection,
                    "local_node_metadata",
                    cancellationToken)
                .ConfigureAwait(false))
        {
            return false;
        }

        await using var profileCommand = connection.CreateCommand();
        profileCommand.CommandText =
            """
            SELECT value
            FROM local_node_metadata
            WHERE key = $key;
            """;
        profileCommand.Parameters.AddWithValue(
            "$key",
            CurrentOperationalProfileMetadataKey);
        var profileObject = await profileCommand
            .ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // The "as string" cast yields null for a missing row or a non-text value, and null never
        // equals the profile id, so both cases count as ineligible.
        if (!string.Equals(
                profileObject as string,
                CurrentOperationalProfileId,
                StringComparison.Ordinal))
        {
            return false;
        }

        var tableSql = await ReadSchemaObjectSqlAsync(
                connection,
                transaction: null,
                "table",
                ClaimsTableName,
                cancellationToken)
            .ConfigureAwait(false);

        return tableSql is not null &&
            (SqlEquals(tableSql, CurrentClaimsTableSql) ||
             SqlEquals(tableSql, LegacyClaimsTableSql));
    }

    /// <summary>
    /// Checks the end state: exactly one marker; the table, index and all three triggers textually
    /// equal to their constants; and no foreign-key violation anywhere in the database.
    /// </summary>
    private static async Task ValidateCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var migrationCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);

        if (migrationCount != 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 claim-lifetime migration marker is invalid.");
        }

        await ValidateSchemaObjectAsync(
                connection,
                transaction,
                "table",
                ClaimsTableName,
                CurrentClaimsTableSql,
                cancellationToken)
            .ConfigureAwait(false);

        await ValidateSchemaObjectAsync(
                connection,
                transaction,
                "index",
                ClaimsExpiryIndexName,
                ClaimsExpiryIndexSql,
                cancellationToken)
            .ConfigureAwait(false);

        foreach (var trigger in ClaimTriggers)
        {
            await ValidateSchemaObjectAsync(
                    connection,
                    transaction,
                    "trigger",
                    trigger.Name,
                    trigger.Sql,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        await using var foreignKeyCheck = connection.CreateCommand();
        foreignKeyCheck.Transaction = transaction;
        foreignKeyCheck.CommandText =
            "SELECT COUNT(*) FROM pragma_foreign_key_check;";

        var foreignKeyViolations = Convert.ToInt64(
            await foreignKeyCheck.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false));

        if (foreignKeyViolations != 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 claim-lifetime migration introduced foreign-key violations.");
        }
    }

    /// <summary>
    /// A missing object reads as null, which normalizes to an empty string and therefore fails the
    /// comparison with any non-empty expected text.
    /// </summary>
    private static async Task ValidateSchemaObjectAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string type,
        string name,
        string expectedSql,
        CancellationToken cancellationToken)
    {
        var actual = await ReadSchemaObjectSqlAsync(
                connection,
                transaction,
                type,
                name,
                cancellationToken)
            .ConfigureAwait(false);

        if (!SqlEquals(actual, expectedSql))
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 claim-lifetime schema object is invalid.");
        }
    }

    /// <summary>
    /// Returns the stored CREATE text, or null when no object of that type and name exists. The
    /// eligibility check passes a null transaction because it runs before one is opened.
    /// </summary>
    private static async Task<string?> ReadSchemaObjectSqlAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string type,
        string name,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT sql
            FROM sqlite_master
            WHERE type = $type AND name = $name;
            """;
        command.Parameters.AddWithValue("$type", type);
        command.Parameters.AddWithValue("$name", name);

        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);

        return value as string;
    }

    /// <summary>
    /// COUNT(*) always returns one row, so the value converts to 0, 1 or more; those counts drive
    /// the branches in ApplyCurrentSchemaAsync and the exact-one rule in validation.
    /// </summary>
    private static async Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT COUNT(*)
            FROM schema_migrations
            WHERE id = $migrationId;
            """;
        command.Parameters.AddWithValue("$migrationId", MigrationId);

        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);

        return Convert.ToInt64(value);
    }

    private static async Task InsertMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var marker = connection.CreateCommand();
        marker.Transaction = transaction;
        marker.CommandText =
            """
            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($migrationId, $appliedAtUtc);
            """;
        marker.Parameters.AddWithValue("$migrationId", MigrationId);
        // The "O" round-trip format of UtcNow writes the time with seven fraction digits and a
        // +00:00 offset.
        marker.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));

        var inserted = await marker.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);

        // Anything other than exactly one affected row is treated as a failure, so the surrounding
        // transaction is abandoned.
        if (inserted != 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 claim-lifetime migration marker was not written exactly once.");
        }
    }

    /// <summary>
    /// Table names cannot be bound as parameters, so the name is concatenated into the text; the
    /// calls in this class pass the claims-table constant.
    /// </summary>
    private static async Task<long> CountClaimsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM " + tableName + ";";

        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);

        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Runs with no transaction assigned, which suits the eligibility check before
    /// BeginTransaction. The EXISTS query yields 1 when the table is present and 0 otherwise.
    /// </summary>
    private static async Task<bool> TableExistsAsync(
        SqliteConnection connection,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT EXISTS (
                SELECT 1
                FROM sqlite_master
                WHERE type = 'table' AND name = $name);
            """;
        command.Parameters.AddWithValue("$name", tableName);

        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);

        return Convert.ToInt64(value) == 1;
    }

    /// <summary>
    /// The whole text runs as one command. Microsoft.Data.Sqlite executes each statement in turn,
    /// so a failing statement throws with the earlier ones still held in the uncommitted
    /// transaction.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;

        await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Compares definitions while ignoring all whitespace and trailing semicolons, but not letter
    /// case. For example, "CREATE INDEX i\n ON t (c);" and "CREATE INDEX i ON t(c)" both become
    /// "CREATEINDEXiONt(c)".
    /// </summary>
    private static bool SqlEquals(string? actual, string expected)
    {
        return string.Equals(
            NormalizeSql(actual),
            NormalizeSql(expected),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// sqlite_master keeps CREATE text without the closing semicolon that the constants carry,
    /// hence TrimEnd(';'). Null maps to an empty string, so a missing object never matches a
    /// non-empty definition.
    /// </summary>
    private static string NormalizeSql(string? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        var withoutWhitespace = new string(
            value.Where(character => !char.IsWhiteSpace(character)).ToArray());

        return withoutWhitespace.TrimEnd(';');
    }

    /// <summary>
    /// Predecessor definition, identical to the current table except for the lifetime cap:
    /// 300000000 units (30 seconds) instead of 3600000000 (360 seconds). That digit string occurs
    /// only once in CurrentClaimsTableSql, so only the cap changes. It is built from a const, so
    /// its place after the methods does not matter when they read it.
    /// </summary>
    private static readonly string LegacyClaimsTableSql =
        CurrentClaimsTableSql.Replace(
            "3600000000",
            "300000000",
            StringComparison.Ordinal);
}
