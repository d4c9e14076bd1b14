/*
 * Installs and checks a SQLite schema step for the Hybrid Edge V2 command journal. The insert and
 * update fence guards are rebuilt from a descriptor list that adds order.created and
 * payment.cash-reversed entries, and the protected-pin validation trigger is recreated to accept
 * cash-reversed as well as cash-created operations. ApplyAsync reads this step's schema_migrations
 * row to choose between a fresh install, a re-check and a repair. Writes run inside a transaction
 * that is rolled back on failure, and existing pin and journal rows are checked before any trigger
 * is replaced. Validation compares stored sqlite_master text with the expected text after
 * normalization.
 */
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Applies the fail-closed protected payment.cash-reversed descriptor fence.
/// </summary>
internal static class HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
{
    /// <summary>
    /// The id of this step's row in schema_migrations. ReadMarkerCountAsync and WriteMarkerAsync
    /// both key on it, so changing the text would make a database that already ran this step look
    /// unapplied, and ApplyAsync would then try to install it again.
    /// </summary>
    internal const string MigrationId =
        "20260816_0102_full_offline_cash_payment_reversal_fence";

    /// <summary>
    /// Names of the insert and update fence guard triggers as ReadStoredTriggersAsync keys them.
    /// ValidateTriggerSchemaAsync expects exactly these two entries, because the counts of stored
    /// and expected entries must be equal.
    /// </summary>
    private const string InsertFenceTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_insert";
    private const string UpdateFenceTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_update";
    private const string ProtectedValidationTriggerName =
        "trg_hybrid_edge_command_v2_protected_pins_validate";

    /// <summary>
    /// Predecessor exact descriptors, followed by the order.created identity
    /// fence and the payment.cash-reversed descriptor.
    /// </summary>
    internal static readonly System.Collections.Immutable.ImmutableArray<
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
        ExactFenceDescriptors =
            System.Runtime.InteropServices.ImmutableCollectionsMarshal
                .AsImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>(
                    [
                        .. HybridEdgeCommandJournalV2CashShiftContractV2FenceMigration
                            .ExactFenceDescriptors,
                        new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                            .ExactFenceDescriptor(
                                "order.created",
                                System.Runtime.InteropServices.ImmutableCollectionsMarshal
                                    .AsImmutableArray<int>([2]),
                                "pos-kernel-v5",
                                System.Runtime.InteropServices.ImmutableCollectionsMarshal
                                    .AsImmutableArray<string>(
                                    [
                                        "pos-bootstrap-v1",
                                        "pos-catalog-v1",
                                        "pos-identity-settings-read-v1",
                                        "pos-floor-v3",
                                    ]),
                                (HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                                    .ExactProtectedPin?)null),
                        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                            .CashPaymentReversalFenceDescriptor,
                    ]);

    /// <summary>
    /// Table holding at most one protected pin per journal operation. The CHECKs fix pin_ordinal at
    /// 4 and bundle_type at one value, so both the primary key and the unique key come down to one
    /// row per operation_id. Hash columns must be 64 lowercase hex characters. pinned_at_utc must
    /// be 28 characters: a 19-character date and time, a dot, seven fraction digits and Z, and
    /// datetime() over the first 19 characters must not be NULL. The text is compared with
    /// sqlite_master, so any edit here fails validation on databases created with the old text.
    /// </summary>
    internal const string ProtectedPinsTableSql =
        """
        CREATE TABLE hybrid_edge_command_v2_protected_pins (
            operation_id TEXT NOT NULL,
            pin_ordinal INTEGER NOT NULL CHECK (pin_ordinal = 4),
            bundle_type TEXT NOT NULL
                CHECK (bundle_type = 'pos-cash-register-fence-v2'),
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            cache_branch_id INTEGER NOT NULL CHECK (cache_branch_id = 0),
            user_scope_sha256 TEXT NOT NULL
                CHECK (
                    length(user_scope_sha256) = 64 AND
                    user_scope_sha256 = lower(user_scope_sha256) AND
                    user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
            role_version INTEGER NOT NULL CHECK (role_version > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            device_id TEXT NOT NULL
                CHECK (length(device_id) BETWEEN 1 AND 128),
            generation_id TEXT NOT NULL
                CHECK (
                    length(generation_id) = 64 AND
                    generation_id = lower(generation_id) AND
                    generation_id NOT GLOB '*[^0-9a-f]*'),
            snapshot_version TEXT NOT NULL
                CHECK (length(snapshot_version) BETWEEN 1 AND 128),
            payload_sha256 TEXT NOT NULL
                CHECK (
                    length(payload_sha256) = 64 AND
                    payload_sha256 = lower(payload_sha256) AND
                    payload_sha256 NOT GLOB '*[^0-9a-f]*'),
            pinned_at_utc TEXT NOT NULL
                CHECK (
                    length(pinned_at_utc) = 28 AND
                    pinned_at_utc GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]T[0-9][0-9]:[0-9][0-9]:[0-9][0-9].[0-9][0-9][0-9][0-9][0-9][0-9][0-9]Z' AND
                    datetime(substr(pinned_at_utc, 1, 19) || 'Z') IS NOT NULL),
            PRIMARY KEY (operation_id, bundle_type),
            UNIQUE (operation_id, pin_ordinal),
            FOREIGN KEY (operation_id)
                REFERENCES hybrid_edge_command_v2_journal (operation_id)
                ON DELETE CASCADE
        );
        """;

