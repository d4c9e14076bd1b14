/*
 * Performs and verifies a one-way SQLite schema cutover that rewrites the command-journal fence
 * triggers so that order.created and order.item-added commands expect engine versions
 * pos-kernel-v12 and pos-kernel-v13 instead of v5 and v6. Before anything is written, the
 * descriptor tables and the SHA-256 digests of the trigger SQL they generate are checked against
 * frozen values. The predecessor migration must also validate, the stored triggers must match the
 * predecessor schema exactly, and no unfinished journal row may still match the old engine
 * descriptors. The upgrade then replaces the insert and update guard triggers and inserts a marker
 * row, all on the caller's connection and transaction. It ends with the same post-state validation
 * that is used for an already-applied database.
 */
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Static and stateless apart from read-only descriptor tables, so callers supply the connection
/// and transaction for every operation.
/// </summary>
internal static class HybridEdgeOrderKernelEngineFenceMigrationV1
{
    /// <summary>
    /// Key of this migration's row in schema_migrations. The literal in CurrentMarkerSql must stay
    /// identical to it, because ReadMarkerCountAsync looks the row up by this constant.
    /// </summary>
    internal const string MigrationId = "20260827_0116_order_kernel_engine_fence_v1";

    /// <summary>
    /// Names of the three triggers whose generated SQL is hashed and compared. The digest maps
    /// below are keyed by exactly these names.
    /// </summary>
    private const string InsertTriggerName = "trg_hybrid_edge_command_v2_fence_pins_insert";
    private const string UpdateTriggerName = "trg_hybrid_edge_command_v2_fence_pins_update";
    private const string ValidationTriggerName = "trg_hybrid_edge_command_v2_protected_pins_validate";

