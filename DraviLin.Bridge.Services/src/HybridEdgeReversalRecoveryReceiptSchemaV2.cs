/*
 * Creates and attests the SQLite schema for reversal recovery receipts, one table and three
 * triggers from one script. EnsureAsync asks ReadValidatedNamesAsync first and runs the script in
 * the caller's transaction only when none of the objects exist. Attestation runs the same script
 * in a throwaway in-memory database and compares both catalogs from CatalogAsync, so an existing
 * schema matches exactly or throws InvalidDataException.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeReversalRecoveryReceiptSchemaV2
{
    internal const string TableName = "hybrid_edge_local_current_reversal_recovery_receipts_v2";
    internal const string Generation = "local-current-reversal-recovery-v2";

    /// <summary>
    /// source_sha256 must be 64 lowercase hex characters, since the GLOB rejects any other
    /// character; prior_retry_count is 1 or 3 and the requeued count one more; the legacy hash is
    /// absent for 1 and required for 3. The insert trigger aborts unless a quarantined
    /// local-current payment.reversed journal row matches every key field with no dispatch or ack
    /// state, and the other triggers block updates and deletes.
    /// </summary>
    private const string Sql = """
        CREATE TABLE hybrid_edge_local_current_reversal_recovery_receipts_v2 (
            operation_id TEXT PRIMARY KEY NOT NULL,
            generation TEXT NOT NULL CHECK(generation='local-current-reversal-recovery-v2'),
            business_id INTEGER NOT NULL CHECK(business_id>0), node_id TEXT NOT NULL,
            receipt_id TEXT NOT NULL UNIQUE, local_sequence INTEGER NOT NULL UNIQUE CHECK(local_sequence>0),
            source_sha256 TEXT NOT NULL CHECK(length(source_sha256)=64 AND source_sha256 NOT GLOB '*[^0-9a-f]*'),
            prior_retry_count INTEGER NOT NULL CHECK(prior_retry_count IN(1,3)),
            requeued_retry_count INTEGER NOT NULL CHECK(requeued_retry_count=prior_retry_count+1),
            legacy_transition_sha256 TEXT NULL CHECK(
                (prior_retry_count=1 AND legacy_transition_sha256 IS NULL) OR
                (prior_retry_count=3 AND legacy_transition_sha256 IS NOT NULL AND length(legacy_transition_sha256)=64 AND legacy_transition_sha256 NOT GLOB '*[^0-9a-f]*')),
            recovered_at_utc TEXT NOT NULL);
        CREATE TRIGGER trg_reversal_recovery_v2_insert BEFORE INSERT ON hybrid_edge_local_current_reversal_recovery_receipts_v2
        WHEN NOT EXISTS (SELECT 1 FROM hybrid_edge_command_v2_journal journal
            WHERE journal.operation_id=NEW.operation_id AND journal.business_id=NEW.business_id
              AND journal.node_id=NEW.node_id AND journal.receipt_id=NEW.receipt_id
              AND journal.local_sequence=NEW.local_sequence AND journal.retry_count=NEW.prior_retry_count
              AND journal.source_kind='local-current' AND journal.command_type='payment.reversed'
              AND journal.transport_state='quarantined' AND journal.last_error_code='local_current_reversal_result_mismatch'
              AND journal.source_dispatch_attempt_id IS NULL AND journal.source_dispatch_claim_token_sha256 IS NULL
              AND journal.source_dispatcher_id IS NULL AND journal.source_dispatch_expires_at_utc IS NULL
              AND journal.source_ack_response_blob IS NULL AND journal.acked_at_utc IS NULL)
        BEGIN SELECT RAISE(ABORT,'invalid reversal recovery receipt binding'); END;
        CREATE TRIGGER trg_reversal_recovery_v2_update BEFORE UPDATE ON hybrid_edge_local_current_reversal_recovery_receipts_v2
        BEGIN SELECT RAISE(ABORT,'immutable reversal recovery receipt'); END;
        CREATE TRIGGER trg_reversal_recovery_v2_delete BEFORE DELETE ON hybrid_edge_local_current_reversal_recovery_receipts_v2
        BEGIN SELECT RAISE(ABORT,'immutable reversal recovery receipt'); END;
        """;

    internal static async Task EnsureAsync(SqliteConnection connection, SqliteTransaction transaction, CancellationToken ct)
    {
        // A non-empty result means the schema exists and matched; a partial or altered schema
        // throws here, so nothing is created over it.
        if ((await ReadValidatedNamesAsync(connection, transaction, ct).ConfigureAwait(false)).Count != 0)
        {
            return;
        }
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    internal static async Task<IReadOnlySet<string>> ReadValidatedNamesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken ct)
    {
        var actual = await CatalogAsync(connection, transaction, ct).ConfigureAwait(false);
        // No matching objects means nothing exists yet, and the empty set tells EnsureAsync to
        // create them.
        if (actual.Count == 0) return new HashSet<string>(StringComparer.Ordinal);
        await using var reference = new SqliteConnection("Data Source=:memory:");
        await reference.OpenAsync(ct).ConfigureAwait(false);
        await using var create = reference.CreateCommand();
        create.CommandText = Sql;
        await create.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        var expected = await CatalogAsync(reference, null, ct).ConfigureAwait(false);
        // Entries compare as exact text, so any edit to Sql makes databases created before it fail
        // here; an extra object or missing trigger fails the count or key check.
        if (actual.Count != expected.Count
            || actual.Any(entry => !expected.TryGetValue(entry.Key, out var sql) || entry.Value != sql))
        {
            throw new InvalidDataException("The reversal recovery receipt schema is not attested.");
        }
        return actual.Keys.ToHashSet(StringComparer.Ordinal);
    }

    private static async Task<Dictionary<string, string>> CatalogAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Automatic indexes for the primary key and UNIQUE columns have no sql text, so the script
        // yields four entries. LIKE treats the underscore as any single character and ignores
        // ASCII case, so similarly named triggers elsewhere are caught too.
        command.CommandText = """
            SELECT type,name,tbl_name,sql FROM sqlite_schema WHERE sql IS NOT NULL
              AND (tbl_name=$table OR name LIKE 'trg_reversal_recovery_v2_%')
            ORDER BY type,name,tbl_name;
            """;
        command.Parameters.AddWithValue("$table", TableName);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var rows = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await rows.ReadAsync(ct).ConfigureAwait(false))
        {
            // Joining type, name, table and sql means an object of another kind or on another
            // table differs from the reference.
            result.Add(rows.GetString(1), string.Join('\n',
                rows.GetString(0), rows.GetString(1), rows.GetString(2), rows.GetString(3)));
        }
        return result;
    }
}