    /// <summary>
    /// Composite index on the scope columns followed by generation_id. Like the table, it is
    /// compared as text after normalization, so its column order is part of the expected schema.
    /// </summary>
    internal const string ProtectedPinsGenerationIndexSql =
        """
        CREATE INDEX ix_hybrid_edge_command_v2_protected_pins_generation
        ON hybrid_edge_command_v2_protected_pins (
            business_id,
            user_scope_sha256,
            role_version,
            node_id,
            device_id,
            generation_id);
        """;

    /// <summary>
    /// Rejects every UPDATE of a protected pin. RAISE(ROLLBACK) ends the whole surrounding
    /// transaction, not only the statement, so a pin row can only be written once, by INSERT.
    /// </summary>
    internal const string ProtectedPinsImmutableTriggerSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_protected_pins_immutable
        BEFORE UPDATE ON hybrid_edge_command_v2_protected_pins
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 protected cash pins are immutable');
        END;
        """;

    /// <summary>
    /// Rejects every DELETE from the pin table. When the retention schema is installed,
    /// HasExactProtectedPinSql also accepts a stored trigger under this name that the retention
    /// schema reports as compatible, so this text is not the only form that passes.
    /// </summary>
    internal const string ProtectedPinsDeleteGuardTriggerSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_protected_pins_delete_guard
        BEFORE DELETE ON hybrid_edge_command_v2_protected_pins
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 protected cash pin evidence requires controlled disposition');
        END;
        """;

    /// <summary>
    /// Expected text of the BEFORE INSERT validation trigger. It must normalize to the same SQL
    /// that ReplaceProtectedValidationTriggerAsync installs, or ValidateProtectedPinSchemaAsync
    /// rejects a schema this class has just written. An insert is refused unless a journal row with
    /// the same operation and scope, and with branch_id NULL, has one of two shapes:
    /// payment.cash-created with its four bundle pins, or payment.cash-reversed at contract 1 on
    /// the named engine with its four pins. Both counts must be 4, so the operation has exactly
    /// four pins and each of them matches a listed ordinal and bundle type pair.
    /// </summary>
    private const string ProtectedValidationTriggerSql =
        """
        CREATE TRIGGER trg_hybrid_edge_command_v2_protected_pins_validate
        BEFORE INSERT ON hybrid_edge_command_v2_protected_pins
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.operation_id = NEW.operation_id
              AND journal.business_id = NEW.business_id
              AND journal.branch_id IS NULL
              AND journal.user_scope_sha256 = NEW.user_scope_sha256
              AND journal.role_version = NEW.role_version
              AND journal.node_id = NEW.node_id
              AND journal.device_id = NEW.device_id
              AND (
                   (journal.command_type = 'payment.cash-created'
                    AND (SELECT COUNT(*)
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = NEW.operation_id) = 4
                    AND (SELECT COUNT(*)
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = NEW.operation_id
                           AND ((pin.pin_ordinal = 0 AND pin.bundle_type = 'pos-bootstrap-v1')
                             OR (pin.pin_ordinal = 1 AND pin.bundle_type = 'pos-floor-v2')
                             OR (pin.pin_ordinal = 2 AND pin.bundle_type = 'pos-payment-policy-v1')
                             OR (pin.pin_ordinal = 3 AND pin.bundle_type = 'pos-payment-open-orders-v1'))) = 4)
                OR (journal.command_type = 'payment.cash-reversed'
                    AND journal.command_contract_version = 1
                    AND journal.engine_version =
                        'pos-cash-payment-reversal-kernel-v2'
                    AND (SELECT COUNT(*)
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = NEW.operation_id) = 4
                    AND (SELECT COUNT(*)
                         FROM hybrid_edge_command_v2_bundle_pins AS pin
                         WHERE pin.operation_id = NEW.operation_id
                           AND ((pin.pin_ordinal = 0 AND pin.bundle_type = 'pos-bootstrap-v1')
                             OR (pin.pin_ordinal = 1 AND pin.bundle_type = 'pos-payment-policy-v1')
                             OR (pin.pin_ordinal = 2 AND pin.bundle_type = 'pos-payment-reversal-targets-v3')
                             OR (pin.pin_ordinal = 3 AND pin.bundle_type = 'pos-cash-shift-lifecycle-snapshot-v1'))) = 4)))
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge V2 protected cash pin scope or descriptor is invalid');
        END;
        """;

