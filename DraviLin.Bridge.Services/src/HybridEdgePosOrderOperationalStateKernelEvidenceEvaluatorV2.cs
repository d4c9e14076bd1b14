/*
 * Checks a typed order operational-state POS command against its pinned bundle generations and its
 * offline capability lease. It then runs the command through the POS order operational-state
 * kernel, which yields pre-state and result digests. Both public EvaluateAsync overloads and both
 * EvaluateExactAsync overloads funnel into EvaluateExactCoreAsync, either with or without a SQLite
 * connection and transaction pair that is handed to the optional current-order resolver. The core
 * validates the descriptor, lease, pins and payload in order, maps the bootstrap and floor bundles
 * into kernel inputs, and accepts only an Accepted kernel result. Listed validation and mapping
 * failures surface as InvalidDataException, and the serialized command bytes are zeroed
 * afterwards.
 */
using System.Collections.Immutable;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Result of an exact evaluation: the digest evidence, the order snapshot that was fed to the
/// kernel, the full kernel result, and the inventory catalog, which is parsed only for
/// order.item-status-changed commands and is null otherwise.
/// </summary>
internal sealed record HybridEdgePosOrderOperationalStateExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosOpenOrderSnapshot InputOrder,
    PosOrderOperationalStateResult Result,
    PosInventoryOrderLifecycleCatalogPayloadV2? InventoryCatalog);

