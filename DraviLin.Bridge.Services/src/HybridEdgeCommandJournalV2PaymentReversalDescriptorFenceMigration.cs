/*
 * Installs and verifies SQLite triggers that reject any insert or update of a
 * hybrid_edge_command_v2_aggregate_fences row unless the journal row of its latest operation
 * matches a descriptor: command type, contract version, engine version, and exactly the expected
 * bundle pins and protected pin. ApplyAsync reads migration markers inside one transaction. It
 * either installs the guards and writes both markers, or, when this migration or its successor is
 * already applied, adds only the inventory descriptor if that marker is missing. Every path checks
 * existing fences and stored trigger SQL before committing. The layered descriptor arrays and SQL
 * builders are shared with callers elsewhere.
 */
using System.Data;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
{
    /// <summary>
    /// Marker id written to schema_migrations. Its row count decides which ApplyAsync path runs,
    /// and IsAppliedAsync treats only a count of exactly one as applied.
    /// </summary>
    internal const string MigrationId =
        "20260805_0073_hybrid_edge_v2_payment_reversal_descriptor_fence";
    /// <summary>
    /// Marker for the inventory.stock-mutation descriptor. A fresh install writes it together with
    /// MigrationId, and an install that predates it gets it from
    /// UpgradeInventoryDescriptorFenceAsync. ValidateMarkerGraph rejects it when MigrationId is
    /// absent.
    /// </summary>
    internal const string InventoryDescriptorFenceMigrationId =
        "20260810_0077_hybrid_edge_inventory_descriptor_fence";
    /// <summary>
    /// These names must equal what CreateFenceGuardSqlForDescriptors derives by lowercasing the
    /// operation. ValidateAsync looks stored triggers up by these keys, and the SQL literals in
    /// EnsurePrerequisitesAsync, ReadStoredTriggersAsync and ReplaceFenceGuardsAsync repeat them.
    /// </summary>
    private const string InsertTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_insert";
    private const string UpdateTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_update";
    /// <summary>
    /// Base descriptor set, installed by a fresh ApplyAsync and checked by ValidateAsync. Every
    /// later array in this class is derived from it, so editing an entry here also changes the
    /// legacy, successor, current and runtime sets. It also changes the trigger text those sets
    /// regenerate, so a database whose stored triggers were built from the old entry would then
    /// fail validation. In this set only payment.cash-created carries a protected pin, at ordinal
    /// 4.
    /// </summary>
    internal static readonly ImmutableArray<ExactFenceDescriptor>
        ExactFenceDescriptors = [
            new(
                CommandType: "order.created",
                CommandContractVersions: [1],
                EngineVersion: "pos-kernel-v5",
                GenericBundleTypes: ["pos-bootstrap-v1", "pos-catalog-v1"]),
            new(
                CommandType: "order.item-added",
                CommandContractVersions: [1],
                EngineVersion: "pos-kernel-v6",
                GenericBundleTypes: [
                    "pos-bootstrap-v1",
                    "pos-catalog-v1",
                    "pos-floor-v1"
                ]),
            new(
                CommandType: "order.item-cancelled",
                CommandContractVersions: [1],
                EngineVersion: "pos-kernel-v7",
                GenericBundleTypes: ["pos-bootstrap-v1", "pos-floor-v2"]),
            new(
                CommandType: "order.item-quantity-updated",
                CommandContractVersions: [1],
                EngineVersion: "pos-kernel-v8",
                GenericBundleTypes: ["pos-bootstrap-v1", "pos-floor-v2"]),
            new(
                CommandType: "order.item-note-updated",
                CommandContractVersions: [1],
                EngineVersion: "pos-kernel-v9",
                GenericBundleTypes: ["pos-bootstrap-v1", "pos-floor-v2"]),
            new(
                CommandType: "order.note-updated",
                CommandContractVersions: [1],
                EngineVersion: "pos-kernel-v10",
                GenericBundleTypes: ["pos-bootstrap-v1", "pos-floor-v2"]),
            new(
                CommandType: "order.table-move-requested",
                CommandContractVersions: [1],
                EngineVersion: "pos-order-table-move-kernel-v1",
                GenericBundleTypes: ["pos-bootstrap-v1", "pos-floor-v2"]),
            new(
                CommandType: "order.table-merge-requested",
                CommandContractVersions: [1],
                EngineVersion: "pos-order-merge-kernel-v1",
                GenericBundleTypes: ["pos-bootstrap-v1", "pos-floor-v3"]),
            new(
                CommandType: "order.discount-applied",
                CommandContractVersions: [1, 2],
                EngineVersion: "pos-kernel-v11",
                GenericBundleTypes: [
                    "pos-bootstrap-v1",
                    "pos-floor-v2",
                    "pos-discount-ledger-v1"
                ]),
            new(
                CommandType: "order.discount-reversed",
                CommandContractVersions: [1, 2],
                EngineVersion: "pos-kernel-v11",
                GenericBundleTypes: [
                    "pos-bootstrap-v1",
                    "pos-floor-v2",
                    "pos-discount-ledger-v1"
                ]),
            new(
                CommandType: "payment.manual-created",
                CommandContractVersions: [1],
                EngineVersion: "pos-payment-create-kernel-v1",
                GenericBundleTypes: [
                    "pos-bootstrap-v1",
                    "pos-floor-v2",
                    "pos-payment-policy-v1",
                    "pos-payment-open-orders-v1"
                ]),
            new(
                CommandType: "payment.cash-created",
                CommandContractVersions: [1],
                EngineVersion: "pos-payment-create-kernel-v1",
                GenericBundleTypes: [
                    "pos-bootstrap-v1",
                    "pos-floor-v2",
                    "pos-payment-policy-v1",
                    "pos-payment-open-orders-v1"
                ],
                ProtectedPin: new ExactProtectedPin(
                    4,
                    "pos-cash-register-fence-v2")),
            new(
                CommandType: "payment.manual-reversed",
                CommandContractVersions: [1],
                EngineVersion: "pos-payment-reversal-kernel-v2",
                GenericBundleTypes: [
                    "pos-bootstrap-v1",
                    "pos-payment-policy-v1",
                    "pos-payment-reversal-targets-v2"
                ]),
            new(
                CommandType: "cash-shift.lifecycle",
                CommandContractVersions: [1],
                EngineVersion: "pos-cash-shift-lifecycle-kernel-v1",
                GenericBundleTypes: [
                    "pos-bootstrap-v1",
                    "pos-cash-shift-lifecycle-snapshot-v1"
                ]),
            new(
                CommandType: "inventory.stock-mutation",
                CommandContractVersions: [1],
                EngineVersion: "pos-inventory-stock-mutation-kernel-v1",
                GenericBundleTypes: [
                    "pos-bootstrap-v1",
                    "pos-inventory-authority-v1"
                ]),
            new(
                CommandType: "delivery.lifecycle",
                CommandContractVersions: [1],
                EngineVersion: "pos-delivery-lifecycle-kernel-v1",
                GenericBundleTypes: ["pos-bootstrap-v1", "pos-floor-v2"]),
            new(
                CommandType: "kitchen.item-workflow",
                CommandContractVersions: [1],
                EngineVersion: "pos-kitchen-item-workflow-kernel-v1",
                GenericBundleTypes: ["pos-bootstrap-v1", "pos-floor-v2"]),
        ];

    /// <summary>
    /// Matches a journal row recorded as 'local-current' that has no bundle pins and no protected
    /// pins at all. BuildExactDescriptorPredicateSql adds it as the first alternative only when
    /// allowLocalCurrentSource is true, so such an operation can back a fence whatever its command
    /// type or engine.
    /// </summary>
    private const string LocalCurrentSourceFenceClause =
        "(journal.source_kind = 'local-current' " +
        "AND NOT EXISTS (" +
        "SELECT 1 FROM hybrid_edge_command_v2_bundle_pins AS pin " +
        "WHERE pin.operation_id = journal.operation_id) " +
        "AND NOT EXISTS (" +
        "SELECT 1 FROM hybrid_edge_command_v2_protected_pins AS pin " +
        "WHERE pin.operation_id = journal.operation_id))";
    /// <summary>
    /// The base set without inventory.stock-mutation, which is what the guards held before the
    /// inventory marker existed. UpgradeInventoryDescriptorFenceAsync checks stored triggers and
    /// fences against it before widening them. AsImmutableArray wraps the freshly built array
    /// without copying. Static fields initialize in textual order, so this and every derived field
    /// must stay below its source, or it would read a default array.
    /// </summary>
    private static readonly ImmutableArray<ExactFenceDescriptor>
        LegacyFenceDescriptors = ImmutableCollectionsMarshal.AsImmutableArray(
            ExactFenceDescriptors
                .Where(descriptor => !string.Equals(
                    descriptor.CommandType,
                    "inventory.stock-mutation",
                    StringComparison.Ordinal))
                .ToArray());
    /// <summary>
    /// Legacy set with order.created switched to the identity-pin bundle list. It matches guards
    /// owned by the order-create identity-pin successor from before the inventory descriptor was
    /// added.
    /// </summary>
    private static readonly ImmutableArray<ExactFenceDescriptor>
        LegacySuccessorFenceDescriptors = BuildOrderCreateIdentityPinDescriptors(
            LegacyFenceDescriptors);

    /// <summary>
    /// Base set with the identity-pin order.created bundle list. It becomes the installed guard
    /// when the successor owns the fence and the inventory marker is being added.
    /// </summary>
    internal static readonly ImmutableArray<ExactFenceDescriptor>
        SuccessorFenceDescriptors = BuildOrderCreateIdentityPinDescriptors(
            ExactFenceDescriptors);
    /// <summary>
    /// Successor set in which order.created accepts contract versions 1 and 2, so its clause
    /// renders as command_contract_version IN (1, 2).
    /// </summary>
    internal static readonly ImmutableArray<ExactFenceDescriptor>
        CurrentFenceDescriptors = ImmutableCollectionsMarshal.AsImmutableArray(
            SuccessorFenceDescriptors.Select(
                descriptor => string.Equals(
                    descriptor.CommandType,
                    "order.created",
                    StringComparison.Ordinal)
                    ? descriptor with
                    {
                        CommandContractVersions = [1, 2]
                    }
                    : descriptor)
            .ToArray());
    /// <summary>
    /// Current set plus a second table-move descriptor pinned to pos-floor-v3, so a predicate built
    /// from it accepts a table-move operation pinned with either floor-v2 or floor-v3. Both
    /// table-move entries share type, version and engine. The single-match lookup in
    /// RequireExactFenceBundleTypes would find two entries here, which is why it reads
    /// RuntimeFenceDescriptors instead.
    /// </summary>
    internal static readonly ImmutableArray<ExactFenceDescriptor>
        TableMoveFloorV3FenceDescriptors = [
            ..CurrentFenceDescriptors,
            CurrentFenceDescriptors.Single(
                descriptor => string.Equals(
                    descriptor.CommandType,
                    "order.table-move-requested",
                    StringComparison.Ordinal)) with
            {
                GenericBundleTypes = [
                    "pos-bootstrap-v1",
                    "pos-floor-v3"
                ]
            }
        ];
    /// <summary>
    /// Cash reversal needs four generic pins plus the protected cash-register pin at ordinal 4. Its
    /// generic indices stop at 3, so no ordinal shift applies. It must stay above
    /// RuntimeFenceDescriptors, which appends it. Declared below that field, it would still be null
    /// when the array is built.
    /// </summary>
    internal static readonly ExactFenceDescriptor
        CashPaymentReversalFenceDescriptor = new(
            CommandType: "payment.cash-reversed",
            CommandContractVersions: [1],
            EngineVersion: "pos-cash-payment-reversal-kernel-v2",
            GenericBundleTypes: [
                "pos-bootstrap-v1",
                "pos-payment-policy-v1",
                "pos-payment-reversal-targets-v3",
                "pos-cash-shift-lifecycle-snapshot-v1"
            ],
            ProtectedPin: new ExactProtectedPin(
                4,
                "pos-cash-register-fence-v2"));
    /// <summary>
    /// Set used by runtime lookups. Table moves require only the floor-v3 bundle,
    /// cash-shift.lifecycle accepts contract versions 1 and 2, and cash reversal is appended.
    /// RequireExactFenceBundleTypes needs each type, version and engine combination here to match a
    /// single entry.
    /// </summary>
    internal static readonly ImmutableArray<ExactFenceDescriptor>
        RuntimeFenceDescriptors = [
            ..CurrentFenceDescriptors.Select(
                descriptor => string.Equals(
                    descriptor.CommandType,
                    "order.table-move-requested",
                    StringComparison.Ordinal)
                    ? descriptor with
                    {
                        GenericBundleTypes = [
                            "pos-bootstrap-v1",
                            "pos-floor-v3"
                        ]
                    }
                    : string.Equals(
                        descriptor.CommandType,
                        "cash-shift.lifecycle",
                        StringComparison.Ordinal)
                        ? descriptor with
                        {
                            CommandContractVersions = [1, 2]
                        }
                        : descriptor),
            CashPaymentReversalFenceDescriptor
        ];

    /// <summary>
    /// One accepted command shape. GenericBundleTypes lists bundle types in the order of their
    /// positions. ProtectedPin, when present, describes the single row expected in the
    /// protected-pins table, and its absence requires that table to hold no row for the operation.
    /// </summary>
    internal sealed record ExactFenceDescriptor(
        string CommandType,
        ImmutableArray<int> CommandContractVersions,
        string EngineVersion,
        ImmutableArray<string> GenericBundleTypes,
        ExactProtectedPin? ProtectedPin = null);

    /// <summary>
    /// Ordinal is the pin_ordinal the protected pin must have. Generic pins whose index is at or
    /// above it are expected one slot higher.
    /// </summary>
    internal sealed record ExactProtectedPin(int Ordinal, string BundleType);

    /// <summary>
    /// Runs the migration on an open connection. Prerequisites are checked once without a
    /// transaction so that an unprepared database fails early. They are checked again inside the
    /// transaction so the path chosen rests on the state that transaction sees. All later reads and
    /// writes share it, and any exception rolls it back.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Runs the prerequisite check of HybridEdgeCommandJournalV2ProtectedPinMigration first,
        // outside any transaction.
        await HybridEdgeCommandJournalV2ProtectedPinMigration
            .ValidateSuccessorPrerequisitesAsync(connection, transaction: null, cancellationToken)
            .ConfigureAwait(false);
        await EnsurePrerequisitesAsync(
                connection,
                transaction: null,
                cancellationToken)
            .ConfigureAwait(false);
        // Marker reads, trigger replacement and marker writes below all use this transaction, so a
        // failure leaves triggers and markers as they were.
        await using var transaction = connection.BeginTransaction();
        try
        {
            await EnsurePrerequisitesAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            var markerCount = await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            var inventoryMarkerCount =
                await ReadInventoryDescriptorFenceMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            var successorApplied =
                await HybridEdgeCommandJournalV2OrderCreateIdentityPinFenceMigration
                    .IsAppliedAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
            // Accepts only marker counts of 0 or 1, and only these states: nothing applied, this
            // marker alone, or this marker with the inventory marker. The successor is allowed
            // only on top of the last two.
            ValidateMarkerGraph(markerCount, inventoryMarkerCount, successorApplied);
            // Successor path. The successor's guards are extended with the inventory descriptor
            // over the successor variants. The successor's own validation then decides the final
            // state, because ValidateAsync checks against the base set.
            if (successorApplied)
            {
                // With no inventory marker, the stored guards must equal those built from
                // LegacySuccessorFenceDescriptors, or ValidateLegacyFenceSchemaAsync throws.
                if (inventoryMarkerCount == 0)
                    await UpgradeInventoryDescriptorFenceAsync(
                            connection,
                            transaction,
                            successorOwnsFence: true,
                            cancellationToken)
                        .ConfigureAwait(false);
                await HybridEdgeCommandJournalV2OrderCreateIdentityPinFenceMigration
                    .ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            // This migration is applied without the successor. The inventory descriptor is added
            // to the base guards if its marker is missing, and then full validation runs. When
            // both markers already exist, this path only re-validates.
            if (markerCount == 1)
            {
                if (inventoryMarkerCount == 0)
                    await UpgradeInventoryDescriptorFenceAsync(
                            connection,
                            transaction,
                            successorOwnsFence: false,
                            cancellationToken)
                        .ConfigureAwait(false);
                await ValidateAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            // Fresh path. Every existing fence must already satisfy the base descriptors. This is
            // checked before the triggers are replaced, so a database holding a fence the new
            // guards cannot describe is refused before any schema change.
            await EnsureExistingFencesAreExactAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // Drops the old guard triggers and recreates both from the base set in one batch.
            await ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    ExactFenceDescriptors,
                    cancellationToken)
                .ConfigureAwait(false);
            await using var marker = connection.CreateCommand();
            marker.Transaction = transaction;
            // Both markers go in one statement because the base set already includes the inventory
            // descriptor, so the fresh path never needs the separate inventory upgrade.
            marker.CommandText = """
                INSERT INTO schema_migrations (id, applied_at_utc)
                VALUES
                    ($migrationId, $appliedAtUtc),
                    ($inventoryMigrationId, $appliedAtUtc);
                """;
            marker.Parameters.AddWithValue("$migrationId", MigrationId);
            marker.Parameters.AddWithValue(
                "$inventoryMigrationId",
                InventoryDescriptorFenceMigrationId);
            marker.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            // Two affected rows confirm that both ids were inserted; any other count aborts, and
            // the catch rolls back.
            if (await marker.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) != 2)
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 payment-reversal and inventory descriptor-fence migration markers were not written exactly once.");
            }
            // Re-reads markers, triggers and fences in the same transaction, so the commit happens
            // only on a state ValidateAsync accepts.
            await ValidateAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Uses CancellationToken.None so that an already cancelled token cannot stop the
            // rollback; the original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// True only for exactly one marker row; zero and duplicate markers both return false. It can
    /// run with or without a transaction.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var markerCount = await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        return markerCount == 1;
    }

    /// <summary>
    /// Full check of the base installation: one row for each marker, the prerequisites, both
    /// triggers present with SQL equal to the base guard text after normalization, and every fence
    /// matching the base descriptors. It throws InvalidDataException at the first failure.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 payment-reversal descriptor-fence migration marker is invalid.");
        }
        if (await ReadInventoryDescriptorFenceMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The inventory descriptor-fence migration marker is invalid.");
        }
        await EnsurePrerequisitesAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);

        var actualTriggers = await ReadStoredTriggersAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        var expectedTriggers = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] = CreateFenceGuardSql("INSERT"),
            [UpdateTriggerName] = CreateFenceGuardSql("UPDATE")
        };
        // ReadStoredTriggersAsync returns only the two guard names, so a count below two means a
        // guard is missing.
        if (actualTriggers.Count != expectedTriggers.Count)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 payment-reversal descriptor-fence schema is incomplete.");
        }
        foreach (var expected in expectedTriggers)
        {
            // Both sides go through NormalizeSql, because the stored CREATE TRIGGER text and the
            // generated text may differ in whitespace, line endings or a trailing semicolon.
            if (!actualTriggers.TryGetValue(expected.Key, out var actualSql) ||
                !string.Equals(
                    NormalizeSql(actualSql),
                    NormalizeSql(expected.Value),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 payment-reversal descriptor-fence schema definition is invalid.");
            }
        }

        await EnsureExistingFencesAreExactAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Requires exactly one marker for each of five earlier migrations, all four hybrid edge V2
    /// tables, and both guard triggers. The triggers must already exist because this migration
    /// replaces them rather than creating them from nothing. A missing row, a duplicate marker or
    /// any missing object throws.
    /// </summary>
    private static async Task EnsurePrerequisitesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT
                (SELECT COUNT(*) FROM schema_migrations
                 WHERE id = $protectedPinMigrationId),
                (SELECT COUNT(*) FROM schema_migrations
                 WHERE id = $quantityDescriptorMigrationId),
                (SELECT COUNT(*) FROM schema_migrations
                 WHERE id = $orderCreateDescriptorMigrationId),
                (SELECT COUNT(*) FROM schema_migrations
                 WHERE id = $reversalTargetCacheMigrationId),
                (SELECT COUNT(*) FROM schema_migrations
                 WHERE id = $reversalTargetsV2CacheMigrationId),
                (SELECT COUNT(*) FROM sqlite_master
                 WHERE type = 'table'
                   AND name IN (
                       'hybrid_edge_command_v2_journal',
                       'hybrid_edge_command_v2_bundle_pins',
                       'hybrid_edge_command_v2_protected_pins',
                       'hybrid_edge_command_v2_aggregate_fences')),
                (SELECT COUNT(*) FROM sqlite_master
                 WHERE type = 'trigger'
                   AND name IN (
                       'trg_hybrid_edge_command_v2_fence_pins_insert',
                       'trg_hybrid_edge_command_v2_fence_pins_update'));
            """;
        command.Parameters.AddWithValue(
            "$protectedPinMigrationId",
            "20260803_0044_hybrid_edge_command_v2_protected_cash_pin");
        command.Parameters.AddWithValue(
            "$quantityDescriptorMigrationId",
            "20260804_0045_hybrid_edge_command_v2_quantity_descriptor_fence");
        command.Parameters.AddWithValue(
            "$orderCreateDescriptorMigrationId",
            "20260804_0070_hybrid_edge_v2_order_create_descriptor_fence");
        command.Parameters.AddWithValue(
            "$reversalTargetCacheMigrationId",
            "20260805_0072_hybrid_edge_payment_reversal_target_bundle_cache");
        command.Parameters.AddWithValue(
            "$reversalTargetsV2CacheMigrationId",
            "20260806_0073_hybrid_edge_payment_reversal_targets_v2_bundle_cache");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // Counts are compared exactly: 4 for the table names and 2 for the trigger names, matching
        // how many names each IN list holds.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
            reader.GetInt64(0) != 1 ||
            reader.GetInt64(1) != 1 ||
            reader.GetInt64(2) != 1 ||
            reader.GetInt64(3) != 1 ||
            reader.GetInt64(4) != 1 ||
            reader.GetInt64(5) != 4 ||
            reader.GetInt64(6) != 2)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 payment-reversal descriptor-fence migration prerequisites are invalid.");
        }
    }

    /// <summary>
    /// Default check against the base set, with no exception for terminalized legacy orders or for
    /// local-current sources.
    /// </summary>
    internal static async Task EnsureExistingFencesAreExactAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken) =>
        await EnsureExistingFencesAreExactAsync(
                connection,
                transaction,
                ExactFenceDescriptors,
                allowTerminalizedLegacyTwoPinOrders: false,
                cancellationToken)
            .ConfigureAwait(false);

    internal static async Task EnsureExistingFencesAreExactAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        ImmutableArray<ExactFenceDescriptor> descriptors,
        bool allowTerminalizedLegacyTwoPinOrders,
        CancellationToken cancellationToken) =>
        await EnsureExistingFencesAsync(
                connection,
                transaction,
                descriptors,
                allowTerminalizedLegacyTwoPinOrders,
                allowLocalCurrentSource: false,
                cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Like the exact check, but also accepts fences whose latest operation is a pin-less
    /// local-current journal row.
    /// </summary>
    internal static async Task EnsureExistingFencesAreSourceAwareAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        ImmutableArray<ExactFenceDescriptor> descriptors,
        bool allowTerminalizedLegacyTwoPinOrders,
        CancellationToken cancellationToken) =>
        await EnsureExistingFencesAsync(
                connection,
                transaction,
                descriptors,
                allowTerminalizedLegacyTwoPinOrders,
                allowLocalCurrentSource: true,
                cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Runs the invalid-fence count query in the given transaction and throws if any fence fails.
    /// Callers get a single pass or fail, not a list of the fences that failed.
    /// </summary>
    private static async Task EnsureExistingFencesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        ImmutableArray<ExactFenceDescriptor> descriptors,
        bool allowTerminalizedLegacyTwoPinOrders,
        bool allowLocalCurrentSource,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = CreateInvalidFenceCountSql(
            descriptors,
            allowTerminalizedLegacyTwoPinOrders,
            allowLocalCurrentSource);
        if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false)) != 0)
        {
            throw new InvalidDataException(
                "An existing Hybrid Edge V2 aggregate fence does not have exact payment-reversal descriptor pins.");
        }
    }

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
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Maps trigger name to stored SQL for the two guard names only. A null SQL value or a name
    /// seen twice throws. An absent trigger simply does not appear, so callers compare the count.
    /// </summary>
    internal static async Task<Dictionary<string, string>> ReadStoredTriggersAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT name, sql
            FROM sqlite_master
            WHERE type = 'trigger'
              AND name IN (
                  'trg_hybrid_edge_command_v2_fence_pins_insert',
                  'trg_hybrid_edge_command_v2_fence_pins_update');
            """;
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (reader.IsDBNull(1) ||
                !result.TryAdd(reader.GetString(0), reader.GetString(1)))
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 payment-reversal descriptor-fence schema contains a duplicate or empty trigger.");
            }
        }
        return result;
    }

    /// <summary>
    /// Collapses every whitespace run to one space, trims, then removes trailing semicolons. For
    /// example, 'END;' followed by a newline becomes 'END', so text generated with either newline
    /// convention compares equal to the stored form.
    /// </summary>
    internal static string NormalizeSql(string value) =>
        Regex.Replace(value, @"\s+", " ").Trim().TrimEnd(';');

    /// <summary>
    /// Guard text for the base descriptor set, which ValidateAsync compares against the stored
    /// triggers.
    /// </summary>
    private static string CreateFenceGuardSql(string operation) =>
        CreateFenceGuardSqlForDescriptors(operation, ExactFenceDescriptors);

    /// <summary>
    /// Renders a BEFORE trigger on the aggregate fences table. Callers here pass "INSERT" or
    /// "UPDATE", and its lowercase form completes the trigger name, so "INSERT" yields
    /// InsertTriggerName. The trigger raises ROLLBACK, which in SQLite aborts the enclosing
    /// transaction, unless some journal row for NEW.latest_operation_id satisfies the predicate.
    /// Stored triggers are compared to this text after normalization, so its wording must stay
    /// stable.
    /// </summary>
    internal static string CreateFenceGuardSqlForDescriptors(
        string operation,
        ImmutableArray<ExactFenceDescriptor> descriptors,
        bool allowLocalCurrentSource = false)
    {
        // Without local-current support, the predicate is only the descriptor disjunction.
        if (!allowLocalCurrentSource)
        {
            return
            $"""
CREATE TRIGGER trg_hybrid_edge_command_v2_fence_pins_{operation.ToLowerInvariant()}
BEFORE {operation} ON hybrid_edge_command_v2_aggregate_fences
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal AS journal
    WHERE journal.operation_id = NEW.latest_operation_id
      AND ({BuildExactDescriptorPredicateSql(descriptors)}))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 aggregate fence requires exact command-descriptor pins');
END;
""";
        }

        // Adds the local-current clause ahead of the descriptor disjunction; the surrounding
        // trigger text is the same as in the other branch.
        var predicate = BuildExactDescriptorPredicateSql(
            descriptors,
            allowLocalCurrentSource: true);
        return
            $"""
CREATE TRIGGER trg_hybrid_edge_command_v2_fence_pins_{operation.ToLowerInvariant()}
BEFORE {operation} ON hybrid_edge_command_v2_aggregate_fences
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal AS journal
    WHERE journal.operation_id = NEW.latest_operation_id
      AND ({predicate}))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 aggregate fence requires exact command-descriptor pins');
END;
""";
    }

    /// <summary>
    /// Same trigger text, but each generic pin is expected at its plain list index, with no slot
    /// skipped for a protected pin. For the descriptors declared in this class, the protected
    /// ordinal is 4 and no generic index reaches 4, so both forms render the same ordinals.
    /// </summary>
    internal static string CreateFrozenFenceGuardSqlForDescriptors(
        string operation,
        ImmutableArray<ExactFenceDescriptor> descriptors) =>
        $"""
CREATE TRIGGER trg_hybrid_edge_command_v2_fence_pins_{operation.ToLowerInvariant()}
BEFORE {operation} ON hybrid_edge_command_v2_aggregate_fences
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal AS journal
    WHERE journal.operation_id = NEW.latest_operation_id
      AND ({BuildFrozenExactDescriptorPredicateSql(descriptors)}))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge V2 aggregate fence requires exact command-descriptor pins');
END;
""";

    /// <summary>
    /// Distinct command types of the runtime set, recomputed on every access.
    /// </summary>
    internal static ImmutableArray<string> ExactFenceCommandTypes =>
        RuntimeFenceDescriptors
            .Select(descriptor => descriptor.CommandType)
            .Distinct(StringComparer.Ordinal)
            .ToImmutableArray();

    /// <summary>
    /// Finds the one runtime descriptor whose type and engine match and whose version list contains
    /// the given version. It returns the bundle types to pin: generic ones first, then the
    /// protected type. For example, payment.cash-created, version 1, pos-payment-create-kernel-v1
    /// yields its four generic types followed by pos-cash-register-fence-v2 at index 4. Zero
    /// matches or several matches throw.
    /// </summary>
    internal static ImmutableArray<string> RequireExactFenceBundleTypes(
        string commandType,
        int commandContractVersion,
        string engineVersion)
    {
        var descriptors = RuntimeFenceDescriptors
            .Where(descriptor =>
                string.Equals(descriptor.CommandType, commandType, StringComparison.Ordinal) &&
                descriptor.CommandContractVersions.Contains(
                    commandContractVersion) &&
                string.Equals(descriptor.EngineVersion, engineVersion, StringComparison.Ordinal))
            .ToArray();
        if (descriptors.Length != 1)
            throw new InvalidDataException("The aggregate-fence command descriptor is not exact.");
        // The protected type is appended after all generic types, whatever its Ordinal.
        if (descriptors[0].ProtectedPin is { } protectedPin)
        {
            var withProtected = new string[
                descriptors[0].GenericBundleTypes.Length + 1];
            descriptors[0].GenericBundleTypes.AsSpan().CopyTo(withProtected);
            withProtected[^1] = protectedPin.BundleType;
            return ImmutableCollectionsMarshal.AsImmutableArray(withProtected);
        }
        return descriptors[0].GenericBundleTypes;
    }

    /// <summary>
    /// Joins one clause per descriptor with OR, each on a new line; an empty array gives an empty
    /// disjunction. With allowLocalCurrentSource, the local-current clause comes first.
    /// </summary>
    internal static string BuildExactDescriptorPredicateSql(
        ImmutableArray<ExactFenceDescriptor> descriptors,
        bool allowLocalCurrentSource = false)
    {
        var descriptorDisjunction = string.Join(
            Environment.NewLine + "OR ",
            descriptors.Select(BuildExactDescriptorClause));
        return allowLocalCurrentSource
            ? LocalCurrentSourceFenceClause
              + Environment.NewLine
              + "OR "
              + descriptorDisjunction
            : descriptorDisjunction;
    }

    /// <summary>
    /// Same disjunction, but with plain generic indices used as pin ordinals.
    /// </summary>
    private static string BuildFrozenExactDescriptorPredicateSql(
        ImmutableArray<ExactFenceDescriptor> descriptors) =>
        string.Join(
            Environment.NewLine + "OR ",
            descriptors.Select(BuildFrozenExactDescriptorClause));

    private static string BuildExactDescriptorClause(
        ExactFenceDescriptor descriptor) =>
        BuildExactDescriptorClause(
            descriptor,
            useLegacyGenericBundlePinOrdinals: false);

    private static string BuildFrozenExactDescriptorClause(
        ExactFenceDescriptor descriptor) =>
        BuildExactDescriptorClause(
            descriptor,
            useLegacyGenericBundlePinOrdinals: true);

    /// <summary>
    /// Builds one parenthesized clause for a journal row. Type, version and engine must equal the
    /// descriptor's. The operation's bundle-pin count must equal the number of generic types, and
    /// so must the count of its pins matching any allowed ordinal and type pair. Because both
    /// counts must be equal, no pin with another ordinal or type can be present. The protected-pins
    /// table must hold either no row or exactly the one expected row.
    /// </summary>
    private static string BuildExactDescriptorClause(
        ExactFenceDescriptor descriptor,
        bool useLegacyGenericBundlePinOrdinals)
    {
        // One version renders as "= 1"; several render as "IN (1, 2)".
        var versionClause = descriptor.CommandContractVersions.Length == 1
            ? "journal.command_contract_version = " +
              descriptor.CommandContractVersions[0]
            : "journal.command_contract_version IN (" +
              string.Join(", ", descriptor.CommandContractVersions) +
              ")";
        // For example, order.created in the base set yields (pin.pin_ordinal = 0 AND
        // pin.bundle_type = 'pos-bootstrap-v1') OR (pin.pin_ordinal = 1 AND pin.bundle_type =
        // 'pos-catalog-v1').
        var genericBundlePredicate = string.Join(
            " OR ",
            descriptor.GenericBundleTypes.Select((bundleType, genericIndex) =>
                "(pin.pin_ordinal = " +
                (useLegacyGenericBundlePinOrdinals
                    ? genericIndex
                    : ResolveGenericBundlePinOrdinal(descriptor, genericIndex)) +
                " AND " +
                $"pin.bundle_type = '{bundleType}')"));
        // Without a protected pin, any protected-pin row makes the clause false. With one, the
        // operation must have one protected row in total, and that row must carry the given
        // ordinal and type.
        var protectedPredicate = descriptor.ProtectedPin is null
            ? "AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_protected_pins " +
              "AS pin WHERE pin.operation_id = journal.operation_id) = 0"
            : "AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_protected_pins " +
              "AS pin WHERE pin.operation_id = journal.operation_id) = 1 " +
              "AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_protected_pins " +
              "AS pin WHERE pin.operation_id = journal.operation_id " +
              $"AND pin.pin_ordinal = {descriptor.ProtectedPin.Ordinal} " +
              "AND pin.bundle_type = '" +
              descriptor.ProtectedPin.BundleType +
              "') = 1";
        return
            $"(journal.command_type = '{descriptor.CommandType}' " +
            $"AND {versionClause} " +
            $"AND journal.engine_version = '{descriptor.EngineVersion}' " +
            "AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_bundle_pins " +
            "AS pin WHERE pin.operation_id = journal.operation_id) = " +
            $"{descriptor.GenericBundleTypes.Length} " +
            "AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_bundle_pins " +
            "AS pin WHERE pin.operation_id = journal.operation_id " +
            $"AND ({genericBundlePredicate})) = " +
            $"{descriptor.GenericBundleTypes.Length} " +
            $"{protectedPredicate})";
    }

    /// <summary>
    /// Maps a position in GenericBundleTypes to the pin_ordinal it must carry. Indices below the
    /// protected ordinal keep their value, and indices at or above it move up by one, leaving that
    /// ordinal to the protected pin. With a protected ordinal of 2 and three generic types, indices
    /// 0, 1 and 2 map to 0, 1 and 3. Without a protected pin the index is returned unchanged, and
    /// out-of-range indices throw.
    /// </summary>
    internal static int ResolveGenericBundlePinOrdinal(
        ExactFenceDescriptor descriptor,
        int genericIndex)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (genericIndex < 0 ||
            genericIndex >= descriptor.GenericBundleTypes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(genericIndex));
        }
        return descriptor.ProtectedPin is { } protectedPin &&
            genericIndex >= protectedPin.Ordinal
            ? genericIndex + 1
            : genericIndex;
    }

    /// <summary>
    /// Counts fences whose latest operation has no journal row (the LEFT JOIN leaves
    /// journal.operation_id null), or whose journal row fails the predicate and is not covered by
    /// the optional terminalized-order exclusion. A result of zero means every fence is valid.
    /// </summary>
    private static string CreateInvalidFenceCountSql(
        ImmutableArray<ExactFenceDescriptor> descriptors,
        bool allowTerminalizedLegacyTwoPinOrders,
        bool allowLocalCurrentSource = false) =>
        $"""
SELECT COUNT(*)
FROM hybrid_edge_command_v2_aggregate_fences AS fence
LEFT JOIN hybrid_edge_command_v2_journal AS journal
  ON journal.operation_id = fence.latest_operation_id
WHERE journal.operation_id IS NULL
   OR (NOT ({BuildExactDescriptorPredicateSql(descriptors, allowLocalCurrentSource)})
       {BuildTerminalizedLegacyTwoPinOrderExclusionSql(allowTerminalizedLegacyTwoPinOrders)});
""";

    /// <summary>
    /// Guards the branch choice in ApplyAsync. Each count comes from a COUNT(*), so a value above
    /// one means duplicate marker rows, and the ambiguous state is refused.
    /// </summary>
    private static void ValidateMarkerGraph(
        int predecessorMarkerCount,
        int inventoryMarkerCount,
        bool successorApplied)
    {
        if (predecessorMarkerCount is not (0 or 1))
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 payment-reversal descriptor-fence migration marker is ambiguous.");
        }
        if (inventoryMarkerCount is not (0 or 1))
        {
            throw new InvalidDataException(
                "The inventory descriptor-fence migration marker is ambiguous.");
        }
        if (inventoryMarkerCount == 1 && predecessorMarkerCount != 1)
        {
            throw new InvalidDataException(
                "The inventory descriptor-fence migration marker exists without its payment-reversal descriptor-fence prerequisite.");
        }
        if (successorApplied && predecessorMarkerCount != 1)
        {
            throw new InvalidDataException(
                "The payment-reversal descriptor-fence migration marker is invalid beneath its order-create identity-pin successor.");
        }
    }

    /// <summary>
    /// Adds the inventory descriptor to an installation that predates it. It first requires the
    /// stored triggers to equal the guard text for the legacy set, and every fence to satisfy that
    /// set. It then rewrites the guards with the full set, writes the inventory marker and rechecks
    /// the fences. The full set is the legacy set plus one more alternative, so fences valid before
    /// stay valid. successorOwnsFence picks the successor variants and also allows terminalized
    /// legacy two-pin orders.
    /// </summary>
    private static async Task UpgradeInventoryDescriptorFenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        bool successorOwnsFence,
        CancellationToken cancellationToken)
    {
        var legacyDescriptors = successorOwnsFence
            ? LegacySuccessorFenceDescriptors
            : LegacyFenceDescriptors;
        // Only a known exact pre-state is upgraded; any other trigger text stops here, before the
        // triggers are dropped.
        await ValidateLegacyFenceSchemaAsync(
                connection,
                transaction,
                legacyDescriptors,
                successorOwnsFence,
                cancellationToken)
            .ConfigureAwait(false);
        await EnsureExistingFencesAreExactAsync(
                connection,
                transaction,
                legacyDescriptors,
                allowTerminalizedLegacyTwoPinOrders: successorOwnsFence,
                cancellationToken)
            .ConfigureAwait(false);
        await ReplaceFenceGuardsAsync(
                connection,
                transaction,
                successorOwnsFence
                    ? SuccessorFenceDescriptors
                    : ExactFenceDescriptors,
                cancellationToken)
            .ConfigureAwait(false);
        await using var marker = connection.CreateCommand();
        marker.Transaction = transaction;
        marker.CommandText = """
            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($migrationId, $appliedAtUtc);
            """;
        marker.Parameters.AddWithValue(
            "$migrationId",
            InventoryDescriptorFenceMigrationId);
        marker.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));
        // One affected row confirms the insert; otherwise the exception propagates to the caller,
        // whose catch rolls the transaction back.
        if (await marker.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The inventory descriptor-fence migration marker was not written exactly once.");
        }
        await EnsureExistingFencesAreExactAsync(
                connection,
                transaction,
                successorOwnsFence
                    ? SuccessorFenceDescriptors
                    : ExactFenceDescriptors,
                allowTerminalizedLegacyTwoPinOrders: successorOwnsFence,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Counts rows for the inventory marker id; as with the main marker, values above one are
    /// rejected by ValidateMarkerGraph or ValidateAsync.
    /// </summary>
    private static async Task<int>
        ReadInventoryDescriptorFenceMarkerCountAsync(
            SqliteConnection connection,
            SqliteTransaction? transaction,
            CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*) FROM schema_migrations WHERE id = $migrationId;
            """;
        command.Parameters.AddWithValue(
            "$migrationId",
            InventoryDescriptorFenceMigrationId);
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// Throws unless exactly the two guard triggers exist and each equals, after normalization, the
    /// text CreateFenceGuardSqlForDescriptors builds from the given set. The message names the
    /// successor's schema when the successor owns the fence.
    /// </summary>
    private static async Task ValidateLegacyFenceSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ImmutableArray<ExactFenceDescriptor> descriptors,
        bool successorOwnsFence,
        CancellationToken cancellationToken)
    {
        var stored = await ReadStoredTriggersAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        var expected = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] = CreateFenceGuardSqlForDescriptors(
                "INSERT",
                descriptors),
            [UpdateTriggerName] = CreateFenceGuardSqlForDescriptors(
                "UPDATE",
                descriptors)
        };
        if (stored.Count != expected.Count ||
            !expected.All(pair => stored.TryGetValue(pair.Key, out var sql) &&
                string.Equals(
                    NormalizeSql(sql),
                    NormalizeSql(pair.Value),
                    StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                successorOwnsFence
                    ? "The order-create identity-pin fence schema is invalid."
                    : "The Hybrid Edge V2 payment-reversal descriptor-fence schema definition is invalid.");
        }
    }

    /// <summary>
    /// Drops both guards and recreates them from the given descriptors in one command inside the
    /// caller's transaction, so the drop and the recreation commit or roll back together. DROP IF
    /// EXISTS lets this run whether or not the old triggers are present.
    /// </summary>
    internal static async Task ReplaceFenceGuardsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ImmutableArray<ExactFenceDescriptor> descriptors,
        CancellationToken cancellationToken,
        bool allowLocalCurrentSource = false)
    {
        await using var schema = connection.CreateCommand();
        schema.Transaction = transaction;
        schema.CommandText = string.Join(
            Environment.NewLine,
            "DROP TRIGGER IF EXISTS trg_hybrid_edge_command_v2_fence_pins_insert;",
            "DROP TRIGGER IF EXISTS trg_hybrid_edge_command_v2_fence_pins_update;",
            CreateFenceGuardSqlForDescriptors(
                "INSERT",
                descriptors,
                allowLocalCurrentSource),
            CreateFenceGuardSqlForDescriptors(
                "UPDATE",
                descriptors,
                allowLocalCurrentSource));
        await schema.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the order.created bundle list with bootstrap, catalog and identity-settings-read,
    /// in that pin order, and keeps every other descriptor as it is.
    /// </summary>
    private static ImmutableArray<ExactFenceDescriptor>
        BuildOrderCreateIdentityPinDescriptors(
        ImmutableArray<ExactFenceDescriptor> descriptors) =>
        ImmutableCollectionsMarshal.AsImmutableArray(
            descriptors.Select(descriptor =>
                string.Equals(
                    descriptor.CommandType,
                    "order.created",
                    StringComparison.Ordinal)
                    ? descriptor with
                    {
                        GenericBundleTypes = [
                            "pos-bootstrap-v1",
                            "pos-catalog-v1",
                            "pos-identity-settings-read-v1"
                        ]
                    }
                    : descriptor)
            .ToArray());

    /// <summary>
    /// When allowed, excludes order.created rows with contract version 1 and engine pos-kernel-v5
    /// whose transport state is not pending, dispatching or ack_uncertain, and whose pins are
    /// exactly bootstrap at 0 and catalog at 1 with no protected pin. Such rows carry the older
    /// two-pin list, which the three-pin identity-pin order.created descriptor would otherwise
    /// count as invalid. When not allowed, the method returns an empty string, leaving the plain
    /// predicate.
    /// </summary>
    private static string BuildTerminalizedLegacyTwoPinOrderExclusionSql(
        bool allowTerminalizedLegacyTwoPinOrders)
    {
        if (!allowTerminalizedLegacyTwoPinOrders)
            return string.Empty;
        return """
AND NOT (journal.command_type = 'order.created'
    AND journal.command_contract_version = 1
    AND journal.engine_version = 'pos-kernel-v5'
    AND journal.transport_state NOT IN ('pending', 'dispatching',
        'ack_uncertain')
    AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_bundle_pins AS pin
         WHERE pin.operation_id = journal.operation_id) = 2
    AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_bundle_pins AS pin
         WHERE pin.operation_id = journal.operation_id
           AND ((pin.pin_ordinal = 0 AND pin.bundle_type = 'pos-bootstrap-v1')
             OR (pin.pin_ordinal = 1 AND pin.bundle_type = 'pos-catalog-v1'))) = 2
    AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_protected_pins AS pin
         WHERE pin.operation_id = journal.operation_id) = 0)
""";
    }
}
