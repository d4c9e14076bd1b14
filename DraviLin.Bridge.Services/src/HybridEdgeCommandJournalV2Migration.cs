/*
 * Installs or checks a set of SQLite command journal schema objects, with one row in
 * schema_migrations as the marker. ApplyAsync first checks a prerequisite schema, counts the
 * marker, and picks a path. If the aggregate-version-zero follow-up migration reports itself
 * applied, it needs the marker, runs that migration and then validates. A lone marker means
 * validate only. No marker and no required object in sqlite_master means create everything, insert
 * the marker and validate inside one immediate transaction; any other state throws. Validation
 * compares stored SQL after whitespace normalization, then checks column order and foreign keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Atomically installs the hybrid edge V2 durable command journal. Existing databases receive
/// the schema, marker, and activation proof in one SQLite immediate transaction.
/// </summary>
internal static partial class HybridEdgeCommandJournalV2Migration
{
    /// <summary>
    /// The id written to and counted in schema_migrations; every path requires exactly one row with
    /// this id once the journal is in place.
    /// </summary>
    internal const string MigrationId = "20260801_0040_hybrid_edge_command_v2_journal";

    /// <summary>
    /// Applies or validates the hybrid edge V2 command journal. The caller owns the connection,
    /// which also preserves Bridge's single SQLite writer process invariant.
    /// </summary>
    internal static async Task ApplyAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The prerequisite schema must be complete before anything here is read or created; if its
        // check throws, no marker is read and nothing is created.
        await LocalNodeEdgeBundleCacheMigration
            .ValidateCompleteGenerationSchemaAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        // Read outside any transaction; the count drives the branch choice below, where 1
        // validates, 0 may install and any other value is rejected.
        var markerCount = await ReadMarkerCountAsync(
            connection,
            transaction: null,
            cancellationToken).ConfigureAwait(false);

        var aggregateVersionZeroMigrationApplied =
            await HybridEdgeCommandJournalV2AggregateVersionZeroMigration
                .IsAppliedAsync(connection, cancellationToken)
                .ConfigureAwait(false);
        // When the follow-up migration is already applied, the journal must already be installed,
        // so a missing or duplicated marker is an error rather than a fresh install.
        if (aggregateVersionZeroMigrationApplied)
        {
            if (markerCount != 1)
            {
                throw new InvalidDataException(
                    "The hybrid edge V2 command journal marker is invalid.");
            }

            // The follow-up migration's ApplyAsync runs before validation; the tolerant matchers
            // below accept both the old and the version-zero CHECK shapes it may leave.
            await HybridEdgeCommandJournalV2AggregateVersionZeroMigration
                .ApplyAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            await ValidateAsync(connection, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (markerCount == 1)
        {
            await ValidateAsync(connection, cancellationToken).ConfigureAwait(false);
            return;
        }

        // With no marker, any object carrying one of the required names means a partial earlier
        // state, and a count above 1 is ambiguous; for example, markerCount 2 throws here before
        // any CREATE runs.
        if (markerCount != 0 || await HasAnySchemaArtifactAsync(connection, cancellationToken)
                .ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The hybrid edge V2 command journal migration is partial or ambiguous.");
        }

        // deferred: false starts an immediate transaction, taking the write lock up front so the
        // creates, the marker insert and validation commit together or not at all.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            await using (var create = connection.CreateCommand())
            {
                create.Transaction = transaction;
                // All required statements are joined into one command text and run in the array's
                // order, so that order is the order of creation.
                create.CommandText = string.Join(
                    Environment.NewLine,
                    HybridEdgeCommandJournalV2Schema.RequiredSchemaObjects.Select(
                        schemaObject => schemaObject.Sql));
                await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await using (var mark = connection.CreateCommand())
            {
                mark.Transaction = transaction;
                mark.CommandText = """
INSERT INTO schema_migrations (
    id,
    applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
                mark.Parameters.AddWithValue("$migrationId", MigrationId);
                // The round-trip "O" format stores the UTC time as ISO 8601 text.
                mark.Parameters.AddWithValue("$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
                // The insert must affect exactly one row; anything else throws, and the catch
                // rolls back the objects already created in this transaction.
                if (await mark.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The hybrid edge V2 command journal marker was not written exactly once.");
                }
            }

            // Validation uses the same transaction so it sees the uncommitted objects; any
            // mismatch throws and rolls back the whole install.
            await ValidateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps the rollback running even when the caller's token
            // caused the failure.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private static async Task ValidateAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            await ValidateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // The marker is checked again inside the transaction because the earlier count was read
        // outside it.
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException("The hybrid edge V2 command journal marker is invalid.");
        }

        var actual = await ReadSchemaArtifactsAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        var required = HybridEdgeCommandJournalV2Schema.RequiredSchemaObjects;
        // These two flags widen what counts as a match: with admission V3, the journal may carry
        // an expanded definition and a trailing column; with the retention schema, a replaced
        // delete guard is accepted.
        var admissionV3Installed = await HybridEdgeOperationAdmissionV3Migration
            .HasInstalledMarkerAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        var admissionRetentionOverrideInstalled =
            await HybridEdgeBridgeOperationRetentionSchema.HasExactInstalledSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
        // The query returns only objects with required names and rejects duplicates, so a count
        // mismatch means some object is absent; the loop below also checks each name on its own.
        if (actual.Count != required.Length)
        {
            throw new InvalidDataException(
                "The hybrid edge V2 schema definition contains an unexpected object.");
        }

        // Each required object must exist by name and pass SchemaMatches; the first one that fails
        // throws, with its name in the message.
        foreach (var (schemaName, sql) in required)
        {
            if (!actual.TryGetValue(schemaName, out var stored) ||
                !SchemaMatches(
                    (schemaName, sql),
                    stored,
                    admissionV3Installed,
                    admissionRetentionOverrideInstalled))
            {
                throw new InvalidDataException(
                    $"The hybrid edge V2 schema definition is invalid: {schemaName}.");
            }
        }

        // Column names are compared in declared order, so a renamed column or one added in another
        // position fails even when the CREATE text passed the tolerant checks above.
        await ValidateColumnsAsync(
            connection,
            transaction,
            "hybrid_edge_command_v2_journal",
            HybridEdgeCommandJournalV2Schema.JournalColumns,
            allowAdmissionV3Column: admissionV3Installed,
            cancellationToken).ConfigureAwait(false);
        await ValidateColumnsAsync(
            connection,
            transaction,
            "hybrid_edge_command_v2_bundle_pins",
            HybridEdgeCommandJournalV2Schema.PinColumns,
            allowAdmissionV3Column: false,
            cancellationToken).ConfigureAwait(false);
        await ValidateColumnsAsync(
            connection,
            transaction,
            "hybrid_edge_command_v2_dependencies",
            HybridEdgeCommandJournalV2Schema.DependencyColumns,
            allowAdmissionV3Column: false,
            cancellationToken).ConfigureAwait(false);
        await ValidateColumnsAsync(
            connection,
            transaction,
            "hybrid_edge_command_v2_aggregate_fences",
            HybridEdgeCommandJournalV2Schema.AggregateFenceColumns,
            allowAdmissionV3Column: false,
            cancellationToken).ConfigureAwait(false);

        // Each table is checked separately; a row returned for any of them aborts validation.
        foreach (var tableName in new[]
        {
            "hybrid_edge_command_v2_journal",
            "hybrid_edge_command_v2_bundle_pins",
            "hybrid_edge_command_v2_dependencies",
            "hybrid_edge_command_v2_aggregate_fences",
        })
        {
            await EnsureNoForeignKeyViolationAsync(connection, transaction, tableName, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// SQLite returns COUNT(*) as an integer value that Convert.ToInt32 narrows; a null transaction
    /// runs the command without one.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COUNT(*)
FROM schema_migrations
WHERE id = $migrationId;
""";
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        return Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    private static async Task<bool> HasAnySchemaArtifactAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var actual = await ReadSchemaArtifactsAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false);
        return actual.Count > 0;
    }

    /// <summary>
    /// Looks up only the required names in sqlite_master, binding one parameter per name, so three
    /// names produce "$schemaName0, $schemaName1, $schemaName2"; the result is keyed ordinally by
    /// name.
    /// </summary>
    private static async Task<Dictionary<string, StoredSchemaObject>> ReadSchemaArtifactsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        var schemaNames = HybridEdgeCommandJournalV2Schema.RequiredSchemaObjects
            .Select(schemaObject => schemaObject.Name)
            .ToArray();
        var parameterNames = schemaNames
            .Select((_, index) => $"$schemaName{index}")
            .ToArray();
        command.CommandText = $"""
SELECT name, type, sql
FROM sqlite_master
WHERE name IN ({string.Join(", ", parameterNames)});
""";
        for (var index = 0; index < schemaNames.Length; index++)
        {
            command.Parameters.AddWithValue(parameterNames[index], schemaNames[index]);
        }

        var result = new Dictionary<string, StoredSchemaObject>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = reader.GetString(0);
            // TryAdd fails when sqlite_master lists the same name twice, and that throws instead
            // of keeping either row.
            if (!result.TryAdd(name, new StoredSchemaObject(
                    reader.GetString(1),
                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2))))
            {
                throw new InvalidDataException("The hybrid edge V2 schema contains duplicate objects.");
            }
        }

        return result;
    }

    private static async Task ValidateColumnsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        IReadOnlyCollection<string> expectedColumns,
        bool allowAdmissionV3Column,
        CancellationToken cancellationToken)
    {
        if (tableName.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_'))
        {
            throw new InvalidDataException("The hybrid edge V2 schema table name is invalid.");
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA table_info(\"{tableName}\");";
        var actual = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column 1 of table_info is the column name, and the rows follow the table's declared
            // column order.
            actual.Add(reader.GetString(1));
        }

        // For example, expected [a, b] with admission V3 becomes [a, b,
        // operation_admission_state], so the extra column must come last.
        var expected = allowAdmissionV3Column
            ? expectedColumns.Concat(["operation_admission_state"])
            : expectedColumns;
        if (!actual.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "The hybrid edge V2 schema column definition is invalid.");
        }
    }

    private static async Task EnsureNoForeignKeyViolationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA foreign_key_check(\"{tableName}\");";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Any row at all reports a violation; a check that returns no rows passes.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The hybrid edge V2 schema has a foreign-key violation.");
        }
    }

    /// <summary>
    /// Collapses each whitespace run to one space, trims, drops trailing semicolons and unquotes
    /// two table names, so "CREATE TABLE \"hybrid_edge_command_v2_journal\" (\n  x INT\n);" becomes
    /// "CREATE TABLE hybrid_edge_command_v2_journal ( x INT )".
    /// </summary>
    private static string NormalizeSchemaSql(string value)
    {
        var normalized = Regex.Replace(value, @"\s+", " ").Trim().TrimEnd(';');
        return normalized
            .Replace(
                "\"hybrid_edge_command_v2_journal\"",
                "hybrid_edge_command_v2_journal",
                StringComparison.Ordinal)
            .Replace(
                "\"hybrid_edge_command_v2_aggregate_fences\"",
                "hybrid_edge_command_v2_aggregate_fences",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Three objects get dedicated compatibility checks; the retention override is consulted only
    /// for the others, and anything else needs exact equality after normalization.
    /// </summary>
    private static bool SchemaMatches(
        (string Name, string Sql) expected,
        StoredSchemaObject stored,
        bool admissionV3Installed,
        bool retentionOverrideInstalled)
    {
        if (string.Equals(
                expected.Name,
                "hybrid_edge_command_v2_journal",
                StringComparison.Ordinal))
        {
            return IsJournalTableCompatible(expected.Sql, stored, admissionV3Installed);
        }

        if (string.Equals(
                expected.Name,
                "hybrid_edge_command_v2_aggregate_fences",
                StringComparison.Ordinal))
        {
            return IsAggregateFenceTableCompatible(expected.Sql, stored);
        }

        if (string.Equals(
                expected.Name,
                "trg_hybrid_edge_command_v2_journal_validate_insert",
                StringComparison.Ordinal))
        {
            return IsJournalValidateInsertTriggerCompatible(expected.Sql, stored);
        }

        // The retention schema's own check decides from name, type and stored SQL whether a
        // replaced delete guard is acceptable.
        if (retentionOverrideInstalled &&
            HybridEdgeBridgeOperationRetentionSchema.IsCompatibleCommandJournalV2RetentionDeleteGuard(
                expected.Name,
                stored.Type,
                stored.Sql))
        {
            return true;
        }

        return string.Equals(
            NormalizeSchemaSql(stored.Sql),
            NormalizeSchemaSql(expected.Sql),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts the journal table in layers: exact normalized text, text with the version-zero CHECK
    /// rewritten to the old form, an admission V3 expansion, then a literal fragment check.
    /// </summary>
    private static bool IsJournalTableCompatible(
        string expectedSql,
        StoredSchemaObject stored,
        bool admissionV3Installed)
    {
        if (!string.Equals(
                stored.Type,
                "table",
                StringComparison.Ordinal))
        {
            return false;
        }

        // The second comparison rewrites a version-zero CHECK to "> 0", so a table stored with the
        // version-zero constraint still matches expected SQL written with the old one.
        if (string.Equals(
                NormalizeSchemaSql(stored.Sql),
                NormalizeSchemaSql(expectedSql),
                StringComparison.Ordinal) ||
            string.Equals(
                NormalizeAggregateVersionZeroJournalSql(stored.Sql),
                NormalizeSchemaSql(expectedSql),
                StringComparison.Ordinal))
        {
            return true;
        }

        if (admissionV3Installed &&
            HybridEdgeOperationAdmissionV3Migration.IsExactJournalTableExpansion(
                stored.Sql,
                expectedSql))
        {
            return true;
        }

        // Fallback: each fragment must appear literally in the normalized text, so its spacing
        // must match what NormalizeSchemaSql produces.
        var normalized = NormalizeSchemaSql(stored.Sql);
        if (!StartsWithCreateTable(
                normalized,
                "hybrid_edge_command_v2_journal") ||
            !normalized.Contains(
                "local_sequence INTEGER PRIMARY KEY AUTOINCREMENT",
                StringComparison.Ordinal) ||
            !normalized.Contains("operation_id TEXT NOT NULL UNIQUE", StringComparison.Ordinal) ||
            !normalized.Contains(
                "idempotency_key TEXT NOT NULL UNIQUE",
                StringComparison.Ordinal) ||
            !normalized.Contains(
                "transport_state TEXT NOT NULL DEFAULT 'pending'",
                StringComparison.Ordinal) ||
            !normalized.Contains(
                "FOREIGN KEY (predecessor_operation_id) REFERENCES hybrid_edge_command_v2_journal (operation_id)",
                StringComparison.Ordinal))
        {
            return false;
        }

        var hasOldConstraint = HasOldJournalAggregateVersionConstraint(normalized);
        var hasVersionZeroConstraint = HasVersionZeroJournalAggregateVersionConstraint(normalized);
        // Exactly one CHECK form must be present; neither means no version rule, and both at once
        // is rejected too.
        if (hasOldConstraint == hasVersionZeroConstraint)
        {
            return false;
        }

        var hasAdmissionState = normalized.Contains(
                "operation_admission_state TEXT NULL",
                StringComparison.Ordinal) &&
            normalized.Contains(
                "'legacy_no_proof_quarantined'",
                StringComparison.Ordinal) &&
            normalized.Contains("'admitted_v3'", StringComparison.Ordinal);
        // The admission column and its two state values must be present exactly when the admission
        // V3 marker is installed; with the marker but no column, this returns false, and the
        // reverse also fails.
        return admissionV3Installed == hasAdmissionState;
    }

    /// <summary>
    /// Uses the same exact and rewritten comparisons as the journal table, with no admission
    /// handling; the fallback accepts either fence CHECK form, or both.
    /// </summary>
    private static bool IsAggregateFenceTableCompatible(
        string expectedSql,
        StoredSchemaObject stored)
    {
        if (!string.Equals(
                stored.Type,
                "table",
                StringComparison.Ordinal))
        {
            return false;
        }

        if (string.Equals(
                NormalizeSchemaSql(stored.Sql),
                NormalizeSchemaSql(expectedSql),
                StringComparison.Ordinal) ||
            string.Equals(
                NormalizeAggregateVersionZeroJournalSql(stored.Sql),
                NormalizeSchemaSql(expectedSql),
                StringComparison.Ordinal))
        {
            return true;
        }

        var normalized = NormalizeSchemaSql(stored.Sql);
        return StartsWithCreateTable(
                normalized,
                "hybrid_edge_command_v2_aggregate_fences") &&
            normalized.Contains(
                "latest_operation_id TEXT NOT NULL UNIQUE",
                StringComparison.Ordinal) &&
            normalized.Contains(
                "PRIMARY KEY (business_id, aggregate_type, aggregate_id)",
                StringComparison.Ordinal) &&
            (HasOldFenceAggregateVersionConstraint(normalized) ||
                HasVersionZeroFenceAggregateVersionConstraint(normalized));
    }

    /// <summary>
    /// Expects normalized input: single spaces, the unquoted table name and an opening parenthesis
    /// right after it.
    /// </summary>
    private static bool StartsWithCreateTable(string sql, string tableName)
    {
        return sql.StartsWith($"CREATE TABLE {tableName} (", StringComparison.Ordinal);
    }

    /// <summary>
    /// Exact normalized text passes; otherwise every listed fragment must appear in the stored
    /// trigger. The fragments are written in the single-spaced form normalization produces, such as
    /// the space after "IN (".
    /// </summary>
    private static bool IsJournalValidateInsertTriggerCompatible(
        string expectedSql,
        StoredSchemaObject stored)
    {
        if (!string.Equals(
                stored.Type,
                "trigger",
                StringComparison.Ordinal))
        {
            return false;
        }

        var actual = NormalizeSchemaSql(stored.Sql);
        if (string.Equals(actual, NormalizeSchemaSql(expectedSql), StringComparison.Ordinal))
        {
            return true;
        }

        string[] requiredFragments =
        [
            "CREATE TRIGGER trg_hybrid_edge_command_v2_journal_validate_insert BEFORE INSERT ON hybrid_edge_command_v2_journal",
            "NEW.transport_state <> 'pending'",
            "'hybrid edge V2 journal intake must start pending'",
            "NEW.predecessor_operation_id IS NULL",
            "'hybrid edge V2 aggregate predecessor is required'",
            "NEW.predecessor_operation_id IS NOT NULL",
            "NEW.expected_aggregate_version = predecessor.expected_aggregate_version + 1",
            "'hybrid edge V2 aggregate predecessor is invalid'",
            "NEW.command_type IN ( 'order.created', 'customer.created', 'low-stock.acknowledgement')",
            "NEW.expected_aggregate_version <> 0",
            "NEW.command_type IN ( 'cash-shift.lifecycle', 'purchase-order.lifecycle')",
            "NEW.expected_aggregate_version < 0",
            "NEW.expected_aggregate_version >= 9223372036854775807",
            "NEW.command_type NOT IN ( 'order.created', 'customer.created', 'low-stock.acknowledgement', 'cash-shift.lifecycle', 'purchase-order.lifecycle')",
            "NEW.expected_aggregate_version <= 0",
            "'hybrid edge V2 aggregate version is invalid'",
        ];
        return requiredFragments.All(
            fragment => actual.Contains(fragment, StringComparison.Ordinal));
    }

    /// <summary>
    /// Normalizes, then rewrites both version-zero CHECKs to their old "&gt; 0" forms; for example,
    /// "CHECK (latest_expected_aggregate_version &gt;= 0)" becomes "CHECK
    /// (latest_expected_aggregate_version &gt; 0)".
    /// </summary>
    private static string NormalizeAggregateVersionZeroJournalSql(string sql)
    {
        var normalized = NormalizeSchemaSql(sql);
        normalized = VersionZeroJournalAggregateVersionConstraintRegex()
            .Replace(normalized, "CHECK (expected_aggregate_version > 0)");
        return VersionZeroFenceAggregateVersionConstraintRegex()
            .Replace(normalized, "CHECK (latest_expected_aggregate_version > 0)");
    }

    private static bool HasOldJournalAggregateVersionConstraint(string sql)
    {
        return OldJournalAggregateVersionConstraintRegex().IsMatch(sql);
    }

    private static bool HasVersionZeroJournalAggregateVersionConstraint(string sql)
    {
        return VersionZeroJournalAggregateVersionConstraintRegex().IsMatch(sql);
    }

    private static bool HasOldFenceAggregateVersionConstraint(string sql)
    {
        return OldFenceAggregateVersionConstraintRegex().IsMatch(sql);
    }

    private static bool HasVersionZeroFenceAggregateVersionConstraint(string sql)
    {
        return VersionZeroFenceAggregateVersionConstraintRegex().IsMatch(sql);
    }

    /// <summary>
    /// The old journal form requires a strictly positive version; whitespace between tokens may
    /// vary.
    /// </summary>
    [GeneratedRegex(@"CHECK\s*\(\s*expected_aggregate_version\s*>\s*0\s*\)", RegexOptions.CultureInvariant)]
    private static partial Regex OldJournalAggregateVersionConstraintRegex();

    /// <summary>
    /// Matches a CHECK of three ORed clauses: version 0 with 'order.created', version 0 with
    /// 'cash-shift.lifecycle', or a positive version with any command type other than
    /// 'order.created'.
    /// </summary>
    [GeneratedRegex(
        @"CHECK\s*\(\s*\(\s*command_type\s*=\s*'order\.created'\s+AND\s+expected_aggregate_version\s*=\s*0\s*\)\s+OR\s+\(\s*command_type\s*=\s*'cash-shift\.lifecycle'\s+AND\s+expected_aggregate_version\s*=\s*0\s*\)\s+OR\s+\(\s*command_type\s*<>\s*'order\.created'\s+AND\s+expected_aggregate_version\s*>\s*0\s*\)\s*\)",
        RegexOptions.CultureInvariant)]
    private static partial Regex VersionZeroJournalAggregateVersionConstraintRegex();

    /// <summary>
    /// The old fence form requires a strictly positive latest version.
    /// </summary>
    [GeneratedRegex(@"CHECK\s*\(\s*latest_expected_aggregate_version\s*>\s*0\s*\)", RegexOptions.CultureInvariant)]
    private static partial Regex OldFenceAggregateVersionConstraintRegex();

    /// <summary>
    /// The version-zero fence form also allows a latest version of 0.
    /// </summary>
    [GeneratedRegex(@"CHECK\s*\(\s*latest_expected_aggregate_version\s*>=\s*0\s*\)", RegexOptions.CultureInvariant)]
    private static partial Regex VersionZeroFenceAggregateVersionConstraintRegex();

    /// <summary>
    /// Type and SQL text from one sqlite_master row; the row's name is the dictionary key.
    /// </summary>
    private sealed record StoredSchemaObject(string Type, string Sql);
}
