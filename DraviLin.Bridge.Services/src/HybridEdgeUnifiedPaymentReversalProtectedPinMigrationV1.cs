/*
 * Upgrades the three triggers that guard the command journal's aggregate-fence and protected-pin
 * tables. They move from a frozen predecessor definition to a frozen applied definition, and a
 * marker row is recorded in schema_migrations, all inside the caller's SQLite transaction.
 * ApplyAttestedUpgradeAsync first proves that the in-code descriptor tables still regenerate the
 * expected SQL, then requires that no marker exists. It accepts the stored triggers only if they
 * hash to the predecessor digests or equal the applied SQL, audits existing journal, fence and pin
 * rows, rewrites triggers only on the predecessor path, inserts the marker and re-runs
 * ValidateAppliedAsync. Every database call shares the given connection and transaction, and each
 * check throws InvalidDataException instead of returning a status.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no mutable state: every table is static readonly and built once at type initialization.
/// Static initializers run in textual order, so HistoricalAppliedFenceDescriptors must stay
/// declared before the protected and predecessor lists that read it, and
/// Frozen0115HistoricalAppliedCommandTypes must stay before Frozen0115PredecessorCommandTypes.
/// Moving a derived field above its source would make its initializer read a default, uninitialized
/// ImmutableArray.
/// </summary>
internal static class HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
{
    /// <summary>
    /// Key that ReadMarkerCountAsync looks up in schema_migrations. The same literal is written
    /// inline in CurrentMarkerSql and listed in UpgradeBoundaryMigrationIds, so a rename has to
    /// touch all three places. Otherwise ApplyAttestedUpgradeAsync inserts one id and then counts
    /// another, and its closing ValidateAppliedAsync sees zero markers and throws.
    /// </summary>
    internal const string MigrationId =
        "20260827_0115_unified_payment_reversal_protected_pin_v1";

    /// <summary>
    /// The three trigger names are repeated as literals in the IN list of ReadStoredTriggersAsync.
    /// A name changed here but not there would leave that trigger unread, so the stored dictionary
    /// would hold fewer than three entries and both schema checks would fail on their count
    /// comparison.
    /// </summary>
    private const string InsertTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_insert";

    private const string UpdateTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_update";

    /// <summary>
    /// ComputeCanonicalTriggerSha256 pairs only this name with the protected-pins table in the text
    /// it hashes; the insert and update trigger names are paired with the aggregate-fences table.
    /// </summary>
    private const string ValidationTriggerName =
        "trg_hybrid_edge_command_v2_protected_pins_validate";

    /// <summary>
    /// Lowercase hex SHA-256 digests of each predecessor trigger in the canonical form built by
    /// ComputeCanonicalTriggerSha256. They serve two checks: HasExactPredecessorTriggerSchema
    /// compares the stored SQL against them, and ValidateFrozenPredecessorDefinition compares SQL
    /// regenerated from PredecessorFenceDescriptors against them. Any change to those descriptors
    /// or to the frozen generators that alters a single character of output therefore makes every
    /// upgrade throw before the database is read.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string>
        ExactPredecessorTriggerSha256 =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] =
                "36ff2b82ecc90debc443178a13b52fbd142e54a2143ad6450bfc5c1d04a4ab02",
            [UpdateTriggerName] =
                "df9a036b99d76f87db410c8ef663aeba179d8f2814d78680cdf3bf67dc764126",
            [ValidationTriggerName] =
                "e6a974064c20317ccd9c0c93ea675cfc59d8d1677ccfce7cc3d0f69eb73fe2dd"
        };

    /// <summary>
    /// Four schema object names with ordinal matching: the three triggers managed here plus a
    /// fourth trigger name that ReadStoredTriggersAsync does not query, so this class neither reads
    /// nor rewrites that fourth trigger.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            InsertTriggerName,
            UpdateTriggerName,
            ValidationTriggerName,
            "trg_hybrid_edge_command_v2_pins_validate"
        };

    /// <summary>
    /// Ordinal set holding this migration's id and three further migration ids, exposed with the
    /// same case-sensitive matching as the object-name set.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds =
        new HashSet<string>(StringComparer.Ordinal) {
            MigrationId,
            "20260827_0116_order_kernel_engine_fence_v1",
            "20260829_0117_receipt_print_contract_v2_fence_v1",
            "20260829_0118_receipt_print_provenance_pin_v1"
        };

    /// <summary>
    /// Four command types tested by IsPostReceiptPrintContractV2FenceCommandType; none of them
    /// appears in the applied or terminal descriptor lists of this class.
    /// </summary>
    private static readonly IReadOnlySet<string>
        PostReceiptPrintContractV2FenceCommandTypes =
        new HashSet<string>(StringComparer.Ordinal) {
            "customer.updated",
            "order.customer-bound",
            "order.customer-rebound",
            "order.customer-account-transferred"
        };

    /// <summary>
    /// Ordinal, case-sensitive membership test, so a differently cased spelling such as
    /// "Customer.Updated" returns false.
    /// </summary>
    internal static bool IsPostReceiptPrintContractV2FenceCommandType(
        string commandType) => PostReceiptPrintContractV2FenceCommandTypes.Contains(
            commandType);

    /// <summary>
    /// The 32 descriptors, in fixed order, of the state this migration establishes. They drive the
    /// rewritten insert and update fence triggers, the expected trigger text in
    /// ValidateAppliedAsync and the current-descriptor predicate of the default evidence audit.
    /// </summary>
    internal static readonly ImmutableArray<
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        HistoricalAppliedFenceDescriptors = BuildFrozen0115HistoricalAppliedFenceDescriptors();

    /// <summary>
    /// The three applied descriptors that carry a protected pin, ordered cash-created, refunded,
    /// reversed. This order, not their order in the applied list, is what the validation trigger
    /// SQL is generated from and what ValidateFrozenHistoricalAppliedDefinition asserts.
    /// </summary>
    internal static readonly ImmutableArray<
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        HistoricalAppliedProtectedDescriptors =
            BuildFrozen0115HistoricalAppliedProtectedDescriptors();

    /// <summary>
    /// The applied list without payment.reversed, leaving 31 descriptors in the same relative
    /// order. SQL regenerated from it must hash to the values in ExactPredecessorTriggerSha256.
    /// </summary>
    internal static readonly ImmutableArray<
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PredecessorFenceDescriptors = BuildFrozen0115PredecessorFenceDescriptors();

    /// <summary>
    /// Predecessor descriptors that have a protected pin. With payment.reversed removed this leaves
    /// cash-created and refunded, and ValidateFrozenHistoricalAppliedDefinition requires exactly 2.
    /// </summary>
    internal static readonly ImmutableArray<
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PredecessorProtectedDescriptors = PredecessorFenceDescriptors
            .Where(static descriptor => descriptor.ProtectedPin is not null)
            .ToArray()
            .ToImmutableArray();

    /// <summary>
    /// Shapes the evidence audit accepts only for journal rows whose transport_state is acked,
    /// rejected or dependency_rejected, so finished rows written under these shapes pass while
    /// pending rows must match a current descriptor. They differ from the applied entries of the
    /// same type. For example, payment.cash-created here pins pos-floor-v2 and four generic bundles
    /// with its protected pin at ordinal 4, whereas the applied entry pins pos-floor-v3 and five
    /// generic bundles with ordinal 5. In every descriptor in this class that has a protected pin,
    /// the pin ordinal equals the number of generic bundle types.
    /// </summary>
    internal static readonly ImmutableArray<
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        TerminalHistoricalFenceDescriptors = ImmutableArray.Create(
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                CommandType: "payment.manual-created",
                CommandContractVersions: ImmutableArray.Create(1),
                EngineVersion: "pos-payment-create-kernel-v2",
                GenericBundleTypes: ImmutableArray.Create(
                    "pos-bootstrap-v1",
                    "pos-floor-v2",
                    "pos-payment-policy-v1",
                    "pos-payment-open-orders-v1"),
                ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "payment.cash-created",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-payment-create-kernel-v2",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2",
                        "pos-payment-policy-v1",
                        "pos-payment-open-orders-v1"),
                    ProtectedPin: new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                        ExactProtectedPin(
                            Ordinal: 4,
                            BundleType:
                            "pos-cash-register-fence-v2")),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "payment.manual-reversed",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-payment-reversal-kernel-v2",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-payment-policy-v1",
                        "pos-payment-reversal-targets-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "payment.cash-reversed",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-cash-payment-reversal-kernel-v2",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-payment-policy-v1",
                        "pos-payment-reversal-targets-v3",
                        "pos-cash-shift-lifecycle-snapshot-v1"),
                    ProtectedPin: new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                        ExactProtectedPin(
                            Ordinal: 4,
                            BundleType:
                            "pos-cash-register-fence-v2")),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "payment.refunded",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-payment-refund-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-payment-policy-v1",
                        "pos-payment-reversal-targets-v3"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.refunded",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-order-refund-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2",
                        "pos-payment-policy-v1",
                        "pos-payment-reversal-targets-v2"),
                    ProtectedPin: null));

    /// <summary>
    /// Expected command-type order of HistoricalAppliedFenceDescriptors, 32 entries.
    /// ValidateFrozenHistoricalAppliedDefinition compares the two element by element, so adding,
    /// removing or reordering a descriptor needs the same edit here.
    /// </summary>
    private static readonly ImmutableArray<string>
        Frozen0115HistoricalAppliedCommandTypes = ImmutableArray.Create(
            "order.created",
            "order.item-added",
            "order.item-cancelled",
            "order.item-quantity-updated",
            "order.item-options-replaced",
            "order.item-note-updated",
            "order.note-updated",
            "order.status-changed",
            "order.completed",
            "order.operations-finalized",
            "order.item-status-changed",
            "payment.change-confirmed",
            "receipt.print-requested",
            "order.table-move-requested",
            "order.table-merge-requested",
            "table.operational-state-changed",
            "order.discount-applied",
            "order.discount-reversed",
            "order.campaign-applied",
            "order.campaign-reversed",
            "payment.manual-created",
            "payment.cash-created",
            "payment.reversed",
            "payment.refunded",
            "order.refunded",
            "cash-shift.lifecycle",
            "cash-movement.created",
            "kitchen.item-workflow",
            "delivery.lifecycle",
            "inventory.stock-mutation",
            "inventory.order-stock-lifecycle",
            "customer.created");

    /// <summary>
    /// The same list without payment.reversed, 31 entries, checked against
    /// PredecessorFenceDescriptors. The comparison is ordinal, so only that exact lowercase
    /// spelling is removed.
    /// </summary>
    private static readonly ImmutableArray<string>
        Frozen0115PredecessorCommandTypes = Frozen0115HistoricalAppliedCommandTypes
            .Where(static commandType => !string.Equals(
                commandType,
                "payment.reversed",
                StringComparison.Ordinal))
            .ToArray()
            .ToImmutableArray();

    /// <summary>
    /// Inserts the marker row with an id literal equal to MigrationId and a UTC timestamp from
    /// SQLite strftime, where %f gives seconds with three decimals. ApplyAttestedUpgradeAsync
    /// treats anything but exactly one affected row as invalid.
    /// </summary>
    internal static string CurrentMarkerSql => """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES (
    '20260827_0115_unified_payment_reversal_protected_pin_v1',
    strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""";

    /// <summary>
    /// Upgrade entry point, which must run inside an open transaction on connection. Nothing here
    /// commits, so the trigger rewrites and the marker persist only if the caller commits after
    /// this method returns without throwing.
    /// </summary>
    internal static async Task ApplyAttestedUpgradeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Both arguments are needed because every command created below is bound to this
        // connection and transaction.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Both frozen definitions are checked before any SQL runs, so drift in the descriptor
        // tables or the SQL generators throws here without reading or changing the database.
        ValidateFrozenPredecessorDefinition();
        ValidateFrozenHistoricalAppliedDefinition();

        // A marker that is already present makes the upgrade refuse to run again rather than
        // rewrite the triggers a second time. ValidateAppliedAsync is the method that checks a
        // database that already has its marker.
        if (await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false) != 0)
        {
            throw Invalid();
        }

        // Holds only the managed triggers, keyed by name. A trigger that is absent is simply
        // missing from the dictionary, which both schema checks below reject through their count
        // comparison.
        var storedTriggers = await ReadStoredTriggersAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Predecessor match is by digest of the trimmed stored text, so it tolerates only leading
        // and trailing whitespace and trailing semicolons.
        var hasExactPredecessorSchema =
            HasExactPredecessorTriggerSchema(storedTriggers);
        // Applied match compares NormalizeSql output of the stored and regenerated text. Accepting
        // this state lets a database whose triggers already equal the applied SQL, but which has
        // no marker row, go straight to recording the marker.
        var hasExactHistoricalAppliedSchema = HasExactTriggerSchema(
            storedTriggers,
            HistoricalAppliedFenceDescriptors,
            HistoricalAppliedProtectedDescriptors);
        // Any other state stops the upgrade, including a mix in which some triggers match the
        // predecessor and others the applied definition, because each check requires all three
        // triggers.
        if (!hasExactPredecessorSchema && !hasExactHistoricalAppliedSchema)
        {
            throw new InvalidDataException(
                "The unified payment-reversal protected-pin predecessor " +
                "schema is not exact.");
        }

        // The audit runs against the applied descriptors before any trigger is rewritten. Journal,
        // fence or pin rows that the applied shapes do not accept therefore abort the upgrade
        // before the schema changes.
        await EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Only the predecessor path rewrites triggers. When only the applied schema matched, the
        // DDL steps are skipped and the marker is the only change.
        if (hasExactPredecessorSchema)
        {
            // Replaces the insert and update fence triggers with SQL generated from the 32 applied
            // descriptors, which add the payment.reversed shape to the predecessor set.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    HistoricalAppliedFenceDescriptors,
                    cancellationToken).ConfigureAwait(false);
            // Called without descriptors. Whatever validation trigger it installs is then compared
            // by ValidateAppliedAsync against SQL generated from
            // HistoricalAppliedProtectedDescriptors, so the two must produce the same normalized
            // text or the upgrade throws after the marker insert.
            await HybridEdgeCommandJournalCurrentProtectedPinMigration
                .ReplaceValidationTriggerAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
        }

        await using var marker = connection.CreateCommand();
        marker.Transaction = transaction;
        marker.CommandText = CurrentMarkerSql;
        // One inserted row is required; any other count throws before the final validation runs.
        if (await marker.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false) != 1)
        {
            throw Invalid();
        }

        // Re-runs the full applied validation in the same transaction, confirming the marker
        // count, the exact trigger text and the evidence after the changes above.
        await ValidateAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks a database that already has its marker. It validates the frozen applied tables,
    /// requires exactly one marker row, requires stored triggers equal to SQL regenerated from the
    /// applied descriptors with the current generators, and then runs the evidence audit. The
    /// predecessor digests are not consulted here.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ValidateFrozenHistoricalAppliedDefinition();
        // Zero rows means the migration was never recorded, and more than one means the id repeats
        // in schema_migrations; both cases throw.
        if (await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The unified payment-reversal protected-pin migration " +
                "marker is invalid.");
        }

        var storedTriggers = await ReadStoredTriggersAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // useFrozenGenericBundlePinOrdinals keeps its default of false, so the expected
        // fence-guard text comes from CreateFenceGuardSqlForDescriptors rather than its frozen
        // variant.
        if (!HasExactTriggerSchema(
                storedTriggers,
                HistoricalAppliedFenceDescriptors,
                HistoricalAppliedProtectedDescriptors))
        {
            throw new InvalidDataException(
                "The unified payment-reversal protected-pin applied trigger " +
                "schema is invalid.");
        }

        await EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Default audit: the applied descriptors count as current, only the six built-in terminal
    /// shapes apply, and generic-pin provenance is strict.
    /// </summary>
    internal static Task EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken) =>
        EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
            connection,
            transaction,
            HistoricalAppliedFenceDescriptors,
            ImmutableArray<
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                    ExactFenceDescriptor>.Empty,
            cancellationToken);

    /// <summary>
    /// Lets a caller supply its own current shapes and extra terminal shapes while keeping strict
    /// generic-pin provenance.
    /// </summary>
    internal static Task
        EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            ImmutableArray<
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                    ExactFenceDescriptor> currentDescriptors,
            ImmutableArray<
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                    ExactFenceDescriptor> additionalTerminalDescriptors,
            CancellationToken cancellationToken) =>
        EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
            connection,
            transaction,
            currentDescriptors,
            additionalTerminalDescriptors,
            allowReceiptV2HistoricalGenericPinProvenance: false,
            cancellationToken);

    /// <summary>
    /// Runs one four-column aggregate query in which every column counts rows that break a rule;
    /// the check passes only when exactly one row comes back with all four counts zero. A journal
    /// row is accepted in three cases: it matches currentDescriptors in any transport state; it
    /// matches a terminal shape while acked, rejected or dependency_rejected; or it is a finished
    /// legacy order.created row. That legacy row has contract 1, engine pos-kernel-v5, exactly two
    /// generic pins (pos-bootstrap-v1 at ordinal 0 and pos-catalog-v1 at ordinal 1) and no
    /// protected pins, so an acked contract-1 row with a third pin still fails.
    /// </summary>
    internal static async Task
        EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            ImmutableArray<
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                    ExactFenceDescriptor> currentDescriptors,
            ImmutableArray<
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                    ExactFenceDescriptor> additionalTerminalDescriptors,
            bool allowReceiptV2HistoricalGenericPinProvenance,
            CancellationToken cancellationToken)
    {
        // Expression text produced by BuildExactDescriptorPredicateSql. It is spliced into the
        // query as SQL, not bound as a parameter, and appears in three of the four columns.
        var currentPredicate =
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .BuildExactDescriptorPredicateSql(currentDescriptors);
        // AddRange returns a new array, so the static terminal list itself is never extended. With
        // the default overloads additionalTerminalDescriptors is empty and only the six built-in
        // shapes apply.
        var terminalPredicate =
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .BuildExactDescriptorPredicateSql(
                TerminalHistoricalFenceDescriptors.AddRange(
                    additionalTerminalDescriptors));
        // Provenance rule for generic bundle pins. In the strict form each pin must carry the same
        // user_scope_sha256, role_version and device_id as its journal row. The relaxed form also
        // accepts a receipt.print-requested row at contract version 2 with engine
        // pos-receipt-print-kernel-v1 whose pins differ from the journal, provided no pin of the
        // same operation disagrees with another on any of the three values. For example, two pins
        // that share one scope, role and device pass even if the journal row names another device.
        var historicalGenericPinProvenance = allowReceiptV2HistoricalGenericPinProvenance
            ? """
((journal.user_scope_sha256 = pin.user_scope_sha256
  AND journal.role_version = pin.role_version
  AND journal.device_id = pin.device_id)
 OR (journal.command_type = 'receipt.print-requested'
     AND journal.command_contract_version = 2
     AND journal.engine_version =
         'pos-receipt-print-kernel-v1'
     AND NOT EXISTS (
         SELECT 1
         FROM hybrid_edge_command_v2_bundle_pins AS peer_pin
         WHERE peer_pin.operation_id = pin.operation_id
           AND (peer_pin.user_scope_sha256 <>
                    pin.user_scope_sha256
                OR peer_pin.role_version <> pin.role_version
                OR peer_pin.device_id <> pin.device_id))))
"""
            : """
(journal.user_scope_sha256 = pin.user_scope_sha256
 AND journal.role_version = pin.role_version
 AND journal.device_id = pin.device_id)
""";
        // Columns 2 and 3 audit the pin tables. Every generic pin and every protected pin must
        // join to a journal row with the same business and node and a NULL branch_id. Generic pins
        // follow the provenance rule built above, while protected pins always need the identical
        // user scope, role and device. A protected pin's journal row must also match a current or
        // terminal shape, and no legacy order.created branch is offered there because that shape
        // requires zero protected pins.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Column 0 audits every aggregate fence. Its latest_operation_id must join to a journal
        // row whose business, aggregate type, aggregate id, local sequence and expected version
        // all equal the fence's, and that row must be acceptable. Column 1 applies the same
        // acceptance to every journal row of the nine listed payment and order command types,
        // whether or not a fence points at it.
        command.CommandText = $$"""
SELECT
    (SELECT COUNT(*)
     FROM hybrid_edge_command_v2_aggregate_fences AS fence
     LEFT JOIN hybrid_edge_command_v2_journal AS journal
       ON journal.operation_id = fence.latest_operation_id
     WHERE journal.operation_id IS NULL
        OR fence.business_id <> journal.business_id
        OR fence.aggregate_type <> journal.aggregate_type
        OR fence.aggregate_id <> journal.aggregate_id
        OR fence.latest_local_sequence <> journal.local_sequence
        OR fence.latest_expected_aggregate_version <>
           journal.expected_aggregate_version
        OR NOT (
            ({{currentPredicate}})
            OR (journal.transport_state IN (
                    'acked', 'rejected', 'dependency_rejected')
                AND ({{terminalPredicate}}))
            OR (journal.command_type = 'order.created'
                AND journal.command_contract_version = 1
                AND journal.engine_version = 'pos-kernel-v5'
                AND journal.transport_state IN (
                    'acked', 'rejected', 'dependency_rejected')
                AND (SELECT COUNT(*)
                     FROM hybrid_edge_command_v2_bundle_pins AS pin
                     WHERE pin.operation_id = journal.operation_id) = 2
                AND (SELECT COUNT(*)
                     FROM hybrid_edge_command_v2_bundle_pins AS pin
                     WHERE pin.operation_id = journal.operation_id
                       AND ((pin.pin_ordinal = 0
                             AND pin.bundle_type = 'pos-bootstrap-v1')
                         OR (pin.pin_ordinal = 1
                             AND pin.bundle_type = 'pos-catalog-v1'))) = 2
                AND (SELECT COUNT(*)
                     FROM hybrid_edge_command_v2_protected_pins AS pin
                     WHERE pin.operation_id = journal.operation_id) = 0))),
    (SELECT COUNT(*)
     FROM hybrid_edge_command_v2_journal AS journal
     WHERE journal.command_type IN (
               'payment.manual-created',
               'payment.cash-created',
               'payment.manual-reversed',
                'payment.cash-reversed',
                'payment.reversed',
                'payment.refunded',
                'order.refunded',
                'order.item-added',
                'order.created')
        AND NOT (
            ({{currentPredicate}})
            OR (journal.transport_state IN (
                    'acked', 'rejected', 'dependency_rejected')
                AND ({{terminalPredicate}}))
            OR (journal.command_type = 'order.created'
                AND journal.command_contract_version = 1
                AND journal.engine_version = 'pos-kernel-v5'
                AND journal.transport_state IN (
                    'acked', 'rejected', 'dependency_rejected')
                AND (SELECT COUNT(*)
                     FROM hybrid_edge_command_v2_bundle_pins AS pin
                     WHERE pin.operation_id = journal.operation_id) = 2
                AND (SELECT COUNT(*)
                     FROM hybrid_edge_command_v2_bundle_pins AS pin
                     WHERE pin.operation_id = journal.operation_id
                       AND ((pin.pin_ordinal = 0
                             AND pin.bundle_type = 'pos-bootstrap-v1')
                         OR (pin.pin_ordinal = 1
                             AND pin.bundle_type = 'pos-catalog-v1'))) = 2
                AND (SELECT COUNT(*)
                     FROM hybrid_edge_command_v2_protected_pins AS pin
                     WHERE pin.operation_id = journal.operation_id) = 0))),
    (SELECT COUNT(*)
     FROM hybrid_edge_command_v2_bundle_pins AS pin
     LEFT JOIN hybrid_edge_command_v2_journal AS journal
       ON journal.operation_id = pin.operation_id
     WHERE journal.operation_id IS NULL
        OR journal.business_id <> pin.business_id
        OR journal.branch_id IS NOT NULL
        OR journal.node_id <> pin.node_id
        OR NOT ({{historicalGenericPinProvenance}})),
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
             ({{currentPredicate}})
             OR (journal.transport_state IN (
                     'acked', 'rejected', 'dependency_rejected')
                 AND ({{terminalPredicate}}))));
""";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // A missing result row or any nonzero count is invalid; for example, one protected pin
        // whose operation has no journal row makes column 3 equal 1 and the audit throw.
        var invalid = !await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || reader.GetInt64(0) != 0
            || reader.GetInt64(1) != 0
            || reader.GetInt64(2) != 0
            || reader.GetInt64(3) != 0;
        // A second result row is also treated as invalid; this read happens only when the first
        // row passed.
        if (!invalid)
            invalid = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (invalid)
        {
            throw new InvalidDataException(
                "The unified payment-reversal protected-pin evidence is not " +
                "exact.");
        }
    }

    /// <summary>
    /// Compares stored trigger text with SQL regenerated from the given descriptors. The dictionary
    /// counts must match first, so a missing trigger fails before any text comparison. Each of the
    /// three expected entries must then be present and equal after NormalizeSql is applied to both
    /// sides. useFrozenGenericBundlePinOrdinals switches only the insert and update fence guards to
    /// the frozen generator; the validation trigger always comes from
    /// CreateValidationTriggerSqlForDescriptors.
    /// </summary>
    internal static bool HasExactTriggerSchema(
        IReadOnlyDictionary<string, string> stored,
        ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor> fenceDescriptors,
        ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor> protectedDescriptors,
        bool useFrozenGenericBundlePinOrdinals = false)
    {
        var expected = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] = useFrozenGenericBundlePinOrdinals
                ? HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .CreateFrozenFenceGuardSqlForDescriptors(
                    "INSERT",
                    fenceDescriptors)
                : HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .CreateFenceGuardSqlForDescriptors(
                    "INSERT",
                    fenceDescriptors),
            [UpdateTriggerName] = useFrozenGenericBundlePinOrdinals
                ? HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .CreateFrozenFenceGuardSqlForDescriptors(
                    "UPDATE",
                    fenceDescriptors)
                : HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .CreateFenceGuardSqlForDescriptors(
                    "UPDATE",
                    fenceDescriptors),
            [ValidationTriggerName] = HybridEdgeCommandJournalCurrentProtectedPinMigration
                .CreateValidationTriggerSqlForDescriptors(protectedDescriptors)
        };
        return stored.Count == expected.Count && expected.All(pair =>
            stored.TryGetValue(pair.Key, out var actual) &&
            string.Equals(
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .NormalizeSql(actual),
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .NormalizeSql(pair.Value),
                StringComparison.Ordinal));
    }

    /// <summary>
    /// Unlike HasExactTriggerSchema, this check applies no NormalizeSql: the digest covers the
    /// trimmed text exactly, so a predecessor trigger whose body was reformatted fails even if it
    /// would behave the same.
    /// </summary>
    private static bool HasExactPredecessorTriggerSchema(
        IReadOnlyDictionary<string, string> stored) =>
        stored.Count == ExactPredecessorTriggerSha256.Count &&
        ExactPredecessorTriggerSha256.All(pair =>
            stored.TryGetValue(pair.Key, out var actual) &&
            string.Equals(
                ComputeCanonicalTriggerSha256(pair.Key, actual),
                pair.Value,
                StringComparison.Ordinal));

    /// <summary>
    /// Self-check of the frozen predecessor definition. It regenerates the three trigger texts with
    /// the frozen fence-guard generator from the 31 predecessor descriptors, plus the validation
    /// trigger from the 2 protected ones, then hashes them exactly as stored triggers are hashed
    /// and compares the results with ExactPredecessorTriggerSha256. The error names the first
    /// mismatching trigger and the digest actually produced.
    /// </summary>
    internal static void ValidateFrozenPredecessorDefinition()
    {
        var generated = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] =
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .CreateFrozenFenceGuardSqlForDescriptors("INSERT", PredecessorFenceDescriptors),
            [UpdateTriggerName] =
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .CreateFrozenFenceGuardSqlForDescriptors("UPDATE", PredecessorFenceDescriptors),
            [ValidationTriggerName] =
                HybridEdgeCommandJournalCurrentProtectedPinMigration
                    .CreateValidationTriggerSqlForDescriptors(
                        PredecessorProtectedDescriptors)
        };
        // Walks the expected digests rather than the generated map, so an extra generated entry
        // would be caught only by the count comparison below.
        var mismatch = ExactPredecessorTriggerSha256.Select(pair =>
            {
                // A missing entry becomes the text "missing", which can never equal a hex digest
                // and so always counts as a mismatch.
                generated.TryGetValue(pair.Key, out var sql);
                return new
                {
                    pair.Key,
                    Expected = pair.Value,
                    Actual = sql is null
                        ? "missing"
                        : ComputeCanonicalTriggerSha256(pair.Key, sql)
                };
            })
            .FirstOrDefault(item => !string.Equals(
                item.Expected,
                item.Actual,
                StringComparison.Ordinal));
        // When the counts differ but every digest matched, the message ends in "count".
        if (generated.Count != ExactPredecessorTriggerSha256.Count ||
            mismatch is not null)
        {
            throw new InvalidDataException(
                "The frozen unified payment-reversal predecessor schema " +
                "digest is invalid: " +
                (mismatch is null
                    ? "count"
                    : $"{mismatch.Key}:{mismatch.Actual}"));
        }
    }

    /// <summary>
    /// Self-check of the applied tables: the two order descriptors, the full type order of both
    /// lists, and the exact shape of the payment.reversed descriptor and of the protected lists.
    /// Any failure throws InvalidDataException.
    /// </summary>
    internal static void ValidateFrozenHistoricalAppliedDefinition()
    {
        // The ordinal sort puts "order.created" before "order.item-added", since 'c' sorts before
        // 'i', so indexes 0 and 1 are fixed whatever their order in the list.
        var orderDescriptors = HistoricalAppliedFenceDescriptors
            .Where(static descriptor => descriptor.CommandType is
                "order.created" or "order.item-added")
            .OrderBy(static descriptor => descriptor.CommandType,
                StringComparer.Ordinal)
            .ToArray();
        // Requires exactly one entry of each type, with engines pos-kernel-v5 and pos-kernel-v6; a
        // duplicated order.created makes the length 3 and fails.
        if (orderDescriptors.Length != 2 ||
            orderDescriptors[0].CommandType != "order.created" ||
            orderDescriptors[0].EngineVersion != "pos-kernel-v5" ||
            orderDescriptors[1].CommandType != "order.item-added" ||
            orderDescriptors[1].EngineVersion != "pos-kernel-v6")
        {
            throw new InvalidDataException(
                "The frozen unified payment-reversal applied descriptors are invalid.");
        }

        // Requires 32 applied and 31 predecessor descriptors whose type sequences equal the two
        // frozen command-type lists.
        if (HistoricalAppliedFenceDescriptors.Length != 32 ||
            PredecessorFenceDescriptors.Length != 31 ||
            !HistoricalAppliedFenceDescriptors
                .Select(static descriptor => descriptor.CommandType)
                .SequenceEqual(Frozen0115HistoricalAppliedCommandTypes) ||
            !PredecessorFenceDescriptors
                .Select(static descriptor => descriptor.CommandType)
                .SequenceEqual(Frozen0115PredecessorCommandTypes))
        {
            throw new InvalidDataException(
                "The frozen unified payment-reversal descriptor order is invalid.");
        }

        // The order check above already guarantees a single payment.reversed entry, so
        // SingleOrDefault returns it instead of throwing for duplicates.
        var paymentReversed = HistoricalAppliedFenceDescriptors.SingleOrDefault(
            static descriptor => string.Equals(
                descriptor.CommandType,
                "payment.reversed",
                StringComparison.Ordinal));
        // Passes only when payment.reversed matches field by field, including its protected pin at
        // ordinal 4, the applied protected list is exactly cash-created, refunded, reversed, and
        // the predecessor keeps 2 protected descriptors.
        if (paymentReversed is not null &&
            paymentReversed.CommandContractVersions.SequenceEqual([1]) &&
            paymentReversed.EngineVersion == "pos-payment-reversal-kernel-v2" &&
            paymentReversed.GenericBundleTypes.SequenceEqual([
                "pos-bootstrap-v1",
                "pos-payment-policy-v1",
                "pos-payment-reversal-targets-v2",
                "pos-cash-shift-lifecycle-snapshot-v1"
            ]) &&
            paymentReversed.ProtectedPin is
            {
                Ordinal: 4,
                BundleType: "pos-cash-register-fence-v2"
            } &&
            HistoricalAppliedProtectedDescriptors.Length == 3 &&
            HistoricalAppliedProtectedDescriptors
                .Select(static descriptor => descriptor.CommandType)
                .SequenceEqual([
                    "payment.cash-created",
                    "payment.refunded",
                    "payment.reversed"
                ], StringComparer.Ordinal) &&
            PredecessorProtectedDescriptors.Length == 2)
        {
            return;
        }

        throw new InvalidDataException(
            "The frozen unified payment-reversal protected descriptors are " +
            "invalid.");
    }

    /// <summary>
    /// Builds the applied descriptor list. Its order and contents feed the generated trigger SQL
    /// directly, so any edit changes the text ValidateAppliedAsync expects and makes databases that
    /// were already upgraded fail validation. The list must also stay aligned with
    /// Frozen0115HistoricalAppliedCommandTypes.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
        .ExactFenceDescriptor>
        BuildFrozen0115HistoricalAppliedFenceDescriptors() =>
        ImmutableArray.Create(
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.created",
                    CommandContractVersions: ImmutableArray.Create(2),
                    EngineVersion: "pos-kernel-v5",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-catalog-v1",
                        "pos-identity-settings-read-v1",
                        "pos-inventory-order-lifecycle-catalog-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.item-added",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-kernel-v6",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-catalog-v1",
                        "pos-floor-v1",
                        "pos-inventory-order-lifecycle-catalog-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.item-cancelled",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-kernel-v7",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2",
                        "pos-inventory-order-lifecycle-catalog-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.item-quantity-updated",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-kernel-v8",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2",
                        "pos-inventory-order-lifecycle-catalog-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.item-options-replaced",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion:
                        "pos-order-item-options-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-catalog-v1",
                        "pos-floor-v2",
                        "pos-inventory-order-lifecycle-catalog-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.item-note-updated",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-kernel-v9",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.note-updated",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-kernel-v10",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.status-changed",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion:
                        "pos-order-operational-state-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.completed",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion:
                        "pos-order-operational-state-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.operations-finalized",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion:
                        "pos-order-operational-state-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.item-status-changed",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion:
                        "pos-order-operational-state-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2",
                        "pos-inventory-order-lifecycle-catalog-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "payment.change-confirmed",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion:
                        "pos-order-operational-state-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "receipt.print-requested",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-receipt-print-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-catalog-v1",
                        "pos-floor-v1"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.table-move-requested",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-order-table-move-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v3"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.table-merge-requested",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-order-merge-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v3"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "table.operational-state-changed",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-table-operational-state-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v3"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.discount-applied",
                    CommandContractVersions: ImmutableArray.Create(2),
                    EngineVersion: "pos-kernel-v11",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2",
                        "pos-discount-ledger-v1"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.discount-reversed",
                    CommandContractVersions: ImmutableArray.Create(2),
                    EngineVersion: "pos-kernel-v11",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2",
                        "pos-discount-ledger-v1"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.campaign-applied",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-order-campaign-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-catalog-v1",
                        "pos-floor-v1",
                        "pos-discount-ledger-v1"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.campaign-reversed",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-order-campaign-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-catalog-v1",
                        "pos-floor-v1",
                        "pos-discount-ledger-v1"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "payment.manual-created",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-payment-create-kernel-v2",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v3",
                        "pos-payment-policy-v1",
                        "pos-payment-open-orders-v1"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "payment.cash-created",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-payment-create-kernel-v2",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v3",
                        "pos-payment-policy-v1",
                        "pos-payment-open-orders-v1",
                        "pos-cash-shift-lifecycle-snapshot-v1"),
                    ProtectedPin: new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                        ExactProtectedPin(
                            Ordinal: 5,
                            BundleType:
                            "pos-cash-register-fence-v2")),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "payment.reversed",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-payment-reversal-kernel-v2",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-payment-policy-v1",
                        "pos-payment-reversal-targets-v2",
                        "pos-cash-shift-lifecycle-snapshot-v1"),
                    ProtectedPin: new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                        ExactProtectedPin(
                            Ordinal: 4,
                            BundleType:
                            "pos-cash-register-fence-v2")),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "payment.refunded",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-payment-refund-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-payment-policy-v1",
                        "pos-payment-reversal-targets-v2",
                        "pos-cash-shift-lifecycle-snapshot-v1"),
                    ProtectedPin: new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                        ExactProtectedPin(
                            Ordinal: 4,
                            BundleType:
                            "pos-cash-register-fence-v2")),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "order.refunded",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-order-refund-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2",
                        "pos-payment-policy-v1",
                        "pos-payment-reversal-targets-v2",
                        "pos-inventory-order-lifecycle-catalog-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "cash-shift.lifecycle",
                    CommandContractVersions: ImmutableArray.Create(2),
                    EngineVersion: "pos-cash-shift-lifecycle-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-cash-shift-lifecycle-snapshot-v1"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "cash-movement.created",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-cash-movement-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-cash-shift-lifecycle-snapshot-v1"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "kitchen.item-workflow",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-kitchen-item-workflow-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2",
                        "pos-inventory-order-lifecycle-catalog-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "delivery.lifecycle",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-delivery-lifecycle-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-floor-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "inventory.stock-mutation",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion:
                        "pos-inventory-stock-mutation-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-inventory-authority-v1"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "inventory.order-stock-lifecycle",
                    CommandContractVersions: ImmutableArray.Create(2),
                    EngineVersion:
                        "pos-inventory-order-lifecycle-kernel-v2",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-inventory-order-lifecycle-catalog-v2"),
                    ProtectedPin: null),
            new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
                ExactFenceDescriptor(
                    CommandType: "customer.created",
                    CommandContractVersions: ImmutableArray.Create(1),
                    EngineVersion: "pos-customer-create-kernel-v1",
                    GenericBundleTypes: ImmutableArray.Create(
                        "pos-bootstrap-v1",
                        "pos-customer-read-v1"),
                    ProtectedPin: null));

    /// <summary>
    /// Picks the three protected descriptors in the order cash-created, refunded, reversed, which
    /// differs from the applied list, where reversed precedes refunded. Single throws if a type is
    /// missing or repeated; because this runs in a static initializer, that surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
        .ExactFenceDescriptor>
        BuildFrozen0115HistoricalAppliedProtectedDescriptors() =>
        ImmutableArray.Create(HistoricalAppliedFenceDescriptors.Single(
                    static descriptor => string.Equals(
                        descriptor.CommandType,
                        "payment.cash-created",
                        StringComparison.Ordinal)),
                HistoricalAppliedFenceDescriptors.Single(static descriptor =>
                    string.Equals(descriptor.CommandType,
                        "payment.refunded",
                        StringComparison.Ordinal)),
                HistoricalAppliedFenceDescriptors.Single(static descriptor =>
                    string.Equals(descriptor.CommandType,
                        "payment.reversed",
                        StringComparison.Ordinal)));

    /// <summary>
    /// Derives the predecessor list by removing payment.reversed while keeping every other
    /// descriptor in its applied order.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
        .ExactFenceDescriptor>
        BuildFrozen0115PredecessorFenceDescriptors() =>
        HistoricalAppliedFenceDescriptors
            .Where(static descriptor => !string.Equals(
                descriptor.CommandType,
                "payment.reversed",
                StringComparison.Ordinal))
            .ToArray()
            .ToImmutableArray();

    /// <summary>
    /// Canonical form hashed for the predecessor digests. It has four newline-terminated parts: the
    /// fixed word "trigger", the trigger name, a parent table name chosen from the trigger name
    /// alone, and the trimmed SQL. SHA-256 is taken over the UTF-8 bytes and returned as lowercase
    /// hex.
    /// </summary>
    internal static string ComputeCanonicalTriggerSha256(
        string triggerName,
        string sql)
    {
        // Trim runs first and TrimEnd(';') then drops every trailing semicolon, so "  ... END;;\n"
        // becomes "... END". Whitespace between semicolons is not removed, so "... END; ;" becomes
        // "... END; ".
        var canonicalSql = sql.Trim().TrimEnd(';');
        string parentName = triggerName == ValidationTriggerName
            ? "hybrid_edge_command_v2_protected_pins"
            : "hybrid_edge_command_v2_aggregate_fences";
        string canonical =
            $"trigger\n{triggerName}\n{parentName}\n{canonicalSql}\n";
        // ToLowerInvariant matches the lowercase digests in ExactPredecessorTriggerSha256, since
        // Convert.ToHexString returns uppercase.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the SQL text of the managed triggers from sqlite_schema. A NULL sql column or a
    /// repeated name throws, and IsDBNull is checked first so GetString is never called on NULL.
    /// </summary>
    internal static async Task<Dictionary<string, string>> ReadStoredTriggersAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT name, sql
FROM sqlite_schema
WHERE type = 'trigger'
  AND name IN (
      'trg_hybrid_edge_command_v2_fence_pins_insert',
      'trg_hybrid_edge_command_v2_fence_pins_update',
      'trg_hybrid_edge_command_v2_protected_pins_validate');
""";
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (reader.IsDBNull(1) ||
                !result.TryAdd(reader.GetString(0), reader.GetString(1)))
            {
                throw Invalid();
            }
        }
        return result;
    }

    /// <summary>
    /// Counts marker rows for MigrationId using a bound parameter; COUNT(*) comes back as a 64-bit
    /// integer, which Convert.ToInt32 narrows.
    /// </summary>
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
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Shared exception with a generic message, used in three places: a marker already present at
    /// upgrade, a marker insert that did not affect exactly one row, and a NULL or repeated trigger
    /// row in sqlite_schema.
    /// </summary>
    private static InvalidDataException Invalid() => new(
        "The unified payment-reversal protected-pin migration is invalid.");
}
