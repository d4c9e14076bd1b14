/*
 * Recomputes the pre-state and result hashes for an order item-quantity command by running the
 * shared kernel again over the exact bundle generations that the command pins. It can do this on
 * its own or inside a caller's SQLite transaction. Both public EvaluateAsync overloads go through
 * EvaluateExactAsync to EvaluateExactCoreAsync, which checks the contract fields, matches three or
 * five pins in a fixed order, and checks the signature and time window of the optional catalog and
 * ledger pair. EvaluateMaterialAsync then parses the payload, maps the snapshots, resolves the
 * current order and campaign state, and runs the runtime adapter. The listed parse and mapping
 * failures come out as one InvalidDataException.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>Recalculates the registered shared-kernel item-quantity transition from only the pinned immutable bundle generations.</summary>
internal sealed class HybridEdgePosOrderItemQuantityKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
      IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// The only contract version that RequireRegisteredCommand accepts; any other version is
    /// rejected before any bundle is read.
    /// </summary>
    private const int CommandContractVersion = 1;
    private const string AggregateType = "order";
    private const string RequiredCapability = "order-offline";

    /// <summary>
    /// Needed by every evaluation that gets past parsing and mapping; if it was null at
    /// construction, that evaluation throws InvalidEvidence.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver _currentOrderStateResolver;
    /// <summary>
    /// Only consulted when the command pins five bundles; with five pins and a null resolver,
    /// evaluation throws InvalidEvidence.
    /// </summary>
    private HybridEdgePosOrderCampaignCurrentStateResolverV2 _campaignStateResolver;
    /// <summary>
    /// Passed to AppliesSignedWindowEvidence along with the lease's parent branch authority; a true
    /// result drops the stale-until bound for the catalog and ledger pair.
    /// </summary>
    private HybridEdgeSimpleTrustPolicy _simpleTrust;

    /// <summary>
    /// Every dependency defaults to null, so a missing one only fails on the evaluation path that
    /// needs it.
    /// </summary>
    public HybridEdgePosOrderItemQuantityKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentKitchenOrderStateResolver currentOrderStateResolver = null,
        HybridEdgePosOrderCampaignCurrentStateResolverV2 campaignStateResolver = null,
        HybridEdgeSimpleTrustPolicy simpleTrust = null)
    {
        _campaignStateResolver = campaignStateResolver;
        _simpleTrust = simpleTrust;
        _currentOrderStateResolver = currentOrderStateResolver;
    }

    /// <inheritdoc />
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // Returns only the hash pair; the rest of the exact evaluation is dropped.
        return (await EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)).KernelEvidence;
    }

    /// <inheritdoc />
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // Same as the overload above, but reads through the caller's transaction;
        // EvaluateExactAsync rejects a null connection or a null transaction.
        return (await EvaluateExactAsync(connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)).KernelEvidence;
    }

    internal ValueTask<HybridEdgePosOrderItemQuantityExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // Passing null for both connection and transaction selects the resolvers'
        // non-transactional overloads downstream.
        return EvaluateExactCoreAsync(null, null, command, exactGenerations, offlineLeaseBinding, cancellationToken);
    }

    internal ValueTask<HybridEdgePosOrderItemQuantityExactEvaluationV2> EvaluateExactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // The core reads a null pair as non-transactional mode, so these checks stop a null
        // argument from silently switching modes.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        return EvaluateExactCoreAsync(connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken);
    }

    private async ValueTask<HybridEdgePosOrderItemQuantityExactEvaluationV2> EvaluateExactCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        // Connection and transaction must both be null or both be set, and the transaction must
        // belong to that same connection; for example, a connection with a null transaction
        // throws.
        if ((connection is null) != (transaction is null) || connection is not null && !ReferenceEquals(transaction.Connection, connection))
        {
            throw InvalidEvidence();
        }

        try
        {
            RequireRegisteredCommand(command);
            // Pins have a fixed order: index 0 is bootstrap, 1 is floor, 2 is inventory, and 3 and
            // 4 are catalog and discount ledger only when there are five pins.
            // RequireExactGeneration rejects any other count, so with three pins those two stay
            // null.
            var bootstrapGeneration = RequireExactGeneration(command, exactGenerations, "pos-bootstrap-v1", 0);
            var floorGeneration = RequireExactGeneration(command, exactGenerations, "pos-floor-v2", 1);
            var inventoryGeneration = RequireExactGeneration(command, exactGenerations, "pos-inventory-order-lifecycle-catalog-v2", 2);
            var catalogGeneration = command.BundlePins.Length == 5
                ? RequireExactGeneration(command, exactGenerations, "pos-catalog-v1", 3)
                : null;
            var ledgerGeneration = command.BundlePins.Length == 5
                ? RequireExactGeneration(command, exactGenerations, "pos-discount-ledger-v1", 4)
                : null;
            // Both depend on the same length check, so they are either both set or both null.
            if (catalogGeneration is not null && ledgerGeneration is not null)
            {
                // Only the optional catalog and ledger pair is checked for a verified envelope
                // signature here.
                if (!catalogGeneration.IsEnvelopeSignatureVerified || !ledgerGeneration.IsEnvelopeSignatureVerified)
                {
                    throw InvalidEvidence();
                }

                // When this is true, only the issued-at lower bound below is enforced.
                var simpleWindow = HybridEdgeSimpleTrustPolicy.AppliesSignedWindowEvidence(_simpleTrust, offlineLeaseBinding.ParentBranchAuthority);
                foreach (var generation in new[] { catalogGeneration, ledgerGeneration })
                {
                    // The window is half-open. With issue time 10:00 and stale-until 12:00, a
                    // command created at 12:00 fails unless simpleWindow is true, and one created
                    // at 09:59 always fails.
                    if (command.CreatedAtUtc < generation.IssuedAtUtc || (!simpleWindow && command.CreatedAtUtc >= generation.StaleUntilUtc))
                    {
                        // The exception gets both generations, not only the one that failed.
                        throw HybridEdgeArtifactTemporalException.Create(command.CreatedAtUtc, generation, [catalogGeneration, ledgerGeneration]);
                    }
                }
            }

            return await EvaluateMaterialAsync(
                connection,
                transaction,
                command,
                bootstrapGeneration,
                floorGeneration,
                inventoryGeneration,
                catalogGeneration,
                ledgerGeneration,
                cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unchanged so it is never reported as bad data.
            throw;
        }
        catch (InvalidDataException)
        {
            // Already carries a specific message, so it is rethrown as is rather than wrapped
            // again.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException or KeyNotFoundException or NotSupportedException or OverflowException or PosBootstrapKernelSnapshotMappingException or PosCatalogSnapshotMappingException or PosFloorOpenOrderSnapshotMappingException)
        {
            // Only the listed types are wrapped, with the original as the inner exception; any
            // other exception type propagates unchanged.
            throw new InvalidDataException("The item-quantity kernel evidence could not be recomputed from the exact pinned generations.", exception);
        }
    }

    private async ValueTask<HybridEdgePosOrderItemQuantityExactEvaluationV2> EvaluateMaterialAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration bootstrap,
        HybridEdgeCommandJournalV2ExactGeneration floor,
        HybridEdgeCommandJournalV2ExactGeneration inventory,
        HybridEdgeCommandJournalV2ExactGeneration catalog,
        HybridEdgeCommandJournalV2ExactGeneration ledger,
        CancellationToken cancellationToken)
    {
        // Starts empty so the finally block has something to zero even if getting the payload
        // throws.
        var commandPayload = Array.Empty<byte>();
        try
        {
            commandPayload = command.GetCanonicalPayloadJsonUtf8();
            // A byte array converts implicitly to ReadOnlyMemory for the parser.
            var kernelCommand = ParseCommand(commandPayload);
            // The payload's order id and expected version must equal the command envelope's
            // aggregate id and version.
            RequireAggregateBinding(command, kernelCommand);
            cancellationToken.ThrowIfCancellationRequested();

            // Mapped with the pin's digest and the command's business, user scope and role
            // version.
            var bootstrapSnapshot = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrap.CanonicalPayloadUtf8,
                bootstrap.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            cancellationToken.ThrowIfCancellationRequested();
            // Null when the floor generation has no open order with this id.
            var floorSnapshot = ResolveSignedFloorSnapshot(command, floor, kernelCommand.OrderStableSyncId);
            // Parsed and validated for the same command identity, with no branch. It is not passed
            // to the kernel, but it is returned with the evaluation.
            var inventoryCatalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
                inventory.CanonicalPayloadUtf8,
                command.BusinessId,
                null,
                command.NodeId,
                PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(command.NodeId, command.DeviceId),
                command.UserId,
                command.UserScopeSha256,
                command.RoleVersion);
            // Rejects a non-positive expected version even when the floor snapshot is null.
            RequireSignedFloorBinding(command, floorSnapshot);
            // InvalidEvidence is an InvalidDataException, so it passes through the core's catch
            // unwrapped.
            var currentOrderStateResolver = _currentOrderStateResolver
                ?? throw InvalidEvidence();
            // A null connection selects the non-transactional overload. Otherwise the state is
            // read through the caller's transaction with cloudOwnsUnprovenLineStock set to false.
            // The callback lets the resolver look up other orders in the same floor generation and
            // gets null instead of a mapping failure.
            var currentState = connection is null
                ? await currentOrderStateResolver.ResolveItemMutationCurrentStateAsync(
                    command.BusinessId,
                    command.NodeId,
                    kernelCommand.OrderStableSyncId,
                    kernelCommand.ExpectedOrderVersion,
                    floorSnapshot,
                    cancellationToken,
                    targetOrderStableSyncId => TryResolveSignedFloorSnapshot(command, floor, targetOrderStableSyncId))
                    .ConfigureAwait(false)
                : await currentOrderStateResolver.ResolveItemMutationCurrentStateAsync(
                    connection,
                    transaction,
                    command.BusinessId,
                    command.NodeId,
                    kernelCommand.OrderStableSyncId,
                    kernelCommand.ExpectedOrderVersion,
                    floorSnapshot,
                    cancellationToken,
                    cloudOwnsUnprovenLineStock: false,
                    targetOrderStableSyncId => TryResolveSignedFloorSnapshot(command, floor, targetOrderStableSyncId))
                    .ConfigureAwait(false);

            // Stays null with three pins, so the kernel runs without campaign repricing.
            PosOrderItemQuantityCampaignRepricingSnapshot campaignRepricing = null;
            if (catalog is not null && ledger is not null)
            {
                if (_campaignStateResolver is null)
                {
                    throw InvalidEvidence();
                }

                var catalogSnapshot = PosCatalogSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    catalog.CanonicalPayloadUtf8,
                    catalog.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
                // The ledger is validated against its own generation's issue time, not the command
                // time.
                var signedLedger = PosDiscountLedgerPayloadV1Validator.ParseAndValidate(
                    ledger.CanonicalPayloadUtf8,
                    command.BusinessId,
                    command.UserId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    ledger.IssuedAtUtc);
                // Uses command.AggregateId, which RequireAggregateBinding has already tied to the
                // payload's order id.
                var campaignState = connection is null
                    ? await _campaignStateResolver.ResolveQuantityAsync(
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateId,
                        kernelCommand.ExpectedOrderVersion,
                        floorSnapshot?.Order,
                        signedLedger,
                        cancellationToken,
                        catalogSnapshot)
                        .ConfigureAwait(false)
                    : await _campaignStateResolver.ResolveQuantityAsync(
                        connection,
                        transaction,
                        command.BusinessId,
                        command.NodeId,
                        command.AggregateId,
                        kernelCommand.ExpectedOrderVersion,
                        floorSnapshot?.Order,
                        signedLedger,
                        cancellationToken,
                        catalogSnapshot)
                        .ConfigureAwait(false);
                // The order resolver and the campaign resolver must have seen the same order
                // before their results are combined.
                HybridEdgePosOrderItemQuantityCampaignEvidenceV2.RequireSameOrder(currentState.Order, campaignState.Order);
                campaignRepricing = new PosOrderItemQuantityCampaignRepricingSnapshot(catalogSnapshot, campaignState.Ledger);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Branch is null. The snapshot versions and the floor digest come from the pins, not
            // from the mapped payloads.
            var result = PosOrderItemQuantityRuntimeAdapter.Execute(new PosOrderItemQuantityRuntimeRequest(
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
                currentState,
                campaignRepricing);
            // Only an Accepted disposition with two 64-character lowercase hex hashes counts as
            // evidence; a kernel rejection is reported as bad data here.
            if (result.Disposition != PosOrderItemQuantityDisposition.Accepted
                || !IsLowercaseSha256(result.PreStateSha256)
                || !IsLowercaseSha256(result.ResultSha256))
            {
                throw new InvalidDataException("The item-quantity kernel did not produce accepted canonical evidence.");
            }

            // Holds the full kernel result, the hash pair, and the inputs that produced them, for
            // callers that need more than the hashes.
            return new HybridEdgePosOrderItemQuantityExactEvaluationV2(
                result,
                new HybridEdgeCommandKernelEvidenceV2(result.PreStateSha256, result.ResultSha256),
                kernelCommand,
                bootstrapSnapshot,
                floorSnapshot,
                currentState,
                inventoryCatalog);
        }
        finally
        {
            // Clears the payload bytes after use, on both success and failure.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(commandPayload);
        }
    }

    /// <summary>
    /// Checks every fixed field of the contract, then requires the descriptor to be the same
    /// instance the registry holds; an equal but separate descriptor fails.
    /// </summary>
    private static void RequireRegisteredCommand(HybridEdgeTypedPosCommandV2 command)
    {
        if (!string.Equals(command.CommandType, "order.item-quantity-updated", StringComparison.Ordinal)
            || command.CommandContractVersion != CommandContractVersion
            || !string.Equals(command.EngineVersion, "pos-kernel-v8", StringComparison.Ordinal)
            || !string.Equals(command.AggregateType, AggregateType, StringComparison.Ordinal)
            || !string.Equals(command.RequiredCapability, RequiredCapability, StringComparison.Ordinal)
            || !string.Equals(command.RequiredPermission, "CanCreateNewOrder", StringComparison.Ordinal)
            || !string.Equals(command.Descriptor.IncreaseRequiredPermission, "CanCreateNewOrder", StringComparison.Ordinal)
            || !string.Equals(command.Descriptor.DecreaseRequiredPermission, "CanCancelOrder", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The command is not the registered order.item-quantity-updated shared-kernel contract.");
        }

        var registered = HybridEdgePosCommandRegistryV2.Require(command.CommandType, command.CommandContractVersion, command.EngineVersion);
        if (!ReferenceEquals(registered, command.Descriptor))
        {
            throw new InvalidDataException("The command descriptor is not the registered item-quantity descriptor.");
        }
    }

    private static HybridEdgeCommandJournalV2ExactGeneration RequireExactGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        string bundleType,
        int pinIndex)
    {
        // Runs again for each pin. The pin count must be 3 or 5 and must equal the number of
        // generations.
        if (command.BundlePins.IsDefaultOrEmpty || (command.BundlePins.Length != 3 && command.BundlePins.Length != 5)
            || exactGenerations.Generations.Length != command.BundlePins.Length
            || pinIndex < 0 || pinIndex >= command.BundlePins.Length)
        {
            throw new InvalidDataException("The item-quantity command does not contain its exact kernel bundle pins.");
        }

        var pin = command.BundlePins[pinIndex];
        // The type at each index must match, so a floor pin at index 0, for example, fails.
        if (!string.Equals(pin.BundleType, bundleType, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The item-quantity bundle pin order does not match the registered kernel contract.");
        }

        // The generation is looked up by bundle type, and its pin must equal the command's pin at
        // that index.
        var exactGeneration = exactGenerations.Require(bundleType);
        if (!Equals(exactGeneration.Pin, pin))
        {
            throw new InvalidDataException("An exact item-quantity bundle generation does not match the command pin.");
        }

        return exactGeneration;
    }

    /// <summary>
    /// Expects a root with orderSyncId, expectedOrderVersion and an items array whose entries have
    /// orderItemSyncId and quantity. A missing property throws KeyNotFoundException, which the
    /// caller wraps. An empty items array gives an empty line list.
    /// </summary>
    private static PosOrderItemQuantityCommand ParseCommand(ReadOnlyMemory<byte> canonicalPayload)
    {
        using var document = JsonDocument.Parse(canonicalPayload);
        var root = document.RootElement;
        var itemsBuilder = ImmutableArray.CreateBuilder<PosOrderItemQuantityLineCommand>();
        foreach (var item in root.GetProperty("items").EnumerateArray())
        {
            itemsBuilder.Add(new PosOrderItemQuantityLineCommand(
                item.GetProperty("orderItemSyncId").GetString(),
                item.GetProperty("quantity").GetDecimal()));
        }

        return new PosOrderItemQuantityCommand(
            root.GetProperty("orderSyncId").GetString(),
            root.GetProperty("expectedOrderVersion").GetInt64(),
            itemsBuilder.ToImmutable());
    }

    private static void RequireAggregateBinding(HybridEdgeTypedPosCommandV2 command, PosOrderItemQuantityCommand kernelCommand)
    {
        // The envelope version is nullable, so a null there never equals the parsed long and is
        // rejected.
        if (!string.Equals(command.AggregateId, kernelCommand.OrderStableSyncId, StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != kernelCommand.ExpectedOrderVersion)
        {
            throw new InvalidDataException("The item-quantity payload does not match its aggregate binding.");
        }
    }

    /// <summary>
    /// Used as the resolver callback; the listed failures become null, meaning no order.
    /// Cancellation and other exception types still propagate.
    /// </summary>
    private static PosOrderItemCancelSnapshot TryResolveSignedFloorSnapshot(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration floor,
        string orderStableSyncId)
    {
        try
        {
            return ResolveSignedFloorSnapshot(command, floor, orderStableSyncId);
        }
        catch (Exception exception) when (exception is PosFloorOpenOrderSnapshotMappingException or InvalidDataException or JsonException or ArgumentException or InvalidOperationException or NotSupportedException or OverflowException)
        {
            return null;
        }
    }

    private static PosOrderItemCancelSnapshot ResolveSignedFloorSnapshot(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration floor,
        string targetOrderStableSyncId)
    {
        // The floor payload is parsed again on every call, including each callback lookup.
        var validatedFloor = PosFloorPayloadV2Validator.ParseAndValidate(
            floor.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        if (validatedFloor.OrderDetails.State != PosBundleSectionStateV1.Available || validatedFloor.OrderDetails.Data is null)
        {
            throw new InvalidDataException("The exact floor-v2 order section is unavailable.");
        }

        // Taking two is enough to detect a duplicate without scanning every open order.
        var matchingTargets = validatedFloor.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(order.SyncId, targetOrderStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matchingTargets.Length > 1)
        {
            throw new InvalidDataException("The exact floor-v2 generation contains duplicate target orders.");
        }

        // A missing target order is not an error; the caller receives null.
        if (matchingTargets.Length == 0)
        {
            return null;
        }
        // The full item-cancel snapshot is mapped for the target id using the pin's digest.
        return PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(
            floor.CanonicalPayloadUtf8,
            floor.Pin.PayloadSha256,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion,
            targetOrderStableSyncId);
    }

    private static void RequireSignedFloorBinding(HybridEdgeTypedPosCommandV2 command, PosOrderItemCancelSnapshot floor)
    {
        // A null version becomes 0 and is rejected just below.
        var expectedVersion = command.ExpectedAggregateVersion ?? 0L;
        if (expectedVersion <= 0)
        {
            throw new InvalidDataException("The item-quantity aggregate version is invalid.");
        }

        // With no floor snapshot, nothing more can be checked.
        if (floor is null)
        {
            return;
        }

        // The signed floor order may equal or trail the expected version but never exceed it. For
        // example, with expected version 7, floor version 5 passes and floor version 8 fails. The
        // snapshot hash and the order's hash must also agree.
        if (floor.Order is null
            || !string.Equals(command.AggregateId, floor.Order.OrderStableSyncId, StringComparison.Ordinal)
            || floor.Order.Version <= 0
            || floor.Order.Version > expectedVersion
            || !string.Equals(floor.SnapshotHash, floor.Order.SnapshotHash, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The exact floor-v2 generation is not a valid item-quantity signed base.");
        }
    }

    private static bool IsLowercaseSha256(string value)
    {
        // Rejects uppercase hex. A null value gives false through the null-conditional length
        // check.
        return value?.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Shared by the connection-pairing check and by missing resolvers.
    /// </summary>
    private static InvalidDataException InvalidEvidence()
    {
        return new InvalidDataException("The item-quantity transaction-bound kernel evidence is unavailable.");
    }
}
