/*
 * Moves an SQLite schema from a known earlier state to a target state inside the caller's
 * transaction, replacing one index and several triggers and writing a migration marker. Target SQL
 * for most objects is built when the type initialises, by editing text taken from
 * HybridEdgeReceiptPrintContinuationMigrationV1.Objects. Seven ledger delete guards are instead
 * rewritten from whatever exact text is installed. ApplyAsync first calls ValidateInstalledAsync,
 * checks every predecessor before dropping anything, then drops and recreates each object and
 * stores its old SQL in local_node_metadata. ReadPreviousFingerprintSqlAsync later reads those
 * stored texts back and cross-checks them against the installed delete guards.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeAttestedSchemaStep2610V1
{
    /// <summary>
    /// Row id that ApplyAsync writes to schema_migrations; ValidateInstalledAsync counts rows with
    /// this id and needs exactly one to report the step installed.
    /// </summary>
    internal const string MigrationId =
        "20261027_0100_attested_schema_step_2610_v1";

    /// <summary>
    /// Prefix of the local_node_metadata keys under which ApplyAsync saves each replaced object's
    /// old SQL, followed by the object name; ReadPreviousFingerprintSqlAsync scans this prefix as a
    /// key range.
    /// </summary>
    private const string PreviousSqlKeyPrefix =
        "hybrid_edge_attested_step_2610_previous_sql_v1:";
    /// <summary>
    /// The SQL in UnchangedAckEdge looks for a metadata row whose key is this prefix followed by
    /// the previous operation id, so any code writing those rows must use the same text.
    /// </summary>
    internal const string UnchangedAckKeyPrefix =
        "hybrid_edge_unchanged_ack_v1:";
    /// <summary>
    /// SQL list literal pasted into UnchangedAckEdge; the reserved-version index in ExactObjects
    /// spells out the same two command types separately.
    /// </summary>
    private const string UnchangedCommandTypesSql =
        "('delivery.lifecycle', 'kitchen.item-workflow')";
    /// <summary>
    /// Must equal the string literal inside SupersedeWhen, because SupersedeGrantKey builds in C#
    /// the same key that the trigger condition builds in SQL.
    /// </summary>
    internal const string SupersedeGrantKeyPrefix =
        "hybrid_edge_history_supersede_grant_v1:";
    /// <summary>
    /// WHEN clause inserted before BEGIN in each history delete guard. The abort still fires for
    /// rows whose source_kind is 'local-operation'; for other rows it fires only when no grant row
    /// exists for the row's business, node and order. The trailing space separates it from BEGIN,
    /// and FromCurrentDeleteGuard finds it by exact ordinal text, so any edit here changes what
    /// counts as an installed guard.
    /// </summary>
    private const string SupersedeWhen =
        "WHEN OLD.source_kind = 'local-operation' " +
        "OR NOT EXISTS (SELECT 1 FROM local_node_metadata WHERE key = " +
        "'hybrid_edge_history_supersede_grant_v1:' " +
        "|| OLD.business_id || ':' || OLD.node_id || ':' " +
        "|| OLD.order_stable_sync_id) ";

    /// <summary>
    /// Builds an SQL predicate over two journal row aliases. It holds when next repeats previous's
    /// order aggregate and expected version, and previous is an acked command of one of the two
    /// listed types with a response hash, an ack time, a matching metadata marker and no row in the
    /// aggregate claims table. With "NEW" and "predecessor" it yields text such as "NEW.business_id
    /// = predecessor.business_id AND ...".
    /// </summary>
    private static string UnchangedAckEdge(
        string next,
        string previous) =>
        $"{next}.business_id = {previous}.business_id AND " +
        $"{next}.node_id = {previous}.node_id " +
        $"AND {next}.aggregate_type = 'order' AND " +
        $"{previous}.aggregate_type = 'order' " +
        $"AND {next}.aggregate_id = {previous}.aggregate_id " +
        $"AND {next}.expected_aggregate_version = " +
        $"{previous}.expected_aggregate_version " +
        $"AND {previous}.transport_state = 'acked' AND " +
        $"{previous}.command_type IN {UnchangedCommandTypesSql} " +
        $"AND {previous}.response_sha256 IS NOT NULL AND " +
        $"{previous}.acked_at_utc IS NOT NULL " +
        "AND EXISTS (SELECT 1 FROM local_node_metadata unchanged_ack " +
        $"WHERE unchanged_ack.key = " +
        $"'{UnchangedAckKeyPrefix}' || " +
        $"{previous}.operation_id) " +
        "AND NOT EXISTS (SELECT 1 FROM " +
        "hybrid_edge_command_v2_aggregate_claims unchanged_claim " +
        "WHERE unchanged_claim.operation_id = " +
        $"{previous}.operation_id)";

    /// <summary>
    /// Replaces the only occurrence of a literal prefix in sql. Zero or several occurrences throw,
    /// so a predecessor whose text has drifted stops the build instead of yielding a half-edited
    /// trigger.
    /// </summary>
    private static string ReplaceOne(
        string sql,
        string prefix,
        string replacement)
    {
        // Escaping makes the prefix match literally, including the parentheses and plus signs of
        // version comparisons; the one-second timeout bounds matching time.
        var regex = new Regex(Regex.Escape(prefix), RegexOptions.CultureInvariant,
            System.TimeSpan.FromSeconds(1));
        if (regex.Matches(sql).Count != 1)
        {
            throw new InvalidDataException(
                "The 26.10 attested schema step's journal predecessor changed.");
        }
        // A MatchEvaluator inserts the replacement verbatim, so any '$' in it is not read as a
        // substitution token.
        return regex.Replace(sql, _ => replacement);
    }

    /// <summary>
    /// Widens a version check of the form "(version OR (" by inserting the unchanged-ack edge as
    /// one more alternative. Example: "(A &gt;= B + 1 OR (" becomes "(A &gt;= B + 1 OR
    /// (&lt;edge&gt;) OR (". The condition then holds when the version advances, when the edge
    /// matches, or under the branch that already followed.
    /// </summary>
    private static string Continue(
        string sql,
        string version,
        string next,
        string previous) => ReplaceOne(
            sql,
            $"({version} OR (",
            $"({version} OR ({UnchangedAckEdge(next, previous)}) OR (");

    /// <summary>
    /// Adds a branch to the fence update trigger that lets latest_expected_aggregate_version stay
    /// equal. This requires the new latest operation to be the journal row whose
    /// predecessor_operation_id is the old latest operation, both local sequences to match the
    /// fence row, and the unchanged-ack edge to hold between those two rows.
    /// </summary>
    private static string UnchangedAckFenceSql() => ReplaceOne(
        Receipt(
            "trg_hybrid_edge_command_v2_fences_validate_update")
            .CurrentSql,
        "(NEW.latest_expected_aggregate_version >= " +
        "OLD.latest_expected_aggregate_version + 1 OR (",
        "(NEW.latest_expected_aggregate_version >= " +
        "OLD.latest_expected_aggregate_version + 1 OR " +
        "(NEW.latest_expected_aggregate_version = " +
        "OLD.latest_expected_aggregate_version AND EXISTS " +
        "(SELECT 1 FROM hybrid_edge_command_v2_journal " +
        "unchanged_next JOIN hybrid_edge_command_v2_journal " +
        "unchanged_previous ON unchanged_previous.operation_id = " +
        "OLD.latest_operation_id WHERE unchanged_next.operation_id = " +
        "NEW.latest_operation_id AND " +
        "unchanged_next.local_sequence = " +
        "NEW.latest_local_sequence AND " +
        "unchanged_previous.local_sequence = " +
        "OLD.latest_local_sequence AND " +
        "unchanged_next.predecessor_operation_id = " +
        "unchanged_previous.operation_id AND " +
        $"{UnchangedAckEdge("unchanged_next", "unchanged_previous")})" +
        ") OR (");

    /// <summary>
    /// Single throws when the name is missing or appears twice. Because the static field
    /// ExactObjects is built from these calls, such a failure surfaces as a type initialisation
    /// error on first use of this class.
    /// </summary>
    private static HybridEdgeReceiptPrintContinuationMigrationV1.SchemaObject
        Receipt(string name) =>
        HybridEdgeReceiptPrintContinuationMigrationV1.Objects
            .Single(item => item.Name == name);

    /// <summary>
    /// Example: business id 42, node "n1" and order sync id "s7" give
    /// "hybrid_edge_history_supersede_grant_v1:42:n1:s7". SupersedeWhen concatenates the same key
    /// in SQL from OLD columns, so each part must be formatted identically on both sides.
    /// </summary>
    internal static string SupersedeGrantKey(LocalCurrentOrderKey key) =>
        SupersedeGrantKeyPrefix +
        key.BusinessId.ToString(CultureInfo.InvariantCulture) +
        ":" + key.NodeId + ":" + key.OrderStableSyncId;

    /// <summary>
    /// Accepts only the plain predecessor shape after Normalize: CREATE TRIGGER with this exact
    /// name, BEFORE DELETE ON this exact table, and a body of a single RAISE(ABORT, ...) whose
    /// message uses lowercase letters, spaces and hyphens. A WHEN clause, extra statements or
    /// different spacing after CREATE TRIGGER all fail the match.
    /// </summary>
    private static bool IsPredecessorDeleteGuard(
        string name,
        string table,
        string sql) => Regex.IsMatch(
        Normalize(sql),
        "^CREATE TRIGGER " + Regex.Escape(name) +
        @"\s+BEFORE DELETE ON " + Regex.Escape(table) +
        @"\s+BEGIN\s+SELECT RAISE\(ABORT,\s*'[a-z -]+'\);\s+END$",
        RegexOptions.CultureInvariant,
        System.TimeSpan.FromSeconds(1));

    /// <summary>
    /// Returns the target text for a history delete guard by inserting SupersedeWhen before BEGIN,
    /// or null when the installed text is not the expected plain guard.
    /// </summary>
    private static string? ToCurrentDeleteGuard(
        string name,
        string table,
        string predecessorSql)
    {
        var predecessor = Normalize(predecessorSql);
        if (!IsPredecessorDeleteGuard(name, table, predecessor))
        {
            return null;
        }
        // The first whole-word BEGIN is where the WHEN clause must end; the pattern is
        // case-sensitive, matching the uppercase keyword the shape check requires.
        var begin = Regex.Match(
            predecessor,
            @"\bBEGIN\b",
            RegexOptions.CultureInvariant,
            System.TimeSpan.FromSeconds(1));
        if (!begin.Success)
        {
            return null;
        }
        // Example: "CREATE TRIGGER t BEFORE DELETE ON x BEGIN ..." becomes "CREATE TRIGGER t
        // BEFORE DELETE ON x WHEN ... BEGIN ...".
        return predecessor.Insert(begin.Index, SupersedeWhen);
    }

    /// <summary>
    /// Inverse of ToCurrentDeleteGuard. It returns the plain predecessor text when the installed
    /// guard contains SupersedeWhen exactly once and removing it leaves a valid predecessor shape,
    /// otherwise null. ValidateInstalledAsync treats non-null as installed, and
    /// ReadPreviousFingerprintSqlAsync compares the result with the stored predecessor.
    /// </summary>
    private static string? FromCurrentDeleteGuard(
        string name,
        string table,
        string currentSql)
    {
        var current = Normalize(currentSql);
        var whenStart = current.IndexOf(
            SupersedeWhen,
            System.StringComparison.Ordinal);
        // The second search starts one character past the first hit, so a guard holding the clause
        // twice is rejected rather than stripped once.
        if (whenStart < 0 ||
            current.IndexOf(
                SupersedeWhen,
                whenStart + 1,
                System.StringComparison.Ordinal) >= 0)
        {
            return null;
        }
        var predecessor = current.Remove(
            whenStart,
            SupersedeWhen.Length);
        return IsPredecessorDeleteGuard(name, table, predecessor)
            ? predecessor
            : null;
    }

    /// <summary>
    /// Kind is the sqlite_schema type and also the word used in the DROP statement. PreviousSql is
    /// the exact text expected before the step and CurrentSql the text it installs; both are
    /// compared through Collapse.
    /// </summary>
    internal sealed record SchemaObject(
        string Kind,
        string Name,
        string PreviousSql,
        string CurrentSql);

    /// <summary>
    /// Objects whose previous and target text are fixed in code. For the index, the target appends
    /// a condition to the receipt step's index SQL after trimming its semicolon, so acked rows of
    /// the two listed command types no longer take part in it. The two validate triggers get the
    /// unchanged-ack alternative via Continue and the fence trigger via UnchangedAckFenceSql. The
    /// print authority trigger differs only by adding 'order.menu-amended' to its command type
    /// list.
    /// </summary>
    internal static readonly IReadOnlyList<SchemaObject> ExactObjects =
    [
        new SchemaObject(
            "index",
            "ux_hybrid_edge_command_v2_reserved_aggregate_version",
            Receipt(
                "ux_hybrid_edge_command_v2_reserved_aggregate_version")
                .CurrentSql,
            Receipt(
                "ux_hybrid_edge_command_v2_reserved_aggregate_version")
                .CurrentSql.Trim().TrimEnd(';') +
            " AND NOT (transport_state = 'acked' AND command_type IN " +
            "('delivery.lifecycle', 'kitchen.item-workflow'));"),
        new SchemaObject(
            "trigger",
            "trg_hybrid_edge_command_v2_journal_validate_insert",
            Receipt(
                "trg_hybrid_edge_command_v2_journal_validate_insert")
                .CurrentSql,
            Continue(
                Receipt(
                    "trg_hybrid_edge_command_v2_journal_validate_insert")
                    .CurrentSql,
                "NEW.expected_aggregate_version >= " +
                "predecessor.expected_aggregate_version + 1",
                "NEW",
                "predecessor")),
        new SchemaObject(
            "trigger",
            "trg_hybrid_edge_command_v2_dependencies_validate",
            Receipt(
                "trg_hybrid_edge_command_v2_dependencies_validate")
                .CurrentSql,
            Continue(
                Receipt(
                    "trg_hybrid_edge_command_v2_dependencies_validate")
                    .CurrentSql,
                "dependent.expected_aggregate_version >= " +
                "prerequisite.expected_aggregate_version + 1",
                "dependent",
                "prerequisite")),
        new SchemaObject(
            "trigger",
            "trg_hybrid_edge_command_v2_fences_validate_update",
            Receipt(
                "trg_hybrid_edge_command_v2_fences_validate_update")
                .CurrentSql,
            UnchangedAckFenceSql()),
        new SchemaObject(
            "trigger",
            "trg_hybrid_edge_operation_bound_print_authority_bound",
            """
            CREATE TRIGGER
                trg_hybrid_edge_operation_bound_print_authority_bound
            BEFORE INSERT ON
                hybrid_edge_operation_bound_print_authority_proof_v1
            WHEN NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal journal
                WHERE journal.operation_id = NEW.operation_id
                  AND journal.command_type IN (
                      'order.created',
                      'order.item-added',
                      'order.item-cancelled',
                      'payment.manual-created',
                      'payment.cash-created',
                      'receipt.print-requested')
                  AND journal.business_id = NEW.business_id
                  AND journal.branch_id IS NULL
                  AND journal.node_id = NEW.node_id
                  AND journal.device_id = NEW.local_device_id
                  AND journal.cloud_bridge_device_id =
                      NEW.cloud_bridge_device_id
                  AND journal.user_id = NEW.user_id
                  AND journal.user_scope_sha256 = NEW.user_scope_sha256
                  AND journal.role_version = NEW.role_version)
            BEGIN
                SELECT RAISE(
                    ABORT,
                    'operation-bound print authority binding mismatch');
            END;
            """,
            """
            CREATE TRIGGER
                trg_hybrid_edge_operation_bound_print_authority_bound
            BEFORE INSERT ON
                hybrid_edge_operation_bound_print_authority_proof_v1
            WHEN NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal journal
                WHERE journal.operation_id = NEW.operation_id
                  AND journal.command_type IN (
                      'order.created',
                      'order.item-added',
                      'order.menu-amended',
                      'order.item-cancelled',
                      'payment.manual-created',
                      'payment.cash-created',
                      'receipt.print-requested')
                  AND journal.business_id = NEW.business_id
                  AND journal.branch_id IS NULL
                  AND journal.node_id = NEW.node_id
                  AND journal.device_id = NEW.local_device_id
                  AND journal.cloud_bridge_device_id =
                      NEW.cloud_bridge_device_id
                  AND journal.user_id = NEW.user_id
                  AND journal.user_scope_sha256 = NEW.user_scope_sha256
                  AND journal.role_version = NEW.role_version)
            BEGIN
                SELECT RAISE(
                    ABORT,
                    'operation-bound print authority binding mismatch');
            END;
            """)
    ];

    /// <summary>
    /// Delete guards on the local current order history tables, paired with their tables. Their SQL
    /// is not fixed here: ToCurrentDeleteGuard derives it from the installed text and
    /// FromCurrentDeleteGuard checks it.
    /// </summary>
    internal static readonly IReadOnlyList<(
        string Name,
        string Table)> HistoryDeleteTriggers =
    [
        (
            "trg_he_local_current_order_payment_ledger_immutable_delete",
            "hybrid_edge_local_current_order_payment_ledger"),
        (
            "trg_he_local_current_order_refund_ledger_immutable_delete",
            "hybrid_edge_local_current_order_refund_ledger"),
        (
            "trg_he_local_current_order_stock_refs_immutable_delete",
            "hybrid_edge_local_current_order_stock_movement_refs"),
        (
            "trg_he_local_current_order_payment_allocations_immutable_delete",
            "hybrid_edge_local_current_order_payment_item_allocations"),
        (
            "trg_he_local_current_order_refund_allocations_immutable_delete",
            "hybrid_edge_local_current_order_refund_payment_allocations"),
        (
            "trg_he_local_current_order_item_returns_immutable_delete",
            "hybrid_edge_local_current_order_item_return_facts"),
        (
            "trg_he_local_current_opaque_stock_immutable_delete",
            "hybrid_edge_local_current_order_opaque_stock_movements")
    ];

    /// <summary>
    /// Returns false when the step is absent, true when it is fully present, and throws on any mix.
    /// With five exact objects and seven delete guards, installed means one marker row and twelve
    /// matching objects, and absent means no marker and no matches. Anything else, such as a marker
    /// with eleven matches, is treated as corrupt.
    /// </summary>
    internal static async Task<bool> ValidateInstalledAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // One command serves both queries; its CommandText and parameters change between them.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT EXISTS(SELECT 1 FROM sqlite_schema " +
            "WHERE type='table' AND name='schema_migrations');";
        // Without a schema_migrations table the step counts as absent and no objects are
        // inspected.
        if (Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false)) == 0)
        {
            return false;
        }
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id=$id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        var markers = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false));
        var matches = 0;
        foreach (var item in ExactObjects)
        {
            var current = await ReadSqlAsync(
                connection,
                transaction,
                item.Kind,
                item.Name,
                cancellationToken)
                .ConfigureAwait(false);
            // The print authority trigger also counts when
            // HybridEdgeAttestedSchemaStep2621V1.IsCurrentTriggerSql recognises its text, so that
            // trigger may be in either this step's form or the form that method checks.
            if (current is not null &&
                (Collapse(current) == Collapse(item.CurrentSql) ||
                 (item.Name ==
                  "trg_hybrid_edge_operation_bound_print_authority_bound" &&
                  HybridEdgeAttestedSchemaStep2621V1.IsCurrentTriggerSql(
                      current))))
            {
                ++matches;
            }
        }
        foreach (var (name, table) in HistoryDeleteTriggers)
        {
            var current = await ReadSqlAsync(
                connection,
                transaction,
                "trigger",
                name,
                cancellationToken)
                .ConfigureAwait(false);
            // A delete guard counts when it carries SupersedeWhen once around a valid predecessor
            // shape; its exact original text is not needed here.
            if (current is not null &&
                FromCurrentDeleteGuard(name, table, current) is not null)
            {
                ++matches;
            }
        }
        if (markers == 0 && matches == 0)
        {
            return false;
        }
        if (markers != 1 || matches != ObjectCount)
        {
            throw new InvalidDataException(
                "The 26.10 attested schema step marker and exact schema do not match.");
        }
        return true;
    }

    /// <summary>
    /// Number of objects that must match for the step to count as installed: twelve with the lists
    /// as written.
    /// </summary>
    private static int ObjectCount =>
        ExactObjects.Count + HistoryDeleteTriggers.Count;

    /// <summary>
    /// Runs inside the caller's transaction and never commits it, so after a throw, rollback is
    /// left to the caller. Calling it again after success returns at once because validation
    /// reports the step installed.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await ValidateInstalledAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false))
        {
            return;
        }
        // Every predecessor is read and checked before the first DROP, so a mismatch on any object
        // throws without changing the schema.
        var statements = new List<(
            string Kind,
            string Name,
            string Previous,
            string Current)>();
        foreach (var item in ExactObjects)
        {
            var previous = await ReadSqlAsync(
                connection,
                transaction,
                item.Kind,
                item.Name,
                cancellationToken)
                .ConfigureAwait(false);
            // Each exact object must exist and match PreviousSql after Collapse.
            if (previous is null ||
                Collapse(previous) != Collapse(item.PreviousSql))
            {
                throw new InvalidDataException(
                    "The 26.10 attested schema step predecessor is not exact.");
            }
            statements.Add((item.Kind, item.Name, previous, item.CurrentSql));
        }
        foreach (var (name, table) in HistoryDeleteTriggers)
        {
            var previous = await ReadSqlAsync(
                connection,
                transaction,
                "trigger",
                name,
                cancellationToken)
                .ConfigureAwait(false);
            if (previous is null)
            {
                throw new InvalidDataException(
                    "The 26.10 attested schema step predecessor is not exact.");
            }
            // A delete guard's target text is derived from its own installed text, so its RAISE
            // message carries over unchanged; a guard not in the plain shape throws here.
            statements.Add((
                "trigger",
                name,
                previous,
                ToCurrentDeleteGuard(name, table, previous) ??
                    throw new InvalidDataException(
                        "The 26.10 attested schema step predecessor is not exact.")));
        }
        foreach (var (kind, name, previous, current) in statements)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Drops and recreates one object and saves its previous SQL in a single
            // multi-statement command. The upsert relies on key being unique in
            // local_node_metadata and overwrites any older record for the same name.
            command.CommandText =
                $"DROP {kind} {name};\n{current};\n" +
                "INSERT INTO local_node_metadata (key, value, updated_at_utc) " +
                "VALUES ($key, $previous, $now)\n" +
                "ON CONFLICT(key) DO UPDATE SET value = excluded.value, " +
                "updated_at_utc = " +
                "excluded.updated_at_utc;";
            command.Parameters.AddWithValue(
                "$key",
                PreviousSqlKeyPrefix + name);
            // The raw installed text is stored rather than a normalised form;
            // ReadPreviousFingerprintSqlAsync normalises it before comparing.
            command.Parameters.AddWithValue("$previous", previous);
            command.Parameters.AddWithValue(
                "$now",
                DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        // The marker is written only after every object has been replaced.
        await using var marker = connection.CreateCommand();
        marker.Transaction = transaction;
        marker.CommandText =
            "INSERT INTO schema_migrations(id,applied_at_utc) " +
            "VALUES($id,$now);";
        marker.Parameters.AddWithValue("$id", MigrationId);
        marker.Parameters.AddWithValue(
            "$now",
            DateTimeOffset.UtcNow.ToString("O"));
        await marker.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        // A final validation confirms the marker and all twelve objects now match. A false result
        // means the written schema was not recognised, and the step throws.
        if (!await ValidateInstalledAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The 26.10 attested schema step was not installed.");
        }
    }

    /// <summary>
    /// Returns each object name mapped to the previous SQL that ApplyAsync saved. It throws when
    /// the saved names are not exactly the twelve object names. It also throws when any installed
    /// delete guard, with SupersedeWhen removed, differs from its saved predecessor after
    /// Normalize.
    /// </summary>
    internal static async Task<
        IReadOnlyDictionary<string, string>> ReadPreviousFingerprintSqlAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            CancellationToken cancellationToken)
    {
        var previous = new Dictionary<string, string>(
            StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT key, value FROM local_node_metadata " +
            "WHERE key >= $prefix AND key < $end;";
        command.Parameters.AddWithValue(
            "$prefix",
            PreviousSqlKeyPrefix);
        // The upper bound is the prefix followed by '~'. Under SQLite's default byte comparison,
        // '~' sorts after the lowercase letters, digits and underscores used in these object
        // names, so every saved key falls in the range.
        command.Parameters.AddWithValue(
            "$end",
            "hybrid_edge_attested_step_2610_previous_sql_v1:~");
        await using (var reader = await command
            .ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            while (await reader
                .ReadAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                var key = reader.GetString(0);
                // The dictionary key is the object name with the prefix sliced off.
                previous[key[PreviousSqlKeyPrefix.Length..]] =
                    reader.GetString(1);
            }
        }
        // Set equality rejects both missing and extra names under the prefix.
        if (!ExactObjects.Select(item => item.Name)
                .Concat(HistoryDeleteTriggers.Select(trigger => trigger.Name))
                .ToHashSet(StringComparer.Ordinal)
                .SetEquals(previous.Keys))
        {
            throw new InvalidDataException(
                "The 26.10 attested schema step lost its predecessor record.");
        }
        // Only delete guards are compared with their saved text, since their target SQL was
        // derived from it; for exact objects only the presence of a record is checked.
        foreach (var (name, table) in HistoryDeleteTriggers)
        {
            var current = await ReadSqlAsync(
                    connection,
                    transaction,
                    "trigger",
                    name,
                    cancellationToken)
                .ConfigureAwait(false);
            if (current is null ||
                FromCurrentDeleteGuard(name, table, current) !=
                    Normalize(previous[name]))
            {
                throw new InvalidDataException(
                    "The 26.10 attested schema step predecessor record does not match.");
            }
        }
        return previous;
    }

    /// <summary>
    /// Trims whitespace, then trailing semicolons, then whitespace again; null gives an empty
    /// string. Example: " DROP x;; " becomes "DROP x".
    /// </summary>
    private static string Normalize(string? sql) =>
        sql?.Trim().TrimEnd(';').Trim() ?? string.Empty;

    /// <summary>
    /// Comparison form for exact objects, taken from
    /// HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql.
    /// </summary>
    private static string Collapse(string? sql) =>
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .NormalizeSql(sql);

    /// <summary>
    /// Returns the stored CREATE text for the object with this type and name from sqlite_schema, or
    /// null when no such row exists or its sql column is NULL.
    /// </summary>
    private static async Task<string?> ReadSqlAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string kind,
        string name,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT sql FROM sqlite_schema " +
            "WHERE type=$kind AND name=$name;";
        command.Parameters.AddWithValue("$kind", kind);
        command.Parameters.AddWithValue("$name", name);
        return await command
            .ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) as string;
    }
}
