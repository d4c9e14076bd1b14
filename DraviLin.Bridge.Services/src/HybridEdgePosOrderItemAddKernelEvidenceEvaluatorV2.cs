/*
 * Recomputes the kernel evidence for an "order.item-added" command by replaying it through the
 * shared POS item-add runtime against four pinned bundle generations. The caller can also supply
 * the order's current state and a kept campaign ledger. The public EvaluateAsync overloads return
 * only the kernel input and result digests, while the internal EvaluateExactAsync overloads also
 * return the parsed command and the mapped snapshots. All four overloads funnel into
 * EvaluateExactCoreAsync, which checks the contract and the pins and reads optional state through
 * the caller's SQLite transaction when one is given. It then hands everything to Evaluate.
 * Expected parsing and mapping failures are rewrapped as InvalidDataException, so callers handle a
 * single failure type for bad input.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Cold-starts the shared Core POS order.item-added reducer.
/// </summary>
internal sealed class HybridEdgePosOrderItemAddKernelEvidenceEvaluatorV2(
    HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver = null,
    HybridEdgePosOrderItemAddCampaignLedgerStoreV1? campaignLedgers = null)
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
        IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Envelope values that RequireRegisteredCommand compares ordinally; only contract version 1 is
    /// accepted.
    /// </summary>
    private const int CommandContractVersion = 1;
    private const string AggregateType = "order";
    private const string RequiredCapability = "order-offline";

    /// <summary>
    /// Runs the exact evaluation without a database handle and keeps only the digest pair,
    /// discarding the command and snapshots.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => (await EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false))
            .KernelEvidence;

    /// <summary>
    /// Passes null for both connection and transaction, so the resolver and ledger store are called
    /// through their connection-less overloads.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderItemAddExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => EvaluateExactCoreAsync(null, null, command, exactGenerations, offlineLeaseBinding, cancellationToken);

    /// <summary>
    /// Passes the caller's connection and transaction down, so the optional order-state and
    /// campaign-ledger reads run inside that transaction.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => (await EvaluateExactAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false)).KernelEvidence;

    /// <summary>
    /// Transactional counterpart that also returns the parsed command, the bootstrap and floor
    /// snapshots and the inventory catalog alongside the evidence.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderItemAddExactEvaluationV2> EvaluateExactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => EvaluateExactCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);

    /// <summary>
    /// Shared path for all overloads; connection and transaction are either both null (no database)
    /// or both set.
    /// </summary>
    private async ValueTask<HybridEdgePosOrderItemAddExactEvaluationV2> EvaluateExactCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();

        // Rejects a connection without a transaction, or the reverse, and also rejects a
        // transaction opened on a different connection. This happens before any read.
        if ((connection is null) != (transaction is null)
            || (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw new InvalidDataException("The item-add transaction is invalid.");
        }

        try
        {
            // Pins are checked by fixed position: 0 bootstrap, 1 catalog, 2 floor, 3 inventory. A
            // command whose pin list is ordered differently fails here.
            RequireRegisteredCommand(command);
            var bootstrap = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-bootstrap-v1",
                0);
            var catalog = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-catalog-v1",
                1);
            var floor = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-floor-v1",
                2);
            var inventory = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-inventory-order-lifecycle-catalog-v2",
                3);
            // Yields null when no resolver was supplied; Evaluate then falls back to mapping the
            // order from the pinned floor bundle.
            var currentOrder = currentOrderStateResolver is null
                ? null
                : connection is null
                    ? await currentOrderStateResolver.ResolveAsync(
                        command,
                        exactGenerations,
                        cancellationToken).ConfigureAwait(false)
                    : await currentOrderStateResolver.ResolveAsync(
                        connection,
                        transaction!,
                        command,
                        exactGenerations,
                        cancellationToken).ConfigureAwait(false);
            // The ledger is looked up by business, node and operation id, so it is tied to this
            // exact operation rather than to the order alone.
            PosOrderCampaignLedgerSnapshot? campaignLedger = campaignLedgers is null
                ? null
                : connection is null
                    ? await campaignLedgers.ReadAsync(
                        command.BusinessId,
                        command.NodeId,
                        command.OperationId,
                        cancellationToken).ConfigureAwait(false)
                    : await campaignLedgers.ReadAsync(
                        connection,
                        transaction!,
                        command.BusinessId,
                        command.NodeId,
                        command.OperationId,
                        cancellationToken).ConfigureAwait(false);
            // A found ledger must name the command's order and carry its expected version. For
            // example, a ledger at version 6 for a command expecting version 7 throws, while a
            // null ledger passes.
            if (campaignLedger is not null && (
                !string.Equals(campaignLedger.OrderStableSyncId, command.AggregateId, StringComparison.Ordinal)
                || campaignLedger.Version != command.ExpectedAggregateVersion))
            {
                throw new InvalidDataException("The kept campaign ledger does not belong to this item add.");
            }

            // The evidence is built solely from the kernel's two digests; the rest of the material
            // is passed through for internal callers.
            var material = Evaluate(command, bootstrap, catalog, floor, inventory, cancellationToken, currentOrder, campaignLedger);
            return new HybridEdgePosOrderItemAddExactEvaluationV2(
                material.Result,
                new HybridEdgeCommandKernelEvidenceV2(
                    material.Result.KernelInputSha256,
                    material.Result.KernelResultSha256),
                material.Command,
                material.Bootstrap,
                material.Floor,
                material.InventoryCatalog);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged so that it is never reported as bad data.
            throw;
        }
        catch (InvalidDataException)
        {
            // Failures already classified as invalid data pass through without a second wrapper.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or JsonException or KeyNotFoundException
            or NotSupportedException or OverflowException or PosBootstrapKernelSnapshotMappingException
            or PosCatalogSnapshotMappingException or PosFloorOpenOrderSnapshotMappingException)
        {
            // Only the listed exception types are wrapped, with the original kept as the inner
            // exception. These include GetProperty's KeyNotFoundException and the snapshot mapping
            // exceptions. Any other exception type propagates as is.
            throw new InvalidDataException(
                "The shared kernel evidence could not be recomputed from the exact pinned generations.",
                exception);
        }
    }

    /// <summary>
    /// Parses the command, maps the bundles, checks bindings and runs the runtime; every check
    /// throws InvalidDataException or a mapping or JSON exception.
    /// </summary>
    private static EvaluationMaterial Evaluate(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration bootstrap,
        HybridEdgeCommandJournalV2ExactGeneration catalog,
        HybridEdgeCommandJournalV2ExactGeneration floor,
        HybridEdgeCommandJournalV2ExactGeneration inventory,
        CancellationToken cancellationToken,
        PosOpenOrderSnapshot? currentOrder = null,
        PosOrderCampaignLedgerSnapshot? campaignLedger = null)
    {
        // Starting from an empty array gives the finally block something to clear even if reading
        // the payload throws.
        var commandBuffer = Array.Empty<byte>();
        try
        {
            commandBuffer = command.GetCanonicalPayloadJsonUtf8();
            var kernelCommand = ParseCommand(commandBuffer);
            // The payload's order id and version must equal the envelope's aggregate id and
            // expected version before any bundle is mapped.
            RequireAggregateBinding(command, kernelCommand);
            cancellationToken.ThrowIfCancellationRequested();
            // Each bundle is mapped against its pin's digest and the command's business, user
            // scope and role version. Cancellation is checked between the costly steps.
            var bootstrapSnapshot = PosBootstrapKernelSnapshotMapper
                .MapCanonicalPayloadWithTrustedDigest(
                    bootstrap.CanonicalPayloadUtf8,
                    bootstrap.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
            cancellationToken.ThrowIfCancellationRequested();
            var catalogSnapshot = PosCatalogSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                catalog.CanonicalPayloadUtf8,
                catalog.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            cancellationToken.ThrowIfCancellationRequested();
            // A resolver-supplied current order takes precedence over the floor bundle. The bundle
            // is mapped only for the order named in the payload.
            var floorSnapshot = currentOrder ?? PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                floor.CanonicalPayloadUtf8,
                floor.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion,
                kernelCommand.OrderStableSyncId);
            // The branch is left unconstrained (null) and the device identity is normalized from
            // node and device ids. The result is returned to callers but not passed to the
            // runtime.
            var inventoryCatalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
                inventory.CanonicalPayloadUtf8,
                command.BusinessId,
                expectedBranchId: null,
                command.NodeId,
                PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(command.NodeId, command.DeviceId),
                command.UserId,
                command.UserScopeSha256,
                command.RoleVersion);
            // Checked after the floor snapshot is chosen, so a resolver-supplied order must also
            // match the command's order id and expected version.
            RequireFloorBinding(command, floorSnapshot);
            cancellationToken.ThrowIfCancellationRequested();
            // The branch argument is null, matching the unconstrained branch above, and the
            // snapshot versions come from the pins rather than from the mapped payloads.
            var result = PosOrderItemAddRuntimeAdapter.Execute(
                new PosOrderItemAddRuntimeRequest(
                    command.BusinessId,
                    null,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    bootstrap.Pin.SnapshotVersion,
                    catalog.Pin.SnapshotVersion,
                    floor.Pin.SnapshotVersion,
                    command.OperationId,
                    command.IdempotencyKey,
                    command.CreatedAtUtc,
                    kernelCommand),
                bootstrapSnapshot,
                catalogSnapshot,
                floorSnapshot,
                campaignLedger);
            // Only an accepted outcome whose two digests are canonical lowercase hex counts. A
            // rejected disposition is treated as invalid data, not returned as evidence.
            if (result.Disposition != PosOrderItemAddDisposition.Accepted
                || !IsLowercaseSha256(result.KernelInputSha256)
                || !IsLowercaseSha256(result.KernelResultSha256))
            {
                throw new InvalidDataException("The shared kernel did not produce accepted canonical evidence.");
            }

            return new EvaluationMaterial(
                result,
                kernelCommand,
                bootstrapSnapshot,
                floorSnapshot,
                inventoryCatalog);
        }
        finally
        {
            // Clears the bytes held in commandBuffer once evaluation ends, whether it succeeded or
            // threw.
            CryptographicOperations.ZeroMemory(commandBuffer);
        }
    }

    /// <summary>
    /// Checks the envelope fields first, then requires the command's descriptor to be the very
    /// instance the registry returns. An equal-looking separate descriptor fails the
    /// ReferenceEquals test.
    /// </summary>
    private static void RequireRegisteredCommand(HybridEdgeTypedPosCommandV2 command)
    {
        if (!string.Equals(command.CommandType, "order.item-added", StringComparison.Ordinal)
            || command.CommandContractVersion != CommandContractVersion
            || !string.Equals(command.EngineVersion, "pos-kernel-v13", StringComparison.Ordinal)
            || !string.Equals(command.AggregateType, AggregateType, StringComparison.Ordinal)
            || !string.Equals(command.RequiredCapability, RequiredCapability, StringComparison.Ordinal)
            || !string.Equals(command.RequiredPermission, "CanCreateNewOrder", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The command is not the registered order.item-added shared-kernel contract.");
        }

        if (!ReferenceEquals(
                HybridEdgePosCommandRegistryV2.Require(
                    command.CommandType,
                    command.CommandContractVersion,
                    command.EngineVersion),
                command.Descriptor))
        {
            throw new InvalidDataException("The command descriptor is not the registered shared-kernel descriptor.");
        }
    }

    /// <summary>
    /// Demands exactly four pins and four generations on every call. The pin at pinIndex must name
    /// bundleType, and the generation found by that type must carry an equal pin.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireExactGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        string bundleType,
        int pinIndex)
    {
        if (command.BundlePins.IsDefaultOrEmpty
            || command.BundlePins.Length != 4
            || exactGenerations.Generations.Length != 4
            || pinIndex < 0
            || pinIndex >= command.BundlePins.Length)
        {
            throw new InvalidDataException("The command does not contain the exact kernel bundle pins.");
        }

        var pin = command.BundlePins[pinIndex];
        if (!string.Equals(pin.BundleType, bundleType, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The command bundle pin order does not match the registered kernel contract.");
        }

        var generation = exactGenerations.Require(bundleType);
        if (!Equals(generation.Pin, pin))
        {
            throw new InvalidDataException("An exact bundle generation does not match the command pin.");
        }

        return generation;
    }

    /// <summary>
    /// Each required property throws KeyNotFoundException when absent. variantStableSyncId and
    /// notes must be present but may be JSON null, while extraCharge and hold are optional and hold
    /// is true only for a literal JSON true.
    /// </summary>
    private static PosOrderItemAddCommand ParseCommand(ReadOnlyMemory<byte> canonicalPayload)
    {
        using var document = JsonDocument.Parse(canonicalPayload);
        var root = document.RootElement;
        var items = ImmutableArray.CreateBuilder<PosOrderItemAddLineCommand>();
        foreach (var item in root.GetProperty("items").EnumerateArray())
        {
            items.Add(new PosOrderItemAddLineCommand(
                item.GetProperty("orderItemSyncId").GetString()!,
                item.GetProperty("productStableSyncId").GetString()!,
                item.GetProperty("quantity").GetDecimal(),
                ReadNullableString(item.GetProperty("variantStableSyncId")),
                item.GetProperty("optionStableSyncIds").EnumerateArray()
                    .Select(value => value.GetString()!)
                    .ToImmutableArray(),
                ReadNullableString(item.GetProperty("notes")),
                ReadPositiveExtraCharge(item),
                item.TryGetProperty("hold", out var hold) && hold.ValueKind == JsonValueKind.True));
        }

        return new PosOrderItemAddCommand(
            root.GetProperty("orderSyncId").GetString()!,
            root.GetProperty("expectedOrderVersion").GetInt64(),
            items.ToImmutable());
    }

    /// <summary>
    /// Ties the parsed payload to the envelope so the kernel cannot evaluate a different order or
    /// version than the journal recorded.
    /// </summary>
    private static void RequireAggregateBinding(
        HybridEdgeTypedPosCommandV2 command,
        PosOrderItemAddCommand kernelCommand)
    {
        if (!string.Equals(command.AggregateId, kernelCommand.OrderStableSyncId, StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != kernelCommand.ExpectedOrderVersion)
        {
            throw new InvalidDataException("The command payload does not match its aggregate binding.");
        }
    }

    /// <summary>
    /// An absent extraCharge means 0. A present one must be a number greater than zero, at most
    /// 9999999999999999.99, and carry no more than two decimal places. For example, 12.5 passes,
    /// 12.345 fails because rounding gives 12.35, and 0 or null also fails.
    /// </summary>
    private static decimal ReadPositiveExtraCharge(JsonElement item)
    {
        if (!item.TryGetProperty("extraCharge", out var value))
        {
            return 0m;
        }

        if (value.ValueKind != JsonValueKind.Number
            || !value.TryGetDecimal(out var amount)
            || amount <= 0m
            || amount > 9999999999999999.99m
            || amount != decimal.Round(amount, 2, MidpointRounding.AwayFromZero))
        {
            throw new InvalidDataException("The item-add extra charge is not a canonical positive money value.");
        }

        return amount;
    }

    /// <summary>
    /// The floor snapshot must describe the command's order at exactly the expected version; a
    /// newer or older floor version throws.
    /// </summary>
    private static void RequireFloorBinding(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot floor)
    {
        if (!string.Equals(command.AggregateId, floor.OrderStableSyncId, StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != floor.Version)
        {
            throw new InvalidDataException("The exact floor generation does not match the command aggregate version.");
        }
    }

    /// <summary>
    /// JSON null maps to null, while a number or other non-string makes GetString throw
    /// InvalidOperationException, which the core method rewraps.
    /// </summary>
    private static string? ReadNullableString(JsonElement value)
        => value.ValueKind == JsonValueKind.Null ? null : value.GetString();

    /// <summary>
    /// Accepts exactly 64 characters drawn from 0-9 and a-f, so uppercase hex or a null value
    /// fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Carries the runtime result and the inputs used back to EvaluateExactCoreAsync; the catalog
    /// snapshot is not kept.
    /// </summary>
    private sealed record EvaluationMaterial(
        PosOrderItemAddResult Result,
        PosOrderItemAddCommand Command,
        PosBootstrapKernelSnapshot Bootstrap,
        PosOpenOrderSnapshot Floor,
        PosInventoryOrderLifecycleCatalogPayloadV2 InventoryCatalog);
}
