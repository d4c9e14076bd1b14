/*
 * Defines the fence-descriptor sets for one journal schema migration and applies that migration to
 * a SQLite database. The exact set comes from the source offline command registry and drives the
 * insert and update guard triggers. The operational sets come from the journal fence registry
 * through a flag-driven builder, which adds validated bundle-type variants for some commands.
 * ApplyAsync reads a marker row in schema_migrations. With no marker it checks the preceding cash
 * payment reversal migration, then rewrites the guards, writes the marker and validates, all in
 * one transaction; with a marker it rebuilds and revalidates the guards instead.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Every descriptor array is a static readonly field built during type initialization, so an
/// InvalidDataException from a registry entry surfaces wrapped in a TypeInitializationException on
/// first use of the class.
/// </summary>
internal static class HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
{
    /// <summary>
    /// Key of the schema_migrations row that records this migration; ReadMarkerCountAsync and
    /// WriteMarkerAsync both match on it.
    /// </summary>
    internal const string MigrationId =
        "20260822_0104_inventory_lifecycle_descriptor_fence_v2";
    /// <summary>
    /// Source offline descriptors minus eight command types and minus contract version 2 of
    /// delivery.lifecycle; other delivery.lifecycle versions pass the second filter. The guard
    /// triggers are generated from this array, and existing fences are validated against it.
    /// </summary>
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        ExactFenceDescriptors = [ .. HybridEdgePosCommandRegistryV2.SourceOfflineDescriptors
        .Where(descriptor =>
            descriptor.CommandType != "purchase-document.post" &&
            descriptor.CommandType != "order.menu-amended" &&
            descriptor.CommandType != "order.item-complimentary" &&
            descriptor.CommandType != "order.customer-account-transfer-reversed" &&
            descriptor.CommandType != "catalog.product-sold-out-set" &&
            descriptor.CommandType != "order.items-moved" &&
            descriptor.CommandType != "order.guest-count-set" &&
            descriptor.CommandType != "order.items-fired")
        .Where(descriptor => descriptor.CommandType != "delivery.lifecycle" ||
            descriptor.CommandContractVersion != 2)
        .Select(descriptor =>
        {
            var exact = CreateExactFenceDescriptor(descriptor);
            // Campaign applied and reversed commands are pinned to the kernel-v1 engine whatever
            // engine the registry lists; the record copy leaves every other converted field as it
            // was.
            return descriptor.CommandType is "order.campaign-applied" or "order.campaign-reversed"
                ? exact with { EngineVersion = "pos-order-campaign-kernel-v1" }
                : exact;
        })];
    /// <summary>
    /// All eight flags on: every journal fence descriptor passes the filters, campaign engines keep
    /// their registry names, and the quantity-update descriptor gains its extra variant alongside
    /// the payment and order-create variants.
    /// </summary>
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        OperationalFenceDescriptors = BuildOperationalFenceDescriptors(
            true, true, true, true, true, true, true, true);
    /// <summary>
    /// From here through PreviousDeliveryInventoryFenceDescriptors, each set turns off one more
    /// trailing flag than the set above it, dropping the command types that flag admits; this first
    /// one only drops order.items-fired.
    /// </summary>
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PreviousBridge2611_14FenceDescriptors =
            BuildOperationalFenceDescriptors(
                true, true, true, true, true, true, true, false);
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PreviousBridge2611_10FenceDescriptors =
            BuildOperationalFenceDescriptors(
                true, true, true, true, true, true, false, false);
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PreviousBridge2610_24FenceDescriptors =
            BuildOperationalFenceDescriptors(
                true, true, true, true, true, false, false, false);
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PreviousComplimentaryFenceDescriptors =
            BuildOperationalFenceDescriptors(
                true, true, true, true, false, false, false, false);
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PreviousMenuAmendFenceDescriptors = BuildOperationalFenceDescriptors(
            true, true, true, false, false, false, false, false);
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PreviousDeliveryInventoryFenceDescriptors =
            BuildOperationalFenceDescriptors(
                true, true, false, false, false, false, false, false);
    /// <summary>
    /// All flags off: the quantity-update variant is not added, delivery.lifecycle version 2 and
    /// the flag-governed order and catalog types are dropped, kernel-v2 campaign descriptors are
    /// removed, and kernel-v3 ones are renamed to kernel-v2. Payment and order-create variants are
    /// still added because no flag controls them.
    /// </summary>
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PreviousQuantityCampaignFenceDescriptors =
            BuildOperationalFenceDescriptors(
                false, false, false, false, false, false, false, false);
    /// <summary>
    /// Same filtering and engine renaming as the set above, but the quantity-update descriptor
    /// again gets its catalog and discount-ledger variant.
    /// </summary>
    internal static readonly ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        PreviousCampaignTaxFenceDescriptors =
            BuildOperationalFenceDescriptors(
                true, false, false, false, false, false, false, false);
    /// <summary>
    /// Trigger names act as the keys ValidateTriggerSchemaAsync compares; the stored trigger map
    /// must hold exactly these two.
    /// </summary>
    private const string InsertTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_insert";
    private const string UpdateTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_update";
    /// <summary>
    /// Every call in this class passes all eight arguments, so the parameter defaults are not
    /// relied on here. Each false flag removes the command types it governs, and a false
    /// includeCampaignTax also rewrites engine names.
    /// </summary>
    private static ImmutableArray<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>
        BuildOperationalFenceDescriptors(
            bool includeQuantityCampaignRepricing,
            bool includeCampaignTax = true,
            bool includeDeliveryInventory = false,
            bool includeMenuAmend = false,
            bool includeComplimentary = false,
            bool include2610_24Commands = false,
            bool include2611_10Commands = false,
            bool include2611_14Commands = false)
    {
        var builder = ImmutableArray.CreateBuilder<
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
            ExactFenceDescriptor>();
        // Filters run before conversion, so a descriptor dropped here never reaches the pin checks
        // below. With includeCampaignTax false, original kernel-v2 descriptors are removed first
        // and kernel-v3 ones are then relabelled kernel-v2, so every kernel-v2 entry in the output
        // started as kernel-v3.
        foreach (var descriptor in HybridEdgePosCommandRegistryV2
                     .JournalFenceDescriptors
                     .Where(value => includeDeliveryInventory ||
                         value.CommandType != "delivery.lifecycle" ||
                         value.CommandContractVersion != 2)
                     .Where(value => includeMenuAmend ||
                         value.CommandType != "order.menu-amended")
                     .Where(value => includeComplimentary ||
                         value.CommandType != "order.item-complimentary")
                     .Where(value => include2610_24Commands ||
                         value.CommandType is not (
                             "order.customer-account-transfer-reversed" or
                             "catalog.product-sold-out-set"))
                     .Where(value => include2611_10Commands ||
                         value.CommandType is not (
                             "order.items-moved" or
                             "order.guest-count-set"))
                     .Where(value => include2611_14Commands ||
                         value.CommandType != "order.items-fired")
                     .Where(value => includeCampaignTax ||
                         value.EngineVersion != "pos-order-campaign-kernel-v2")
                     .Select(CreateExactFenceDescriptor)
                     .Select(value => !includeCampaignTax &&
                            value.EngineVersion == "pos-order-campaign-kernel-v3"
                         ? value with
                         {
                             EngineVersion = "pos-order-campaign-kernel-v2"
                         }
                         : value))
        {
            // The unmodified descriptor is always kept and its variants are appended right after
            // it, so the result is in registry order with each base entry leading its variants.
            builder.Add(descriptor);
            if (includeQuantityCampaignRepricing &&
                descriptor.CommandType == "order.item-quantity-updated")
            {
                // The variant is only built on a known base: no protected pin and exactly these
                // three generic bundle types in this order under ordinal comparison; anything else
                // aborts the whole build.
                if (descriptor.ProtectedPin is not null ||
                    !descriptor.GenericBundleTypes.SequenceEqual(
                        [
                            "pos-bootstrap-v1", "pos-floor-v2",
                            "pos-inventory-order-lifecycle-catalog-v2"
                        ],
                        StringComparer.Ordinal))
                {
                    throw new InvalidDataException(
                        "The quantity operational descriptor pin base is invalid.");
                }
                // Appending catalog and discount-ledger gives a second accepted bundle list of
                // five types: the three base types followed by these two.
                builder.Add(descriptor with
                {
                    GenericBundleTypes = [
                        .. descriptor.GenericBundleTypes,
                        "pos-catalog-v1",
                        "pos-discount-ledger-v1"
                    ]
                });
            }
            // Payment manual-created, cash-created, refunded and reversed each get one variant
            // that appends the customer read bundle, built only after their base passes
            // validation.
            if (IsCustomerFinancialMutationPinDescriptor(descriptor))
            {
                ValidateCustomerFinancialMutationPinBase(descriptor);
                // The copy keeps the protected pin as it is; only the generic bundle list grows by
                // one entry.
                builder.Add(descriptor with
                {
                    GenericBundleTypes = [
                        .. descriptor.GenericBundleTypes,
                        "pos-customer-read-v1"
                    ]
                });
            }
            // order.created yields four entries in total: the base, then variants adding customer
            // read, floor v3, and both together.
            if (string.Equals(
                descriptor.CommandType,
                "order.created",
                StringComparison.Ordinal))
            {
                // Four exact base types in this order and no pin are required before the three
                // variants are built.
                if (descriptor.ProtectedPin is not null ||
                    !descriptor.GenericBundleTypes.SequenceEqual(
                        [
                            "pos-bootstrap-v1", "pos-catalog-v1",
                            "pos-identity-settings-read-v1",
                            "pos-inventory-order-lifecycle-catalog-v2"
                        ],
                        StringComparer.Ordinal))
                {
                    throw new InvalidDataException(
                        "The order-create operational descriptor pin base is invalid.");
                }
                builder.Add(descriptor with
                {
                    GenericBundleTypes = [
                        .. descriptor.GenericBundleTypes,
                        "pos-customer-read-v1"
                    ]
                });
                builder.Add(descriptor with
                {
                    GenericBundleTypes = [
                        .. descriptor.GenericBundleTypes,
                        "pos-floor-v3"
                    ]
                });
                // Both additions together, customer read before floor v3, so this list ends with
                // those two after the four base types.
                builder.Add(descriptor with
                {
                    GenericBundleTypes = [
                        .. descriptor.GenericBundleTypes,
                        "pos-customer-read-v1",
                        "pos-floor-v3"
                    ]
                });
            }
        }
        // Nothing is deduplicated; if the registry held the same descriptor twice, both copies and
        // their variants would appear.
        return builder.ToImmutable();
    }

    /// <summary>
    /// Matching is a constant pattern on CommandType, so it is ordinal and case-sensitive and
    /// covers exactly four payment types.
    /// </summary>
    private static bool IsCustomerFinancialMutationPinDescriptor(
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
        ExactFenceDescriptor descriptor) =>
        descriptor.CommandType
            is "payment.manual-created"
            or "payment.cash-created"
            or "payment.refunded"
            or "payment.reversed";

    private static void ValidateCustomerFinancialMutationPinBase(
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
        ExactFenceDescriptor descriptor)
    {
        // Manual payments must carry no cash pin; the other three must carry one.
        var requiresCashPin = descriptor.CommandType is
            "payment.cash-created" or "payment.refunded" or "payment.reversed";
        // The pin ordinal equals the number of generic types in front of it: cash-created has five
        // base types, so its pin must be at 5; refunded and reversed have four, so 4.
        // Manual-created also computes 4 here, but that value is only consulted when a cash pin is
        // required.
        var cashPinOrdinal = descriptor.CommandType == "payment.cash-created"
            ? 5
            : 4;
        // The builder calls this only after IsCustomerFinancialMutationPinDescriptor matched, so
        // the default arm throws for any other type that reaches it.
        var expectedBase = descriptor.CommandType switch
        {
            "payment.manual-created" => ImmutableArray.Create([
                "pos-bootstrap-v1",
                "pos-floor-v3",
                "pos-payment-policy-v1",
                "pos-payment-open-orders-v1"
            ]),
            "payment.cash-created" => ImmutableArray.Create([
                "pos-bootstrap-v1",
                "pos-floor-v3",
                "pos-payment-policy-v1",
                "pos-payment-open-orders-v1",
                "pos-cash-shift-lifecycle-snapshot-v1"
            ]),
            "payment.refunded" or "payment.reversed" => ImmutableArray.Create([
                "pos-bootstrap-v1",
                "pos-payment-policy-v1",
                "pos-payment-reversal-targets-v2",
                "pos-cash-shift-lifecycle-snapshot-v1"
            ]),
            _ => throw new InvalidDataException(
                "The customer financial mutation descriptor is unsupported.")
        };
        var pin = descriptor.ProtectedPin;
        // A valid pin needs both the expected ordinal and the cash register fence bundle type,
        // compared ordinally.
        var hasValidCashPin =
            pin is not null &&
            pin.Ordinal == cashPinOrdinal &&
            string.Equals(
                pin.BundleType,
                "pos-cash-register-fence-v2",
                StringComparison.Ordinal);
        // Fails when the generic list differs in content or order, when a required cash pin is
        // absent or wrong, or when manual-created carries any pin at all.
        if (!descriptor.GenericBundleTypes.SequenceEqual(
                expectedBase,
                StringComparer.Ordinal) ||
            (requiresCashPin ? !hasValidCashPin : descriptor.ProtectedPin is not null))
        {
            throw new InvalidDataException(
                "The customer financial mutation descriptor pin base is invalid.");
        }
    }
    /// <summary>
    /// Running this again on a migrated database is expected: a marker count of one sends it down
    /// the repair path instead of failing.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // This first read runs without a transaction just to choose the path; the marker is read
        // again under the transaction before anything is written.
        var markerCount = await ReadMarkerCountAsync(
                connection,
                null,
                cancellationToken)
            .ConfigureAwait(false);
        if (markerCount == 1)
        {
            await RepairAppliedFenceGuardsAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // Two or more marker rows count as an invalid state, not as applied.
        if (markerCount != 0)
        {
            throw Invalid();
        }
        // The preceding migration is checked before a transaction is opened, so an unmigrated
        // database fails without starting one.
        await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
            .ValidateAppliedAsync(connection, null, cancellationToken)
            .ConfigureAwait(false);
        // One transaction covers the re-check, guard rewrite, marker insert and validation, so a
        // failure at any step leaves neither new triggers nor a marker.
        await using var transaction = connection.BeginTransaction();
        try
        {
            // Read again under the transaction because the marker may have appeared since the
            // first read; if it is present now, only validation runs and the transaction commits
            // without writes.
            markerCount = await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            if (markerCount == 1)
            {
                await ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            if (markerCount != 0)
            {
                throw Invalid();
            }
            await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
                .ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // Guards are rebuilt from ExactFenceDescriptors with local current sources disallowed;
            // ValidateTriggerSchemaAsync regenerates SQL with the same arguments and compares
            // against what this writes.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    ExactFenceDescriptors,
                    cancellationToken,
                    allowLocalCurrentSource: false)
                .ConfigureAwait(false);
            // The marker must be inserted before validation because ValidateAppliedAsync requires
            // exactly one marker row.
            await WriteMarkerAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await ValidateAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback is given CancellationToken.None so a cancelled token cannot stop the
            // rollback itself; the original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// A count of two or more returns false here, whereas ApplyAsync throws for it.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken) =>
        await ReadMarkerCountAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false) == 1;

    /// <summary>
    /// Regenerates the stored guard triggers from the current ExactFenceDescriptors on every run
    /// over a marked database, then validates, all in one transaction with the same rollback
    /// handling as ApplyAsync.
    /// </summary>
    private static async Task RepairAppliedFenceGuardsAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction();
        try
        {
            // Both the marker and the preceding migration must still be present inside the
            // transaction, or nothing is rewritten.
            if (await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                    .ConfigureAwait(false) is not 1 ||
                !await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
                    .IsAppliedAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false))
            {
                throw Invalid();
            }
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    ExactFenceDescriptors,
                    cancellationToken,
                    allowLocalCurrentSource: false)
                .ConfigureAwait(false);
            await ValidateAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure: one marker row, preceding migration
    /// applied, trigger SQL identical to freshly generated SQL, then existing fences against the
    /// exact set.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false) != 1 ||
            !await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
                .IsAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false))
        {
            throw Invalid();
        }
        await ValidateTriggerSchemaAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        // Existing fences are checked against the same exact descriptor set the triggers are
        // generated from, with terminalized legacy two-pin orders allowed.
        await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .EnsureExistingFencesAreExactAsync(
                connection,
                transaction,
                ExactFenceDescriptors,
                allowTerminalizedLegacyTwoPinOrders: true,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task ValidateTriggerSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var stored = await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ReadStoredTriggersAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        // Expected SQL is generated afresh for INSERT and UPDATE from ExactFenceDescriptors and
        // keyed by trigger name.
        var expected = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] =
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .CreateFenceGuardSqlForDescriptors(
                        "INSERT", ExactFenceDescriptors,
                        allowLocalCurrentSource: false),
            [UpdateTriggerName] =
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                    .CreateFenceGuardSqlForDescriptors(
                        "UPDATE", ExactFenceDescriptors,
                        allowLocalCurrentSource: false)
        };
        // The count check rejects any extra stored trigger, and each expected trigger must exist
        // with SQL equal after NormalizeSql on both sides; actual is only dereferenced after
        // TryGetValue succeeded.
        if (stored.Count != expected.Count ||
            expected.Any(pair => !stored.TryGetValue(pair.Key, out var actual) ||
                !string.Equals(
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .NormalizeSql(actual!),
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .NormalizeSql(pair.Value),
                    StringComparison.Ordinal)))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Splits the cash register fence bundle out of a registry descriptor's required bundles into a
    /// separate protected pin, leaving the rest as generic bundle types.
    /// </summary>
    private static HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.
        ExactFenceDescriptor CreateExactFenceDescriptor(
            HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // Collects every index where the cash register fence bundle appears, so a duplicate shows
        // up as two indexes instead of being collapsed.
        var protectedPins = descriptor.RequiredBundleTypes
            .Select((bundleType, index) => (bundleType, index))
            .Where(item => string.Equals(
                item.bundleType,
                "pos-cash-register-fence-v2",
                StringComparison.Ordinal))
            .Select(item => item.index)
            .ToArray();
        var isProtectedCashOperation = HybridEdgeCommandJournalV2ProtectedCashCommandTypes
            .IsSupported(descriptor.CommandType);
        // Protected cash commands must hold the fence exactly once and as the last bundle; all
        // other commands must not hold it. For example [a, b, c, d, fence] passes for a protected
        // type, while [a, fence, b] fails.
        if ((isProtectedCashOperation &&
                (protectedPins.Length != 1 ||
                    protectedPins[0] != descriptor.RequiredBundleTypes.Length - 1)) ||
            (!isProtectedCashOperation && protectedPins.Length != 0))
        {
            throw new InvalidDataException(
                "The source command registry protected cash pin is invalid.");
        }
        // After the check the array holds zero or one index, so SingleOrDefault returns -1 when
        // there is no pin.
        var protectedPinOrdinal = protectedPins.SingleOrDefault(-1);
        // Removing the pin keeps the remaining order: [a, b, c, d, fence] becomes [a, b, c, d]
        // with ordinal 4.
        var genericTypes = protectedPinOrdinal < 0
            ? descriptor.RequiredBundleTypes
            : descriptor.RequiredBundleTypes.RemoveAt(protectedPinOrdinal);
        // The single contract version becomes a one-element list, and the pin keeps the index it
        // had in the registry's bundle list.
        return new(
            descriptor.CommandType,
            [descriptor.CommandContractVersion],
            descriptor.EngineVersion,
            genericTypes,
            protectedPinOrdinal < 0
                ? null
                : new(protectedPinOrdinal, "pos-cash-register-fence-v2"));
    }

    /// <summary>
    /// Counts marker rows for this migration; 0 means not applied, 1 applied, anything higher
    /// invalid to the callers.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires a command to carry the connection's pending transaction;
        // null is passed for the reads made outside one.
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // SQLite returns COUNT(*) as a 64-bit integer, narrowed here to int.
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Inserts the single marker row inside the caller's transaction, so it only persists if the
    /// whole migration commits.
    /// </summary>
    private static async Task WriteMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO schema_migrations (id, applied_at_utc) VALUES " +
            "($id, $appliedAtUtc);";
        command.Parameters.AddWithValue("$id", MigrationId);
        // Round-trip format "O" stores the UTC time as an ISO 8601 string that includes its
        // offset.
        command.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));
        // Any row count other than one is treated as an invalid migration state.
        if (await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// One shared message for marker, prerequisite and trigger-schema failures; the descriptor
    /// checks throw InvalidDataException with their own messages.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The inventory lifecycle descriptor-fence migration is invalid.");
}
