/*
 * Moves the local cash balance table from its legacy schema to the per-shift schema, inside a
 * transaction the caller opened and will commit. ApplyAsync reads the migration marker and the
 * stored CREATE TABLE text. An already migrated database is only verified. A legacy database is
 * rebuilt: rows are copied into a staging table and compared, the tables are swapped, dependent
 * indexes and triggers are recreated, and the marker is written last. BalanceSchema derives both
 * the expected legacy text and the new text from one embedded script, and Normalize makes that
 * text comparable with what sqlite_schema stores. ScalarAsync and ExecuteAsync bind every
 * statement to the caller's transaction.
 */
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Rebuilds the local current cash balance table without the legacy
/// uniqueness over register and register epoch, so that several cash
/// shifts may share one register epoch. A plain index on register and
/// epoch replaces that constraint. Existing rows are copied exactly and
/// verified before the old table is replaced.
/// </summary>
internal static class HybridEdgeCashBalancePerShiftMigrationV1
{
    /// <summary>
    /// The same id is written as a literal in the marker lookup and in the marker insert, so all
    /// three must stay identical.
    /// </summary>
    internal const string MigrationId =
        "20261009_2000_cash_balance_per_shift_v1";
    /// <summary>
    /// The presence check on the installed path repeats this index name as a literal.
    /// </summary>
    internal const string RegisterIndex =
        "ix_he_local_current_cash_balances_register_epoch";
    /// <summary>
    /// This is the live table name. BalanceSchema substitutes it, or Staging, into the generated
    /// CREATE TABLE text.
    /// </summary>
    private const string Table =
        "hybrid_edge_local_current_cash_balances";
    /// <summary>
    /// This table exists only between the copy and the rename. A plain CREATE TABLE is used for it,
    /// so a leftover table with this name makes the migration fail.
    /// </summary>
    private const string Staging =
        "hybrid_edge_local_current_cash_balances_per_shift_new";
    /// <summary>
    /// Lists all 16 balance columns in declaration order. The copy and both EXCEPT comparisons
    /// share this list, so values are matched by name rather than by position. The raw literal's
    /// line breaks are ordinary SQL whitespace.
    /// </summary>
    private const string Columns = """
        business_id,node_id,cash_shift_stable_sync_id,register_stable_sync_id,
        register_epoch,cash_shift_version,expected_closing_amount,currency_code,is_open,
        last_operation_id,last_payment_stable_sync_id,last_order_stable_sync_id,
        last_receipt_id,last_local_sequence,last_result_sha256,updated_at_utc
        """;

