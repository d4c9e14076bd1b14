/*
 * Builds the fence-table update trigger by splicing an extra allowed case into the baseline
 * trigger text from HybridEdgePaymentBaselineFenceRebaseMigrationV1. It installs that trigger by
 * drop-and-recreate together with a migration marker. It also checks whether the installed state
 * matches. The added case lets an order fence advance to a newer acknowledged journal head whose
 * claim was released and whose overlay was discarded. ValidateInstalledAsync compares stored
 * trigger text with TriggerSql. It also accepts the receipt-print continuation migration's
 * validation, and it separates absent, installed and inconsistent states.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Replaces the aggregate-fence trigger with a canonical clean-FIFO rebase.
/// </summary>
internal static class HybridEdgeCorrectedOrderFenceMigrationV1
{
    internal const string MigrationId =
        "20261009_0127_corrected_order_fence_v1";

    internal const string TriggerName =
        "trg_hybrid_edge_command_v2_fences_validate_update";

    /// <summary>
    /// Computed once when the type initializes. An InvalidDataException from CreateTriggerSql would
    /// therefore surface wrapped in a TypeInitializationException on first use of the class.
    /// </summary>
    internal static readonly string TriggerSql = CreateTriggerSql();

    /// <summary>
    /// Allowed only for order fences whose sequence and expected version both strictly increase.
    /// Both the old and new journal heads must be acked. The new head must not be a print request
    /// and must carry a response hash and ack time. Its parent must be on the same aggregate at or
    /// before the old sequence, with a lower version and an aggregate_fifo dependency. The new head
    /// must be the highest non-rejected, non-acked-print sequence for the aggregate. It also needs
    /// a released ordinal-0 claim stepping the version by one, matched by a discarded overlay.
    /// Branch matching uses IS, so two NULL branches match.
    /// </summary>
    private const string CorrectedForwardConditionSql =
        """
        NEW.aggregate_type = 'order'
        AND NEW.latest_local_sequence > OLD.latest_local_sequence
        AND NEW.latest_expected_aggregate_version > OLD.latest_expected_aggregate_version
        AND EXISTS (
            SELECT 1 FROM hybrid_edge_command_v2_journal AS journal
            JOIN hybrid_edge_command_v2_journal AS old_head
              ON old_head.operation_id = OLD.latest_operation_id
             AND old_head.local_sequence = OLD.latest_local_sequence
             AND old_head.expected_aggregate_version = OLD.latest_expected_aggregate_version
             AND old_head.business_id = journal.business_id
             AND old_head.node_id = journal.node_id
             AND old_head.branch_id IS journal.branch_id
             AND old_head.aggregate_type = journal.aggregate_type
             AND old_head.aggregate_id = journal.aggregate_id
            JOIN hybrid_edge_command_v2_journal AS parent
              ON parent.operation_id = journal.predecessor_operation_id
             AND parent.business_id = journal.business_id
             AND parent.node_id = journal.node_id
             AND parent.branch_id IS journal.branch_id
             AND parent.aggregate_type = journal.aggregate_type
             AND parent.aggregate_id = journal.aggregate_id
             AND parent.local_sequence <= OLD.latest_local_sequence
             AND parent.expected_aggregate_version < journal.expected_aggregate_version
            JOIN hybrid_edge_command_v2_dependencies AS dependency
              ON dependency.operation_id = journal.operation_id
             AND dependency.prerequisite_operation_id = parent.operation_id
             AND dependency.dependency_kind = 'aggregate_fifo'
            WHERE journal.operation_id = NEW.latest_operation_id
              AND journal.local_sequence = NEW.latest_local_sequence
              AND journal.business_id = NEW.business_id
              AND journal.aggregate_type = NEW.aggregate_type
              AND journal.aggregate_id = NEW.aggregate_id
              AND journal.expected_aggregate_version = NEW.latest_expected_aggregate_version
              AND journal.transport_state = 'acked'
              AND journal.command_type <> 'receipt.print-requested'
              AND journal.response_sha256 IS NOT NULL
              AND journal.acked_at_utc IS NOT NULL
              AND old_head.transport_state = 'acked'
              AND journal.local_sequence = (
                  SELECT MAX(latest.local_sequence)
                  FROM hybrid_edge_command_v2_journal AS latest
                  WHERE latest.business_id = NEW.business_id
                    AND latest.aggregate_type = NEW.aggregate_type
                    AND latest.aggregate_id = NEW.aggregate_id
                    AND latest.transport_state NOT IN ('rejected', 'dependency_rejected')
                    AND NOT (latest.command_type = 'receipt.print-requested'
                             AND latest.transport_state = 'acked'))
              AND EXISTS (
                  SELECT 1 FROM hybrid_edge_command_v2_aggregate_claims AS claim
                  JOIN hybrid_edge_aggregate_overlays AS overlay
                    ON overlay.operation_id = claim.operation_id
                   AND overlay.aggregate_type = claim.aggregate_type
                   AND overlay.aggregate_id = claim.aggregate_id
                  WHERE claim.operation_id = journal.operation_id
                    AND claim.business_id = journal.business_id
                    AND claim.node_id = journal.node_id
                    AND claim.aggregate_type = journal.aggregate_type
                    AND claim.aggregate_id = journal.aggregate_id
                    AND claim.claim_ordinal = 0
                    AND claim.previous_aggregate_version = journal.expected_aggregate_version
                    AND claim.resulting_aggregate_version = journal.expected_aggregate_version + 1
                    AND claim.claim_state = 'released'
                    AND claim.released_at_utc < journal.acked_at_utc
                    AND overlay.state = 'discarded'
                    AND overlay.updated_at_utc = claim.released_at_utc
                    AND overlay.business_id = journal.business_id
                    AND overlay.node_id = journal.node_id
                    AND overlay.local_sequence = journal.local_sequence
                    AND overlay.receipt_id = journal.receipt_id
                    AND overlay.command_sha256 = journal.command_sha256
                    AND overlay.result_sha256 = journal.deterministic_result_hash))
        """;

    private static string CreateTriggerSql()
    {
        string baseline =
            HybridEdgePaymentBaselineFenceRebaseMigrationV1
                .AggregateFenceUpdateTriggerSql;
        // Anchors on the existing guard that rejects a backward sequence move.
        int start = baseline.IndexOf(
            "NEW.latest_local_sequence < OLD.latest_local_sequence",
            StringComparison.Ordinal);
        // Searches backward from the anchor for the nearest preceding OR, which is the start of
        // the disjunct holding the guard.
        int insertion = baseline.LastIndexOf("OR", start, StringComparison.Ordinal);
        // Throws when no OR precedes the anchor, meaning the baseline text no longer has the
        // expected shape.
        if (start < 0 || insertion < 0)
            throw new InvalidDataException(
                "The corrected order fence predecessor guard changed.");
        // The new case goes just before that OR. For example, "... OR NEW.latest_local_sequence <
        // ..." becomes "... OR (corrected condition) OR NEW.latest_local_sequence < ...", so it is
        // one more alternative that passes the update.
        return baseline.Insert(insertion, $"OR (\n{CorrectedForwardConditionSql}\n)\n");
    }

    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // One command drops whatever trigger holds this name, creates the spliced trigger and
        // writes the marker, all in the caller's transaction. Rerunning therefore reinstalls the
        // current text, while INSERT OR IGNORE keeps the first marker.
        command.CommandText = $"""
            DROP TRIGGER IF EXISTS {TriggerName};
            {TriggerSql}
            INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
            VALUES ('{MigrationId}', strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when schema_migrations is missing, or when there is no marker and no accepted
    /// trigger. Returns true for exactly one marker plus an accepted trigger. Throws for any other
    /// combination.
    /// </summary>
    internal static async Task<bool> ValidateInstalledAsync(
        SqliteConnection connection, SqliteTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT EXISTS(SELECT 1 FROM sqlite_schema
                WHERE type='table' AND name='schema_migrations');
            """;
        if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false)) == 0) return false;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id=$id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        long markers = Convert.ToInt64(await command.ExecuteScalarAsync(
                cancellationToken).ConfigureAwait(false));
        command.CommandText =
            "SELECT sql FROM sqlite_schema WHERE type='trigger' AND name=$name;";
        command.Parameters.AddWithValue("$name", TriggerName);
        // A missing trigger yields null and so false. Otherwise both texts are trimmed of
        // surrounding whitespace and trailing semicolons before an exact ordinal comparison.
        bool exact = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) as string is { } sql &&
            sql.Trim().TrimEnd(';') == TriggerSql.Trim().TrimEnd(';');
        if (!exact)
        {
            // A trigger text that differs still counts as accepted when the receipt-print
            // continuation migration's validator returns true for this connection and transaction.
            exact = await HybridEdgeReceiptPrintContinuationMigrationV1
                .ValidateInstalledAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
        }
        if (markers == 0 && !exact) return false;
        // Example: markers 0 with an accepted trigger, or markers 1 with none, both throw here,
        // since marker and trigger must agree.
        if (markers != 1 || !exact)
            throw new InvalidDataException(
                "The corrected order fence marker and exact trigger do not match.");
        return true;
    }
}
