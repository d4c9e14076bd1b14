/*
 * Checks an order.created V2 command against its pinned bundle generations and runs it through the
 * POS order-create kernel to produce kernel evidence. EvaluateAsync delegates to
 * EvaluateExactAsync. That method validates the command descriptor, counts and matches the pinned
 * generations by fixed position, and checks the command time against the generations' windows
 * before calling Evaluate. Evaluate parses the payload again, maps the bootstrap and catalog
 * snapshots, and validates the customer, floor and inventory evidence. It then executes the kernel
 * and requires lowercase SHA-256 hashes in its result. Rejections surface as InvalidDataException,
 * and a listed set of parsing and mapping exceptions is wrapped into one.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Carries the kernel result together with its evidence hashes, the mapped bootstrap snapshot and
/// the validated inventory catalog, so callers of EvaluateExactAsync get more than the evidence
/// hashes that EvaluateAsync returns.
/// </summary>
internal sealed record HybridEdgePosOrderCreateExactEvaluationV2(
    PosOrderCreateResult KernelResult,
    HybridEdgeCommandKernelEvidenceV2 KernelEvidence,
    PosBootstrapKernelSnapshot Bootstrap,
    PosInventoryOrderLifecycleCatalogPayloadV2 InventoryCatalog);

internal sealed class HybridEdgePosOrderCreateKernelEvidenceEvaluatorV2 :
    IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Passed with the lease's parent branch authority to AppliesSignedWindowEvidence, which
    /// decides which temporal rule IsTemporallyAuthorizedAt applies.
    /// </summary>
    private readonly HybridEdgeSimpleTrustPolicy simpleTrust;

    public HybridEdgePosOrderCreateKernelEvidenceEvaluatorV2(
        HybridEdgeSimpleTrustPolicy? simpleTrust = null)
    {
        this.simpleTrust = simpleTrust;
    }

    /// <summary>
    /// Interface entry point: it keeps only the two evidence hashes and drops the kernel result,
    /// snapshot and catalog.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => (await EvaluateExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false)).KernelEvidence;

    /// <summary>
    /// Generations are matched to pins by position: bootstrap 0, catalog 1, identity settings 2,
    /// inventory 3, then customer and floor in the optional slots. All work runs synchronously, and
    /// the result is wrapped in a completed ValueTask.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderCreateExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The descriptor is checked before the payload is parsed, so only the registered
            // contract reaches the parser.
            RequireCommand(command);
            // The order is read first because its customer and order type decide how many
            // generations are expected and where the optional ones sit.
            var order = ReadOrder(command);
            RequireExactGenerationCount(command, exactGenerations, order);
            var bootstrap = RequireGeneration(command, exactGenerations, "pos-bootstrap-v1", 0);
            var catalog = RequireGeneration(command, exactGenerations, "pos-catalog-v1", 1);
            // The identity settings generation is only matched against its pin; its payload is not
            // used further.
            RequireGeneration(command, exactGenerations, "pos-identity-settings-read-v1", 2);
            var inventory = RequireGeneration(
                command,
                exactGenerations,
                "pos-inventory-order-lifecycle-catalog-v2",
                3);
            // For a DineIn order with a customer, customers is index 4 and floor is index 5;
            // without a customer, floor moves to index 4.
            var customers = order.CustomerStableSyncId is null
                ? null
                : RequireGeneration(command, exactGenerations, "pos-customer-read-v1", 4);
            var floor = string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal)
                ? RequireGeneration(command, exactGenerations, "pos-floor-v3", customers is null ? 4 : 5)
                : null;
            // The command timestamp must fall inside the window that all pinned generations allow;
            // the trust policy decides whether only the lower bound applies.
            if (!IsTemporallyAuthorizedAt(
                command.CreatedAtUtc,
                exactGenerations.Generations,
                HybridEdgeSimpleTrustPolicy.AppliesSignedWindowEvidence(
                    simpleTrust,
                    offlineLeaseBinding.ParentBranchAuthority)))
            {
                throw new InvalidDataException(
                    "The order-create command is outside the exact pinned bundle temporal intersection.");
            }

            return ValueTask.FromResult(Evaluate(
                command,
                bootstrap,
                catalog,
                inventory,
                customers,
                floor,
                cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unchanged instead of becoming a data error.
            throw;
        }
        catch (InvalidDataException)
        {
            // Rejections that are already InvalidDataException keep their specific message.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidOperationException or
            JsonException or
            KeyNotFoundException or
            NotSupportedException or
            OverflowException or
            PosBootstrapKernelSnapshotMappingException or
            PosCatalogSnapshotMappingException)
        {
            throw new InvalidDataException(
                "The exact order-create V2 kernel evidence is invalid.",
                exception);
        }
    }

    /// <summary>
    /// Runs after the pins and time window are accepted, and builds the evidence from the kernel's
    /// accepted result.
    /// </summary>
    private static HybridEdgePosOrderCreateExactEvaluationV2 Evaluate(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration bootstrap,
        HybridEdgeCommandJournalV2ExactGeneration catalog,
        HybridEdgeCommandJournalV2ExactGeneration inventory,
        HybridEdgeCommandJournalV2ExactGeneration? customers,
        HybridEdgeCommandJournalV2ExactGeneration? floor,
        CancellationToken cancellationToken)
    {
        // Starts as an empty array so the finally block can always zero it, even if reading the
        // payload throws.
        var commandPayload = Array.Empty<byte>();
        try
        {
            commandPayload = command.GetCanonicalPayloadJsonUtf8();
            // The payload is parsed a second time here, from a fresh copy that the finally block
            // zeroes.
            var payload = HybridEdgePosOrderCreatePayloadV2.Parse(commandPayload);
            // The payload's order id must equal the aggregate id, and the expected version must be
            // 0 because this command creates the aggregate. The pinned bundle types must also be
            // exactly those this order needs.
            if (!string.Equals(payload.OrderSyncId, command.AggregateId, StringComparison.Ordinal) ||
                command.ExpectedAggregateVersion != 0 ||
                !HybridEdgePosOrderCreateReleasePayloadAdmissionV1.HasExactBundleTypes(
                    command.BundlePins,
                    payload.Order))
            {
                throw new InvalidDataException("The order-create aggregate binding is invalid.");
            }

            // Both snapshots are mapped against the pin's payload digest and the command's
            // business, user scope and role version.
            var snapshot = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrap.CanonicalPayloadUtf8,
                bootstrap.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            // Cancellation is checked between the two snapshot mappings.
            cancellationToken.ThrowIfCancellationRequested();
            var catalogSnapshot = PosCatalogSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                catalog.CanonicalPayloadUtf8,
                catalog.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            // Customer and floor evidence are checked against the payload parsed here, not against
            // the order read earlier.
            ValidateCustomerBundle(command, payload.Order.CustomerStableSyncId, customers);
            ValidateDineInFloor(command, payload.Order, floor);
            // The inventory catalog is validated with no branch, and with a device identity
            // normalized from the node and device ids.
            var inventoryCatalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
                inventory.CanonicalPayloadUtf8,
                command.BusinessId,
                null,
                command.NodeId,
                PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(
                    command.NodeId,
                    command.DeviceId),
                command.UserId,
                command.UserScopeSha256,
                command.RoleVersion);
            // BranchId is null, as RequireCommand demands, and the snapshot versions come from the
            // pins rather than from the mapped snapshots.
            var kernelResult = PosOrderCreateRuntimeAdapter.Execute(
                new PosOrderCreateRuntimeRequest(
                    command.BusinessId,
                    BranchId: null,
                    NodeId: command.NodeId,
                    DeviceId: command.DeviceId,
                    UserId: command.UserId,
                    UserScopeSha256: command.UserScopeSha256,
                    RoleVersion: command.RoleVersion,
                    BootstrapSnapshotVersion: bootstrap.Pin.SnapshotVersion,
                    CatalogSnapshotVersion: catalog.Pin.SnapshotVersion,
                    OperationId: command.OperationId,
                    IdempotencyKey: command.IdempotencyKey,
                    CreatedAtUtc: command.CreatedAtUtc,
                    Command: ToKernelCommand(payload.Order)),
                snapshot,
                catalogSnapshot);
            // Acceptance alone is not enough: both result hashes must also be well-formed
            // lowercase SHA-256 hex.
            if (!kernelResult.Accepted ||
                !IsSha256(kernelResult.CanonicalPayloadHash) ||
                !IsSha256(kernelResult.DeterministicResultHash))
            {
                throw new InvalidDataException(
                    "The order-create V2 kernel did not accept the command.");
            }

            return new HybridEdgePosOrderCreateExactEvaluationV2(
                kernelResult,
                new HybridEdgeCommandKernelEvidenceV2(
                    kernelResult.CanonicalPayloadHash,
                    kernelResult.DeterministicResultHash),
                snapshot,
                inventoryCatalog);
        }
        finally
        {
            // Wipes the command's payload bytes whether evaluation succeeds or throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(commandPayload);
        }
    }

    /// <summary>
    /// Copies the order body into the kernel command field by field, keeping item order and
    /// materializing the items into an immutable array.
    /// </summary>
    internal static PosOrderCreateCommand ToKernelCommand(
        HybridEdgePosOrderCreateBodyV1 order)
        => new(
            order.OrderType,
            order.TableStableSyncId,
            order.Items.Select(item => new PosOrderItemCreateCommand(
                item.ProductStableSyncId,
                item.Quantity,
                item.VariantStableSyncId,
                item.OptionStableSyncIds,
                item.ExtraCharge,
                item.Notes,
                item.MenuStableSyncId,
                item.MenuInstance,
                item.MenuItemSyncId,
                item.MenuItemInstanceIndex,
                item.MenuItemSelectionType,
                item.MenuChoiceGroupName,
                item.Hold)).ToImmutableArray(),
            order.AppliedCampaignStableSyncIds,
            order.CustomerStableSyncId,
            order.Notes,
            order.TakeAwayDisplayName,
            ToDelivery(order.Delivery),
            order.RequestedInitialPreparationStatus,
            order.ScheduledForUtc);

    /// <summary>
    /// An order without delivery details yields a null delivery command.
    /// </summary>
    private static PosOrderDeliveryCreateCommand? ToDelivery(
        HybridEdgePosOrderDeliveryContextV1? delivery)
        => delivery is null
            ? null
            : new PosOrderDeliveryCreateCommand(
                delivery.AddressLine1,
                delivery.AddressLine2,
                delivery.District,
                delivery.City,
                delivery.PostalCode,
                delivery.DeliveryNotes,
                delivery.EstimatedDeliveryMinutes,
                delivery.PaymentMethod);

    private static void RequireCommand(HybridEdgeTypedPosCommandV2 command)
    {
        // The descriptor must be the very instance the registry returns for order.created version
        // 2, not merely an equal one, and the command must carry no branch.
        if (!ReferenceEquals(
                HybridEdgePosCommandRegistryV2.Require(
                    "order.created",
                    2,
                    "pos-kernel-v12"),
                command.Descriptor) ||
            command.BranchId is not null)
        {
            throw new InvalidDataException(
                "The command is not the registered order.created V2 contract.");
        }
    }

    /// <summary>
    /// The parsed order is returned while the raw payload buffer is zeroed afterwards, whether
    /// parsing succeeds or throws.
    /// </summary>
    private static HybridEdgePosOrderCreateBodyV1 ReadOrder(
        HybridEdgeTypedPosCommandV2 command)
    {
        var payload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            return HybridEdgePosOrderCreatePayloadV2.Parse(payload).Order;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static void RequireExactGenerationCount(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgePosOrderCreateBodyV1 order)
    {
        // Four generations are always required, plus one for a customer and one for DineIn; a
        // TakeAway order with a customer expects 5.
        var expected = 4 +
            (order.CustomerStableSyncId is null ? 0 : 1) +
            (string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal)
                ? 1
                : 0);
        // Both the pins and the supplied generations must have this count, which also keeps the
        // fixed indices used by RequireGeneration in range.
        if (command.BundlePins.Length != expected || generations.Generations.Length != expected)
        {
            throw new InvalidDataException(
                "The order-create exact generation set is incomplete.");
        }
    }

    private static void ValidateCustomerBundle(
        HybridEdgeTypedPosCommandV2 command,
        string? customerStableSyncId,
        HybridEdgeCommandJournalV2ExactGeneration? customers)
    {
        // Customer evidence must be present exactly when the order names a customer.
        if (customerStableSyncId is null)
        {
            if (customers is not null)
            {
                throw new InvalidDataException(
                    "Order-create without a customer cannot carry customer evidence.");
            }

            return;
        }

        if (customers is null)
        {
            throw new InvalidDataException(
                "Customer-bound order-create requires customer evidence.");
        }

        // Web defaults are used, which give camelCase names and case-insensitive matching.
        var bundle = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(
            customers.CanonicalPayloadUtf8.Span,
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The bundle must be a business-wide customer read scoped to the command's role version
        // and user scope, holding exactly one customerContacts resource.
        if (bundle is null ||
            bundle.BundleType != "pos-customer-read-v1" ||
            bundle.Scope.BusinessId != command.BusinessId ||
            bundle.Scope.BranchId is not null ||
            bundle.Scope.RoleVersion != command.RoleVersion ||
            bundle.Scope.UserScopeSha256 != command.UserScopeSha256 ||
            bundle.Resources.Count != 1 ||
            bundle.Resources[0].Name != "customerContacts")
        {
            throw new InvalidDataException("The exact customer evidence is invalid.");
        }

        var customer = JsonSerializer.Deserialize<PosCustomerContactPayloadV1>(
            bundle.Resources[0].Data,
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The contacts must belong to the command's business, and one of them must be the
        // order's customer.
        if (customer is null ||
            customer.BusinessId != command.BusinessId ||
            !customer.Contacts.Any(contact => string.Equals(
                contact.CustomerStableSyncId,
                customerStableSyncId,
                StringComparison.Ordinal)))
        {
            throw new InvalidDataException("The exact customer evidence is invalid.");
        }
    }

    private static void ValidateDineInFloor(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosOrderCreateBodyV1 order,
        HybridEdgeCommandJournalV2ExactGeneration? floor)
    {
        // Any order type other than DineIn is treated as having no table, and it must carry no
        // floor evidence.
        if (!string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal))
        {
            if (floor is not null)
            {
                throw new InvalidDataException(
                    "TakeAway order-create cannot carry floor evidence.");
            }

            return;
        }

        // DineIn needs both floor evidence and a table id.
        if (floor is null || order.TableStableSyncId is not { } tableSyncId)
        {
            throw new InvalidDataException(
                "DineIn order-create requires exact floor evidence.");
        }

        var bundle = PosFloorPayloadV3Validator.ParseAndValidate(
            floor.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        // Missing board data gives an empty match list, which the next check rejects.
        var matches = bundle.Board.Data?.Tables
            .Where(table => string.Equals(table.SyncId, tableSyncId, StringComparison.Ordinal))
            .ToArray() ?? Array.Empty<PosFloorTableV3>();
        // The table id must occur exactly once on the board, so duplicate entries are rejected,
        // and that table must be active and not closed.
        if (matches.Length != 1 || !matches[0].IsActive || matches[0].IsClosed)
        {
            throw new InvalidDataException(
                "DineIn table does not match an active exact floor entry.");
        }
    }

    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int index)
    {
        // The pin at the given position must name the requested bundle type, and the generation
        // found by type must carry an equal pin; this ties each generation to its pinned position.
        var expected = command.BundlePins[index];
        var generation = generations.Require(bundleType);
        if (!string.Equals(expected.BundleType, bundleType, StringComparison.Ordinal) ||
            !object.Equals(generation.Pin, expected))
        {
            throw new InvalidDataException(
                "The order-create exact generation does not match its pin.");
        }

        return generation;
    }

    /// <summary>
    /// The command time must fall in a window bounded below by the latest generation issue time
    /// and, unless signed windows count as evidence, above by the earliest stale deadline.
    /// </summary>
    internal static bool IsTemporallyAuthorizedAt(
        DateTimeOffset commandCreatedAtUtc,
        ImmutableArray<HybridEdgeCommandJournalV2ExactGeneration> generations,
        bool signedWindowsAreEvidence = false)
    {
        // A default timestamp, a non-zero offset, an empty or default set, or any null entry is
        // refused outright.
        if (commandCreatedAtUtc == default ||
            commandCreatedAtUtc.Offset != TimeSpan.Zero ||
            generations.IsDefaultOrEmpty ||
            generations.Any(generation => generation is null))
        {
            return false;
        }

        // Despite the name, this is the latest issue time, so the command may not predate any
        // generation.
        var earliestIssuedAt = generations.Max(generation => generation.IssuedAtUtc);
        if (signedWindowsAreEvidence)
        {
            // With signed-window evidence only the lower bound is checked, and stale deadlines are
            // ignored.
            return commandCreatedAtUtc >= earliestIssuedAt;
        }

        // Example: issues at 10:00 and 10:05 and stale deadlines at 12:00 and 11:00 give a window
        // from 10:05 to 11:00, so a command at 11:30 is refused. If the window is inverted, every
        // timestamp fails.
        var staleDeadline = generations.Min(generation => generation.StaleUntilUtc);
        return earliestIssuedAt <= staleDeadline &&
            commandCreatedAtUtc >= earliestIssuedAt &&
            commandCreatedAtUtc <= staleDeadline;
    }

    /// <summary>
    /// Requires exactly 64 lowercase hex characters; null, uppercase or a wrong length returns
    /// false.
    /// </summary>
    private static bool IsSha256(string? value)
        => value?.Length == 64 &&
            value.All(character => char.IsAsciiHexDigitLower(character));
}