    /// <summary>
    /// Preconditions: the connection is open, the transaction belongs to it, and schema_migrations
    /// exists, otherwise the first query fails. The method either returns with marker and schema
    /// consistent or throws. It never commits or rolls back; the caller owns the transaction.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        CancellationToken cancellationToken = default,
        Action? beforeMarker = null)
    {
        // Every command below runs on the connection and sets this transaction. A transaction from
        // another connection is rejected before any SQL runs.
        if (!ReferenceEquals(transaction.Connection, connection))
            throw new InvalidDataException(
                "Cash per-shift migration requires its exact transaction.");
        // The database counts as installed only with exactly one marker row. With zero rows, or
        // with a duplicate marker, control falls through to the predecessor check.
        bool installed = Convert.ToInt64(await ScalarAsync(
            connection, transaction, """
                SELECT count(*) FROM schema_migrations
                WHERE id='20261009_2000_cash_balance_per_shift_v1';
                """, cancellationToken)) == 1L;
        // The result is null when the table does not exist, because no row comes back. Normalize
        // turns null into an empty string, so a missing table fails both schema comparisons.
        string? schema = (string?)await ScalarAsync(connection, transaction,
            "SELECT sql FROM sqlite_schema WHERE type='table' AND name='hybrid_edge_local_current_cash_balances';",
            cancellationToken);
        if (installed)
        {
            // The marker alone is not trusted. The stored table text must equal the generated
            // per-shift text, and the register index must exist. For example, a marker over a
            // table that still has the UNIQUE clause throws here.
            if (Normalize(schema) != Normalize(BalanceSchema(Table, legacy: false)) ||
                Convert.ToInt64(await ScalarAsync(connection, transaction,
                    "SELECT count(*) FROM sqlite_schema WHERE type='index' AND name='ix_he_local_current_cash_balances_register_epoch';",
                    cancellationToken)) != 1L)
                throw new InvalidDataException(
                    "Cash per-shift marker and schema do not match.");
            // A repeat call writes nothing, so running the migration again on a migrated database
            // has no effect.
            return;
        }
        // Only the exact legacy text is accepted. Any other shape stops the migration before
        // anything is written, including an added column or a migrated table without its marker.
        if (Normalize(schema) != Normalize(BalanceSchema(Table, legacy: true)))
            throw new InvalidDataException(
                "Cash per-shift predecessor schema is not exact.");

        bool hasRows = Convert.ToInt64(await ScalarAsync(connection, transaction,
            "SELECT count(*) FROM hybrid_edge_local_current_cash_balances;",
            cancellationToken)) != 0L;
        bool triggerDisabled = hasRows &&
            Convert.ToInt64(await ScalarAsync(connection, transaction,
                "PRAGMA foreign_keys;", cancellationToken)) != 0L;
        if (triggerDisabled)
            // A populated rebuild needs the caller to disable FK support
            // outside this migration transaction and restore it
            // immediately after commit.
            throw new InvalidDataException(
                "Populated cash migration requires the guarded startup foreign-key boundary.");
        if (Convert.ToInt64(await ScalarAsync(connection, transaction,
            "SELECT count(*) FROM pragma_foreign_key_check;",
            cancellationToken)) != 0L)
            throw new InvalidDataException(
                "Cash predecessor contains foreign-key violations.");
        // Holds the CREATE text of indexes and triggers attached to the table, captured before
        // DROP TABLE removes them.
        var ownedSql = new List<string>();
        await using (var objects = connection.CreateCommand())
        {
            objects.Transaction = transaction;
            // Automatic indexes for PRIMARY KEY and UNIQUE have NULL sql and are skipped; the new
            // CREATE TABLE rebuilds the primary key's index, and the legacy unique index is not
            // rebuilt. Ordering by type then name recreates indexes before triggers, in a fixed
            // order.
            objects.CommandText = """
                SELECT sql FROM sqlite_schema
                WHERE tbl_name='hybrid_edge_local_current_cash_balances'
                  AND type IN ('index','trigger') AND sql IS NOT NULL
                ORDER BY type,name;
                """;
            await using var reader = await objects.ExecuteReaderAsync(
                cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                ownedSql.Add(reader.GetString(0));
        }

        // The staging table comes from the same template, so it keeps every CHECK, the primary key
        // and STRICT typing. Only the register-epoch UNIQUE clause is removed.
        await ExecuteAsync(connection, transaction,
            BalanceSchema(Staging, legacy: false), cancellationToken);
        // Each copied row is checked again against the staging table's constraints. A row the new
        // definition rejects makes the statement fail before anything is swapped.
        await ExecuteAsync(connection, transaction, $"""
            INSERT INTO {Staging} ({Columns})
            SELECT {Columns} FROM {Table};
            """, cancellationToken);
        // The query yields 1 when the row counts differ or when either side has a row the other
        // lacks. EXCEPT removes duplicate rows and treats NULLs as equal, so the count comparison
        // covers multiplicity. Example: 5 rows on each side, but one expected_closing_amount
        // differs; the EXCEPT is non-empty and the migration throws.
        if (Convert.ToInt64(await ScalarAsync(connection, transaction, $"""
            SELECT (SELECT count(*) FROM {Table}) <>
                   (SELECT count(*) FROM {Staging})
              OR EXISTS (SELECT {Columns} FROM {Table}
                         EXCEPT SELECT {Columns} FROM {Staging})
              OR EXISTS (SELECT {Columns} FROM {Staging}
                         EXCEPT SELECT {Columns} FROM {Table});
            """, cancellationToken)) != 0L)
            throw new InvalidDataException(
                "Cash migration did not preserve exact balance values.");
        // Both statements run from one command text. Dropping first frees the name, and after the
        // rename the movements foreign key, which names the parent table by text, resolves to the
        // rebuilt rows.
        await ExecuteAsync(connection, transaction, $"""
            DROP TABLE {Table};
            ALTER TABLE {Staging} RENAME TO {Table};
            """, cancellationToken);
        // The captured definitions name the table by its final name, so they attach to the renamed
        // table. The balance transition guard trigger is among them.
        foreach (string sql in ownedSql)
            await ExecuteAsync(connection, transaction, sql, cancellationToken);
        // This non-unique index uses the same column order as the dropped constraint, so lookups
        // by business, node, register and epoch stay indexed while several shifts may share one
        // epoch.
        await ExecuteAsync(connection, transaction, $"""
            CREATE INDEX {RegisterIndex}
            ON {Table}(business_id,node_id,register_stable_sync_id,register_epoch);
            """, cancellationToken);
        // Enforcement may be off during a populated rebuild, so this check replaces it. For
        // example, a movement whose shift row did not survive the swap would be reported here.
        if (Convert.ToInt64(await ScalarAsync(connection, transaction,
            "SELECT count(*) FROM pragma_foreign_key_check;", cancellationToken)
            ) != 0L)
            throw new InvalidDataException(
                "Cash migration introduced a foreign-key violation.");
        // The callback runs after all schema work and before the marker. If it throws, the marker
        // is never written.
        beforeMarker?.Invoke();
        // strftime with %f gives UTC seconds with milliseconds. The id literal must match
        // MigrationId.
        await ExecuteAsync(connection, transaction, """
            INSERT INTO schema_migrations(id,applied_at_utc)
            VALUES('20261009_2000_cash_balance_per_shift_v1',
                   strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            """, cancellationToken);
    }

    /// <summary>
    /// Only the text up to the first ") STRICT;" is returned: the balances table definition. The
    /// rest of the embedded script (movements table, indexes, triggers and marker inserts) is never
    /// executed or compared here. legacy=true keeps the UNIQUE clause; false removes it.
    /// </summary>
    private static string BalanceSchema(string table, bool legacy)
    {
        const string full = """
        CREATE TABLE IF NOT EXISTS hybrid_edge_local_current_cash_balances (
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (
                length(node_id) BETWEEN 1 AND 128 AND
                node_id = trim(node_id)),
            cash_shift_stable_sync_id TEXT NOT NULL CHECK (
                length(cash_shift_stable_sync_id) BETWEEN 1 AND 128 AND
                cash_shift_stable_sync_id = trim(cash_shift_stable_sync_id)),
            register_stable_sync_id TEXT NOT NULL CHECK (
                length(register_stable_sync_id) BETWEEN 1 AND 128 AND
                register_stable_sync_id = trim(register_stable_sync_id)),
            register_epoch INTEGER NOT NULL CHECK (
                register_epoch > 0 AND
                register_epoch < 9007199254740991),
            cash_shift_version INTEGER NOT NULL CHECK (
                cash_shift_version > 0 AND
                cash_shift_version < 9007199254740991),
            expected_closing_amount TEXT NOT NULL CHECK (
                length(expected_closing_amount) BETWEEN 1 AND 64),
            currency_code TEXT NOT NULL CHECK (
                length(currency_code) = 3 AND
                currency_code GLOB '[A-Z][A-Z][A-Z]'),
            is_open INTEGER NOT NULL CHECK (is_open IN (0, 1)),
            last_operation_id TEXT NULL CHECK (
                last_operation_id IS NULL OR
                (length(last_operation_id) BETWEEN 1 AND 128 AND
                 last_operation_id = trim(last_operation_id))),
            last_payment_stable_sync_id TEXT NULL CHECK (
                last_payment_stable_sync_id IS NULL OR
                (length(last_payment_stable_sync_id) BETWEEN 1 AND 128 AND
                 last_payment_stable_sync_id = trim(last_payment_stable_sync_id))),
            last_order_stable_sync_id TEXT NULL CHECK (
                last_order_stable_sync_id IS NULL OR
                (length(last_order_stable_sync_id) BETWEEN 1 AND 128 AND
                 last_order_stable_sync_id = trim(last_order_stable_sync_id))),
            last_receipt_id TEXT NULL CHECK (
                last_receipt_id IS NULL OR
                (length(last_receipt_id) BETWEEN 1 AND 128 AND
                 last_receipt_id = trim(last_receipt_id))),
            last_local_sequence INTEGER NULL CHECK (
                last_local_sequence IS NULL OR
                (last_local_sequence > 0 AND
                 last_local_sequence < 9007199254740991)),
            last_result_sha256 TEXT NULL CHECK (
                last_result_sha256 IS NULL OR
                (length(last_result_sha256) = 64 AND
                 last_result_sha256 = lower(last_result_sha256) AND
                 last_result_sha256 NOT GLOB '*[^0-9a-f]*')),
            updated_at_utc TEXT NOT NULL CHECK (
                length(updated_at_utc) BETWEEN 20 AND 64 AND
                updated_at_utc = trim(updated_at_utc)),
            PRIMARY KEY (business_id, node_id, cash_shift_stable_sync_id),
            UNIQUE (
                business_id, node_id, register_stable_sync_id,
                register_epoch),
            CHECK (
                (last_operation_id IS NULL AND
                 last_payment_stable_sync_id IS NULL AND
                 last_order_stable_sync_id IS NULL AND
                 last_receipt_id IS NULL AND
                 last_local_sequence IS NULL AND
                 last_result_sha256 IS NULL) OR
                (last_operation_id IS NOT NULL AND
                 last_payment_stable_sync_id IS NOT NULL AND
                 last_order_stable_sync_id IS NOT NULL AND
                 last_receipt_id IS NOT NULL AND
                 last_local_sequence IS NOT NULL AND
                 last_result_sha256 IS NOT NULL)
            )
        ) STRICT;

        CREATE TABLE IF NOT EXISTS hybrid_edge_local_current_cash_movements (
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (
                length(node_id) BETWEEN 1 AND 128 AND
                node_id = trim(node_id)),
            cash_shift_stable_sync_id TEXT NOT NULL CHECK (
                length(cash_shift_stable_sync_id) BETWEEN 1 AND 128 AND
                cash_shift_stable_sync_id = trim(cash_shift_stable_sync_id)),
            source_operation_id TEXT NOT NULL CHECK (
                length(source_operation_id) BETWEEN 1 AND 128 AND
                source_operation_id = trim(source_operation_id)),
            payment_stable_sync_id TEXT NOT NULL CHECK (
                length(payment_stable_sync_id) BETWEEN 1 AND 128 AND
                payment_stable_sync_id = trim(payment_stable_sync_id)),
            order_stable_sync_id TEXT NOT NULL CHECK (
                length(order_stable_sync_id) BETWEEN 1 AND 128 AND
                order_stable_sync_id = trim(order_stable_sync_id)),
            register_stable_sync_id TEXT NOT NULL CHECK (
                length(register_stable_sync_id) BETWEEN 1 AND 128 AND
                register_stable_sync_id = trim(register_stable_sync_id)),
            register_epoch INTEGER NOT NULL CHECK (
                register_epoch > 0 AND
                register_epoch < 9007199254740991),
            previous_cash_shift_version INTEGER NOT NULL CHECK (
                previous_cash_shift_version > 0 AND
                previous_cash_shift_version < 9007199254740991),
            resulting_cash_shift_version INTEGER NOT NULL CHECK (
                resulting_cash_shift_version =
                    previous_cash_shift_version + 1 AND
                resulting_cash_shift_version < 9007199254740991),
            previous_expected_closing_amount TEXT NOT NULL CHECK (
                length(previous_expected_closing_amount) BETWEEN 1 AND 64),
            resulting_expected_closing_amount TEXT NOT NULL CHECK (
                length(resulting_expected_closing_amount) BETWEEN 1 AND 64),
            movement_amount TEXT NOT NULL CHECK (
                length(movement_amount) BETWEEN 1 AND 64),
            captured_amount TEXT NOT NULL CHECK (
                length(captured_amount) BETWEEN 1 AND 64),
            refund_amount TEXT NULL CHECK (
                refund_amount IS NULL OR
                length(refund_amount) BETWEEN 1 AND 64),
            currency_code TEXT NOT NULL CHECK (
                length(currency_code) = 3 AND
                currency_code GLOB '[A-Z][A-Z][A-Z]'),
            direction TEXT NOT NULL CHECK (
                direction IN ('Inflow', 'Outflow')),
            idempotency_key TEXT NOT NULL CHECK (
                length(idempotency_key) BETWEEN 1 AND 160 AND
                idempotency_key = trim(idempotency_key)),
            result_sha256 TEXT NOT NULL CHECK (
                length(result_sha256) = 64 AND
                result_sha256 = lower(result_sha256) AND
                result_sha256 NOT GLOB '*[^0-9a-f]*'),
            receipt_id TEXT NOT NULL CHECK (
                length(receipt_id) BETWEEN 1 AND 128 AND
                receipt_id = trim(receipt_id)),
            local_sequence INTEGER NOT NULL CHECK (
                local_sequence > 0 AND
                local_sequence < 9007199254740991),
            occurred_at_utc TEXT NOT NULL CHECK (
                length(occurred_at_utc) BETWEEN 20 AND 64 AND
                occurred_at_utc = trim(occurred_at_utc)),
            PRIMARY KEY (
                business_id, node_id, cash_shift_stable_sync_id,
                source_operation_id),
            UNIQUE (business_id, node_id, source_operation_id),
            CHECK (
                (direction = 'Inflow' AND
                 movement_amount = captured_amount AND
                 refund_amount IS NULL) OR
                (direction = 'Outflow' AND
                 refund_amount = movement_amount)
            ),
            FOREIGN KEY (
                business_id, node_id, cash_shift_stable_sync_id)
                REFERENCES hybrid_edge_local_current_cash_balances (
                    business_id, node_id, cash_shift_stable_sync_id)
                ON UPDATE RESTRICT
                ON DELETE RESTRICT
        ) STRICT;

        CREATE INDEX IF NOT EXISTS ix_he_local_current_cash_movements_business_node_order
        ON hybrid_edge_local_current_cash_movements (
            business_id, node_id, order_stable_sync_id,
            occurred_at_utc, source_operation_id);

        CREATE INDEX IF NOT EXISTS ix_he_local_current_cash_movements_business_node_shift_version
        ON hybrid_edge_local_current_cash_movements (
            business_id, node_id, cash_shift_stable_sync_id,
            resulting_cash_shift_version);

        CREATE INDEX IF NOT EXISTS ix_he_local_current_cash_movements_business_node_payment
        ON hybrid_edge_local_current_cash_movements (
            business_id, node_id, payment_stable_sync_id,
            cash_shift_stable_sync_id, direction);

        CREATE TRIGGER IF NOT EXISTS trg_he_local_current_cash_movement_immutable_update
        BEFORE UPDATE ON hybrid_edge_local_current_cash_movements
        BEGIN
            SELECT RAISE(
                ABORT,
                'local current cash movements are immutable');
        END;

        CREATE TRIGGER IF NOT EXISTS trg_he_local_current_cash_movement_immutable_delete
        BEFORE DELETE ON hybrid_edge_local_current_cash_movements
        BEGIN
            SELECT RAISE(
                ABORT,
                'local current cash movements are immutable');
        END;

        -- The balance is a current projection. When the signed Cloud
        -- aggregate has caught up, a later parent-fence epoch may take over
        -- that exact projection without changing a financial value. Recreate
        -- this one guard so existing databases receive the narrow rebase rule.
        DROP TRIGGER IF EXISTS trg_he_local_current_cash_balance_transition_guard;

        CREATE TRIGGER trg_he_local_current_cash_balance_transition_guard
        BEFORE UPDATE ON hybrid_edge_local_current_cash_balances
        BEGIN
            SELECT CASE
                WHEN NOT (
                    -- A caught-up projection can be rebound only to a later
                    -- parent-fence epoch. No balance, identity, or last
                    -- movement field may change in this rebase step.
                    (NEW.business_id = OLD.business_id AND
                     NEW.node_id = OLD.node_id AND
                     NEW.cash_shift_stable_sync_id =
                         OLD.cash_shift_stable_sync_id AND
                     NEW.register_stable_sync_id =
                         OLD.register_stable_sync_id AND
                     NEW.register_epoch > OLD.register_epoch AND
                     NEW.currency_code = OLD.currency_code AND
                     OLD.is_open = 1 AND NEW.is_open = 1 AND
                     NEW.cash_shift_version = OLD.cash_shift_version AND
                     NEW.expected_closing_amount =
                         OLD.expected_closing_amount AND
                     NEW.last_operation_id IS OLD.last_operation_id AND
                     NEW.last_payment_stable_sync_id IS
                         OLD.last_payment_stable_sync_id AND
                     NEW.last_order_stable_sync_id IS
                         OLD.last_order_stable_sync_id AND
                     NEW.last_receipt_id IS OLD.last_receipt_id AND
                     NEW.last_local_sequence IS OLD.last_local_sequence AND
                     NEW.last_result_sha256 IS OLD.last_result_sha256 AND
                     NEW.updated_at_utc = OLD.updated_at_utc)
                    OR
                    -- Every financial transition remains a single-version
                    -- advance, under one unchanged parent-fence epoch and
                    -- bound to its immutable movement below.
                    (NEW.business_id = OLD.business_id AND
                     NEW.node_id = OLD.node_id AND
                     NEW.cash_shift_stable_sync_id =
                         OLD.cash_shift_stable_sync_id AND
                     NEW.register_stable_sync_id =
                         OLD.register_stable_sync_id AND
                     NEW.register_epoch = OLD.register_epoch AND
                     NEW.currency_code = OLD.currency_code AND
                     OLD.is_open = 1 AND NEW.is_open = 1 AND
                     NEW.cash_shift_version = OLD.cash_shift_version + 1 AND
                     NEW.last_operation_id IS NOT NULL AND
                     NEW.last_payment_stable_sync_id IS NOT NULL AND
                     NEW.last_order_stable_sync_id IS NOT NULL AND
                     NEW.last_receipt_id IS NOT NULL AND
                     NEW.last_local_sequence IS NOT NULL AND
                     NEW.last_result_sha256 IS NOT NULL)
                )
                THEN RAISE(
                    ABORT,
                    'local current cash balance transition is invalid')
            END;

            SELECT CASE
                WHEN NEW.register_epoch = OLD.register_epoch AND NOT EXISTS (
                    SELECT 1
                    FROM hybrid_edge_local_current_cash_movements AS movement
                    WHERE movement.business_id = NEW.business_id
                      AND movement.node_id = NEW.node_id
                      AND movement.cash_shift_stable_sync_id =
                          NEW.cash_shift_stable_sync_id
                      AND movement.source_operation_id =
                          NEW.last_operation_id
                      AND movement.payment_stable_sync_id =
                          NEW.last_payment_stable_sync_id
                      AND movement.order_stable_sync_id =
                          NEW.last_order_stable_sync_id
                      AND movement.register_stable_sync_id =
                          NEW.register_stable_sync_id
                      AND movement.register_epoch = NEW.register_epoch
                      AND movement.previous_cash_shift_version =
                          OLD.cash_shift_version
                      AND movement.resulting_cash_shift_version =
                          NEW.cash_shift_version
                      AND movement.previous_expected_closing_amount =
                          OLD.expected_closing_amount
                      AND movement.resulting_expected_closing_amount =
                          NEW.expected_closing_amount
                      AND (
                          (movement.direction = 'Inflow' AND
                           movement.movement_amount =
                               movement.captured_amount AND
                           movement.refund_amount IS NULL) OR
                          (movement.direction = 'Outflow' AND
                           movement.refund_amount =
                               movement.movement_amount)
                      )
                      AND movement.currency_code = NEW.currency_code
                      AND movement.receipt_id = NEW.last_receipt_id
                      AND movement.local_sequence = NEW.last_local_sequence
                      AND movement.result_sha256 = NEW.last_result_sha256)
                THEN RAISE(
                    ABORT,
                    'local current cash balance movement binding is invalid')
            END;
        END;

        INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
        VALUES (
            '20260912_0133_hybrid_edge_local_current_cash_movement_v1',
            strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));

        INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
        VALUES (
            '20260914_1445_hybrid_edge_local_current_cash_caught_up_fence_rebase_v1',
            strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
        """;
        // IndexOf finds the first ") STRICT;", which closes the balances table because it comes
        // before the movements table. Adding the 9-character length keeps that terminator in the
        // slice.
        string schema = full[..(full.IndexOf(") STRICT;", StringComparison.Ordinal) + ") STRICT;".Length)];
        // The pattern also consumes the whitespace before UNIQUE and the trailing comma, so the
        // PRIMARY KEY line is followed directly by the table-level CHECK. If the UNIQUE text in
        // the template changes shape, nothing is removed and the legacy and new texts become
        // identical.
        if (!legacy)
            schema = Regex.Replace(
                schema,
                @"\s*UNIQUE\s*\(\s*business_id,\s*node_id,\s*register_stable_sync_id,\s*register_epoch\s*\),",
                "");
        // Drops IF NOT EXISTS and inserts the target name. SQLite leaves that clause out of
        // sqlite_schema, and the staging table must be created unconditionally.
        return schema.Replace(
            "CREATE TABLE IF NOT EXISTS hybrid_edge_local_current_cash_balances",
            $"CREATE TABLE {table}", StringComparison.Ordinal);
    }

    /// <summary>
    /// Comparison key for stored and generated text: it removes "IF NOT EXISTS ", every double
    /// quote, all whitespace and trailing semicolons. For example, CREATE TABLE "t" (a INTEGER);
    /// and CREATE TABLE t(a INTEGER) both become CREATETABLEt(aINTEGER). Quote stripping lets a
    /// table name quoted by an ALTER TABLE rename match the bare name. Letter case still counts.
    /// </summary>
    private static string Normalize(string? value) =>
        Regex.Replace((value ?? "").Replace(
            "IF NOT EXISTS ", "", StringComparison.Ordinal).Replace(
            "\"", "", StringComparison.Ordinal), @"\s+", "").TrimEnd(';');

    /// <summary>
    /// Returns the first column of the first row, or null when no row comes back. Every count(*)
    /// query above always yields exactly one row.
    /// </summary>
    internal static async Task<object?> ScalarAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Microsoft.Data.Sqlite runs every statement in a multi-statement command text. The
    /// drop-and-rename step depends on this.
    /// </summary>
    internal static async Task ExecuteAsync(
        SqliteConnection connection, SqliteTransaction transaction,
        string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