    /// <summary>
    /// Returns one row of two counts, and EnsureProtectedEvidenceIsExactAsync requires both to be
    /// 0. The first counts protected pins with no journal row, a scope mismatch, a non-NULL branch,
    /// or a journal row outside the validation trigger's two descriptor shapes, so this predicate
    /// and the trigger must change together. The second counts cash-created and cash-reversed
    /// journal rows that do not have exactly one ordinal-4 fence pin. For example, a cash-reversed
    /// row with no protected pin makes the second count 1 and stops the step.
    /// </summary>
    internal const string InvalidProtectedEvidenceCountSql =
        """
        SELECT
            (SELECT COUNT(*)
             FROM hybrid_edge_command_v2_protected_pins AS protected_pin
             LEFT JOIN hybrid_edge_command_v2_journal AS journal
               ON journal.operation_id = protected_pin.operation_id
             WHERE journal.operation_id IS NULL
                OR journal.business_id <> protected_pin.business_id
                OR journal.branch_id IS NOT NULL
                OR journal.user_scope_sha256 <>
                   protected_pin.user_scope_sha256
                OR journal.role_version <> protected_pin.role_version
                OR journal.node_id <> protected_pin.node_id
                OR journal.device_id <> protected_pin.device_id
                OR NOT (
                     (journal.command_type = 'payment.cash-created'
                      AND (SELECT COUNT(*)
                           FROM hybrid_edge_command_v2_bundle_pins AS pin
                           WHERE pin.operation_id =
                                 protected_pin.operation_id) = 4
                      AND (SELECT COUNT(*)
                           FROM hybrid_edge_command_v2_bundle_pins AS pin
                           WHERE pin.operation_id = protected_pin.operation_id
                             AND ((pin.pin_ordinal = 0 AND pin.bundle_type = 'pos-bootstrap-v1')
                               OR (pin.pin_ordinal = 1 AND pin.bundle_type = 'pos-floor-v2')
                               OR (pin.pin_ordinal = 2 AND pin.bundle_type = 'pos-payment-policy-v1')
                               OR (pin.pin_ordinal = 3 AND pin.bundle_type = 'pos-payment-open-orders-v1'))) = 4)
                  OR (journal.command_type = 'payment.cash-reversed'
                      AND journal.command_contract_version = 1
                      AND journal.engine_version =
                          'pos-cash-payment-reversal-kernel-v2'
                      AND (SELECT COUNT(*)
                           FROM hybrid_edge_command_v2_bundle_pins AS pin
                           WHERE pin.operation_id =
                                 protected_pin.operation_id) = 4
                      AND (SELECT COUNT(*)
                           FROM hybrid_edge_command_v2_bundle_pins AS pin
                           WHERE pin.operation_id = protected_pin.operation_id
                             AND ((pin.pin_ordinal = 0 AND pin.bundle_type = 'pos-bootstrap-v1')
                               OR (pin.pin_ordinal = 1 AND pin.bundle_type = 'pos-payment-policy-v1')
                               OR (pin.pin_ordinal = 2 AND pin.bundle_type = 'pos-payment-reversal-targets-v3')
                               OR (pin.pin_ordinal = 3 AND pin.bundle_type = 'pos-cash-shift-lifecycle-snapshot-v1'))) = 4))),
            (SELECT COUNT(*)
             FROM hybrid_edge_command_v2_journal AS journal
             WHERE journal.command_type IN (
                       'payment.cash-created',
                       'payment.cash-reversed')
               AND (SELECT COUNT(*)
                    FROM hybrid_edge_command_v2_protected_pins AS pin
                    WHERE pin.operation_id = journal.operation_id
                      AND pin.pin_ordinal = 4
                      AND pin.bundle_type =
                          'pos-cash-register-fence-v2') <> 1);
        """;