/// <summary>
/// Evaluates the order operational-state command contract
/// (pos-order-operational-state-kernel-v1 / pos-order-operational-state-v1)
/// through the deterministic POS kernel.
/// </summary>
internal sealed class HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
        IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Optional source of the current order state; when it is null, the kernel input order always
    /// comes from the pinned floor bundle.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver? _currentOrderStateResolver;

    public HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver = null)
    {
        _currentOrderStateResolver = currentOrderStateResolver;
    }

    /// <summary>
    /// Keeps only the Evidence digests and drops the input order, kernel result and catalog.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => (await EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)).Evidence;

    /// <summary>
    /// Passes no connection, so the resolver's non-transactional overload is used.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderOperationalStateExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => EvaluateExactCoreAsync(null, null, command, exactGenerations, offlineLeaseBinding, cancellationToken);

    /// <summary>
    /// Transactional variant: the resolver reads the current order inside the caller's connection
    /// and transaction.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => (await EvaluateExactAsync(connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)).Evidence;

    internal ValueTask<HybridEdgePosOrderOperationalStateExactEvaluationV2> EvaluateExactAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => EvaluateExactCoreAsync(connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken);

    private async ValueTask<HybridEdgePosOrderOperationalStateExactEvaluationV2> EvaluateExactCoreAsync(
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
        // belong to that very connection; a transaction opened on another connection is refused.
        if ((connection is null) != (transaction is null)
            || (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw Invalid();
        }

        // Starts empty so the finally block can zero it safely even when a check fails before the
        // payload is serialized.
        byte[] privateCommandBytes = Array.Empty<byte>();
        try
        {
            var descriptor = HybridEdgePosCommandRegistryV2.Require(
                command.CommandType,
                1,
                "pos-order-operational-state-kernel-v1");
            // Reference equality requires the command to carry the registry's own descriptor
            // instance, not an equal copy. The pin and generation counts must both equal the
            // descriptor's required bundle types, which keeps the fixed indexes used by
            // RequireGeneration in range.
            if (!ReferenceEquals(command.Descriptor, descriptor)
                || !HybridEdgePosOrderOperationalStateCommandV1.IsCommandType(command.CommandType)
                || command.AggregateType != "order"
                || command.BranchId is not null
                || command.BundlePins.Length != descriptor.RequiredBundleTypes.Length
                || exactGenerations.Generations.Length != descriptor.RequiredBundleTypes.Length)
            {
                throw Invalid();
            }

            RequireLease(command, offlineLeaseBinding);
            // Pin positions are fixed: bootstrap at index 0, floor at index 1, and the inventory
            // lifecycle catalog at index 2.
            var bootstrapGeneration = RequireGeneration(command, exactGenerations, "pos-bootstrap-v1", 0);
            var floorGeneration = RequireGeneration(command, exactGenerations, "pos-floor-v2", 1);
            // The catalog is required and validated only for item status changes; it is bound to
            // this business, node, normalized device identity, user and role, with no branch.
            var inventoryCatalog = command.CommandType == "order.item-status-changed"
                ? HybridEdgeInventoryCatalogCache.ParseAndValidate(
                    RequireGeneration(command, exactGenerations, "pos-inventory-order-lifecycle-catalog-v2", 2).CanonicalPayloadUtf8,
                    command.BusinessId,
                    null,
                    command.NodeId,
                    PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(command.NodeId, command.DeviceId),
                    command.UserId,
                    command.UserScopeSha256,
                    command.RoleVersion)
                : null;

            // Held in a local so the finally block can wipe the plaintext command payload.
            privateCommandBytes = command.GetCanonicalPayloadJsonUtf8();
            using var commandDocument = JsonDocument.Parse(privateCommandBytes);
            // The payload must target the same order and version as the envelope; for example, an
            // aggregate expected at version 7 with a payload expecting 6 is rejected.
            if (!HybridEdgePosOrderOperationalStateCommandV1.TryParse(
                    command.CommandType,
                    commandDocument.RootElement,
                    out var commandPayload)
                || commandPayload is null
                || commandPayload.OrderStableSyncId != command.AggregateId
                || commandPayload.ExpectedOrderVersion != command.ExpectedAggregateVersion)
            {
                throw Invalid();
            }

            var kernelSnapshot = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrapGeneration.CanonicalPayloadUtf8,
                bootstrapGeneration.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            // Resolver state is preferred; with no resolver, or a null resolution, the order is
            // mapped from the floor bundle by its stable sync id.
            var bootstrapOrderSnapshot = _currentOrderStateResolver is null
                ? null
                : (connection is not null
                    ? await _currentOrderStateResolver.ResolveAsync(connection, transaction!, command, exactGenerations, cancellationToken).ConfigureAwait(false)
                    : await _currentOrderStateResolver.ResolveAsync(command, exactGenerations, cancellationToken).ConfigureAwait(false));
            var inputOrder = bootstrapOrderSnapshot
                ?? PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(
                    floorGeneration.CanonicalPayloadUtf8,
                    floorGeneration.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    commandPayload.OrderStableSyncId).Order;

            // The kernel context takes its policy from the bootstrap snapshot and its snapshot
            // version from the digest of all pins, so identical pins give identical context.
            var result = PosOrderOperationalStateKernel.Evaluate(new PosKernelExecutionContext(
                    command.BusinessId,
                    BranchId: null,
                    NodeId: command.NodeId,
                    DeviceId: command.DeviceId,
                    UserId: command.UserId,
                    EngineVersion: "pos-order-operational-state-kernel-v1",
                    ContractVersion: "pos-order-operational-state-v1",
                    SnapshotVersion: SnapshotVersion(command),
                    OperationId: command.OperationId,
                    IdempotencyKey: command.IdempotencyKey,
                    CreatedAtUtc: command.CreatedAtUtc,
                    Policy: kernelSnapshot.Policy,
                    UserScopeSha256: command.UserScopeSha256,
                    RoleVersion: command.RoleVersion),
                ToKernelCommand(commandPayload),
                inputOrder);

            // An Accepted disposition alone is not enough; the missing digests or a missing
            // resulting order also count as failure. The rejection code is recorded before
            // throwing.
            if (result.Disposition != PosOrderOperationalStateDisposition.Accepted
                || result.PreStateSha256 is null
                || result.ResultSha256 is null
                || result.ResultingOrder is null)
            {
                HybridEdgeOperationRefusalCode.Record(result.RejectionCode);
                throw Invalid();
            }

            return new HybridEdgePosOrderOperationalStateExactEvaluationV2(
                new HybridEdgeCommandKernelEvidenceV2(result.PreStateSha256, result.ResultSha256),
                inputOrder,
                result,
                inventoryCatalog);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged rather than being reported as invalid evidence.
            throw;
        }
        catch (InvalidDataException)
        {
            // Already the failure type of this evaluator, so it is rethrown as-is instead of being
            // wrapped twice.
            throw;
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException
                or OverflowException or JsonException or KeyNotFoundException
                or PosBootstrapKernelSnapshotMappingException
                or PosFloorOpenOrderSnapshotMappingException)
        {
            // Only these parsing, mapping and argument failures are wrapped, with the cause kept
            // as the inner exception; any other exception type propagates untouched.
            throw Invalid(exception);
        }
        finally
        {
            // Wipes the command payload copy whether evaluation succeeded or failed.
            CryptographicOperations.ZeroMemory(privateCommandBytes);
        }
    }

    /// <summary>
    /// Confirms that the pin at the given index has the expected bundle type, and that the
    /// generation found by type carries that same pin and a verified envelope signature. The
    /// SHA-256 of its payload must also match the pinned digest in constant time.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int index)
    {
        if (command.BundlePins[index].BundleType != bundleType)
        {
            throw Invalid();
        }

        var generation = generations.Require(bundleType);
        if (!Equals(generation.Pin, command.BundlePins[index])
            || !generation.IsEnvelopeSignatureVerified
            || !FixedSha(
                Convert.ToHexStringLower(SHA256.HashData(generation.CanonicalPayloadUtf8.Span)),
                generation.Pin.PayloadSha256))
        {
            throw Invalid();
        }

        return generation;
    }

    /// <summary>
    /// Recomputes the exact permission list from the descriptor without falling back to descriptor
    /// defaults. The lease must match the command's lease id and fencing epoch, list those
    /// permissions in the same order by ordinal comparison, and carry the matching permission
    /// digest.
    /// </summary>
    private static void RequireLease(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease)
    {
        var requiredPermissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
            command.Descriptor,
            lease.RequiredUserPermissions,
            allowDescriptorDefault: false);
        if (lease.LeaseId != command.PermissionLeaseId
            || lease.FencingEpoch != command.FencingEpoch
            || !lease.RequiredUserPermissions.SequenceEqual(requiredPermissions, StringComparer.Ordinal)
            || HybridEdgeRequiredUserPermissionsV2.ComputeSha256(requiredPermissions)
                != lease.RequiredUserPermissionsSha256)
        {
            throw Invalid();
        }
    }

    // Deterministic across processes: identical durable bundle pins produce the
    // identical digest on the initial exact call and every store re-derivation,
    // so the same inputs always reach the same kernel decision.
    private static string SnapshotVersion(HybridEdgeTypedPosCommandV2 command)
    {
        // Each pin becomes type:snapshotVersion:payloadSha256, and these are joined by newlines in
        // pin order, so reordering the pins changes the digest.
        var bytes = Encoding.UTF8.GetBytes(string.Join(
            "\n",
            command.BundlePins.Select(pin => $"{pin.BundleType}:{pin.SnapshotVersion}:{pin.PayloadSha256}")));
        try
        {
            return Convert.ToHexStringLower(SHA256.HashData(bytes));
        }
        finally
        {
            // The joined pin text is cleared once it has been hashed.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Both values must be exactly 64 characters, the hex length of SHA-256, before a byte-wise
    /// constant-time compare. Case matters, so an uppercase pinned digest never matches the
    /// lowercase computed one.
    /// </summary>
    private static bool FixedSha(string left, string right)
        => left.Length == 64
            && right.Length == 64
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(left),
                Encoding.ASCII.GetBytes(right));

    /// <summary>
    /// A field-for-field copy of the parsed payload into the kernel command type.
    /// </summary>
    private static PosOrderOperationalStateCommand ToKernelCommand(HybridEdgePosOrderOperationalStateCommandV1 command)
        => new(
            command.Action,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.TargetStatus,
            command.OrderItemStableSyncId,
            command.ExpectedOrderItemVersion);

    /// <summary>
    /// Every failure shares one message so the reason is not exposed; the inner exception is kept
    /// when a caught failure is wrapped.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null)
        => new("The order operational-state evidence is invalid.", inner);
}
