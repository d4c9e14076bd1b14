using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Closes the retired order finalization paths (the legacy order cash tender and the alternate
/// payment writer). A view names the retired paths with their finalization columns, and a guard
/// trigger refuses a payment-ledger row that would finalize an order through one of them.
/// </summary>
internal static class HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1
{
    internal const string ViewName = "v_he_retired_order_finalization_paths_v1";
    internal const string GuardTriggerName = "trg_he_retired_order_finalization_path_guard_v1";

    /// <summary>
    /// The columns the finalization guard reads from the view.
    /// </summary>
    internal static readonly IReadOnlyList<string> OrderFinalizationColumnNames =
        ["order_finalization_path", "order_finalization_state"];

    private const string ViewSql = """
        CREATE VIEW v_he_retired_order_finalization_paths_v1 AS
        SELECT 'legacy-order-cash-tender' AS order_finalization_path,
               'retired' AS order_finalization_state
        UNION ALL
        SELECT 'legacy-alternate-payment-writer', 'retired'
        """;

    private const string GuardTriggerSql = """
        CREATE TRIGGER trg_he_retired_order_finalization_path_guard_v1
        BEFORE INSERT ON hybrid_edge_local_current_order_payment_ledger
        WHEN NEW.collection_mode IN (
            SELECT order_finalization_path
            FROM v_he_retired_order_finalization_paths_v1
            WHERE order_finalization_state = 'retired')
        BEGIN
            SELECT RAISE(ABORT, 'retired order finalization path');
        END
        """;

    /// <summary>
    /// Shapes the guard boundary may take before this step validates it.
    /// </summary>
    internal enum RetiredOrderFinalizationPredecessorTopology
    {
        /// <summary>Retired guards exist, but nothing finalizes orders through them yet.</summary>
        BeforeOrderFinalizationGuard,

        /// <summary>The view carries its finalization columns and the guard trigger is enabled.</summary>
        WithOrderFinalizationGuard
    }

    /// <summary>
    /// Null when the view is absent, true when it has the exact text, false for any other text.
    /// </summary>
    internal static Task<bool?> ReadViewPresenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken) =>
        ReadPresenceAsync(connection, transaction, "view", ViewName, ViewSql, cancellationToken);

    /// <summary>
    /// Null when the guard trigger is absent, true when it has the exact text, false otherwise.
    /// </summary>
    internal static Task<bool?> ReadFunctionPresenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken) =>
        ReadPresenceAsync(connection, transaction, "trigger", GuardTriggerName, GuardTriggerSql, cancellationToken);

    internal static async Task<IReadOnlyList<string>> ReadViewOrderFinalizationColumnNamesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT name FROM pragma_table_info($view) WHERE name LIKE 'order_finalization%' ORDER BY cid;";
        command.Parameters.AddWithValue("$view", ViewName);
        var names = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    /// <summary>
    /// Names of the triggers that consult the retired-path view, that is, the guards that stop a
    /// completed order from being finalized through a retired path.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ReadEnabledCompletedOrderFinalizationTriggerNamesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT name FROM sqlite_schema
            WHERE type = 'trigger' AND instr(sql, $view) > 0
            ORDER BY name;
            """;
        command.Parameters.AddWithValue("$view", ViewName);
        var names = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    /// <summary>
    /// Classifies the guard boundary. Null means a shape outside both known topologies.
    /// </summary>
    internal static RetiredOrderFinalizationPredecessorTopology? TryClassifyPredecessorTopology(
        bool? viewPresence,
        bool? functionPresence,
        IReadOnlyCollection<string> orderFinalizationColumns,
        IReadOnlyCollection<string> orderFinalizationTriggers)
    {
        if (viewPresence is null || functionPresence is null)
        {
            return null;
        }

        var hasColumns = OrderFinalizationColumnNames.All(orderFinalizationColumns.Contains);
        var hasGuard = orderFinalizationTriggers.Contains(GuardTriggerName);
        if (!hasColumns && !hasGuard)
        {
            return RetiredOrderFinalizationPredecessorTopology.BeforeOrderFinalizationGuard;
        }

        return hasColumns && hasGuard && viewPresence == true && functionPresence == true
            ? RetiredOrderFinalizationPredecessorTopology.WithOrderFinalizationGuard
            : null;
    }

    /// <summary>
    /// Recreates the view and the guard in their exact form. Running it on an installed boundary
    /// leaves it unchanged.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"DROP TRIGGER IF EXISTS {GuardTriggerName};\nDROP VIEW IF EXISTS {ViewName};\n{ViewSql};\n{GuardTriggerSql};";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadViewPresenceAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != true ||
            await ReadFunctionPresenceAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != true)
        {
            throw new InvalidDataException("The retired order finalization guard boundary is not exact.");
        }
    }

    private static async Task<bool?> ReadPresenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string type,
        string name,
        string expectedSql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT sql FROM sqlite_schema WHERE type = $type AND name = $name;";
        command.Parameters.AddWithValue("$type", type);
        command.Parameters.AddWithValue("$name", name);
        var sql = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        return sql is null
            ? null
            : string.Equals(
                LocalNodeDatabaseService.NormalizeSchemaSql(sql),
                LocalNodeDatabaseService.NormalizeSchemaSql(expectedSql),
                StringComparison.Ordinal);
    }
}