    /// <summary>
    /// Runs the step on a connection the caller has opened. If the marker is present, it only
    /// checks or repairs. If the marker is absent, it validates the predecessors, installs in one
    /// transaction and validates the result before commit. A marker count other than 0 or 1 is
    /// treated as corruption.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(connection);

        // This first read runs outside any transaction and decides whether the already-applied
        // path can be taken.
        int markerCount = await ReadMarkerCountAsync(
            connection,
            transaction: null,
            cancellationToken).ConfigureAwait(false);

        if (markerCount == 1)
        {
            // Once the current protected-pin migration has run, the base check skips the
            // validation trigger, whose current text that migration supplies through
            // CurrentProtectedPinSchemaObjectSql. Nothing is rewritten on this path.
            if (await HybridEdgeCommandJournalCurrentProtectedPinMigration
                .IsAppliedAsync(connection, transaction: null, cancellationToken)
                .ConfigureAwait(false))
            {
                await ValidateProtectedPinBaseSchemaAsync(
                    connection,
                    transaction: null,
                    cancellationToken).ConfigureAwait(false);
                return;
            }

            // The marker is present but the current protected-pin migration is not, so the guards
            // and validation trigger are reinstalled and checked under a new transaction.
            await RepairAppliedSchemaAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A count above 1 means duplicate marker rows. No path handles that state, so the step
        // refuses to continue.
        if (markerCount != 0)
        {
            throw InvalidMigration();
        }

        // Checked here, before a transaction is opened, so a database without its predecessors
        // fails early. The check is repeated inside the transaction below.
        await ValidatePredecessorAsync(
            connection,
            transaction: null,
            cancellationToken).ConfigureAwait(false);

        var transaction = connection.BeginTransaction();
        try
        {
            // The marker is re-read inside the transaction. If it appeared after the first read,
            // the schema is validated and the transaction committed without a second install.
            markerCount = await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            if (markerCount == 1)
            {
                await ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            if (markerCount != 0)
            {
                throw InvalidMigration();
            }

            // The predecessor checks run again inside the same transaction as the writes that
            // follow.
            await ValidatePredecessorAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // Existing rows are checked before any trigger is replaced, so a failure here reaches
            // the catch and leaves the old triggers in place. The guards are then rebuilt from
            // ExactFenceDescriptors. That list is the cash-shift contract V2 step's descriptors,
            // followed by an order.created descriptor (contract version 2, engine pos-kernel-v5,
            // four bundle types, no protected pin) and then the cash-reversal descriptor.
            await EnsureProtectedEvidenceIsExactAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            // allowLocalCurrentSource is false when installing here, while
            // EnsureExistingFencesAreExactAsync below receives true; both flags go to the helper
            // as they are and must keep their present values.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    ExactFenceDescriptors,
                    cancellationToken,
                    allowLocalCurrentSource: false)
                .ConfigureAwait(false);
            // Drops and recreates the validation trigger so that it accepts cash-reversed
            // operations as well as cash-created ones.
            await ReplaceProtectedValidationTriggerAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // The marker must be written before ValidateAppliedAsync, whose first check is that
            // exactly one marker row exists.
            await WriteMarkerAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // The result is validated inside the same transaction, so a schema that fails its own
            // checks is never committed.
            await ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled caller token cannot stop
            // it. The original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        finally
        {
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// True only for exactly one marker row. Zero and any duplicate count both give false.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        return await ReadMarkerCountAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// Reinstalls the fence guards and validation trigger for a database that already carries this
    /// step's marker, in a transaction of its own. The transaction commits only after
    /// ValidateAppliedAsync passes, so a failed repair leaves the previous triggers in place.
    /// </summary>
    private static async Task RepairAppliedSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var transaction = connection.BeginTransaction();
        try
        {
            // Re-reads the marker inside the transaction and requires the markers of four earlier
            // steps. If any marker is missing, the schema is not one this repair rebuilds, and it
            // throws.
            if (
                await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false) != 1 ||
                !await HybridEdgeCommandJournalV2CashShiftContractV2FenceMigration
                    .IsAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false) ||
                !await HybridEdgeCommandJournalV2TableMoveFloorV3FenceMigration
                    .IsAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false) ||
                !await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .IsAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false) ||
                !await HybridEdgeCommandJournalV2ProtectedPinMigration
                    .IsAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false))
            {
                throw InvalidMigration();
            }

            // Evidence rows are checked before any rewrite, so invalid rows stop the repair
            // instead of remaining under newly installed triggers.
            await EnsureProtectedEvidenceIsExactAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            // When the inventory-lifecycle successor is applied, its descriptor list is installed
            // in place of this class's list. This keeps the successor's guards from being replaced
            // by guards built from ExactFenceDescriptors. ValidateAppliedAsync then checks them
            // through the successor.
            bool appliedAsSuccessor = await HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.IsAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    appliedAsSuccessor ? HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.ExactFenceDescriptors : ExactFenceDescriptors,
                    cancellationToken,
                    allowLocalCurrentSource: false).ConfigureAwait(false);
            await ReplaceProtectedValidationTriggerAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // Runs the same checks as the install path, including the successor branch, before
            // commit.
            await ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        finally
        {
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Checks that this step and the earlier steps it builds on are applied and that schema and
    /// data still match. The transaction may be null, in which case every read runs without one.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Requires exactly one marker row for this step plus the markers of the cash-shift
        // contract V2, table-move floor V3, payment-reversal descriptor and protected-pin steps.
        // Any missing one throws the generic migration error.
        if (
            await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false) != 1 ||
            !await HybridEdgeCommandJournalV2CashShiftContractV2FenceMigration
                .IsAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false) ||
            !await HybridEdgeCommandJournalV2TableMoveFloorV3FenceMigration
                .IsAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false) ||
            !await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .IsAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false) ||
            !await HybridEdgeCommandJournalV2ProtectedPinMigration
                .IsAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false))
        {
            throw InvalidMigration();
        }

        // After the inventory-lifecycle successor is applied, the fence guards are built from its
        // descriptors. They are therefore checked by its ValidateAppliedAsync rather than against
        // ExactFenceDescriptors, while the protected-pin objects and evidence rows are still
        // checked here first.
        if (await HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.IsAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false))
        {
            await ValidateProtectedPinSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await EnsureProtectedEvidenceIsExactAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.ValidateAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Without the successor, the guard triggers must match text generated from
        // ExactFenceDescriptors. Evidence rows and existing fenced journal rows are then checked,
        // with terminalized legacy two-pin orders passed as allowed.
        await ValidateTriggerSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        await EnsureProtectedEvidenceIsExactAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .EnsureExistingFencesAreExactAsync(
                connection,
                transaction,
                ExactFenceDescriptors,
                allowTerminalizedLegacyTwoPinOrders: true,
                cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires the cash-shift contract V2 step to validate and the protected-pin step's successor
    /// prerequisites to hold. Both throw on failure.
    /// </summary>
    private static async Task ValidatePredecessorAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await HybridEdgeCommandJournalV2CashShiftContractV2FenceMigration
            .ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

        await HybridEdgeCommandJournalV2ProtectedPinMigration
            .ValidateSuccessorPrerequisitesAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// This trigger text must stay identical, after normalization, to
    /// ProtectedValidationTriggerSql. DROP IF EXISTS lets the batch run whether the trigger is
    /// absent or an older version is installed. Both statements run inside the caller's
    /// transaction.
    /// </summary>
    private static async Task ReplaceProtectedValidationTriggerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            DROP TRIGGER IF EXISTS trg_hybrid_edge_command_v2_protected_pins_validate;
            CREATE TRIGGER trg_hybrid_edge_command_v2_protected_pins_validate
            BEFORE INSERT ON hybrid_edge_command_v2_protected_pins
            WHEN NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_journal AS journal
                WHERE journal.operation_id = NEW.operation_id
                  AND journal.business_id = NEW.business_id
                  AND journal.branch_id IS NULL
                  AND journal.user_scope_sha256 = NEW.user_scope_sha256
                  AND journal.role_version = NEW.role_version
                  AND journal.node_id = NEW.node_id
                  AND journal.device_id = NEW.device_id
                  AND (
                       (journal.command_type = 'payment.cash-created'
                        AND (SELECT COUNT(*)
                             FROM hybrid_edge_command_v2_bundle_pins AS pin
                             WHERE pin.operation_id = NEW.operation_id) = 4
                        AND (SELECT COUNT(*)
                             FROM hybrid_edge_command_v2_bundle_pins AS pin
                             WHERE pin.operation_id = NEW.operation_id
                               AND ((pin.pin_ordinal = 0 AND pin.bundle_type = 'pos-bootstrap-v1')
                                 OR (pin.pin_ordinal = 1 AND pin.bundle_type = 'pos-floor-v2')
                                 OR (pin.pin_ordinal = 2 AND pin.bundle_type = 'pos-payment-policy-v1')
                                 OR (pin.pin_ordinal = 3 AND pin.bundle_type = 'pos-payment-open-orders-v1'))) = 4)
                    OR (journal.command_type = 'payment.cash-reversed'
                        AND journal.command_contract_version = 1
                        AND journal.engine_version =
                            'pos-cash-payment-reversal-kernel-v2'
                        AND (SELECT COUNT(*)
                             FROM hybrid_edge_command_v2_bundle_pins AS pin
                             WHERE pin.operation_id = NEW.operation_id) = 4
                        AND (SELECT COUNT(*)
                             FROM hybrid_edge_command_v2_bundle_pins AS pin
                             WHERE pin.operation_id = NEW.operation_id
                               AND ((pin.pin_ordinal = 0 AND pin.bundle_type = 'pos-bootstrap-v1')
                                 OR (pin.pin_ordinal = 1 AND pin.bundle_type = 'pos-payment-policy-v1')
                                 OR (pin.pin_ordinal = 2 AND pin.bundle_type = 'pos-payment-reversal-targets-v3')
                                 OR (pin.pin_ordinal = 3 AND pin.bundle_type = 'pos-cash-shift-lifecycle-snapshot-v1'))) = 4)))
            BEGIN
                SELECT RAISE(
                    ROLLBACK,
                    'hybrid edge V2 protected cash pin scope or descriptor is invalid');
            END;
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the protected-pin validation trigger owned by this migration
    /// when the marker and predecessor fences are present, then validates the
    /// protected-pin schema.
    /// </summary>
    internal static async Task RepairOwnedProtectedPinSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // The caller owns the transaction. This method neither commits nor rolls back, so after a
        // throw that decision is left to the caller.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        // Requires this step's marker and the markers of three earlier steps. The fence guard
        // triggers are not touched here.
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 1 ||
            !await HybridEdgeCommandJournalV2CashShiftContractV2FenceMigration
                .IsAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false) ||
            !await HybridEdgeCommandJournalV2TableMoveFloorV3FenceMigration
                .IsAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false) ||
            !await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .IsAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false))
        {
            throw InvalidMigration();
        }

        // Evidence is checked first, then the trigger is replaced, then the whole protected-pin
        // schema, including the new trigger text, is compared. All three run in the caller's
        // transaction.
        await EnsureProtectedEvidenceIsExactAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        await ReplaceProtectedValidationTriggerAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        await ValidateProtectedPinSchemaAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires the stored fence guards to be exactly the insert and update triggers. Each must
    /// equal, after normalization, SQL generated from ExactFenceDescriptors with
    /// allowLocalCurrentSource false, which is the same argument ApplyAsync installs them with. The
    /// protected-pin objects are checked afterwards.
    /// </summary>
    private static async Task ValidateTriggerSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, string> stored =
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReadStoredTriggersAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
        IReadOnlyDictionary<string, string> expected =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [InsertFenceTriggerName] =
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .CreateFenceGuardSqlForDescriptors(
                            "INSERT",
                            ExactFenceDescriptors,
                            allowLocalCurrentSource: false),
                [UpdateFenceTriggerName] =
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .CreateFenceGuardSqlForDescriptors(
                            "UPDATE",
                            ExactFenceDescriptors,
                            allowLocalCurrentSource: false),
            };

        // Reached when a guard is missing, an extra stored entry exists, or a text differs after
        // normalization.
        if (!HasExactSql(stored, expected))
        {
            throw new InvalidDataException(
                "The order-create identity-pin fence schema is invalid.");
        }

        await ValidateProtectedPinSchemaAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares all five protected-pin objects, keyed as type:name, with this class's texts. The
    /// validation trigger must be this class's version, and missing or extra objects fail the count
    /// comparison.
    /// </summary>
    private static async Task ValidateProtectedPinSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, string> storedProtectedObjects =
            await ReadProtectedObjectsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
        IReadOnlyDictionary<string, string> expectedProtectedObjects =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["table:hybrid_edge_command_v2_protected_pins"] =
                    ProtectedPinsTableSql,
                ["index:ix_hybrid_edge_command_v2_protected_pins_generation"] =
                    ProtectedPinsGenerationIndexSql,
                ["trigger:trg_hybrid_edge_command_v2_protected_pins_validate"] =
                    ProtectedValidationTriggerSql,
                ["trigger:trg_hybrid_edge_command_v2_protected_pins_immutable"] =
                    ProtectedPinsImmutableTriggerSql,
                ["trigger:trg_hybrid_edge_command_v2_protected_pins_delete_guard"] =
                    ProtectedPinsDeleteGuardTriggerSql,
            };
        // This result decides whether HasExactProtectedPinSql may accept a retention-compatible
        // trigger in place of an exact text match.
        bool retentionOverrideInstalled = await HybridEdgeBridgeOperationRetentionSchema
            .HasExactInstalledSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        if (!HasExactProtectedPinSql(
            storedProtectedObjects,
            expectedProtectedObjects,
            retentionOverrideInstalled))
        {
            throw new InvalidDataException(
                "The Hybrid Edge protected journal pin-fence schema definition is invalid.");
        }
    }

    /// <summary>
    /// Same comparison as ValidateProtectedPinSchemaAsync, except the validation trigger is removed
    /// from the stored set and is not expected. The check passes whether that trigger is absent or
    /// has any text.
    /// </summary>
    internal static async Task ValidateProtectedPinBaseSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, string> storedProtectedObjects =
            await ReadProtectedObjectsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
        const string validationTriggerKey =
            "trigger:trg_hybrid_edge_command_v2_protected_pins_validate";
        IReadOnlyDictionary<string, string> storedBaseObjects =
            storedProtectedObjects
                .Where(pair => !string.Equals(pair.Key, validationTriggerKey, StringComparison.Ordinal))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        IReadOnlyDictionary<string, string> expectedBaseObjects =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["table:hybrid_edge_command_v2_protected_pins"] = ProtectedPinsTableSql,
                ["index:ix_hybrid_edge_command_v2_protected_pins_generation"] = ProtectedPinsGenerationIndexSql,
                ["trigger:trg_hybrid_edge_command_v2_protected_pins_immutable"] = ProtectedPinsImmutableTriggerSql,
                ["trigger:trg_hybrid_edge_command_v2_protected_pins_delete_guard"] = ProtectedPinsDeleteGuardTriggerSql,
            };
        bool retentionOverrideInstalled = await HybridEdgeBridgeOperationRetentionSchema
            .HasExactInstalledSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        if (!HasExactProtectedPinSql(
            storedBaseObjects,
            expectedBaseObjects,
            retentionOverrideInstalled))
        {
            throw new InvalidDataException(
                "The Hybrid Edge protected journal pin base schema is invalid.");
        }
    }

    /// <summary>
    /// Exact set match: equal counts and every expected key found with equal normalized SQL.
    /// Dictionary keys are unique, so equal counts with all expected keys present leave no room for
    /// extra stored entries.
    /// </summary>
    private static bool HasExactSql(
        IReadOnlyDictionary<string, string> stored,
        IReadOnlyDictionary<string, string> expected)
    {
        return stored.Count == expected.Count &&
            expected.All(pair =>
                stored.TryGetValue(pair.Key, out string? actual) &&
                string.Equals(
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .NormalizeSql(actual),
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .NormalizeSql(pair.Value),
                    StringComparison.Ordinal));
    }

    /// <summary>
    /// Works like HasExactSql, but a trigger whose text differs is still accepted when the
    /// retention schema is installed and reports it as compatible. Tables and indexes get no such
    /// allowance. The trigger name is passed without its prefix, so
    /// trigger:trg_hybrid_edge_command_v2_protected_pins_delete_guard becomes
    /// trg_hybrid_edge_command_v2_protected_pins_delete_guard.
    /// </summary>
    private static bool HasExactProtectedPinSql(
        IReadOnlyDictionary<string, string> stored,
        IReadOnlyDictionary<string, string> expected,
        bool retentionOverrideInstalled)
    {
        return stored.Count == expected.Count &&
            expected.All(pair =>
            {
                if (!stored.TryGetValue(pair.Key, out string? actual))
                {
                    return false;
                }

                if (string.Equals(
                        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                            .NormalizeSql(actual),
                        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                            .NormalizeSql(pair.Value),
                        StringComparison.Ordinal))
                {
                    return true;
                }

                return retentionOverrideInstalled &&
                    pair.Key.StartsWith("trigger:", StringComparison.Ordinal) &&
                    HybridEdgeBridgeOperationRetentionSchema
                        .IsCompatibleCommandJournalV2RetentionDeleteGuard(
                            pair.Key[("trigger:".Length)..],
                            storedType: "trigger",
                            actual);
            });
    }

    /// <summary>
    /// Reads the protected-pin table, its generation index and its three triggers from
    /// sqlite_master into a map keyed as type:name, for example
    /// table:hybrid_edge_command_v2_protected_pins. Objects that do not exist are simply absent
    /// from the map.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, string>> ReadProtectedObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT type, name, sql
            FROM sqlite_master
            WHERE (type = 'table'
                   AND name = 'hybrid_edge_command_v2_protected_pins')
               OR (type = 'index'
                   AND name =
                       'ix_hybrid_edge_command_v2_protected_pins_generation')
               OR (type = 'trigger'
                   AND name IN (
                       'trg_hybrid_edge_command_v2_protected_pins_validate',
                       'trg_hybrid_edge_command_v2_protected_pins_immutable',
                       'trg_hybrid_edge_command_v2_protected_pins_delete_guard'));
            """;

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string identity = reader.GetString(0) + ":" +
                reader.GetString(1);
            // A NULL sql column or a repeated type:name key aborts the read, so every returned
            // entry has text to compare.
            if (reader.IsDBNull(2) || !result.TryAdd(identity, reader.GetString(2)))
            {
                throw InvalidMigration();
            }
        }

        return result;
    }

    /// <summary>
    /// Throws unless InvalidProtectedEvidenceCountSql returns a row with both counts zero. With an
    /// empty journal and an empty pin table, both counts are 0 and the check passes.
    /// </summary>
    private static async Task EnsureProtectedEvidenceIsExactAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = InvalidProtectedEvidenceCountSql;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // A missing row also throws, so an empty result never counts as success.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
            reader.GetInt64(0) != 0L ||
            reader.GetInt64(1) != 0L)
        {
            throw new InvalidDataException(
                "The Hybrid Edge protected journal pin evidence rows are invalid.");
        }
    }

    /// <summary>
    /// Counts marker rows instead of testing existence, so callers can tell zero, one and
    /// duplicates apart. Convert.ToInt32 narrows SQLite's 64-bit count to an int.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        object? result = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Records the marker with the current UTC time in round-trip "O" format. Any result other than
    /// one inserted row throws, and the caller's catch then rolls back the transaction.
    /// </summary>
    private static async Task WriteMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO schema_migrations (id, applied_at_utc) " +
            "VALUES ($id, $appliedAtUtc);";
        command.Parameters.AddWithValue("$id", MigrationId);
        command.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));

        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw InvalidMigration();
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so call sites write throw InvalidMigration()
    /// and the compiler sees each of those branches end.
    /// </summary>
    private static InvalidDataException InvalidMigration()
    {
        return new InvalidDataException(
            "The cash-payment reversal protected descriptor fence migration is invalid.");
    }

    /// <summary>
    /// The five SQL texts of the current protected-pin schema: the four base objects defined here
    /// and the validation trigger defined by the current protected-pin migration, not this class's
    /// ProtectedValidationTriggerSql.
    /// </summary>
    internal static IEnumerable<string> CurrentProtectedPinSchemaObjectSql =>
        [
            ProtectedPinsTableSql,
            ProtectedPinsGenerationIndexSql,
            ProtectedPinsImmutableTriggerSql,
            ProtectedPinsDeleteGuardTriggerSql,
            HybridEdgeCommandJournalCurrentProtectedPinMigration
                .CurrentValidationTriggerSql,
        ];
}
