/*
 * Upgrades the SQLite table hybrid_edge_command_v2_journal in place from one exact predecessor
 * definition to the current one, carrying over its rows and its AUTOINCREMENT sequence. Nothing
 * happens unless the stored table SQL matches the predecessor. When it does, foreign keys are
 * turned off, and one immediate transaction first checks the profile, the recorded schema
 * fingerprint, the fence triggers and foreign key integrity. It then rebuilds the table through a
 * temp snapshot and restores its dependents and sequence. The result must match the reference
 * fingerprint before the new fingerprint is stored and committed; two local helpers run SQL on the
 * passed connection with ct.
 */
using System.Buffers.Text;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Runs the journal upgrade only when the table exists and its stored SQL matches the
    /// predecessor definition; a missing or already current table leaves the database untouched.
    /// Any failed check throws InvalidDataException before commit, so the transaction is disposed
    /// without committing.
    /// </summary>
    private async Task PrepareHybridEdgeCommandV2JournalAsync(SqliteConnection connection, CancellationToken ct)
    {
        var journalTableSql = await QueryScalarAsync(
            "SELECT sql FROM sqlite_master WHERE type='table' AND name='hybrid_edge_command_v2_journal';",
            null) as string;
        // This first match is read outside any transaction and only decides whether to start the
        // upgrade; the same checks are repeated inside the transaction.
        if (journalTableSql is not null
            && NormalizeSchemaSql(journalTableSql) is var normalizedJournalTableSql
            && normalizedJournalTableSql
                == NormalizeSchemaSql(HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1.PrePurchaseDocumentJournalTableSql))
        {
            var foreignKeysEnabled = Convert.ToInt32(await QueryScalarAsync("PRAGMA foreign_keys;", null));
            await ExecuteSqlAsync("PRAGMA foreign_keys=OFF;", null);
            try
            {
                // Passing false requests a non-deferred (immediate) transaction, so the write lock
                // is taken before any of the checks below run.
                await using var transaction = connection.BeginTransaction(false);
                if (await ReadMetadataValueAsync(
                        connection,
                        transaction,
                        CurrentOperationalProfileMetadataKey,
                        ct)
                    != CurrentOperationalProfileId)
                {
                    throw new InvalidDataException("Purchase document journal predecessor profile is not current.");
                }
                // Read again under the transaction's lock, so the definitions checked are the ones
                // that are then rebuilt.
                journalTableSql = await QueryScalarAsync(
                    "SELECT sql FROM sqlite_master WHERE type='table' AND name='hybrid_edge_command_v2_journal';",
                    transaction) as string;
                var journalTriggerSql = await QueryScalarAsync(
                    "SELECT sql FROM sqlite_master WHERE type='trigger' AND name='trg_hybrid_edge_command_v2_journal_validate_insert';",
                    transaction) as string;
                if (journalTableSql is null
                    || journalTriggerSql is null
                    || NormalizeSchemaSql(journalTableSql)
                        != NormalizeSchemaSql(HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1.PrePurchaseDocumentJournalTableSql)
                    || NormalizeSchemaSql(journalTriggerSql)
                        != NormalizeSchemaSql(
                            HybridEdgePaymentBaselineFenceRebaseMigrationV1.PrePurchaseDocumentJournalValidateInsertTriggerSql))
                {
                    throw new InvalidDataException("Purchase document journal predecessor boundary is not exact.");
                }
                var currentSchemaFingerprint = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    ct);
                // The stored fingerprint must exist and equal a fresh computation, and there must
                // be no foreign key violations. Enforcement is off during the rebuild, so a clean
                // starting state is needed for the later zero-violation check to mean anything.
                if (string.IsNullOrWhiteSpace(currentSchemaFingerprint)
                    || currentSchemaFingerprint
                        != await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, ct)
                    || await ReadForeignKeyViolationCountAsync(connection, transaction, ct) != 0)
                {
                    throw new InvalidDataException("Purchase document journal predecessor is not attested.");
                }
                // The same name set is given to both fingerprint computations below, so the actual
                // and expected fingerprints are compared over the same objects; each fence trigger
                // name is added inside the loop.
                var journalObjectNames = new HashSet<string>(StringComparer.Ordinal)
                {
                    "hybrid_edge_command_v2_journal",
                    "trg_hybrid_edge_command_v2_journal_validate_insert",
                };
                var inheritedFenceTriggerRebases = new Dictionary<string, string>(StringComparer.Ordinal);
                var preservedOperationalGuards = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.OperationalFenceDescriptors;
                var previousCampaignTaxGuards =
                    HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousCampaignTaxFenceDescriptors;
                // The predecessor variant is the previous campaign-tax descriptor list with every
                // purchase-document.post descriptor removed.
                var predecessorPreservedOperationalGuards =
                    previousCampaignTaxGuards.Where(d => d.CommandType != "purchase-document.post").ToImmutableArray();
                // Each fence trigger must equal one of three generated variants. Only the
                // preserved variant stays as it is; for example, if the INSERT trigger matches
                // previousCampaignTaxSql, its name is mapped to preservedSql for rebasing, while
                // an UPDATE trigger already matching preservedSql adds nothing.
                foreach (var operation in new[] { "INSERT", "UPDATE" })
                {
                    var triggerName = $"trg_hybrid_edge_command_v2_fence_pins_{operation.ToLowerInvariant()}";
                    var preservedSql = HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .CreateFenceGuardSqlForDescriptors(operation, preservedOperationalGuards, true);
                    var predecessorPreservedSql = HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .CreateFenceGuardSqlForDescriptors(operation, predecessorPreservedOperationalGuards, true);
                    var previousCampaignTaxSql = HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .CreateFenceGuardSqlForDescriptors(operation, previousCampaignTaxGuards, true);
                    var actualTriggerSql = await QueryScalarAsync(
                        $"SELECT sql FROM sqlite_master WHERE type='trigger' AND name='{triggerName}';",
                        transaction) as string;
                    if (actualTriggerSql is null
                        || (NormalizeSchemaSql(actualTriggerSql) != NormalizeSchemaSql(preservedSql)
                            && NormalizeSchemaSql(actualTriggerSql) != NormalizeSchemaSql(predecessorPreservedSql)
                            && NormalizeSchemaSql(actualTriggerSql) != NormalizeSchemaSql(previousCampaignTaxSql)))
                    {
                        throw new InvalidDataException(
                            "Purchase document predecessor descriptor fence is not exact.");
                    }
                    if (NormalizeSchemaSql(actualTriggerSql) != NormalizeSchemaSql(preservedSql))
                    {
                        inheritedFenceTriggerRebases.Add(triggerName, preservedSql);
                    }
                    journalObjectNames.Add(triggerName);
                }
                var currentOperationalSchemaFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection, transaction, ct, journalObjectNames);
                // If the schema matches neither the reference nor the cash movement carry
                // predecessor, the upgrade stops. A match with the carry predecessor only sets the
                // flag that runs that migration after the rebuild.
                var cashCarryUpgradeRequired = false;
                if (currentOperationalSchemaFingerprint
                    != await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(ct, journalObjectNames))
                {
                    if (currentOperationalSchemaFingerprint
                        != await ComputeCashMovementCarryPredecessorFingerprintAsync(ct, journalObjectNames, false))
                    {
                        throw new InvalidDataException(
                            "Purchase document journal differs outside its version boundary.");
                    }
                    cashCarryUpgradeRequired = true;
                }
                // Indexes and triggers are read before the drop because DROP TABLE removes them
                // with the table. Rows with null sql, such as automatic indexes, are skipped, and
                // ordering by type recreates indexes before triggers.
                var dependentSql = new List<(string ObjectName, string Sql)>();
                var dependentCommand = connection.CreateCommand();
                await using (dependentCommand)
                {
                    dependentCommand.Transaction = transaction;
                    dependentCommand.CommandText =
                        "SELECT name,sql FROM sqlite_master WHERE tbl_name='hybrid_edge_command_v2_journal' AND type IN ('index','trigger') AND sql IS NOT NULL ORDER BY type,name;";
                    await using var reader = await dependentCommand.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        dependentSql.Add((reader.GetString(0), reader.GetString(1)));
                    }
                }
                // Saved before the drop because SQLite deletes a dropped AUTOINCREMENT table's
                // sqlite_sequence row. A table that never received a row has no entry, giving
                // null.
                var sequence = await QueryScalarAsync(
                    "SELECT seq FROM sqlite_sequence WHERE name='hybrid_edge_command_v2_journal';",
                    transaction);
                // A temp table copies the rows only, without constraints or triggers.
                await ExecuteSqlAsync(
                    "CREATE TEMP TABLE purchase_document_version_journal_snapshot AS SELECT * FROM hybrid_edge_command_v2_journal;",
                    transaction);
                await ExecuteSqlAsync("DROP TABLE hybrid_edge_command_v2_journal;", transaction);
                await ExecuteSqlAsync(
                    HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1.CurrentJournalTableSql,
                    transaction);
                // The refill relies on the current definition keeping the snapshot's column order.
                // No journal trigger exists yet, so none runs on the copied rows.
                await ExecuteSqlAsync(
                    "INSERT INTO hybrid_edge_command_v2_journal SELECT * FROM purchase_document_version_journal_snapshot;",
                    transaction);
                var originalRowCount = Convert.ToInt64(await QueryScalarAsync(
                    "SELECT COUNT(*) FROM hybrid_edge_command_v2_journal;",
                    transaction));
                // Equal counts plus an empty EXCEPT in both directions show the rebuilt table
                // holds the same rows as the snapshot. EXCEPT alone would ignore repeated rows,
                // which the counts cover.
                if (originalRowCount != Convert.ToInt64(await QueryScalarAsync(
                        "SELECT COUNT(*) FROM purchase_document_version_journal_snapshot;",
                        transaction))
                    || Convert.ToInt64(await QueryScalarAsync(
                        "SELECT COUNT(*) FROM (SELECT * FROM hybrid_edge_command_v2_journal EXCEPT SELECT * FROM purchase_document_version_journal_snapshot);",
                        transaction)) != 0
                    || Convert.ToInt64(await QueryScalarAsync(
                        "SELECT COUNT(*) FROM (SELECT * FROM purchase_document_version_journal_snapshot EXCEPT SELECT * FROM hybrid_edge_command_v2_journal);",
                        transaction)) != 0)
                {
                    throw new InvalidDataException("Purchase document upgrade changed journal evidence.");
                }
                // The refill sets the sequence to the highest copied id, which can be below the
                // saved value. For example, with a saved seq of 120 and highest surviving id 97,
                // the row would read 97; deleting it and inserting 120 keeps ids from being
                // reused.
                await ExecuteSqlAsync(
                    "DELETE FROM sqlite_sequence WHERE name='hybrid_edge_command_v2_journal';",
                    transaction);
                if (sequence is not null && sequence is not DBNull)
                {
                    await using var sequenceCommand = connection.CreateCommand();
                    sequenceCommand.Transaction = transaction;
                    sequenceCommand.CommandText =
                        "INSERT INTO sqlite_sequence(name,seq) VALUES ('hybrid_edge_command_v2_journal',$seq);";
                    sequenceCommand.Parameters.AddWithValue("$seq", sequence);
                    await sequenceCommand.ExecuteNonQueryAsync(ct);
                }
                // Dependents are recreated from their captured SQL, except the insert validation
                // trigger, which is replaced by its current definition.
                foreach (var dependent in dependentSql)
                {
                    await ExecuteSqlAsync(
                        dependent.ObjectName == "trg_hybrid_edge_command_v2_journal_validate_insert"
                            ? HybridEdgePaymentBaselineFenceRebaseMigrationV1.JournalValidateInsertTriggerSql
                            : dependent.Sql,
                        transaction);
                }
                // Rebased fence triggers were first recreated from their old SQL in the previous
                // loop, so each is dropped and rebuilt from the preserved variant in one statement
                // batch.
                foreach (var inheritedFenceTriggerRebase in inheritedFenceTriggerRebases)
                {
                    await ExecuteSqlAsync(
                        "DROP TRIGGER " + inheritedFenceTriggerRebase.Key + ";\n" + inheritedFenceTriggerRebase.Value,
                        transaction);
                }
                await ExecuteSqlAsync("DROP TABLE purchase_document_version_journal_snapshot;", transaction);
                // The carry migration runs in the same transaction, after the journal rebuild, so
                // it commits or rolls back with it.
                if (cashCarryUpgradeRequired)
                {
                    await HybridEdgeCashMovementCarryMigration.ApplyAsync(
                        connection, transaction, ct).ConfigureAwait(false);
                }
                var newSchemaFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    ct);
                // The final fingerprint is compared with no excluded names, so every object,
                // including the rebuilt journal, must match the reference. object.Equals treats
                // two nulls as equal, which covers a table that never had a sequence row.
                if (newSchemaFingerprint != await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(ct)
                    || await ReadForeignKeyViolationCountAsync(connection, transaction, ct) != 0
                    || !object.Equals(
                        sequence,
                        await QueryScalarAsync(
                            "SELECT seq FROM sqlite_sequence WHERE name='hybrid_edge_command_v2_journal';",
                            transaction)))
                {
                    throw new InvalidDataException(
                        "Purchase document journal upgrade did not preserve the current schema and sequence.");
                }
                // Exactly one metadata row must change; zero or several affected rows stop the
                // upgrade before commit.
                await using (var schemaMetadata = connection.CreateCommand())
                {
                    schemaMetadata.Transaction = transaction;
                    schemaMetadata.CommandText =
                        "UPDATE local_node_metadata SET value=$value,updated_at_utc=$time WHERE key=$key;";
                    schemaMetadata.Parameters.AddWithValue("$value", newSchemaFingerprint);
                    schemaMetadata.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToString("O"));
                    schemaMetadata.Parameters.AddWithValue("$key", CurrentOperationalSchemaFingerprintMetadataKey);
                    if (await schemaMetadata.ExecuteNonQueryAsync(ct) != 1)
                    {
                        throw new InvalidDataException(
                            "Purchase document journal attestation update was ambiguous.");
                    }
                    // Commit happens only after the attestation update; a throw from any earlier
                    // step leaves the transaction to roll back on disposal.
                    await transaction.CommitAsync(ct);
                    _logger.LogInformation(
                        "Purchase document initial-version journal boundary upgraded; cash carry upgraded: {CashCarryUpgraded}; all journal evidence and sequence preserved.",
                        cashCarryUpgradeRequired);
                }
            }
            finally
            {
                // Foreign keys are turned back on only if they were on at the start.
                // CancellationToken.None keeps a cancelled ct from skipping this step.
                if (foreignKeysEnabled != 0)
                {
                    await ExecuteSqlAsync("PRAGMA foreign_keys=ON;", null, CancellationToken.None);
                }
            }
        }

        // Returns the first column of the first row, or null when the query yields no row; a null
        // transaction runs the statement outside any transaction.
        async Task<object?> QueryScalarAsync(string sql, SqliteTransaction? transaction)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            return await command.ExecuteScalarAsync(ct);
        }

        // An explicit token overrides ct, which lets the cleanup in finally run even after
        // cancellation.
        async Task ExecuteSqlAsync(string sql, SqliteTransaction? transaction, CancellationToken? cancellationToken = null)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync(cancellationToken ?? ct);
        }
    }
}
