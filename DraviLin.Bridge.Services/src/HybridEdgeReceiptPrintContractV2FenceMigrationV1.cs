/*
 * Applies and checks a SQLite schema migration that widens the command-journal fence triggers so
 * that "receipt.print-requested" accepts contract version 2 beside the existing version 1
 * descriptor. The current descriptor set is derived from the predecessor set by inserting the v2
 * receipt descriptor right after the v1 one. ValidateFrozenDefinition checks that derivation and
 * compares hashes of the generated trigger SQL against pinned SHA-256 digests.
 * ApplyAttestedUpgradeAsync runs inside the caller's transaction in a fixed order: it checks the
 * preconditions, replaces the fence guards, writes the marker row and then re-validates.
 * ValidateAppliedAsync hands off to the provenance-pin migration once that migration reports
 * itself applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using static DraviLin.Bridge.Services.HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Frozen 0117 receipt-print contract-v2 descriptor fence over the order-kernel engine predecessor fence.
/// Also exposes the polluted post-fence descriptor set that adds the customer command descriptors.
/// </summary>
internal static class HybridEdgeReceiptPrintContractV2FenceMigrationV1
{
    /// <summary>
    /// Key of the marker row. The same literal is repeated in CurrentMarkerSql and
    /// ReadMarkerCountAsync queries by this constant, so the two must change together.
    /// </summary>
    internal const string MigrationId =
        "20260829_0117_receipt_print_contract_v2_fence_v1";

    /// <summary>
    /// The insert and update guards are generated from fence descriptors. The validation trigger is
    /// generated only from the protected descriptors.
    /// </summary>
    private const string InsertTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_insert";

    private const string UpdateTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_update";

    private const string ValidationTriggerName =
        "trg_hybrid_edge_command_v2_protected_pins_validate";

    /// <summary>
    /// Expected SHA-256 of each trigger's canonical SQL when it is generated from
    /// PredecessorFenceDescriptors. ValidateFrozenDefinition throws if any generated hash differs
    /// from these.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string>
        ExactPredecessorTriggerSha256 =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [InsertTriggerName] =
                    "00530cdb0fecac3d9547d7fb7a3643c9158a4da37a3952ac2cf8da9930a7ed48",
                [UpdateTriggerName] =
                    "3e7a55ba93ed36a1811f0657986fde6824f2a42c6f439655e1864aef360c70bf",
                [ValidationTriggerName] =
                    "c5d03d0f2a9550d6efbf6adcf2a0c21a9a510a329f9cb4e084af91ec20fd5d9b"
            };

    /// <summary>
    /// The validation digest equals the predecessor's. That trigger is generated from
    /// ProtectedDescriptors alone, which this migration leaves untouched, while the insert and
    /// update digests differ.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string>
        ExactCurrentTriggerSha256 =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [InsertTriggerName] =
                    "3e56889d22e97e8d1fd006a23a21b7df6b403ebbe0c839c9c3bcaeaef4cdb8d0",
                [UpdateTriggerName] =
                    "6f5f49d0aadf020233f990fdbe9f616460d0b107b8a17d0f36dfef78ce8f5645",
                [ValidationTriggerName] =
                    "c5d03d0f2a9550d6efbf6adcf2a0c21a9a510a329f9cb4e084af91ec20fd5d9b"
            };

    /// <summary>
    /// Exposes the three trigger names this migration rewrites as an ordinal set.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            InsertTriggerName,
            UpdateTriggerName,
            ValidationTriggerName
        };

    /// <summary>
    /// Holds only this migration's id.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            MigrationId
        };

    /// <summary>
    /// Aliases the order-kernel engine migration's current set. Any change there changes this
    /// migration's frozen definition and fails the digest checks.
    /// </summary>
    internal static readonly ImmutableArray<ExactFenceDescriptor>
        PredecessorFenceDescriptors =
            HybridEdgeOrderKernelEngineFenceMigrationV1.CurrentFenceDescriptors;

    /// <summary>
    /// Static initializers run in textual order, so PredecessorFenceDescriptors is already set when
    /// this builder reads it. If the declarations were moved below this line, the builder would
    /// enumerate a default ImmutableArray and fail during type initialization.
    /// </summary>
    internal static readonly ImmutableArray<ExactFenceDescriptor>
        CurrentFenceDescriptors = BuildFrozen0117CurrentSignedFenceDescriptors();

    /// <summary>
    /// Extends the current set with four customer descriptors, each with contract version 1 and no
    /// protected pin. The apply and validate paths in this class read CurrentFenceDescriptors, not
    /// this set.
    /// </summary>
    internal static readonly ImmutableArray<ExactFenceDescriptor>
        PollutedPostFenceCurrentFenceDescriptors =
        [
            .. CurrentFenceDescriptors,
            new ExactFenceDescriptor(
                "customer.updated",
                ImmutableArray.Create(1),
                "pos-customer-update-kernel-v1",
                ImmutableArray.Create("pos-bootstrap-v1", "pos-customer-read-v1"),
                null),
            new ExactFenceDescriptor(
                "order.customer-bound",
                ImmutableArray.Create(1),
                "pos-order-customer-binding-kernel-v1",
                ImmutableArray.Create(
                    "pos-bootstrap-v1",
                    "pos-floor-v3",
                    "pos-customer-read-v1"),
                null),
            new ExactFenceDescriptor(
                "order.customer-rebound",
                ImmutableArray.Create(1),
                "pos-order-customer-binding-kernel-v1",
                ImmutableArray.Create(
                    "pos-bootstrap-v1",
                    "pos-floor-v3",
                    "pos-customer-read-v1"),
                null),
            new ExactFenceDescriptor(
                "order.customer-account-transferred",
                ImmutableArray.Create(1),
                "pos-order-customer-account-transfer-kernel-v1",
                ImmutableArray.Create(
                    "pos-bootstrap-v1",
                    "pos-floor-v3",
                    "pos-customer-read-v1"),
                null)
        ];

    /// <summary>
    /// strftime with %f yields an ISO-8601 UTC timestamp with fractional seconds. The id literal
    /// must match MigrationId.
    /// </summary>
    internal static string CurrentMarkerSql =>
        """
        INSERT INTO schema_migrations (id, applied_at_utc)
        VALUES (
            '20260829_0117_receipt_print_contract_v2_fence_v1',
            strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
        """;

    internal static async Task ApplyAttestedUpgradeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Null arguments are rejected before any database work starts.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        // Checks the frozen definition first, so a bad descriptor set or digest stops the upgrade
        // before anything is read or written.
        ValidateFrozenDefinition();
        // Any existing marker row means the migration is already present. A second apply is
        // rejected instead of being treated as a no-op.
        if (await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) != 0)
        {
            throw Invalid();
        }

        // The predecessor migration must itself be applied and valid.
        await HybridEdgeOrderKernelEngineFenceMigrationV1.ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);

        // The stored triggers must exactly match those generated from the predecessor set and
        // protected descriptors, so a database on any other fence is rejected.
        if (!HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.HasExactTriggerSchema(
                await HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
                    .ReadStoredTriggersAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false),
                PredecessorFenceDescriptors,
                HybridEdgeCommandJournalCurrentProtectedPinMigration.ProtectedDescriptors))
        {
            throw Invalid();
        }

        // Existing rows must conform to the current descriptors or to the order-kernel migration's
        // terminal legacy descriptors before the guards are replaced.
        await EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);

        // Rewrites the fence triggers from CurrentFenceDescriptors inside the same transaction, so
        // a later failure here leaves the rollback to the transaction's owner.
        await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ReplaceFenceGuardsAsync(
                connection,
                transaction,
                CurrentFenceDescriptors,
                cancellationToken)
            .ConfigureAwait(false);

        await using SqliteCommand marker = connection.CreateCommand();
        marker.Transaction = transaction;
        marker.CommandText = CurrentMarkerSql;
        // Exactly one row must be inserted, otherwise the method throws.
        if (await marker.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw Invalid();
        }

        // Re-reads the marker and the triggers through the same checks used after the upgrade, so
        // a write that did not land as expected fails before commit.
        await ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// True only for exactly one marker row. Zero rows, or duplicates, give false.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken) =>
        await ReadMarkerCountAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false) == 1;

    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Once the provenance-pin migration reports itself applied, its validation is used instead
        // and this method's own trigger checks are skipped.
        if (await HybridEdgeReceiptPrintProvenancePinMigrationV1.IsAppliedAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false))
        {
            await HybridEdgeReceiptPrintProvenancePinMigrationV1
                .ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        ValidateFrozenDefinition();
        // Here the marker must occur exactly once, unlike IsAppliedAsync which only answers true
        // or false.
        if (await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw Invalid();
        }

        // Stored triggers are compared with the current set here, whereas the apply path compares
        // them with the predecessor set.
        if (!HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.HasExactTriggerSchema(
                await HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
                    .ReadStoredTriggersAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false),
                CurrentFenceDescriptors,
                HybridEdgeCommandJournalCurrentProtectedPinMigration.ProtectedDescriptors))
        {
            throw Invalid();
        }

        await EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
    }

    internal static void ValidateFrozenDefinition()
    {
        // Validates the predecessor chain first, so its frozen definition is known to be intact
        // before it is compared here.
        HybridEdgeOrderKernelEngineFenceMigrationV1.ValidateFrozenDefinition();

        // Splits both sets into receipt-print descriptors and all others, keeping their order, for
        // the positional comparisons below.
        ExactFenceDescriptor[] oldReceiptDescriptors = PredecessorFenceDescriptors
            .Where(descriptor => string.Equals(
                descriptor.CommandType,
                "receipt.print-requested",
                StringComparison.Ordinal))
            .ToArray();
        ExactFenceDescriptor[] currentReceiptDescriptors = CurrentFenceDescriptors
            .Where(descriptor => string.Equals(
                descriptor.CommandType,
                "receipt.print-requested",
                StringComparison.Ordinal))
            .ToArray();
        ExactFenceDescriptor[] otherDescriptors = PredecessorFenceDescriptors
            .Where(descriptor => !string.Equals(
                descriptor.CommandType,
                "receipt.print-requested",
                StringComparison.Ordinal))
            .ToArray();
        ExactFenceDescriptor[] currentOther = CurrentFenceDescriptors
            .Where(descriptor => !string.Equals(
                descriptor.CommandType,
                "receipt.print-requested",
                StringComparison.Ordinal))
            .ToArray();

        // The predecessor must have exactly one receipt descriptor (v1, bundles pos-catalog-v1
        // then pos-floor-v1). The current set must have two: the first identical to the old one,
        // the second v2 with pos-floor-v3 then pos-payment-policy-v1. Every other descriptor must
        // match by position, so a reorder also fails. For example, 10 predecessor descriptors must
        // yield 11 current ones.
        if (oldReceiptDescriptors.Length != 1 ||
            currentReceiptDescriptors.Length != 2 ||
            !IsReceiptDescriptor(oldReceiptDescriptors[0], 1, "pos-catalog-v1", "pos-floor-v1") ||
            !DescriptorsEqual(oldReceiptDescriptors[0], currentReceiptDescriptors[0]) ||
            !IsReceiptDescriptor(currentReceiptDescriptors[1], 2, "pos-floor-v3", "pos-payment-policy-v1") ||
            otherDescriptors.Length != currentOther.Length ||
            otherDescriptors.Where((descriptor, index) =>
                    !DescriptorsEqual(descriptor, currentOther[index]))
                .Any())
        {
            throw new InvalidDataException(
                "The receipt-print contract-v2 descriptor fence definition is invalid.");
        }

        // Both profiles are hashed, so a drift in either the predecessor set or the trigger
        // generator is caught.
        ValidateExactTriggerDigests(
            PredecessorFenceDescriptors,
            ExactPredecessorTriggerSha256,
            "predecessor");
        ValidateExactTriggerDigests(
            CurrentFenceDescriptors,
            ExactCurrentTriggerSha256,
            "current");
    }

    /// <summary>
    /// Supplies CurrentFenceDescriptors and the order-kernel migration's terminal legacy
    /// descriptors as the two acceptable evidence profiles.
    /// </summary>
    private static Task EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken) =>
        HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
            .EnsureExistingEvidenceIsCurrentOrTerminalHistoricalAsync(
                connection,
                transaction,
                CurrentFenceDescriptors,
                HybridEdgeOrderKernelEngineFenceMigrationV1
                    .TerminalLegacyFenceDescriptors,
                cancellationToken);

    /// <summary>
    /// Generates all three trigger SQL texts from the given descriptors and hashes each in
    /// canonical form together with its name. The count check rejects any extra or missing expected
    /// key, and the comparison is ordinal. The profile only labels the error message.
    /// </summary>
    private static void ValidateExactTriggerDigests(
        ImmutableArray<ExactFenceDescriptor> fenceDescriptors,
        IReadOnlyDictionary<string, string> expectedSha256,
        string profile)
    {
        var generated = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] = CreateFenceGuardSqlForDescriptors(
                "INSERT",
                fenceDescriptors),
            [UpdateTriggerName] = CreateFenceGuardSqlForDescriptors(
                "UPDATE",
                fenceDescriptors),
            [ValidationTriggerName] = HybridEdgeCommandJournalCurrentProtectedPinMigration
                .CreateValidationTriggerSqlForDescriptors(
                    HybridEdgeCommandJournalCurrentProtectedPinMigration.ProtectedDescriptors)
        };
        if (generated.Count != expectedSha256.Count ||
            expectedSha256.Any(pair =>
                !generated.TryGetValue(pair.Key, out string sql) ||
                !string.Equals(
                    HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1
                        .ComputeCanonicalTriggerSha256(pair.Key, sql),
                    pair.Value,
                    StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                $"The frozen receipt-print contract-v2 {profile} trigger digest is invalid.");
        }
    }

    /// <summary>
    /// Walks the predecessor set in order and copies each descriptor. A v2 receipt descriptor
    /// follows every receipt match, so two matches would add two v2 entries;
    /// ValidateFrozenDefinition rejects that because the predecessor must have exactly one.
    /// </summary>
    private static ImmutableArray<ExactFenceDescriptor>
        BuildFrozen0117CurrentSignedFenceDescriptors()
    {
        ImmutableArray<ExactFenceDescriptor>.Builder builder =
            ImmutableArray.CreateBuilder<ExactFenceDescriptor>();
        foreach (ExactFenceDescriptor descriptor in PredecessorFenceDescriptors)
        {
            builder.Add(descriptor);
            if (!string.Equals(
                    descriptor.CommandType,
                    "receipt.print-requested",
                    StringComparison.Ordinal))
            {
                continue;
            }

            // Keep the existing receipt descriptor and add the contract-v2
            // descriptor directly after it.
            builder.Add(new ExactFenceDescriptor(
                "receipt.print-requested",
                ImmutableArray.Create(2),
                "pos-receipt-print-kernel-v1",
                ImmutableArray.Create("pos-floor-v3", "pos-payment-policy-v1"),
                null));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Matches only when the contract versions are exactly [contractVersion], the engine is the
    /// receipt kernel, the bundle types appear in the given order, and there is no protected pin.
    /// </summary>
    private static bool IsReceiptDescriptor(
        ExactFenceDescriptor descriptor,
        int contractVersion,
        params string[] bundleTypes) =>
        descriptor.CommandContractVersions.SequenceEqual(ImmutableArray.Create(contractVersion)) &&
        string.Equals(descriptor.EngineVersion, "pos-receipt-print-kernel-v1", StringComparison.Ordinal) &&
        descriptor.GenericBundleTypes.SequenceEqual(bundleTypes, StringComparer.Ordinal) &&
        descriptor.ProtectedPin is null;

    /// <summary>
    /// Compares field by field, with ordered sequence comparisons. ProtectedPin uses object.Equals,
    /// so two nulls count as equal.
    /// </summary>
    private static bool DescriptorsEqual(
        ExactFenceDescriptor left,
        ExactFenceDescriptor right) =>
        string.Equals(left.CommandType, right.CommandType, StringComparison.Ordinal) &&
        left.CommandContractVersions.SequenceEqual(right.CommandContractVersions) &&
        string.Equals(left.EngineVersion, right.EngineVersion, StringComparison.Ordinal) &&
        left.GenericBundleTypes.SequenceEqual(
            right.GenericBundleTypes,
            StringComparer.Ordinal) &&
        Equals(left.ProtectedPin, right.ProtectedPin);

    /// <summary>
    /// COUNT(*) always returns one row, and Convert.ToInt32 narrows SQLite's 64-bit integer result.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // MigrationId is bound as a parameter instead of being spliced into the SQL.
        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shared error for database-state failures, kept apart from the definition errors, which carry
    /// their own messages.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The receipt-print contract-v2 descriptor fence migration is invalid.");
}
