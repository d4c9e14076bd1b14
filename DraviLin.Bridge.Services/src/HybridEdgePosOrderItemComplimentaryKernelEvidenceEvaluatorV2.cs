/*
 * Decides whether a complimentary action on one order item may be accepted, and returns the kernel
 * input and result hashes as evidence for the command journal. The two public EvaluateAsync
 * overloads and the two internal EvaluateExactAsync overloads all lead into one core method. That
 * method verifies the descriptor, the offline lease and the four pinned bundle generations, parses
 * the payload, checks external ownership and permission, picks the current order, and runs the
 * shared kernel. Refusals leave as tagged InvalidDataExceptions, and malformed input leaves as
 * plain ones from Invalid.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Carries the journal evidence together with the full kernel result and the order the kernel was
/// given, so the side-effect factory can write the resulting order without evaluating a second
/// time.
/// </summary>
internal sealed record HybridEdgePosOrderItemComplimentaryExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosOrderItemComplimentaryResult Result,
    PosOpenOrderSnapshot InputOrder);

internal sealed partial class HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
    IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Optional; when null, no local current state is consulted and the order always comes from the
    /// signed floor bundle.
    /// </summary>
    HybridEdgeCurrentKitchenOrderStateResolver? _currentOrderStateResolver;
    /// <summary>
    /// Optional; when null, the external-order refusal is skipped entirely.
    /// </summary>
    HybridEdgeExternalOrderProjectionOverlayStoreV1? _externalOrderProjections;
    /// <summary>
    /// Refusal code used when the bootstrap user is neither business owner nor holder of the
    /// complimentary permission.
    /// </summary>
    internal const string PermissionRequiredCode =
        "order-item-complimentary-permission-required";
    internal const string ExternalOrderCode =
        "order-item-complimentary-external";
    public HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver = null,
        HybridEdgeExternalOrderProjectionOverlayStoreV1? externalOrderProjections = null)
    {
        _currentOrderStateResolver = currentOrderStateResolver;
        _externalOrderProjections = externalOrderProjections;
    }

    /// <summary>
    /// Journal entry point without a database transaction; it discards the result and input order
    /// and keeps only the two hashes.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        (await EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken)
            .ConfigureAwait(false)).Evidence;

    /// <summary>
    /// Same as the non-transactional overload, but store lookups run on the caller's connection and
    /// transaction so they see uncommitted rows of that transaction.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        (await EvaluateExactAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false)).Evidence;

    /// <summary>
    /// Used by the side-effect factory, which needs the resulting order and not just the hashes.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderItemComplimentaryExactEvaluationV2>
        EvaluateExactAsync(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken) =>
        EvaluateExactCoreAsync(
            null,
            null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);

    internal ValueTask<HybridEdgePosOrderItemComplimentaryExactEvaluationV2>
        EvaluateExactAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            CancellationToken cancellationToken) =>
        EvaluateExactCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);

    /// <summary>
    /// Shared path of both entry points: checks descriptor, pins and lease, refuses external orders
    /// and users without the complimentary right, resolves the current order (the local current
    /// state, else the signed floor order) and lets the shared kernel decide. A kernel refusal is
    /// raised through HybridEdgePosOrderItemComplimentaryRefusal; any other fault as invalid
    /// evidence.
    /// </summary>
    async ValueTask<HybridEdgePosOrderItemComplimentaryExactEvaluationV2> EvaluateExactCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // Argument checks and the cancellation check run before the try block, so their exceptions
        // are not converted into invalid evidence.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        // Connection and transaction must be both null or both set, and the transaction must
        // belong to that exact connection instance.
        if (connection is null != transaction is null ||
            (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw Invalid();
        }

        // Starts as an empty array so the finally block can always zero it, even when a check
        // fails before the payload is read.
        var payloadBytes = Array.Empty<byte>();
        try
        {
            var descriptor = RequireDescriptor(command);
            RequireLease(command, offlineLeaseBinding);
            // The four pins must appear in descriptor order: bootstrap, an unnamed second bundle
            // that is verified but unused here, floor, then inventory.
            var bootstrapGeneration = RequireGeneration(command, exactGenerations, descriptor.RequiredBundleTypes[0], 0);
            RequireGeneration(command, exactGenerations, descriptor.RequiredBundleTypes[1], 1);
            var floorGeneration = RequireGeneration(command, exactGenerations, descriptor.RequiredBundleTypes[2], 2);
            var inventoryGeneration = RequireGeneration(command, exactGenerations, descriptor.RequiredBundleTypes[3], 3);
            // The payload copy is zeroed in finally once parsing and evaluation are over.
            payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            using var document = JsonDocument.Parse(payloadBytes);
            // The wire order id and expected version must equal the command's aggregate id and
            // version, so the payload cannot target a different order than the envelope.
            if (!HybridEdgePosOrderItemComplimentaryCommandV1.TryParse(document.RootElement, out var wire) ||
                wire is null ||
                wire.OrderStableSyncId != command.AggregateId ||
                wire.ExpectedOrderVersion != command.ExpectedAggregateVersion)
            {
                throw Invalid();
            }

            // A non-GUID order id makes ParseExact throw FormatException, which the catch below
            // turns into invalid evidence.
            if (_externalOrderProjections is not null &&
                await _externalOrderProjections.HasProjectionAsync(
                        connection,
                        transaction,
                        command.BusinessId,
                        command.NodeId,
                        Guid.ParseExact(wire.OrderStableSyncId, "D"),
                        cancellationToken)
                    .ConfigureAwait(false))
            {
                throw HybridEdgePosOrderItemComplimentaryRefusal.Create(ExternalOrderCode, requiresOnline: false);
            }

            // The pin hash passed as trusted digest was already recomputed and compared in
            // RequireGeneration.
            var bootstrap = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrapGeneration.CanonicalPayloadUtf8,
                bootstrapGeneration.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            if (!HasComplimentaryPermission(bootstrap))
            {
                throw HybridEdgePosOrderItemComplimentaryRefusal.Create(PermissionRequiredCode, requiresOnline: false);
            }

            // The inventory catalog is not used by the rule, but one that fails validation for this
            // terminal, device, user or role still refuses the command.
            HybridEdgeInventoryCatalogCache.ParseAndValidate(
                inventoryGeneration.CanonicalPayloadUtf8,
                command.BusinessId,
                null,
                command.NodeId,
                PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(command.NodeId, command.DeviceId),
                command.UserId,
                command.UserScopeSha256,
                command.RoleVersion);
            // With a connection, the transactional resolver overload is used so it reads within
            // the same transaction.
            var resolved = _currentOrderStateResolver is null
                ? null
                : connection is null
                    ? await _currentOrderStateResolver
                        .ResolveAsync(command, exactGenerations, cancellationToken)
                        .ConfigureAwait(false)
                    : await _currentOrderStateResolver
                        .ResolveAsync(connection, transaction!, command, exactGenerations, cancellationToken)
                        .ConfigureAwait(false);
            // A null resolution falls back to the order as recorded in the signed floor bundle,
            // looked up by the wire order id.
            var currentOrder = resolved ??
                PosFloorOpenOrderSnapshotMapper
                    .MapCanonicalPayloadWithTrustedDigestForItemCancel(
                        floorGeneration.CanonicalPayloadUtf8,
                        floorGeneration.Pin.PayloadSha256,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion,
                        wire.OrderStableSyncId)
                    .Order;
            // The context's snapshot version hashes all four pins, so any change to any bundle pin
            // changes the kernel input.
            var result = PosOrderItemComplimentaryKernel.Evaluate(
                new PosKernelExecutionContext(
                    command.BusinessId,
                    null,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    PosOrderItemComplimentaryKernel.EngineVersion,
                    PosOrderItemComplimentaryKernel.ContractVersion,
                    SnapshotVersion(command.BundlePins),
                    command.OperationId,
                    command.IdempotencyKey,
                    command.CreatedAtUtc,
                    bootstrap.Policy,
                    command.UserScopeSha256,
                    command.RoleVersion),
                ToKernelCommand(wire),
                currentOrder);
            // RequiresOnlineEvaluation becomes a refusal flagged as needing online evaluation; any
            // other non-accepted disposition is flagged as offline-final.
            if (result.Disposition != PosOrderItemComplimentaryDisposition.Accepted)
            {
                throw HybridEdgePosOrderItemComplimentaryRefusal.Create(
                    result.RejectionCode ?? "order-item-complimentary-rejected",
                    requiresOnline: result.Disposition == PosOrderItemComplimentaryDisposition.RequiresOnlineEvaluation);
            }
            // An accepted result must still carry an order and two 64-character hashes; otherwise
            // it is treated as invalid rather than accepted.
            if (result.ResultingOrder is null ||
                result.KernelInputSha256 is not { Length: 64 } ||
                result.ResultSha256 is not { Length: 64 })
            {
                throw Invalid();
            }

            return new HybridEdgePosOrderItemComplimentaryExactEvaluationV2(
                new HybridEdgeCommandKernelEvidenceV2(result.KernelInputSha256, result.ResultSha256),
                result,
                currentOrder);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception failure)
            when (failure is ArgumentException or InvalidOperationException or
                      OverflowException or JsonException or FormatException or
                      KeyNotFoundException or
                      PosBootstrapKernelSnapshotMappingException or
                      PosFloorOpenOrderSnapshotMappingException)
        {
            throw Invalid(failure);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// A field-by-field copy of the wire command into the kernel's command type.
    /// </summary>
    internal static PosOrderItemComplimentaryCommand ToKernelCommand(
        HybridEdgePosOrderItemComplimentaryCommandV1 wire) =>
        new(
            wire.OrderStableSyncId,
            wire.ExpectedOrderVersion,
            wire.OrderItemStableSyncId,
            wire.Action,
            wire.Reason);

    /// <summary>
    /// A business owner always passes; otherwise the exact, case-sensitive permission name must be
    /// granted, and a default array counts as no permissions rather than being enumerated.
    /// </summary>
    internal static bool HasComplimentaryPermission(
        PosBootstrapKernelSnapshot bootstrap) =>
        bootstrap.IsBusinessOwner ||
        (!bootstrap.GrantedPermissions.IsDefault &&
            bootstrap.GrantedPermissions.Contains(
                "CanGiveComplimentary",
                StringComparer.Ordinal));

    static HybridEdgePosCommandDescriptorV2 RequireDescriptor(
        HybridEdgeTypedPosCommandV2 command)
    {
        // The registry entry is looked up by command type, version and kernel name, and
        // ReferenceEquals requires the command to carry that same instance, not an equal copy.
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.item-complimentary",
            1,
            "pos-order-item-complimentary-kernel-v1");
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            command.AggregateType != "order" ||
            command.BranchId.HasValue ||
            command.RequiredPermission != descriptor.RequiredPermission)
        {
            throw Invalid();
        }
        return descriptor;
    }

    static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int index)
    {
        // Exactly four pins and four generations are required, and the pin at the given index must
        // name the expected bundle type.
        if (command.BundlePins.Length != 4 ||
            generations.Generations.Length != 4 ||
            command.BundlePins[index].BundleType != bundleType)
        {
            throw Invalid();
        }
        var generation = generations.Require(bundleType);
        // The generation must match its pin, have a verified envelope signature, and hash to the
        // pinned SHA-256 of its payload.
        if (!Equals(generation.Pin, command.BundlePins[index]) ||
            !generation.IsEnvelopeSignatureVerified ||
            !FixedSha(
                Convert.ToHexStringLower(
                    SHA256.HashData(
                        generation.CanonicalPayloadUtf8.Span)),
                generation.Pin.PayloadSha256))
        {
            throw Invalid();
        }
        return generation;
    }

    static void RequireLease(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease)
    {
        try
        {
            // allowDescriptorDefault is false, so the lease must carry an explicit permission
            // list.
            var permissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                command.Descriptor,
                lease.RequiredUserPermissions,
                allowDescriptorDefault: false);
            // The lease must match the command's lease id and fencing epoch, list the permissions
            // in the same order with ordinal comparison, and carry their matching hash.
            if (lease.LeaseId != command.PermissionLeaseId ||
                lease.FencingEpoch != command.FencingEpoch ||
                !permissions.SequenceEqual(
                    lease.RequiredUserPermissions,
                    StringComparer.Ordinal) ||
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions) !=
                    lease.RequiredUserPermissionsSha256)
            {
                throw Invalid();
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            throw Invalid(exception);
        }
    }

    /// <summary>
    /// Both sides are decoded from hex before comparing, so case does not matter: "AB…" and "ab…"
    /// give equal bytes. Non-hex text throws FormatException.
    /// </summary>
    static bool FixedSha(string left, string right) =>
        left is { Length: 64 } && right is { Length: 64 } &&
        CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(left),
            Convert.FromHexString(right));

    /// <summary>
    /// Example: pins of type a, version 1, hash x and type b, version 2, hash y are hashed as
    /// "a:1:x\nb:2:y", yielding 64 lowercase hex characters. Pin order changes the result.
    /// </summary>
    internal static string SnapshotVersion(
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins)
    {
        var bytes = Encoding.UTF8.GetBytes(string.Join(
            "\n",
            pins.Select(pin =>
                $"{pin.BundleType}:{pin.SnapshotVersion}:{pin.PayloadSha256}")));
        try { return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// One fixed message for every malformed case, with the original failure kept as the inner
    /// exception when there is one.
    /// </summary>
    static InvalidDataException Invalid(Exception? inner = null) =>
        new("The ikram shared-kernel evidence is invalid.", inner);
}
