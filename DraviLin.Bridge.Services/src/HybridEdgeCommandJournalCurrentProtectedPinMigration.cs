/*
 * Brings a database that already has the predecessor cash-payment-reversal migration to a state
 * where inserts into hybrid_edge_command_v2_protected_pins are checked by a trigger built from
 * three frozen protected payment descriptors, and records this migration's marker row in
 * schema_migrations. ApplyAsync chooses its path from the marker count: zero runs the full
 * migration, one rebuilds and re-verifies the trigger, and any other count throws. Before touching
 * the schema it checks that the frozen descriptors still equal the protected entries of the
 * inventory-lifecycle source registry. Inside one transaction it then validates the predecessor
 * schema, requires existing journal and pin rows to satisfy the current descriptors, swaps the
 * trigger and verifies the result. The SQL fragments are composed as strings and expect the
 * surrounding query to alias the journal table as journal.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Converges migration-20260822 V2 installations to the protected-append fence
/// persisted by migration 20260823.
/// </summary>
internal static class HybridEdgeCommandJournalCurrentProtectedPinMigration
{
    /// <summary>
    /// Marker id written to and counted in schema_migrations; exactly one row means applied, and
    /// more than one is treated as corruption.
    /// </summary>
    internal const string MigrationId =
        "20260823_0106_payment_refund_current_protected_pin";

    /// <summary>
    /// ReplaceValidationTriggerAsync drops and recreates the trigger under this name, and
    /// ValidateStoredTriggerAsync looks it up in sqlite_master by the same name.
    /// </summary>
    private const string ValidationTriggerName =
        "trg_hybrid_edge_command_v2_protected_pins_validate";

    /// <summary>
    /// Each entry holds a command type, its accepted contract versions, its engine version, the
    /// generic bundle types expected in bundle_pins, and the single protected pin (ordinal and
    /// bundle type). Their order sets the order of the OR branches in the generated trigger text,
    /// which ValidateStoredTriggerAsync compares against the stored schema.
    /// </summary>
    internal static readonly ImmutableArray<
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ExactFenceDescriptor> ProtectedDescriptors =
    [
        new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ExactFenceDescriptor(
                "payment.cash-created",
                [1],
                "pos-payment-create-kernel-v2",
                [
                    "pos-bootstrap-v1",
                    "pos-floor-v3",
                    "pos-payment-policy-v1",
                    "pos-payment-open-orders-v1",
                    "pos-cash-shift-lifecycle-snapshot-v1"
                ],
                new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .ExactProtectedPin(
                        5,
                        "pos-cash-register-fence-v2")),
        new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ExactFenceDescriptor(
                "payment.refunded",
                [1],
                "pos-payment-refund-kernel-v1",
                [
                    "pos-bootstrap-v1",
                    "pos-payment-policy-v1",
                    "pos-payment-reversal-targets-v2",
                    "pos-cash-shift-lifecycle-snapshot-v1"
                ],
                new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .ExactProtectedPin(
                        4,
                        "pos-cash-register-fence-v2")),
        new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ExactFenceDescriptor(
                "payment.reversed",
                [1],
                "pos-payment-reversal-kernel-v2",
                [
                    "pos-bootstrap-v1",
                    "pos-payment-policy-v1",
                    "pos-payment-reversal-targets-v2",
                    "pos-cash-shift-lifecycle-snapshot-v1"
                ],
                new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .ExactProtectedPin(
                        4,
                        "pos-cash-register-fence-v2"))
    ];

    /// <summary>
    /// Rebuilt on every access from ProtectedDescriptors, so the text that is created and the text
    /// that is later compared come from the same builder.
    /// </summary>
    private static string ValidationTriggerSql =>
        CreateValidationTriggerSqlForDescriptors(ProtectedDescriptors);

    /// <summary>
    /// The trigger rejects a protected-pin insert unless a journal row with the same operation id
    /// and scope columns, a NULL branch_id, and a header and pins matching one descriptor exists.
    /// For example, a pin with ordinal 4 for a payment.refunded row can pass the refunded branch,
    /// but fails the cash-created branch, which needs ordinal 5. RAISE(ROLLBACK) rolls back the
    /// whole surrounding transaction, not just the failing insert.
    /// </summary>
    internal static string CreateValidationTriggerSqlForDescriptors(
        ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ExactFenceDescriptor> descriptors) =>
        $"""
        CREATE TRIGGER {ValidationTriggerName}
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
              AND ({BuildProtectedRowPredicate("NEW", descriptors)}))
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'hybrid edge protected cash pin scope or current descriptor is invalid');
        END;
        """;

    internal static string CurrentValidationTriggerSql => ValidationTriggerSql;

    /// <summary>
    /// With the shown descriptors the ordinals 5, 4 and 4 collapse to [4, 5]; a descriptor without
    /// a protected pin would add -1.
    /// </summary>
    internal static ImmutableArray<int> CurrentProtectedPinOrdinals
    {
        get
        {
            // Checked first so the ordinals are only returned while the frozen descriptors agree
            // with the registry.
            ValidateFrozenDescriptorsAgainstSourceRegistry();
            return ProtectedDescriptors
                .Select(descriptor => descriptor.ProtectedPin?.Ordinal ?? -1)
                .Distinct()
                .Order()
                .ToArray()
                .ToImmutableArray();
        }
    }

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Registry drift is detected before any database access, so a mismatched build fails
        // without reading or changing the schema.
        ArgumentNullException.ThrowIfNull(connection);
        ValidateFrozenDescriptorsAgainstSourceRegistry();

        // This read runs without a transaction and only chooses the path; the marker is counted
        // again inside each transaction because it may change in between.
        var preflightCount = await ReadMarkerCountAsync(
                connection,
                transaction: null,
                cancellationToken)
            .ConfigureAwait(false);
        if (preflightCount == 1)
        {
            // An already-applied database still has its trigger rebuilt and its evidence
            // rechecked, so repeated calls converge it to the current SQL.
            await RepairAppliedSchemaAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (preflightCount != 0)
        {
            throw InvalidMigration();
        }

        // Checking the predecessor here makes a missing predecessor fail before a transaction is
        // opened; it is repeated inside the transaction for the data actually being changed.
        await ValidatePredecessorAsync(
                connection,
                transaction: null,
                cancellationToken)
            .ConfigureAwait(false);

        await using var transaction = connection.BeginTransaction();
        try
        {
            var markerCount = await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The marker appeared after the preflight read, so this branch only rebuilds the
            // trigger and verifies the result instead of writing a second marker.
            if (markerCount == 1)
            {
                await ReplaceValidationTriggerAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await ValidateAppliedAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            if (markerCount != 0)
            {
                throw InvalidMigration();
            }

            await ValidatePredecessorAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Existing rows are checked before the trigger is replaced and the marker is written,
            // so a database whose stored rows already break the current descriptors is never
            // marked as migrated.
            await EnsureExistingEvidenceIsCurrentAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await ReplaceValidationTriggerAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await WriteMarkerAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Must follow WriteMarkerAsync, because ValidateAppliedAsync throws unless exactly one
            // marker row exists.
            await ValidateAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps the rollback from being skipped when the failure came
            // from the caller's token being cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Counts only the marker; duplicate marker rows give false rather than an exception, and the
    /// trigger and evidence are not checked.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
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
    /// Runs the applied path inside its own transaction, re-reading the marker there and throwing
    /// unless it is still exactly one.
    /// </summary>
    private static async Task RepairAppliedSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        try
        {
            var markerCount = await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            if (markerCount != 1)
            {
                throw InvalidMigration();
            }

            await ValidatePredecessorAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await EnsureExistingEvidenceIsCurrentAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await ReplaceValidationTriggerAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await ValidateAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Full post-condition check: frozen descriptors match the registry, exactly one marker, a
    /// valid predecessor, stored trigger text equal to the generated text, and current evidence.
    /// Any failure throws InvalidDataException.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ValidateFrozenDescriptorsAgainstSourceRegistry();

        var markerCount = await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        if (markerCount != 1)
        {
            throw InvalidMigration();
        }

        await ValidatePredecessorAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        await ValidateStoredTriggerAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        await EnsureExistingEvidenceIsCurrentAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Requires exactly one predecessor marker row, then delegates to the base pin-schema check and
    /// to the inventory-lifecycle migration's applied check; any mismatch throws.
    /// </summary>
    private static async Task ValidatePredecessorAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var predecessorCount = await ReadMigrationCountAsync(
                connection,
                transaction,
                "20260822_0105_cash_payment_reversal_canonical_engine",
                cancellationToken)
            .ConfigureAwait(false);
        if (predecessorCount != 1)
        {
            throw InvalidMigration();
        }

        await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
            .ValidateProtectedPinBaseSchemaAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
            .ValidateAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// DROP TRIGGER IF EXISTS followed by CREATE in one command replaces any earlier trigger text;
    /// because it runs inside the caller's transaction, a rollback restores the previous trigger.
    /// </summary>
    internal static async Task ReplaceValidationTriggerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            DROP TRIGGER IF EXISTS {ValidationTriggerName};
            {ValidationTriggerSql}
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A missing trigger makes the scalar null and throws, as does stored text that differs from
    /// the generated text after both pass through NormalizeSql.
    /// </summary>
    private static async Task ValidateStoredTriggerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT sql FROM sqlite_master WHERE type = 'trigger' AND name = $name;";
        command.Parameters.AddWithValue("$name", ValidationTriggerName);
        var rawSchema = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) as string;
        if (rawSchema is null || !string.Equals(
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .NormalizeSql(rawSchema),
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .NormalizeSql(ValidationTriggerSql),
                StringComparison.Ordinal))
        {
            throw InvalidMigration();
        }
    }

    /// <summary>
    /// Runs the three-count query and throws unless it returns a row whose three counts are all
    /// zero.
    /// </summary>
    internal static async Task EnsureExistingEvidenceIsCurrentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = BuildInvalidEvidenceCountSql();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || reader.GetInt64(0) != 0
            || reader.GetInt64(1) != 0
            || reader.GetInt64(2) != 0)
        {
            throw new InvalidDataException(
                "The current protected payment pin evidence is invalid.");
        }
    }

    /// <summary>
    /// The first count flags protected pins whose journal row is missing, scoped differently, has a
    /// branch, or is still pending, dispatching or ack_uncertain without matching an exact
    /// descriptor. The second flags journal rows with a current protected header that do not match
    /// an exact descriptor, whatever their transport state. The third flags cash- or
    /// manual-reversed commands still in one of those three in-flight states.
    /// </summary>
    private static string BuildInvalidEvidenceCountSql()
    {
        var exactJournalPredicate = BuildExactJournalPredicate();
        var commandHeaderPredicate = BuildCurrentCommandHeaderPredicate();
        return $"""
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
                    OR (journal.transport_state IN (
                            'pending', 'dispatching', 'ack_uncertain')
                        AND NOT ({exactJournalPredicate}))),
                (SELECT COUNT(*)
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE ({commandHeaderPredicate})
                   AND NOT ({exactJournalPredicate})),
                (SELECT COUNT(*)
                 FROM hybrid_edge_command_v2_journal AS journal
                 WHERE journal.command_type IN (
                           'payment.cash-reversed',
                           'payment.manual-reversed')
                   AND journal.transport_state IN (
                           'pending', 'dispatching', 'ack_uncertain'));
            """;
    }

    private static string BuildProtectedRowPredicate(string protectedAlias) =>
        BuildProtectedRowPredicate(protectedAlias, ProtectedDescriptors);

    /// <summary>
    /// Joins one predicate per descriptor with OR, each testing the protected pin columns through
    /// the given alias, such as NEW inside the trigger.
    /// </summary>
    private static string BuildProtectedRowPredicate(
        string protectedAlias,
        ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ExactFenceDescriptor> descriptors)
    {
        return string.Join(
            Environment.NewLine + "OR ",
            descriptors.Select(
                descriptor => BuildDescriptorPredicate(
                    descriptor,
                    protectedAlias,
                    requireStoredProtectedPin: false)));
    }

    /// <summary>
    /// Built from the registry's operational descriptors that have a protected pin, so a journal
    /// row counts as exact if it matches any of them. The alias is null because the stored-pin
    /// branch reads protected_pins through its own subqueries.
    /// </summary>
    private static string BuildExactJournalPredicate() =>
        string.Join(
            Environment.NewLine + "OR ",
            HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
                .OperationalFenceDescriptors
                .Where(descriptor => descriptor.ProtectedPin is not null)
                .Select(
                    descriptor => BuildDescriptorPredicate(
                        descriptor,
                        protectedAlias: null,
                        requireStoredProtectedPin: true)));

    /// <summary>
    /// Matches only command type, contract version and engine version, so the second evidence count
    /// can find rows that claim a current header while their pins do not match.
    /// </summary>
    private static string BuildCurrentCommandHeaderPredicate() =>
        string.Join(Environment.NewLine + "OR ", ProtectedDescriptors.Select(BuildCommandHeaderPredicate));

    /// <summary>
    /// A row matches when its header fits, bundle_pins holds exactly as many rows as there are
    /// generic bundle types, and that many of them match an expected ordinal and bundle type pair.
    /// For payment.refunded both counts must equal 4, with a protected pin of ordinal 4 and bundle
    /// type pos-cash-register-fence-v2.
    /// </summary>
    private static string BuildDescriptorPredicate(
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ExactFenceDescriptor descriptor,
        string? protectedAlias,
        bool requireStoredProtectedPin)
    {
        // Every descriptor reaching this builder needs a protected pin; one without it throws
        // instead of producing a predicate with no pin check.
        var protectedPin = descriptor.ProtectedPin ?? throw InvalidMigration();
        // Each generic bundle type is paired with the ordinal ResolveGenericBundlePinOrdinal
        // returns for its position in the list.
        var genericPinPredicate = string.Join(
            " OR ",
            descriptor.GenericBundleTypes.Select(
                (bundleType, genericIndex) =>
                    $"(pin.pin_ordinal = {HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ResolveGenericBundlePinOrdinal(descriptor, genericIndex)} AND " +
                    $"pin.bundle_type = {SqlLiteral(bundleType)})"));
        // In stored mode the operation must own exactly one protected pin row, and that row must
        // carry the descriptor's ordinal and bundle type. Otherwise the aliased row, the one being
        // inserted, is checked directly.
        var protectedPinPredicate = requireStoredProtectedPin
            ? "AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_protected_pins AS protected_pin WHERE protected_pin.operation_id = journal.operation_id) = 1 " +
              "AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_protected_pins AS protected_pin WHERE protected_pin.operation_id = journal.operation_id " +
              $"AND protected_pin.pin_ordinal = {protectedPin.Ordinal} " +
              $"AND protected_pin.bundle_type = {SqlLiteral(protectedPin.BundleType)}) = 1"
            : $"AND {protectedAlias}.pin_ordinal = {protectedPin.Ordinal} " +
              $"AND {protectedAlias}.bundle_type = {SqlLiteral(protectedPin.BundleType)}";
        return $"({BuildCommandHeaderPredicate(descriptor)} " +
            $"AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_bundle_pins AS pin WHERE pin.operation_id = journal.operation_id) = {descriptor.GenericBundleTypes.Length} " +
            $"AND (SELECT COUNT(*) FROM hybrid_edge_command_v2_bundle_pins AS pin WHERE pin.operation_id = journal.operation_id AND ({genericPinPredicate})) = {descriptor.GenericBundleTypes.Length} " +
            $"{protectedPinPredicate})";
    }

    /// <summary>
    /// One version gives an equality test and several give an IN list; every shown descriptor has
    /// [1], so it emits journal.command_contract_version = 1.
    /// </summary>
    private static string BuildCommandHeaderPredicate(
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ExactFenceDescriptor descriptor)
    {
        var versionPredicate = descriptor.CommandContractVersions.Length == 1
            ? "journal.command_contract_version = " +
              descriptor.CommandContractVersions[0]
            : "journal.command_contract_version IN (" +
              string.Join<int>(", ", descriptor.CommandContractVersions) + ")";
        return $"(journal.command_type = {SqlLiteral(descriptor.CommandType)} " +
            $"AND {versionPredicate} " +
            $"AND journal.engine_version = {SqlLiteral(descriptor.EngineVersion)})";
    }

    /// <summary>
    /// Quotes a value as an SQL string literal by doubling embedded single quotes, so a'b becomes
    /// 'a''b'.
    /// </summary>
    private static string SqlLiteral(string value) =>
        "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Both sides are sorted ordinally by command type and compared pairwise, so the declaration
    /// order of ProtectedDescriptors does not matter here. A different count or any unequal pair
    /// throws.
    /// </summary>
    private static void ValidateFrozenDescriptorsAgainstSourceRegistry()
    {
        var sourceProtected = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
            .ExactFenceDescriptors
            .Where(descriptor => descriptor.ProtectedPin is not null)
            .OrderBy(
                descriptor => descriptor.CommandType,
                StringComparer.Ordinal)
            .ToArray();
        var expected = ProtectedDescriptors
            .OrderBy(
                descriptor => descriptor.CommandType,
                StringComparer.Ordinal)
            .ToArray();
        if (sourceProtected.Length != expected.Length ||
            sourceProtected.Where((descriptor, index) =>
                    !DescriptorsEqual(descriptor, expected[index]))
                .Any())
        {
            throw new InvalidDataException(
                "The frozen protected-payment descriptor schema drifted from the source registry.");
        }
    }

    /// <summary>
    /// Two descriptors are equal only when both have a protected pin; a descriptor without one
    /// never equals anything, including another descriptor without one.
    /// </summary>
    private static bool DescriptorsEqual(
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ExactFenceDescriptor left,
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ExactFenceDescriptor right) =>
        string.Equals(
            left.CommandType,
            right.CommandType,
            StringComparison.Ordinal)
        && left.CommandContractVersions.SequenceEqual(right.CommandContractVersions)
        && string.Equals(
            left.EngineVersion,
            right.EngineVersion,
            StringComparison.Ordinal)
        && left.GenericBundleTypes.SequenceEqual(
            right.GenericBundleTypes,
            StringComparer.Ordinal)
        && left.ProtectedPin is not null
        && right.ProtectedPin is not null
        && left.ProtectedPin.Ordinal == right.ProtectedPin.Ordinal
        && string.Equals(
            left.ProtectedPin.BundleType,
            right.ProtectedPin.BundleType,
            StringComparison.Ordinal);

    /// <summary>
    /// Shorthand for counting this migration's own marker id.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        return await ReadMigrationCountAsync(
                connection,
                transaction,
                MigrationId,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Counts schema_migrations rows with the given id and converts SQLite's integer count to int;
    /// callers treat 1 as present, 0 as absent and anything else as invalid.
    /// </summary>
    private static async Task<int> ReadMigrationCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string migrationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", migrationId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value);
    }

    private static async Task WriteMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($id, $appliedAtUtc);
            """;
        command.Parameters.AddWithValue("$id", MigrationId);
        // Stores the current UTC time in round-trip "O" format.
        command.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));
        // Exactly one inserted row is required; any other affected count throws, which makes
        // ApplyAsync roll back.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw InvalidMigration();
        }
    }

    /// <summary>
    /// A new exception with the same message is created on each call, so every failure path reports
    /// the same text.
    /// </summary>
    private static InvalidDataException InvalidMigration() =>
        new("The current protected payment pin migration is invalid.");
}
