/*
 * Creates and installs the SQLite schema for a per-shift cash balance projection and its
 * append-only movement log, and provides helpers that move a database between schema stages.
 * ApplyCurrentSchemaAsync runs the CurrentSchemaSql batch, then calls
 * HybridEdgeCashMovementCarryMigration on the same connection and transaction. That batch creates
 * both tables, three indexes and the immutability triggers if they are absent, replaces the
 * balance transition trigger, and stamps two schema_migrations ids if they are absent.
 * EnsureCurrentSchemaAsync runs that apply only when a later carry marker row is missing. The two
 * reference helpers roll guards and marker rows back to earlier stages without touching balance or
 * movement rows, so the apply path can run again.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Current local cash movement schema. The current-cash-balance transition
/// trigger is recreated so that a caught-up projection may be rebased to a
/// later parent-fence epoch.
/// The V1 movement corpus and its immutability triggers are retained.
/// </summary>
internal static class HybridEdgeLocalCurrentCashMovementMigrationV1
{
    // The original v11.12 migration remains a published historical
    // identity. Do not retroactively reinterpret it: every
    // already-stamped database must keep that exact semantic. The fence
    // predecessor and rebase steps below are the corrective lineage.
    internal const string MigrationId = "20260912_0133_hybrid_edge_local_current_cash_movement_v1";

    // The Cloud fence may rotate only after every caught-up local shift
    // aggregate is current. Consequently a current projection, its exact
    // fence, result and last movement remain immutable while the epoch
    // predecessor is made contiguous across sale-less rotations.
    internal const string CaughtUpFenceRebaseMigrationId = "20260914_1445_hybrid_edge_local_current_cash_caught_up_fence_rebase_v1";
    /// <summary>
    /// The SQL batches spell these names out literally instead of using the constants, so a rename
    /// here must also be made in CurrentSchemaSql and the reference batches, or
    /// RequiredSchemaObjects will list objects the batch never creates.
    /// </summary>
    internal const string BalancesTableName = "hybrid_edge_local_current_cash_balances";
    /// <summary>
    /// Movement rows reference their balance row through RESTRICT foreign keys, which SQLite
    /// enforces only when the connection has foreign_keys enabled. A shift's balance row must
    /// therefore exist before any movement for it is inserted, and it cannot be deleted or rekeyed
    /// while movements point at it. A source_operation_id is unique per business and node, not just
    /// per shift. Each movement advances the version by exactly one, so previous 7 requires
    /// resulting 8. Inflow needs movement_amount equal to captured_amount and no refund, and
    /// Outflow needs refund_amount equal to movement_amount.
    /// </summary>
    internal const string MovementsTableName = "hybrid_edge_local_current_cash_movements";
    /// <summary>
    /// The key leads with business, node and order id, then occurred_at_utc, with
    /// source_operation_id breaking ties, which fits listing one order's movements in time order.
    /// </summary>
    internal const string MovementOrderIndexName = "ix_he_local_current_cash_movements_business_node_order";
    /// <summary>
    /// The key is the shift plus resulting version, matching the columns the balance guard trigger
    /// filters on when it binds a version advance to its movement.
    /// </summary>
    internal const string MovementShiftVersionIndexName = "ix_he_local_current_cash_movements_business_node_shift_version";
    /// <summary>
    /// The key leads with the payment id, then shift and direction, so one payment's Inflow and
    /// Outflow movements can be found without scanning a whole shift.
    /// </summary>
    internal const string MovementPaymentIndexName = "ix_he_local_current_cash_movements_business_node_payment";
    /// <summary>
    /// Together with the delete trigger, this makes a movement row write-once: any UPDATE on the
    /// table aborts its statement with the immutability message, whatever columns it touches.
    /// </summary>
    internal const string MovementImmutableUpdateTriggerName = "trg_he_local_current_cash_movement_immutable_update";
    /// <summary>
    /// Like the update trigger, this is created with IF NOT EXISTS, so a rerun of the batch keeps
    /// whatever trigger body already carries this name; only the balance guard is dropped and
    /// recreated on every run.
    /// </summary>
    internal const string MovementImmutableDeleteTriggerName = "trg_he_local_current_cash_movement_immutable_delete";
    /// <summary>
    /// The guard accepts an update in only two shapes. Rebase: a row at version 7, amount '120.00'
    /// and epoch 3 moves to epoch 5 while every other column, including updated_at_utc and all
    /// last_* fields, stays equal; the binding check is skipped because the epochs differ. Advance:
    /// the epoch stays 3, version 7 becomes 8, and a movement must exist with previous 7, resulting
    /// 8, the old and new amounts and matching last_* values. Both shapes need is_open 1 before and
    /// after, so no update can close a shift. The IS comparisons let a row whose last_* fields are
    /// all NULL be rebased.
    /// </summary>
    internal const string BalanceTransitionGuardTriggerName = "trg_he_local_current_cash_balance_transition_guard";

    /// <summary>
    /// On the balance table the UNIQUE key lets only one shift hold a given register and epoch
    /// pair, so rebasing onto an epoch another shift already holds fails. The six last_* columns
    /// are either all NULL, meaning no movement has been applied yet, or all set; a partial set
    /// fails the table CHECK. Amounts are TEXT, so every equality in the CHECKs and triggers
    /// compares strings, and '10.0' does not match '10.00'.
    /// </summary>
    internal const string CurrentSchemaSql =
        // One POS shift has one current-balance row per exact
        // parent-fence epoch. The keys below prevent a stale, reordered
        // reconnect from replacing an already applied aggregate.
    """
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

    /// <summary>
    /// Each statement in the batch is IF NOT EXISTS, INSERT OR IGNORE, or the guard's drop and
    /// recreate, so the batch can run again on an up-to-date database, and each run still refreshes
    /// the guard. schema_migrations must already exist, or the first INSERT fails. Without a
    /// transaction, statements that ran before a failure stay applied.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // A transaction from another connection is rejected here, before any DDL runs, so the
        // failure cannot leave a partly applied batch behind.
        if (transaction is not null && !ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The local current cash transaction belongs to another connection.",
                nameof(transaction));
        }

        // A single command carries the whole multi-statement batch. Microsoft.Data.Sqlite steps
        // through the statements in CommandText in order, so the tables exist before the indexes
        // and triggers that name them.
        await using var command = connection.CreateCommand();
        // A null transaction is usable only when the connection has no pending transaction,
        // because Microsoft.Data.Sqlite rejects a command that lacks the connection's active
        // transaction.
        command.Transaction = transaction;
        command.CommandText = CurrentSchemaSql;
        await command
            .ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        // This runs only after the batch succeeds, because an exception from the batch propagates
        // first. It receives the caller's transaction, so when one is given both steps commit or
        // roll back together.
        await HybridEdgeCashMovementCarryMigration
            .ApplyAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        return;
    }

    /// <summary>
    /// The carry v2 row in schema_migrations is the only marker checked. When it is present nothing
    /// runs, not even the guard refresh; when it is absent the full apply runs. For example, a
    /// database holding both ids from CurrentSchemaSql but no carry v2 row gets the whole batch and
    /// the carry migration again. No argument checks happen before this query.
    /// </summary>
    internal static async Task EnsureCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // LIMIT 1 stops at the first match. The query fails if schema_migrations is missing, a
        // table the apply path also needs.
        command.CommandText = "SELECT 1 FROM schema_migrations WHERE id = $id LIMIT 1;";
        // CurrentSchemaSql never inserts this id, so running the batch alone does not satisfy this
        // check.
        command.Parameters.AddWithValue("$id", "20260928_0600_hybrid_edge_cash_movement_carry_v2");
        // ExecuteScalarAsync yields null when no row comes back, and a found row yields 1, so null
        // is the only sign that the marker is missing.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is null)
        {
            // The same transaction is passed on, so when one is given the check and the apply see
            // and change one consistent state.
            await ApplyCurrentSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// These are the eight objects CurrentSchemaSql creates, given through the name constants: two
    /// tables, three indexes and three triggers. schema_migrations is not among them.
    /// </summary>
    internal static readonly string[] RequiredSchemaObjects =
    [
        BalancesTableName,
        MovementsTableName,
        MovementOrderIndexName,
        MovementShiftVersionIndexName,
        MovementPaymentIndexName,
        MovementImmutableUpdateTriggerName,
        MovementImmutableDeleteTriggerName,
        BalanceTransitionGuardTriggerName
    ];

    // Reference-only v11.5.12 shape. v11.5.13 replaces this predecessor
    // relation with the caught-up parent-fence rebase relation; the V1
    // movement corpus remains materialized and immutable.
    private const string PredecessorBalanceTransitionGuardSql =
    """
CREATE TRIGGER IF NOT EXISTS trg_he_local_current_cash_balance_transition_guard
BEFORE UPDATE ON hybrid_edge_local_current_cash_balances
BEGIN
    SELECT CASE
        WHEN NEW.business_id <> OLD.business_id OR
             NEW.node_id <> OLD.node_id OR
             NEW.cash_shift_stable_sync_id <>
                 OLD.cash_shift_stable_sync_id OR
             NEW.register_stable_sync_id <>
                 OLD.register_stable_sync_id OR
             NEW.register_epoch <> OLD.register_epoch OR
             NEW.currency_code <> OLD.currency_code OR
             OLD.is_open <> 1 OR NEW.is_open <> 1 OR
             NEW.cash_shift_version <> OLD.cash_shift_version + 1 OR
             NEW.last_operation_id IS NULL OR
             NEW.last_payment_stable_sync_id IS NULL OR
             NEW.last_order_stable_sync_id IS NULL OR
             NEW.last_receipt_id IS NULL OR
             NEW.last_local_sequence IS NULL OR
             NEW.last_result_sha256 IS NULL
        THEN RAISE(
            ABORT,
            'local current cash balance transition is invalid')
    END;

    SELECT CASE
        WHEN NOT EXISTS (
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
""";

    // Test-reference reconstruction of a database at the
    // v11.5.12-compatible lineage. It restores the predecessor guard and
    // removes the rebase and carry migration marks, leaving immutable
    // movement/balance history intact.
    internal static async Task ApplyPredecessorGuardForReferenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Unlike ApplyCurrentSchemaAsync, this method requires a transaction, so the drop, the
        // recreate and the three deletes commit or roll back as one unit.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // A mismatched transaction fails here, before the guard is dropped.
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The local current cash reference transaction belongs to another connection.",
                nameof(transaction));
        }

        // The batch drops the trigger first because CREATE TRIGGER IF NOT EXISTS would otherwise
        // leave the current guard in place; after the drop, the IF NOT EXISTS form always creates
        // the trigger.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The trigger body matches PredecessorBalanceTransitionGuardSql, so keep the two in step.
        // It aborts any epoch change and demands a movement binding on every update, so a rebase
        // from epoch 3 to 5 fails with the transition message. Deleting the rebase id and both
        // carry ids makes the next EnsureCurrentSchemaAsync reapply the current schema. The
        // MigrationId row and all balance and movement rows stay.
        command.CommandText = """
DROP TRIGGER IF EXISTS trg_he_local_current_cash_balance_transition_guard;
CREATE TRIGGER IF NOT EXISTS trg_he_local_current_cash_balance_transition_guard
BEFORE UPDATE ON hybrid_edge_local_current_cash_balances
BEGIN
    SELECT CASE
        WHEN NEW.business_id <> OLD.business_id OR
             NEW.node_id <> OLD.node_id OR
             NEW.cash_shift_stable_sync_id <>
                 OLD.cash_shift_stable_sync_id OR
             NEW.register_stable_sync_id <>
                 OLD.register_stable_sync_id OR
             NEW.register_epoch <> OLD.register_epoch OR
             NEW.currency_code <> OLD.currency_code OR
             OLD.is_open <> 1 OR NEW.is_open <> 1 OR
             NEW.cash_shift_version <> OLD.cash_shift_version + 1 OR
             NEW.last_operation_id IS NULL OR
             NEW.last_payment_stable_sync_id IS NULL OR
             NEW.last_order_stable_sync_id IS NULL OR
             NEW.last_receipt_id IS NULL OR
             NEW.last_local_sequence IS NULL OR
             NEW.last_result_sha256 IS NULL
        THEN RAISE(
            ABORT,
            'local current cash balance transition is invalid')
    END;

    SELECT CASE
        WHEN NOT EXISTS (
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
DELETE FROM schema_migrations
WHERE id = '20260914_1445_hybrid_edge_local_current_cash_caught_up_fence_rebase_v1';
DELETE FROM schema_migrations
WHERE id = '20260920_0200_hybrid_edge_cash_movement_carry_v1';
DELETE FROM schema_migrations
WHERE id = '20260928_0600_hybrid_edge_cash_movement_carry_v2';
""";

        await command
            .ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        return;
    }

    // Second reference reconstruction: reapply the current schema,
    // including the caught-up parent-fence rebase rule, and remove only
    // the carry migration identities. The additive carry table remains
    // untouched so a stale reference guard cannot hide an inconsistent
    // successor carry.
    internal static async Task ApplyCashFencePredecessorForReferenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // This method makes no argument checks, so a null connection fails at CreateCommand.
        // Rerunning CurrentSchemaSql recreates the current guard and reinserts its two ids if they
        // are missing, and the carry migration is not called.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The leading newline separates the appended DELETE from the batch's last statement, which
        // already ends with a semicolon. Removing both carry ids makes EnsureCurrentSchemaAsync
        // treat the schema as outdated, and nothing else is dropped or deleted.
        command.CommandText = CurrentSchemaSql
            + "\nDELETE FROM schema_migrations WHERE id IN ('20260920_0200_hybrid_edge_cash_movement_carry_v1', '20260928_0600_hybrid_edge_cash_movement_carry_v2');";
        await command
            .ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
        return;
    }
}