    /// <summary>
    /// Expected digests of the trigger SQL generated from the predecessor descriptors with frozen
    /// bundle-pin ordinals. ValidateExactTriggerDigests requires every entry to match and the entry
    /// count to equal the number of generated triggers, which is three.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ExactPredecessorTriggerSha256 =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] =
                "921792a16fd13014631f01f324e3523570b4573a92791cf0ea5970094503dbcf",
            [UpdateTriggerName] =
                "2b64c788c5c3618a11cddaaf8e1281f30dd86152fe1940d16e6a579f5a0d02cd",
            [ValidationTriggerName] =
                "c5d03d0f2a9550d6efbf6adcf2a0c21a9a510a329f9cb4e084af91ec20fd5d9b",
        };

    /// <summary>
    /// Expected digests for the post-cutover triggers. The validation-trigger entry is the same
    /// string as in the predecessor map, so the generated validation SQL must hash identically
    /// before and after the upgrade; only the insert and update guards are expected to change.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ExactCurrentTriggerSha256 =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] =
                "00530cdb0fecac3d9547d7fb7a3643c9158a4da37a3952ac2cf8da9930a7ed48",
            [UpdateTriggerName] =
                "3e7a55ba93ed36a1811f0657986fde6824f2a42c6f439655e1864aef360c70bf",
            [ValidationTriggerName] =
                "c5d03d0f2a9550d6efbf6adcf2a0c21a9a510a329f9cb4e084af91ec20fd5d9b",
        };

    /// <summary>
    /// Exposes the three trigger names this migration touches, with ordinal (case-sensitive)
    /// matching.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames = new HashSet<string>(
        StringComparer.Ordinal)
    {
        InsertTriggerName,
        UpdateTriggerName,
        ValidationTriggerName,
    };

    /// <summary>
    /// Holds only this migration's id, with ordinal matching.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds = new HashSet<string>(
        StringComparer.Ordinal)
    {
        MigrationId,
    };

    /// <summary>
    /// Static initializers run in textual order, so this field must stay above
    /// CurrentFenceDescriptors and TerminalLegacyFenceDescriptors, which both read it. Moved below
    /// them, it would still hold a default ImmutableArray when they enumerate it.
    /// </summary>
    internal static readonly ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
        PredecessorFenceDescriptors = BuildFrozen0116PredecessorFenceDescriptors();

    /// <summary>
    /// Protected-pin descriptors as they stood after the predecessor migration. They are used only
    /// for predecessor schema and digest checks; the current profile uses
    /// HybridEdgeCommandJournalCurrentProtectedPinMigration.ProtectedDescriptors instead.
    /// </summary>
    internal static readonly
        ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
        PredecessorProtectedDescriptors =
            HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.HistoricalAppliedProtectedDescriptors;

    /// <summary>
    /// The predecessor table with only the two order-kernel engine versions replaced. Every other
    /// descriptor is carried over unchanged.
    /// </summary>
    internal static readonly
        ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
        CurrentFenceDescriptors = BuildFrozen0116CurrentSignedFenceDescriptors();

    /// <summary>
    /// The two predecessor descriptors (engine versions v5 and v6) that the cutover retires. They
    /// drive both the pre-upgrade in-flight check and the post-upgrade evidence check.
    /// </summary>
    internal static readonly
        ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
        TerminalLegacyFenceDescriptors = PredecessorFenceDescriptors
            .Where(static descriptor => descriptor.CommandType is "order.created" or "order.item-added")
            .ToImmutableArray();

    /// <summary>
    /// True only when the stored trigger SQL matches what the predecessor descriptors generate with
    /// frozen generic-bundle pin ordinals.
    /// </summary>
    internal static bool HasExactPredecessorTriggerSchema(
        IReadOnlyDictionary<string, string> stored)
        => HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
            .HasExactTriggerSchema(
                stored,
                PredecessorFenceDescriptors,
                PredecessorProtectedDescriptors,
                useFrozenGenericBundlePinOrdinals: true);

    /// <summary>
    /// Passes the current descriptors together with the retired legacy ones, so that existing
    /// journal evidence made under either set is accepted after the cutover.
    /// </summary>
    internal static Task EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
        => HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
            .EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
                connection,
                transaction,
                CurrentFenceDescriptors,
                TerminalLegacyFenceDescriptors,
                cancellationToken);

    /// <summary>
    /// Records the applied marker with a UTC timestamp at millisecond precision. The id is written
    /// as a literal instead of a parameter, so it has to be edited together with MigrationId.
    /// </summary>
    internal static string CurrentMarkerSql => """
        INSERT INTO schema_migrations (id, applied_at_utc)
        VALUES (
            '20260827_0116_order_kernel_engine_fence_v1',
            strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
        """;

    /// <summary>
    /// Order matters: every read-only check runs before the trigger rewrite and the marker insert.
    /// Any exception therefore leaves the caller's transaction without partial changes it would
    /// need to commit.
    /// </summary>
    internal static async Task ApplyAttestedUpgradeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // Fails fast if the frozen descriptor tables or their trigger digests have drifted, before
        // the database is read at all.
        ValidateFrozenDefinition();
        // A marker count other than zero means the migration is already recorded, including
        // duplicates, so a second application is refused rather than ignored.
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false) != 0)
        {
            throw Invalid();
        }

        // The predecessor migration must itself be fully valid before its triggers are treated as
        // the starting point.
        await HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.ValidateAppliedAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        var stored = await HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
            .ReadStoredTriggersAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        // Triggers that differ in any way from the exact predecessor schema, whether edited
        // locally or from another version, block the upgrade.
        if (!HasExactPredecessorTriggerSchema(stored))
        {
            throw Invalid();
        }

        // Rewriting the guards while a journal row from the old engines is still pending would
        // leave that row unable to pass the new fences, so the cutover waits until all such rows
        // are terminal.
        await EnsureNoNonTerminalLegacyEvidenceAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Installs insert and update guards built from the current descriptors. Local current
        // sources are not allowed here, so only the frozen current table decides the new triggers.
        await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ReplaceFenceGuardsAsync(
                connection,
                transaction,
                CurrentFenceDescriptors,
                cancellationToken,
                allowLocalCurrentSource: false)
            .ConfigureAwait(false);
        await using (var marker = connection.CreateCommand())
        {
            marker.Transaction = transaction;
            marker.CommandText = CurrentMarkerSql;
            // Exactly one inserted row is expected; any other count aborts with the generic
            // invalid error.
            if (await marker.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw Invalid();
            }
        }

        // Re-runs the full applied-state check inside the same transaction, so the marker, the
        // triggers and the journal evidence are confirmed together before the caller proceeds.
        await ValidateAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks an existing database for this migration's applied state. When the later receipt-print
    /// fence migration is present, that migration's validation takes over and the checks below are
    /// skipped, because the triggers will no longer match this migration's profile.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await HybridEdgeReceiptPrintContractV2FenceMigrationV1.IsAppliedAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false))
        {
            await HybridEdgeReceiptPrintContractV2FenceMigrationV1.ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        ValidateFrozenDefinition();
        // Exactly one marker row is required: a missing marker or a duplicated one fails.
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw Invalid();
        }

        var stored = await HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
            .ReadStoredTriggersAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        // The current schema is compared with non-frozen pin ordinals and the current protected
        // descriptors, unlike the predecessor check in HasExactPredecessorTriggerSchema.
        if (!HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.HasExactTriggerSchema(
            stored,
            CurrentFenceDescriptors,
            HybridEdgeCommandJournalCurrentProtectedPinMigration.ProtectedDescriptors,
            useFrozenGenericBundlePinOrdinals: false))
        {
            throw Invalid();
        }

        // Journal rows written before the cutover may still carry the v5/v6 engine versions. This
        // call lets them pass only as terminal historical evidence, while newer rows must match
        // the current descriptors.
        await EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cross-checks the engine change against the inventory-lifecycle migration's descriptor table,
    /// then checks that both descriptor profiles still generate trigger SQL with the frozen
    /// digests. Throws InvalidDataException on any mismatch.
    /// </summary>
    internal static void ValidateFrozenDefinition()
    {
        // Ordinal sorting puts order.created before order.item-added ('c' sorts before 'i'), so
        // index 0 and index 1 line up across the current and legacy arrays in the checks below.
        var currentEngineDescriptors = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
            .ExactFenceDescriptors
            .Where(static descriptor => descriptor.CommandType
                is "order.created" or "order.item-added")
            .OrderBy(static descriptor => descriptor.CommandType, StringComparer.Ordinal)
            .ToArray();
        var legacyEngineDescriptors = TerminalLegacyFenceDescriptors
            .OrderBy(static descriptor => descriptor.CommandType, StringComparer.Ordinal)
            .ToArray();
        // Both sides must contain exactly the two order-kernel commands. The current side must
        // carry v12 and v13, the legacy side v5 and v6, and each pair must be identical except for
        // the engine version.
        if (currentEngineDescriptors.Length != 2
            || legacyEngineDescriptors.Length != 2
            || currentEngineDescriptors[0] is not
            {
                CommandType: "order.created",
                EngineVersion: "pos-kernel-v12",
            }
            || legacyEngineDescriptors[0] is not
            {
                EngineVersion: "pos-kernel-v5",
            }
            || currentEngineDescriptors[1] is not
            {
                CommandType: "order.item-added",
                EngineVersion: "pos-kernel-v13",
            }
            || legacyEngineDescriptors[1] is not
            {
                EngineVersion: "pos-kernel-v6",
            }
            || !DescriptorsEqualExceptEngine(currentEngineDescriptors[0], legacyEngineDescriptors[0])
            || !DescriptorsEqualExceptEngine(currentEngineDescriptors[1], legacyEngineDescriptors[1]))
        {
            throw new InvalidDataException(
                "The order-kernel engine fence definition is invalid.");
        }

        // The predecessor profile is regenerated with frozen ordinals, matching how
        // HasExactPredecessorTriggerSchema reads the stored triggers.
        ValidateExactTriggerDigests(
            PredecessorFenceDescriptors,
            PredecessorProtectedDescriptors,
            ExactPredecessorTriggerSha256,
            "predecessor",
            useFrozenGenericBundlePinOrdinals: true);
        ValidateExactTriggerDigests(
            CurrentFenceDescriptors,
            HybridEdgeCommandJournalCurrentProtectedPinMigration.ProtectedDescriptors,
            ExactCurrentTriggerSha256,
            "current");
    }

    /// <summary>
    /// Regenerates all three trigger statements for one descriptor profile, hashes each one
    /// canonically by trigger name, and compares the result with the expected map using ordinal
    /// string comparison. The profile string only labels the error message.
    /// </summary>
    private static void ValidateExactTriggerDigests(
        ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
            fenceDescriptors,
        ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
            protectedDescriptors,
        IReadOnlyDictionary<string, string> expectedSha256,
        string profile,
        bool useFrozenGenericBundlePinOrdinals = false)
    {
        // The frozen generator reproduces the predecessor's bundle-pin ordinals. The other
        // generator is called with false, which matches the allowLocalCurrentSource: false used
        // when the guards are actually replaced.
        var insertSql = useFrozenGenericBundlePinOrdinals
            ? HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .CreateFrozenFenceGuardSqlForDescriptors("INSERT", fenceDescriptors)
            : HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .CreateFenceGuardSqlForDescriptors("INSERT", fenceDescriptors, false);
        var updateSql = useFrozenGenericBundlePinOrdinals
            ? HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .CreateFrozenFenceGuardSqlForDescriptors("UPDATE", fenceDescriptors)
            : HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .CreateFenceGuardSqlForDescriptors("UPDATE", fenceDescriptors, false);
        var generated = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] = insertSql,
            [UpdateTriggerName] = updateSql,
            [ValidationTriggerName] = HybridEdgeCommandJournalCurrentProtectedPinMigration
                .CreateValidationTriggerSqlForDescriptors(protectedDescriptors),
        };
        // The count check rejects a map with extra or missing names. The Any check then fails when
        // a name has no generated SQL or when its digest differs from the expected value.
        if (generated.Count != expectedSha256.Count
            || expectedSha256.Any(pair => !generated.TryGetValue(pair.Key, out var sql)
                || !string.Equals(
                    HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
                        .ComputeCanonicalTriggerSha256(pair.Key, sql),
                    pair.Value,
                    StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                $"The frozen order-kernel engine fence {profile} trigger digest is invalid.");
        }
    }

    /// <summary>
    /// Contract versions are compared with default element equality and bundle types with ordinal
    /// comparison. ProtectedPin goes through static Equals, so two null pins count as equal, which
    /// holds for both order-kernel descriptors.
    /// </summary>
    private static bool DescriptorsEqualExceptEngine(
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor current,
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor legacy)
        => current.CommandType == legacy.CommandType
            && current.CommandContractVersions.SequenceEqual(
                legacy.CommandContractVersions)
            && current.GenericBundleTypes.SequenceEqual(
                legacy.GenericBundleTypes,
                StringComparer.Ordinal)
            && Equals(current.ProtectedPin, legacy.ProtectedPin);

    /// <summary>
    /// Uses a record with-expression to copy each predecessor descriptor, changing only
    /// EngineVersion for the two order-kernel commands. AsImmutableArray wraps the freshly built
    /// array without copying it, and nothing else holds a reference to that array.
    /// </summary>
    private static ImmutableArray<
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
        BuildFrozen0116CurrentSignedFenceDescriptors()
        => ImmutableCollectionsMarshal.AsImmutableArray(PredecessorFenceDescriptors
            .Select(descriptor => descriptor.CommandType switch
            {
                "order.created" => descriptor with { EngineVersion = "pos-kernel-v12" },
                "order.item-added" => descriptor with { EngineVersion = "pos-kernel-v13" },
                _ => descriptor,
            })
            .ToArray());

    /// <summary>
    /// Frozen snapshot of the fence descriptors as the predecessor migration left them. Its
    /// generated trigger SQL must hash to ExactPredecessorTriggerSha256, so changing any entry or
    /// its order makes ValidateFrozenDefinition throw. In the three entries that carry an
    /// ExactProtectedPin, the pin's Ordinal equals the number of generic bundle types listed for
    /// that command; for example, payment.cash-created lists five bundle types and has Ordinal 5.
    /// </summary>
    private static ImmutableArray<
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
        BuildFrozen0116PredecessorFenceDescriptors()
        => new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor[]
        {
            new(
                "order.created",
                [2],
                "pos-kernel-v5",
                [
                    "pos-bootstrap-v1",
                    "pos-catalog-v1",
                    "pos-identity-settings-read-v1",
                    "pos-inventory-order-lifecycle-catalog-v2",
                ],
                null),
            new(
                "order.item-added",
                [1],
                "pos-kernel-v6",
                [
                    "pos-bootstrap-v1",
                    "pos-catalog-v1",
                    "pos-floor-v1",
                    "pos-inventory-order-lifecycle-catalog-v2",
                ],
                null),
            new("order.item-cancelled", [1], "pos-kernel-v7", [
                "pos-bootstrap-v1",
                "pos-floor-v2",
                "pos-inventory-order-lifecycle-catalog-v2"], null),
            new("order.item-quantity-updated", [1], "pos-kernel-v8", [
                "pos-bootstrap-v1",
                "pos-floor-v2",
                "pos-inventory-order-lifecycle-catalog-v2"], null),
            new("order.item-options-replaced", [1], "pos-order-item-options-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-catalog-v1",
                "pos-floor-v2",
                "pos-inventory-order-lifecycle-catalog-v2"], null),
            new("order.item-note-updated", [1], "pos-kernel-v9", [
                "pos-bootstrap-v1",
                "pos-floor-v2"], null),
            new("order.note-updated", [1], "pos-kernel-v10", [
                "pos-bootstrap-v1",
                "pos-floor-v2"], null),
            new("order.status-changed", [1], "pos-order-operational-state-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v2"], null),
            new("order.completed", [1], "pos-order-operational-state-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v2"], null),
            new("order.operations-finalized", [1], "pos-order-operational-state-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v2"], null),
            new("order.item-status-changed", [1], "pos-order-operational-state-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v2",
                "pos-inventory-order-lifecycle-catalog-v2"], null),
            new("payment.change-confirmed", [1], "pos-order-operational-state-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v2"], null),
            new("receipt.print-requested", [1], "pos-receipt-print-kernel-v1", [
                "pos-catalog-v1",
                "pos-floor-v1"], null),
            new("order.table-move-requested", [1], "pos-order-table-move-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v3"], null),
            new("order.table-merge-requested", [1], "pos-order-merge-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v3"], null),
            new("table.operational-state-changed", [1],
                "pos-table-operational-state-kernel-v1", [
                    "pos-bootstrap-v1",
                    "pos-floor-v3"], null),
            new("order.discount-applied", [2], "pos-kernel-v11", [
                "pos-bootstrap-v1",
                "pos-floor-v2",
                "pos-discount-ledger-v1"], null),
            new("order.discount-reversed", [2], "pos-kernel-v11", [
                "pos-bootstrap-v1",
                "pos-floor-v2",
                "pos-discount-ledger-v1"], null),
            new("order.campaign-applied", [1], "pos-order-campaign-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-catalog-v1",
                "pos-floor-v1",
                "pos-discount-ledger-v1"], null),
            new("order.campaign-reversed", [1], "pos-order-campaign-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-catalog-v1",
                "pos-floor-v1",
                "pos-discount-ledger-v1"], null),
            new("payment.manual-created", [1], "pos-payment-create-kernel-v2", [
                "pos-bootstrap-v1",
                "pos-floor-v3",
                "pos-payment-policy-v1",
                "pos-payment-open-orders-v1"], null),
            new("payment.cash-created", [1], "pos-payment-create-kernel-v2", [
                "pos-bootstrap-v1",
                "pos-floor-v3",
                "pos-payment-policy-v1",
                "pos-payment-open-orders-v1",
                "pos-cash-shift-lifecycle-snapshot-v1",
            ], new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactProtectedPin(
                Ordinal: 5,
                BundleType: "pos-cash-register-fence-v2")),
            new("payment.reversed", [1], "pos-payment-reversal-kernel-v2", [
                "pos-bootstrap-v1",
                "pos-payment-policy-v1",
                "pos-payment-reversal-targets-v2",
                "pos-cash-shift-lifecycle-snapshot-v1",
            ], new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactProtectedPin(
                Ordinal: 4,
                BundleType: "pos-cash-register-fence-v2")),
            new("payment.refunded", [1], "pos-payment-refund-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-payment-policy-v1",
                "pos-payment-reversal-targets-v2",
                "pos-cash-shift-lifecycle-snapshot-v1",
            ], new HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactProtectedPin(
                Ordinal: 4,
                BundleType: "pos-cash-register-fence-v2")),
            new("order.refunded", [1], "pos-order-refund-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v2",
                "pos-payment-policy-v1",
                "pos-payment-reversal-targets-v2",
                "pos-inventory-order-lifecycle-catalog-v2"], null),
            new("cash-shift.lifecycle", [2], "pos-cash-shift-lifecycle-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-cash-shift-lifecycle-snapshot-v1"], null),
            new("cash-movement.created", [1], "pos-cash-movement-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-cash-shift-lifecycle-snapshot-v1"], null),
            new("kitchen.item-workflow", [1], "pos-kitchen-item-workflow-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v2",
                "pos-inventory-order-lifecycle-catalog-v2"], null),
            new("delivery.lifecycle", [1], "pos-delivery-lifecycle-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-floor-v2"], null),
            new("inventory.stock-mutation", [1], "pos-inventory-stock-mutation-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-inventory-authority-v1"], null),
            new("inventory.order-stock-lifecycle", [2], "pos-inventory-order-lifecycle-kernel-v2", [
                "pos-bootstrap-v1",
                "pos-inventory-order-lifecycle-catalog-v2"], null),
            new("customer.created", [1], "pos-customer-create-kernel-v1", [
                "pos-bootstrap-v1",
                "pos-customer-read-v1"], null),
        }.ToImmutableArray();

    /// <summary>
    /// Counts journal rows that match one of the retired v5/v6 descriptors and are still in a
    /// non-terminal transport state. Rows in acked, rejected or dependency_rejected are finished
    /// and are allowed to remain as history.
    /// </summary>
    private static async Task EnsureNoNonTerminalLegacyEvidenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // The descriptor predicate is built as SQL text from the frozen legacy descriptors and
        // spliced into the query, not bound as a parameter.
        var predicate = HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .BuildExactDescriptorPredicateSql(TerminalLegacyFenceDescriptors, false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*)" + "\n" +
            "FROM hybrid_edge_command_v2_journal AS journal" + "\n" +
            $"WHERE ({predicate})" + "\n" +
            "  AND journal.transport_state NOT IN (" + "\n" +
            "      'acked', 'rejected', 'dependency_rejected');";
        // COUNT(*) comes back as a 64-bit integer, so Convert.ToInt64 is used; any nonzero count
        // aborts the upgrade before the triggers are touched.
        if (Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 0)
        {
            throw new InvalidDataException(
                "A non-terminal legacy order-kernel operation prevents the engine fence cutover.");
        }
    }

    /// <summary>
    /// Returns how many schema_migrations rows carry this migration's id. Callers expect 0 before
    /// the upgrade and 1 after it; 2 or more fails both checks.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Builds, but does not throw, the shared error used for state mismatches; the call sites throw
    /// it.
    /// </summary>
    private static InvalidDataException Invalid()
        => new("The order-kernel engine fence migration is invalid.");
}
