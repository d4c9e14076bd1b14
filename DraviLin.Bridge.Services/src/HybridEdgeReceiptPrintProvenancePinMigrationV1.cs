/*
 * Replaces the SQLite BEFORE INSERT trigger on the bundle-pins table and records the change as one
 * schema_migrations row, all inside a transaction the caller supplies and must commit or roll
 * back. The new trigger still requires a matching journal row and a verified cache manifest for
 * the exact generation. It also admits pins whose scope differs from a receipt-print V2 journal
 * row, as long as every pin for that operation shares one scope. ApplyAttestedUpgradeAsync checks
 * the frozen SQL, the absent marker, the prerequisite fence migration and the stored predecessor
 * digest, then rewrites the trigger and inserts the marker. It finishes by running
 * ValidateAppliedAsync over the result, and any mismatch throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A pure trigger predecessor repair for the receipt-print Core-owned
/// execution/provenance contract. It changes no cash,
/// payment, table, cache, or receipt payload values.
/// </summary>
internal static class HybridEdgeReceiptPrintProvenancePinMigrationV1
{
    internal const string MigrationId =
        "20260829_0118_receipt_print_provenance_pin_v1";
    internal const string TriggerName =
        "trg_hybrid_edge_command_v2_pins_validate";
    private const string PinsTableName =
        "hybrid_edge_command_v2_bundle_pins";
    /// <summary>
    /// Canonical digest the stored trigger must have before the upgrade, as computed by
    /// ComputeCanonicalTriggerSha256.
    /// </summary>
    private const string ExactPredecessorTriggerSha256 =
        "8e1cb1c12546f4da45f4e46d377f7f67d2321404e383f950bfc4d8eb457d0ff9";
    /// <summary>
    /// Canonical digest of CurrentTriggerSql; ValidateAppliedAsync requires the stored trigger to
    /// hash to this.
    /// </summary>
    private const string ExactCurrentTriggerSha256 =
        "4197a4a1882f9a38186f09b86a2613ef96a0b40746b837711c9a380a13422ba4";

    /// <summary>
    /// The first check passes if the journal row's scope fields equal the pin's, or if the row is a
    /// receipt print of contract 2 under the named engine. For such a receipt print, it also
    /// rejects the pin when an earlier pin for the same operation has a different scope. Example:
    /// the journal says device B, the first pin with device A is accepted, and a second pin with
    /// device C is rejected. RAISE(ROLLBACK) aborts the insert.
    /// </summary>
    internal const string CurrentTriggerSql = """
CREATE TRIGGER trg_hybrid_edge_command_v2_pins_validate
BEFORE INSERT ON hybrid_edge_command_v2_bundle_pins
BEGIN
    SELECT CASE
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.operation_id = NEW.operation_id
              AND journal.business_id = NEW.business_id
              AND journal.branch_id IS NULL
              AND journal.node_id = NEW.node_id
              AND (
                  (journal.user_scope_sha256 =
                       NEW.user_scope_sha256
                   AND journal.role_version = NEW.role_version
                   AND journal.device_id = NEW.device_id)
                  OR
                  (journal.command_type =
                       'receipt.print-requested'
                   AND journal.command_contract_version = 2
                   AND journal.engine_version =
                       'pos-receipt-print-kernel-v1'))
              AND (
                  NOT (
                      journal.command_type =
                          'receipt.print-requested'
                      AND journal.command_contract_version = 2
                      AND journal.engine_version =
                          'pos-receipt-print-kernel-v1')
                  OR NOT EXISTS (
                       SELECT 1
                       FROM hybrid_edge_command_v2_bundle_pins AS
                           peer_pin
                       WHERE peer_pin.operation_id = NEW.operation_id
                         AND (
                             peer_pin.user_scope_sha256 <>
                                 NEW.user_scope_sha256
                             OR peer_pin.role_version <>
                                 NEW.role_version
                             OR peer_pin.device_id <>
                                 NEW.device_id))))
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 pin scope does not match its command or provenance')
    END;
    SELECT CASE
        WHEN NOT EXISTS (
            SELECT 1
            FROM edge_cache_manifests AS manifest
            WHERE manifest.bundle_type = NEW.bundle_type
              AND manifest.business_id = NEW.business_id
              AND manifest.branch_id = NEW.cache_branch_id
              AND manifest.user_scope_sha256 =
                  NEW.user_scope_sha256
              AND manifest.role_version = NEW.role_version
              AND manifest.node_id = NEW.node_id
              AND manifest.device_id = NEW.device_id
              AND manifest.generation_id = NEW.generation_id
              AND manifest.snapshot_version =
                  NEW.snapshot_version
              AND manifest.payload_sha256 = NEW.payload_sha256
              AND manifest.integrity_state = 'verified')
        THEN RAISE(
            ROLLBACK,
            'hybrid edge V2 pin requires a verified exact generation')
    END;
END;
""";

    /// <summary>
    /// The id literal must stay equal to MigrationId, because ReadMarkerCountAsync counts rows by
    /// MigrationId. The timestamp is ISO 8601 UTC with fractional seconds.
    /// </summary>
    internal static string CurrentMarkerSql => """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES (
    '20260829_0118_receipt_print_provenance_pin_v1',
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""";

    /// <summary>
    /// Ordinal comparison makes membership exact and case-sensitive.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            TriggerName
        };

    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds =
        new HashSet<string>(StringComparer.Ordinal) { MigrationId };

    internal static async Task ApplyAttestedUpgradeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Fails before any database access if the embedded SQL constants no longer match their
        // frozen digests.
        ValidateFrozenDefinition();
        // A marker that is already present makes this throw rather than skip, so the upgrade runs
        // at most once per database.
        if (await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) != 0)
        {
            throw Invalid();
        }

        // The receipt-print contract V2 fence migration must already be applied and valid.
        await HybridEdgeReceiptPrintContractV2FenceMigrationV1
            .ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Only the exact predecessor definition is accepted; an already-current trigger or any
        // other text throws here.
        var predecessorDigest = ComputeCanonicalTriggerSha256(
            await ReadStoredTriggerSqlAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false));
        if (!string.Equals(
                predecessorDigest,
                ExactPredecessorTriggerSha256,
                StringComparison.Ordinal))
        {
            throw Invalid();
        }

        await using var trigger = connection.CreateCommand();
        trigger.Transaction = transaction;
        // The CREATE would fail while a trigger of the same name exists, so the drop runs first in
        // the same command and transaction.
        trigger.CommandText = """
DROP TRIGGER IF EXISTS trg_hybrid_edge_command_v2_pins_validate;
""" + "\n" + CurrentTriggerSql;
        await trigger.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);

        await using var marker = connection.CreateCommand();
        marker.Transaction = transaction;
        marker.CommandText = CurrentMarkerSql;
        // Exactly one inserted row is accepted as success.
        if (await marker.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw Invalid();
        }
        // Re-reads the marker and trigger, so the written state must hash to the current digest
        // and pass the evidence check before returning.
        await ValidateAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Returns true only for exactly one marker row; zero or several rows both give false.
        return await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false) == 1;
    }

    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ValidateFrozenDefinition();
        // Requires exactly one marker and the prerequisite fence migration; either condition
        // failing throws.
        if (await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) != 1 ||
            !await HybridEdgeReceiptPrintContractV2FenceMigrationV1
                .IsAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false))
        {
            throw Invalid();
        }

        var digest = ComputeCanonicalTriggerSha256(
            await ReadStoredTriggerSqlAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false));
        if (!string.Equals(
                digest,
                ExactCurrentTriggerSha256,
                StringComparison.Ordinal))
        {
            throw Invalid();
        }
        // Delegates the check of existing pin evidence, passing the current receipt-print fence
        // descriptors, the terminal legacy descriptors, and the flag that allows historical
        // generic pin provenance for receipt V2.
        await HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
            .EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
                connection,
                transaction,
                HybridEdgeReceiptPrintContractV2FenceMigrationV1
                    .CurrentFenceDescriptors,
                HybridEdgeOrderKernelEngineFenceMigrationV1
                    .TerminalLegacyFenceDescriptors,
                allowReceiptV2HistoricalGenericPinProvenance: true,
                cancellationToken)
            .ConfigureAwait(false);
    }

    internal static void ValidateFrozenDefinition()
    {
        HybridEdgeReceiptPrintContractV2FenceMigrationV1
            .ValidateFrozenDefinition();
        // Hashes the historical trigger text held by the schema class, so the predecessor constant
        // here and that text cannot drift apart unnoticed.
        var predecessor = ComputeCanonicalTriggerSha256(HybridEdgeCommandJournalV2Schema.HistoricalPinsValidateTriggerSql);
        var current = ComputeCanonicalTriggerSha256(CurrentTriggerSql);
        if (!string.Equals(
                predecessor,
                ExactPredecessorTriggerSha256,
                StringComparison.Ordinal) ||
            !string.Equals(
                current,
                ExactCurrentTriggerSha256,
                StringComparison.Ordinal))
        {
            // Uses its own message so that a bad embedded definition is distinguishable from a bad
            // database state.
            throw new InvalidDataException(
                "The frozen receipt-print provenance-pin trigger digest " +
                "is invalid.");
        }
    }

    private static string ComputeCanonicalTriggerSha256(string sql)
    {
        // Trims whitespace and then every trailing semicolon. For example, "...END;\n" becomes
        // "...END", so the embedded constant and the schema's stored text can hash alike.
        var normalized = sql.Trim().TrimEnd(';');
        // Prefixing the object kind, trigger name and table name ties the digest to this exact
        // trigger and table, not only to the SQL body.
        var definition =
            "trigger\n" +
            $"{TriggerName}\n" +
            $"{PinsTableName}\n" +
            $"{normalized}\n";
        // Convert.ToHexString yields uppercase, so lowering is needed to match the lowercase
        // digest constants.
        return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(definition)))
            .ToLowerInvariant();
    }

    private static async Task<string> ReadStoredTriggerSqlAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Filtering on both name and tbl_name means a trigger of this name on another table counts
        // as absent.
        command.CommandText =
            "SELECT sql FROM sqlite_schema " +
            "WHERE type = 'trigger' " +
            "AND name = $name " +
            "AND tbl_name = $tableName;";
        command.Parameters.AddWithValue("$name", TriggerName);
        command.Parameters.AddWithValue("$tableName", PinsTableName);
        // A missing row gives null and a NULL sql column fails the string cast; both throw.
        return await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) as string ??
            throw Invalid();
    }

    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COUNT(*) FROM schema_migrations WHERE id = $id;
""";
        command.Parameters.AddWithValue("$id", MigrationId);
        // COUNT(*) comes back as a 64-bit value, so it is converted to int.
        return Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false));
    }

    /// <summary>
    /// One shared message for every database-state failure of this migration.
    /// </summary>
    private static InvalidDataException Invalid()
        => new(
            "The receipt-print provenance-pin migration is invalid.");
}
