/*
 * Recomputes the kernel evidence for an "order.item-cancelled" POS command from the three bundle
 * generations pinned on the command, optionally inside a caller's SQLite transaction. Both public
 * EvaluateAsync overloads and both internal EvaluateExactAsync overloads funnel into
 * EvaluateExactCoreAsync. That method checks the command contract and pin order, then hands the
 * three generations to EvaluateMaterialAsync. EvaluateMaterialAsync parses the payload, maps the
 * bootstrap, floor and inventory generations, and resolves the current order state through the
 * injected resolver. It then runs the shared item-cancel kernel and accepts only an Accepted
 * disposition with two well-formed hashes. Listed parsing and mapping failures inside that path
 * are rethrown as InvalidDataException, while cancellation passes through.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
namespace DraviLin.Bridge.Services;

/// <summary>
/// Implements both the plain and the transactional evaluator interfaces, so one instance serves
/// journal callers with or without an open SQLite transaction.
/// </summary>
internal sealed class HybridEdgePosOrderItemCancelKernelEvidenceEvaluatorV2 :
    IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
    IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Must equal the command's CommandContractVersion, or RequireRegisteredCommand rejects the
    /// command.
    /// </summary>
    private const int CommandContractVersion = 1;
    private const string AggregateType = "order";
    private const string RequiredCapability = "order-offline";
    /// <summary>
    /// Optional at construction, but EvaluateMaterialAsync throws InvalidEvidence when it is null,
    /// after the payload and all three generations have already been parsed.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver? _currentOrderStateResolver;

    public HybridEdgePosOrderItemCancelKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver = null)
    {
        _currentOrderStateResolver = currentOrderStateResolver;
    }

    /// <summary>
    /// Runs the full exact evaluation without a database transaction and keeps only the pre-state
    /// and result hashes.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var result = await EvaluateExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false);
        return result.KernelEvidence;
    }

    /// <summary>
    /// Transactional variant; the connection and transaction are passed through to the
    /// current-order-state resolver.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var result = await EvaluateExactAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false);
        return result.KernelEvidence;
    }

    /// <summary>
    /// Returns the full evaluation, including the kernel result and mapped snapshots, for callers
    /// inside this assembly that need more than the two hashes.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderItemCancelExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        EvaluateExactCoreAsync(null, null, command, exactGenerations, offlineLeaseBinding, cancellationToken);

    internal ValueTask<HybridEdgePosOrderItemCancelExactEvaluationV2> EvaluateExactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // These null checks are needed here because the core method accepts a null connection and
        // transaction as the non-transactional case.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        return EvaluateExactCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }

    private async ValueTask<HybridEdgePosOrderItemCancelExactEvaluationV2> EvaluateExactCoreAsync(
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
        // The connection and transaction must be both null or both set, and the transaction must
        // belong to that exact connection. This check sits outside the try, so its
        // InvalidDataException is not rewrapped.
        if ((connection is null) != (transaction is null)
            || (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw InvalidEvidence();
        }

        try
        {
            // Contract checks run before any payload is read, so a foreign command never reaches
            // the parsers.
            RequireRegisteredCommand(command);
            // The pins have a fixed order: bootstrap at index 0, floor at 1 and inventory at 2.
            var bootstrap = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-bootstrap-v1",
                0);
            var floor = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-floor-v2",
                1);
            var inventory = RequireExactGeneration(
                command,
                exactGenerations,
                "pos-inventory-order-lifecycle-catalog-v2",
                2);
            return await EvaluateMaterialAsync(
                connection,
                transaction,
                command,
                bootstrap,
                floor,
                inventory,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is, so callers can tell it apart from bad evidence.
            throw;
        }
        catch (InvalidDataException)
        {
            // Exceptions already shaped as InvalidDataException, such as those from the Require
            // helpers, pass through unchanged.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException
            or JsonException
            or KeyNotFoundException
            or NotSupportedException
            or OverflowException
            or DraviLin.PosKernel.EdgeAdapter.PosBootstrapKernelSnapshotMappingException
            or DraviLin.PosKernel.EdgeAdapter.PosFloorOpenOrderSnapshotMappingException)
        {
            // The listed runtime, JSON and mapping failures become a single InvalidDataException
            // with the cause kept as the inner exception; other exception types are not caught
            // here.
            throw new InvalidDataException(
                "The item-cancel kernel evidence could not be recomputed from the exact pinned generations.",
                exception);
        }
    }

    private async ValueTask<HybridEdgePosOrderItemCancelExactEvaluationV2> EvaluateMaterialAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration bootstrap,
        HybridEdgeCommandJournalV2ExactGeneration floor,
        HybridEdgeCommandJournalV2ExactGeneration inventory,
        CancellationToken cancellationToken)
    {
        // Starts as an empty array so the finally block can always zero it, even when reading the
        // payload throws.
        var source = Array.Empty<byte>();
        try
        {
            source = command.GetCanonicalPayloadJsonUtf8();
            var kernelCommand = ParseCommand(source);
            // Binds the parsed order id and version to the command envelope before any bundle is
            // mapped.
            RequireAggregateBinding(command, kernelCommand);
            cancellationToken.ThrowIfCancellationRequested();
            // The pinned payload digest is passed in as the trusted digest, together with the
            // command's business, user scope and role version.
            var bootstrapSnapshot = DraviLin.PosKernel.EdgeAdapter.PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrap.CanonicalPayloadUtf8,
                bootstrap.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            cancellationToken.ThrowIfCancellationRequested();
            // The result is null when the floor generation has no open order with this id;
            // RequireSignedFloorBinding allows that case.
            var floorSnapshot = ResolveSignedFloorSnapshot(command, floor, kernelCommand.OrderStableSyncId);

            // The inventory catalog is validated against the command's node, device, user, scope
            // and role; branch is not checked. It is only carried into the result and is not given
            // to the kernel.
            var inventoryCatalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
                inventory.CanonicalPayloadUtf8,
                command.BusinessId,
                expectedBranchId: null,
                expectedNodeId: command.NodeId,
                expectedDeviceStableSyncId: PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(
                    command.NodeId,
                    command.DeviceId),
                expectedUserStableSyncId: command.UserId,
                expectedUserScopeSha256: command.UserScopeSha256,
                expectedRoleVersion: command.RoleVersion);
            RequireSignedFloorBinding(command, floorSnapshot);
            var resolver = _currentOrderStateResolver
                ?? throw InvalidEvidence();
            // The transactional overload also passes cloudOwnsUnprovenLineStock as false. In both
            // overloads, the callback lets the resolver look up other orders in the same floor
            // generation, and it gets null instead of an exception when a lookup fails.
            var current = connection is null
                ? await resolver.ResolveItemMutationCurrentStateAsync(
                    command.BusinessId,
                    command.NodeId,
                    kernelCommand.OrderStableSyncId,
                    kernelCommand.ExpectedOrderVersion,
                    floorSnapshot,
                    cancellationToken,
                    orderStableSyncId => TryResolveSignedFloorSnapshot(
                        command,
                        floor,
                        orderStableSyncId)).ConfigureAwait(false)
                : await resolver.ResolveItemMutationCurrentStateAsync(
                    connection,
                    transaction!,
                    command.BusinessId,
                    command.NodeId,
                    kernelCommand.OrderStableSyncId,
                    kernelCommand.ExpectedOrderVersion,
                    floorSnapshot,
                    cancellationToken,
                    cloudOwnsUnprovenLineStock: false,
                    orderStableSyncId => TryResolveSignedFloorSnapshot(
                        command,
                        floor,
                        orderStableSyncId)).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();
            // The request carries both pinned snapshot versions, and the floor payload digest is
            // passed separately alongside the resolved current state.
            var result = DraviLin.PosKernel.EdgeAdapter.PosOrderItemCancelRuntimeAdapter.Execute(
                new DraviLin.PosKernel.EdgeAdapter.PosOrderItemCancelRuntimeRequest(
                    command.BusinessId,
                    BranchId: null,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    bootstrap.Pin.SnapshotVersion,
                    floor.Pin.SnapshotVersion,
                    command.OperationId,
                    command.IdempotencyKey,
                    command.CreatedAtUtc,
                    kernelCommand),
                bootstrapSnapshot,
                floor.Pin.PayloadSha256,
                current);
            // Evidence is produced only for an Accepted disposition whose two hashes are 64
            // lowercase hex characters; any other outcome is an error here, not a rejection
            // result.
            if (result.Disposition
                    != DraviLin.PosKernel.PosOrderItemCancelDisposition.Accepted
                || !IsLowercaseSha256(result.PreStateSha256)
                || !IsLowercaseSha256(result.ResultSha256))
            {
                throw new InvalidDataException(
                    "The item-cancel kernel did not produce accepted canonical evidence.");
            }

            var kernelEvidence = new HybridEdgeCommandKernelEvidenceV2(
                result.PreStateSha256,
                result.ResultSha256);
            // Returns every intermediate input so an exact caller can reuse them without
            // re-parsing.
            return new HybridEdgePosOrderItemCancelExactEvaluationV2(
                result,
                kernelEvidence,
                kernelCommand,
                bootstrapSnapshot,
                floorSnapshot,
                current,
                inventoryCatalog);
        }
        finally
        {
            // Clears the array held in source on both success and failure paths.
            CryptographicOperations.ZeroMemory(source);
        }
    }

    /// <summary>
    /// Six envelope fields must match exactly with ordinal comparison. The registry descriptor must
    /// then be the same instance as the command's own descriptor, not just an equal one.
    /// </summary>
    private static void RequireRegisteredCommand(HybridEdgeTypedPosCommandV2 command)
    {
        if (!string.Equals(
                command.CommandType,
                "order.item-cancelled",
                StringComparison.Ordinal)
            || command.CommandContractVersion
                != CommandContractVersion
            || !string.Equals(
                command.EngineVersion,
                "pos-kernel-v7",
                StringComparison.Ordinal)
            || !string.Equals(
                command.AggregateType,
                AggregateType,
                StringComparison.Ordinal)
            || !string.Equals(
                command.RequiredCapability,
                RequiredCapability,
                StringComparison.Ordinal)
            || !string.Equals(
                command.RequiredPermission,
                "CanCancelOrder",
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The command is not the registered order.item-cancelled shared-kernel contract.");
        }

        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            command.CommandType,
            command.CommandContractVersion,
            command.EngineVersion);
        if (!ReferenceEquals(descriptor, command.Descriptor))
        {
            throw new InvalidDataException(
                "The command descriptor is not the registered item-cancel descriptor.");
        }
    }

    /// <summary>
    /// Requires exactly three pins and three generations. The pin at pinIndex must name bundleType,
    /// and the generation stored under that type must have an equal pin. For example, a floor pin
    /// found at index 2 fails the type check even if both lists hold all three bundles.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireExactGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        string bundleType,
        int pinIndex)
    {
        if (command.BundlePins.IsDefaultOrEmpty
            || command.BundlePins.Length != 3
            || exactGenerations.Generations.Length != 3
            || pinIndex < 0
            || pinIndex >= command.BundlePins.Length)
        {
            throw new InvalidDataException(
                "The item-cancel command does not contain its exact three kernel bundle pins.");
        }

        var pin = command.BundlePins[pinIndex];
        if (!string.Equals(
            pin.BundleType,
            bundleType,
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The item-cancel bundle pin order does not match the registered kernel contract.");
        }

        var generation = exactGenerations.Require(bundleType);
        if (!Equals(generation.Pin, pin))
        {
            throw new InvalidDataException(
                "An exact item-cancel bundle generation does not match the command pin.");
        }

        return generation;
    }

    /// <summary>
    /// Requires orderSyncId, expectedOrderVersion and an items array, and each item needs
    /// orderItemSyncId, cancelledQuantity, reason and notes. A missing property makes GetProperty
    /// throw KeyNotFoundException, which EvaluateExactCoreAsync wraps.
    /// </summary>
    private static DraviLin.PosKernel.PosOrderItemCancelCommand ParseCommand(
        ReadOnlyMemory<byte> canonicalPayload)
    {
        using var document = JsonDocument.Parse(canonicalPayload);
        var root = document.RootElement;
        var items = ImmutableArray.CreateBuilder<
            DraviLin.PosKernel.PosOrderItemCancelLineCommand>();
        foreach (var item in root.GetProperty("items").EnumerateArray())
        {
            items.Add(new DraviLin.PosKernel.PosOrderItemCancelLineCommand(
                item.GetProperty("orderItemSyncId").GetString()!,
                item.GetProperty("cancelledQuantity").GetDecimal(),
                item.GetProperty("reason").GetString()!,
                ReadNullableString(item.GetProperty("notes"))));
        }

        // fullOrderCancellation is optional and counts only when it is the JSON literal true;
        // absent, false or any other kind gives false.
        return new DraviLin.PosKernel.PosOrderItemCancelCommand(
            root.GetProperty("orderSyncId").GetString()!,
            root.GetProperty("expectedOrderVersion").GetInt64(),
            items.ToImmutable(),
            root.TryGetProperty("fullOrderCancellation", out var fullOrder)
            && fullOrder.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// A null ExpectedAggregateVersion never equals the parsed long, so a command without a version
    /// also fails here.
    /// </summary>
    private static void RequireAggregateBinding(
        HybridEdgeTypedPosCommandV2 command,
        DraviLin.PosKernel.PosOrderItemCancelCommand kernelCommand)
    {
        if (!string.Equals(
                command.AggregateId,
                kernelCommand.OrderStableSyncId,
                StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != kernelCommand.ExpectedOrderVersion)
        {
            throw new InvalidDataException(
                "The item-cancel payload does not match its aggregate binding.");
        }
    }

    /// <summary>
    /// Turns the listed floor lookup failures into null, so the resolver callback cannot abort
    /// evaluation by throwing those types.
    /// </summary>
    private static DraviLin.PosKernel.PosOrderItemCancelSnapshot?
        TryResolveSignedFloorSnapshot(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGeneration floor,
            string orderStableSyncId)
    {
        try
        {
            return ResolveSignedFloorSnapshot(command, floor, orderStableSyncId);
        }
        catch (Exception exception) when (
            exception is DraviLin.PosKernel.EdgeAdapter.PosFloorOpenOrderSnapshotMappingException
                or InvalidDataException
                or JsonException
                or ArgumentException
                or InvalidOperationException
                or NotSupportedException
                or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Re-validates the whole floor payload on each call, then maps only the target order. It
    /// returns null when the order is absent, and throws if the order section is unavailable or the
    /// id appears more than once.
    /// </summary>
    private static DraviLin.PosKernel.PosOrderItemCancelSnapshot?
        ResolveSignedFloorSnapshot(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGeneration floor,
            string targetOrderStableSyncId)
    {
        var validated = PosFloorPayloadV2Validator.ParseAndValidate(
            floor.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        if (validated.OrderDetails.State != PosBundleSectionStateV1.Available
            || validated.OrderDetails.Data is null)
        {
            throw new InvalidDataException(
                "The exact floor-v2 order section is unavailable.");
        }

        // Take(2) is enough to tell zero, one and duplicate matches apart without collecting every
        // open order.
        var matchingOrders = validated.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(
                order.SyncId,
                targetOrderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matchingOrders.Length > 1)
        {
            throw new InvalidDataException(
                "The exact floor-v2 generation contains duplicate target orders.");
        }

        return matchingOrders.Length == 0
            ? null
            : DraviLin.PosKernel.EdgeAdapter.PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(
                floor.CanonicalPayloadUtf8,
                floor.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion,
                targetOrderStableSyncId);
    }

    /// <summary>
    /// The envelope version must be positive even when there is no floor order. If the floor order
    /// is present, its id must match the aggregate id, its version must lie in 1..expected, and its
    /// snapshot hash must agree with the order's own hash. For example, with expected 5, floor
    /// version 3 passes and 6 fails.
    /// </summary>
    private static void RequireSignedFloorBinding(
        HybridEdgeTypedPosCommandV2 command,
        DraviLin.PosKernel.PosOrderItemCancelSnapshot? floor)
    {
        if (command.ExpectedAggregateVersion is not { } expectedAggregateVersion
            || expectedAggregateVersion <= 0)
        {
            throw new InvalidDataException(
                "The item-cancel aggregate version is invalid.");
        }

        if (floor is null)
        {
            return;
        }

        if (floor.Order is null
            || !string.Equals(
                command.AggregateId,
                floor.Order.OrderStableSyncId,
                StringComparison.Ordinal)
            || floor.Order.Version <= 0
            || floor.Order.Version > expectedAggregateVersion
            || !string.Equals(
                floor.SnapshotHash,
                floor.Order.SnapshotHash,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The exact floor-v2 generation is not a valid item-cancel signed base.");
        }
    }

    /// <summary>
    /// Only JSON null maps to null; a number or other non-string kind makes GetString throw
    /// InvalidOperationException, which is wrapped upstream.
    /// </summary>
    private static string? ReadNullableString(JsonElement value) =>
        value.ValueKind == JsonValueKind.Null ? null : value.GetString();

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f; a null value, a 63-character value or any
    /// uppercase 'A' fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 }
        && value.All(character => character is >= '0' and <= '9'
            or >= 'a' and <= 'f');

    /// <summary>
    /// Used for a missing resolver and for a mismatched connection and transaction pair.
    /// </summary>
    private static InvalidDataException InvalidEvidence() =>
        new("The item-cancel transaction-bound kernel evidence is unavailable.");
}
