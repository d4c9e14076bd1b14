/*
 * Evaluates an inventory stock mutation POS command against its two pinned, signature-checked
 * bundle generations and its offline capability lease, and runs the stock mutation kernel to
 * produce pre-state and result SHA-256 evidence. Inside a SQLite transaction,
 * BindCurrentCommandAsync may first rebuild the command so its expected item version matches the
 * current resolved item version. EvaluateCurrentAsync then evaluates the command, refuses anything
 * not accepted, and caches the accepted evaluation under the generation set.
 * TakeValidatedSideEffectEvaluationAsync consumes that cache entry once and recomputes when it is
 * missing or does not match. Replay evidence carried in the inventory authority can stand in for a
 * kernel run, and validation failures surface as InvalidDataException.
 */
using System.Runtime.CompilerServices;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The optional current-state resolver selects the mode. Without it, evaluation relies only on the
/// pinned inventory authority. With it, evaluation made under a connection and transaction uses the
/// resolved current item, and admission refusals are checked against cloud continuation evidence.
/// </summary>
internal sealed class HybridEdgePosInventoryStockMutationKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// The key is the generation set object itself, so an entry lives only while that object is
    /// reachable. Each generation set holds at most one cached evaluation.
    /// </summary>
    private readonly ConditionalWeakTable<HybridEdgeCommandJournalV2ExactGenerationSet, TransactionalEvaluation> _transactionalEvaluations = new();
    /// <summary>
    /// When null, BindCurrentCommandAsync returns the command unchanged, RefuseAsBeforeTheLiftAsync
    /// does nothing, and EvaluateExactAsync skips the current-state override.
    /// </summary>
    private readonly HybridEdgeCurrentInventoryStockStateResolver? currentStateResolver;
    public HybridEdgePosInventoryStockMutationKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentInventoryStockStateResolver? currentStateResolver = null)
    {
        this.currentStateResolver = currentStateResolver;
    }

    /// <summary>
    /// The order of steps matters. The command is bound first, so the evaluation, the cache entry
    /// and the returned command all use the rebound version. Before any failure leaves this method,
    /// RefuseAsBeforeTheLiftAsync gets a chance to replace it with a more specific stock-base
    /// refusal.
    /// </summary>
    internal async ValueTask<HybridEdgeCurrentCommandEvaluation> EvaluateCurrentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
    {
        // Binding runs outside the try below. A HybridEdgeCurrentStockBaseUnavailableException
        // thrown while binding therefore reaches the caller as is and is not wrapped.
        command = await BindCurrentCommandAsync(connection, transaction, command, generations, cancellationToken)
            .ConfigureAwait(false);
        HybridEdgePosInventoryStockMutationExactEvaluationV2 evaluation;
        try
        {
            evaluation = await EvaluateExactAsync(command, generations, lease, cancellationToken, connection, transaction)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            // If the refusal throws, its exception replaces the original one. Otherwise the
            // original InvalidDataException is rethrown.
            await RefuseAsBeforeTheLiftAsync(
                connection, transaction, command, generations, cancellationToken).ConfigureAwait(false);
            throw;
        }

        if (evaluation.KernelResult.Disposition != PosInventoryStockDisposition.Accepted)
        {
            await RefuseAsBeforeTheLiftAsync(
                connection,
                transaction,
                command,
                generations,
                cancellationToken).ConfigureAwait(false);
            // The first argument is true only for RequiresOnline. The intake service's mapping
            // turns every other kernel disposition into the reported rejection.
            throw new HybridEdgeCurrentCommandRejectedException(
                evaluation.KernelResult.Disposition == PosInventoryStockDisposition.RequiresOnline,
                HybridEdgePosInventoryStockMutationCommandIntakeServiceV2.MapKernelDisposition(
                    evaluation.KernelResult.Disposition));
        }

        // ConditionalWeakTable.Add throws when the key already exists, so any earlier evaluation
        // for the same generation set is removed first and then overwritten.
        _transactionalEvaluations.Remove(generations);
        _transactionalEvaluations.Add(
            generations, new TransactionalEvaluation(transaction, command, lease, evaluation));
        // The returned command may differ from the one passed in. The caller should keep this
        // instance, because the cache matches commands by reference.
        return new HybridEdgeCurrentCommandEvaluation(command, evaluation.Evidence);
    }

    /// <summary>
    /// Acts only when the resolver lifts new stock admission for this payload. In that case it
    /// throws a NewEntriesNeedInternet refusal unless the journal holds compact stock cloud
    /// receipts or the inventory authority carries replay evidence for this operation. In every
    /// other case it returns quietly so the caller can rethrow its own error. Parse or validation
    /// failures inside it propagate.
    /// </summary>
    private async Task RefuseAsBeforeTheLiftAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        CancellationToken cancellationToken)
    {
        if (currentStateResolver is null)
        {
            return;
        }

        var payloadBytes = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var payload = HybridEdgePosInventoryStockMutationPayloadV1.Parse(payloadBytes);
            if (!currentStateResolver.LiftsNewStockAdmission(payload))
            {
                return;
            }

            var descriptor = RequireDescriptor(command);
            // Pin index 1 is always the inventory authority bundle and index 0 is the bootstrap
            // payload bundle, matching the descriptor's RequiredBundleTypes order.
            var inventoryGeneration = RequireGeneration(
                command, generations, descriptor.RequiredBundleTypes[1], 1);
            var binding = HybridEdgeInventoryAuthorityCache.ParseAndValidate(
                inventoryGeneration.CanonicalPayloadUtf8,
                command.BusinessId,
                null,
                command.NodeId,
                command.DeviceId,
                command.UserId,
                command.UserScopeSha256,
                command.RoleVersion);
            var stockCloud = await HybridEdgeCommandJournalV2Store.ReadStockCloudContinuationEvidenceAsync(
                connection,
                transaction,
                command.BusinessId,
                command.AggregateId!,
                command.OperationId,
                command.IdempotencyKey,
                cancellationToken).ConfigureAwait(false);
            // Refusal needs both conditions to hold. With zero compact receipts and no matching
            // replay evidence, it throws. With three receipts, or with one matching replay record,
            // it returns.
            if (stockCloud.CompactReceipts == 0 &&
                !HasCloudReplayEvidence(command, binding))
            {
                throw new HybridEdgeCurrentStockBaseUnavailableException(
                    stockCloud,
                    HybridEdgeStockAdmissionRefusalCause.NewEntriesNeedInternet);
            }
        }
        finally
        {
            // The canonical payload buffer is cleared whether parsing succeeds or throws.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// The cache entry is single-use. It is removed before the match check, so even a mismatched
    /// call clears it. It is reused only when the connection owns the transaction and the
    /// transaction, command and lease are the very objects cached by EvaluateCurrentAsync. An equal
    /// but distinct command instance forces recomputation.
    /// </summary>
    internal ValueTask<HybridEdgePosInventoryStockMutationExactEvaluationV2>
        TakeValidatedSideEffectEvaluationAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet generations,
            HybridEdgeOfflineCapabilityLeaseBinding lease,
            CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_transactionalEvaluations.TryGetValue(generations, out var transactional))
        {
            _transactionalEvaluations.Remove(generations);
            if (ReferenceEquals(transaction.Connection, connection) &&
                ReferenceEquals(transactional.Transaction, transaction) &&
                ReferenceEquals(transactional.Command, command) &&
                ReferenceEquals(transactional.Lease, lease))
            {
                return ValueTask.FromResult(transactional.Evaluation);
            }
        }

        // The recomputed result is returned without a disposition check, so a non-accepted kernel
        // result reaches the caller as a normal value.
        return EvaluateExactAsync(command, generations, lease, cancellationToken, connection, transaction);
    }

    /// <summary>
    /// This interface entry point passes no connection or transaction. The resolver is never
    /// consulted, and the result rests only on the pinned authority or replay evidence. A
    /// non-accepted disposition becomes InvalidDataException.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var result = await EvaluateExactAsync(
            command, exactGenerations, offlineLeaseBinding, cancellationToken)
            .ConfigureAwait(false);
        if (result.KernelResult.Disposition != PosInventoryStockDisposition.Accepted)
        {
            throw InvalidEvidence();
        }
        return result.Evidence;
    }

    /// <summary>
    /// Validates in a fixed order: descriptor, both generations, lease, payload-to-command binding,
    /// bootstrap, inventory authority. Then either replay evidence is returned or the kernel runs.
    /// The connection and transaction are optional, and both must be present for the current-state
    /// override.
    /// </summary>
    internal async ValueTask<HybridEdgePosInventoryStockMutationExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        SqliteConnection? connection = null,
        SqliteTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var descriptor = RequireDescriptor(command);
            var payloadGeneration = RequireGeneration(command, exactGenerations, descriptor.RequiredBundleTypes[0], 0);
            var inventoryGeneration = RequireGeneration(command, exactGenerations, descriptor.RequiredBundleTypes[1], 1);
            // The lease is checked before the payload is decoded, so a mismatched lease fails
            // without parsing anything.
            RequireLeaseBinding(command, offlineLeaseBinding, descriptor);

            var payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            try
            {
                var payload = HybridEdgePosInventoryStockMutationPayloadV1.Parse(payloadBytes);
                // The command's aggregate id and expected version must equal the payload's item id
                // and expected item version. This is why BindCurrentCommandAsync rewrites both
                // together.
                RequireCommandBinding(command, payload);
                // The trusted digest is the pin hash that RequireGeneration has just checked
                // against these exact bytes.
                var bootstrap = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    payloadGeneration.CanonicalPayloadUtf8,
                    payloadGeneration.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
                var inventory = HybridEdgeInventoryAuthorityCache.ParseAndValidate(
                    inventoryGeneration.CanonicalPayloadUtf8,
                    command.BusinessId,
                    null,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    command.UserScopeSha256,
                    command.RoleVersion);
                // Replay has to come before MapSnapshot. For example, a payload expecting version
                // 7 with replay ack 8 needs an authority item at version 8 or later, and
                // MapSnapshot would reject version 8 because it exceeds 7.
                var verifiedReplay = TryEvaluateVerifiedReplay(
                    command, payloadBytes, payload, inventory);
                if (verifiedReplay is not null)
                {
                    return verifiedReplay;
                }
                var snapshot = MapSnapshot(
                    command,
                    inventory,
                    inventoryGeneration.Pin.PayloadSha256,
                    bootstrap,
                    payload);
                // The resolver's item replaces the authority item and is checked against the
                // payload's expected version. EvaluateAsync never reaches this branch.
                if (currentStateResolver is not null &&
                    connection is not null &&
                    transaction is not null)
                {
                    snapshot = snapshot with
                    {
                        Item = await currentStateResolver.ResolveAsync(
                            connection,
                            transaction,
                            command,
                            snapshot.Item,
                            payload.ExpectedItemVersion,
                            cancellationToken).ConfigureAwait(false),
                    };
                }

                // The branch argument is always null, in line with RequireDescriptor refusing
                // commands that carry a branch. The snapshot version comes from the inventory pin.
                var kernelResult = PosInventoryStockMutationKernel.Evaluate(
                    new PosKernelExecutionContext(
                        command.BusinessId,
                        null,
                        command.NodeId,
                        command.DeviceId,
                        command.UserId,
                        descriptor.EngineVersion,
                        "pos-inventory-stock-mutation-v1",
                        inventoryGeneration.Pin.SnapshotVersion,
                        command.OperationId,
                        command.IdempotencyKey,
                        command.CreatedAtUtc,
                        bootstrap.Policy,
                        command.UserScopeSha256,
                        command.RoleVersion),
                    HybridEdgePosInventoryStockMutationCommandParserV2.ToKernelCommand(payload),
                    snapshot);
                // IsSha accepts only 64 lowercase hex characters, so an uppercase or short kernel
                // hash is treated as missing evidence.
                if (!IsSha(kernelResult.PreStateSha256) || !IsSha(kernelResult.ResultSha256))
                {
                    throw InvalidEvidence();
                }
                return new HybridEdgePosInventoryStockMutationExactEvaluationV2(
                    new HybridEdgeCommandKernelEvidenceV2(
                        kernelResult.PreStateSha256, kernelResult.ResultSha256),
                    kernelResult);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeCurrentStockBaseUnavailableException exception)
        {
            throw new InvalidDataException(exception.Message, exception);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.Text.Json.JsonException or KeyNotFoundException or NotSupportedException
            or OverflowException or PosBootstrapKernelSnapshotMappingException)
        {
            throw new InvalidDataException(
                "The inventory stock mutation evidence is invalid.",
                exception);
        }
    }

    /// <summary>
    /// Only ManualAdjustment, RecordWaste and PhysicalCount commands are rebound, and only when a
    /// resolver exists. The current item is resolved from the authority baseline. If its version is
    /// higher than the command's expected version, a new command is built that expects the current
    /// version. For example, a command expecting 4 with current version 6 is rebuilt to expect 6,
    /// while current version 3 is refused.
    /// </summary>
    internal async Task<HybridEdgeTypedPosCommandV2> BindCurrentCommandAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        CancellationToken cancellationToken)
    {
        if (currentStateResolver is null)
        {
            return command;
        }
        var descriptor = RequireDescriptor(command);
        var payloadGeneration = RequireGeneration(
            command, generations, descriptor.RequiredBundleTypes[0], 0);
        var inventoryGeneration = RequireGeneration(
            command, generations, descriptor.RequiredBundleTypes[1], 1);
        var payloadBytes = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var payload = HybridEdgePosInventoryStockMutationPayloadV1.Parse(payloadBytes);
            if (payload.Action is not
                ("ManualAdjustment"
                    or "RecordWaste"
                    or "PhysicalCount"))
            {
                return command;
            }
            var bootstrap = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                payloadGeneration.CanonicalPayloadUtf8,
                payloadGeneration.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            var inventory = HybridEdgeInventoryAuthorityCache.ParseAndValidate(
                inventoryGeneration.CanonicalPayloadUtf8,
                command.BusinessId,
                null,
                command.NodeId,
                command.DeviceId,
                command.UserId,
                command.UserScopeSha256,
                command.RoleVersion);
            var baseline = MapSnapshot(
                command,
                inventory,
                inventoryGeneration.Pin.PayloadSha256,
                bootstrap,
                payload).Item;
            // This check happens before resolution. A command the resolver refuses for admission
            // needs cloud receipts or replay evidence, or else it fails right here with a
            // stock-base refusal.
            if (currentStateResolver.RefusesNewStockAdmission(payload))
            {
                var stockCloud = await HybridEdgeCommandJournalV2Store
                    .ReadStockCloudContinuationEvidenceAsync(
                        connection,
                        transaction,
                        command.BusinessId,
                        command.AggregateId!,
                        command.OperationId,
                        command.IdempotencyKey,
                        cancellationToken).ConfigureAwait(false);
                if (stockCloud.CompactReceipts == 0 &&
                    !HasCloudReplayEvidence(command, inventory))
                {
                    throw new HybridEdgeCurrentStockBaseUnavailableException(
                        stockCloud,
                        HybridEdgeStockAdmissionRefusalCause.NewEntriesNeedInternet);
                }
            }
            PosInventoryItemSnapshot current;
            try
            {
                // Passing null as the expected version lets the resolver return whatever version
                // is current, so this method can compare versions itself.
                current = await currentStateResolver.ResolveAsync(
                    connection,
                    transaction,
                    command,
                    baseline,
                    null,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException)
                when (currentStateResolver.LiftsNewStockAdmission(payload))
            {
                await RefuseAsBeforeTheLiftAsync(
                    connection, transaction, command, generations, cancellationToken).ConfigureAwait(false);
                throw;
            }
            // The guard is queried only for PhysicalCount, because the && stops evaluation first
            // for the other actions. When it reports that the count cannot bind to current stock,
            // the original command is kept unchanged.
            var countGuardApplies = payload.Action == "PhysicalCount" &&
                !await LocalInventoryCountStockGuard.CanBindCurrentAsync(
                    connection,
                    transaction,
                    command.BusinessId,
                    command.NodeId,
                    command.OperationId,
                    payload.ItemKind,
                    payload.ItemStableSyncId,
                    current.StockQuantity,
                    payload.QuantityDelta,
                    cancellationToken).ConfigureAwait(false);
            // No rebuild is needed when the current version already equals what the command
            // expects.
            if (countGuardApplies ||
                current.Version == command.ExpectedAggregateVersion)
            {
                return command;
            }

            // A current item older than the payload's expected version cannot be rebound forward,
            // so the command is refused as invalid evidence.
            if (current.Version < payload.ExpectedItemVersion)
            {
                if (currentStateResolver?.LiftsNewStockAdmission(payload) == true)
                {
                    await RefuseAsBeforeTheLiftAsync(
                        connection, transaction, command, generations, cancellationToken).ConfigureAwait(false);
                }
                throw InvalidEvidence();
            }
            // Only the expected item version changes in the payload. These new canonical bytes are
            // cleared once Create returns.
            var currentPayload = HybridEdgePosInventoryStockMutationCommandParserV2.CreateCanonicalPayload(
                payload with
                {
                    ExpectedItemVersion = current.Version,
                });
            try
            {
                // Every field is copied from the original command except the expected aggregate
                // version and the payload. The bundle pins stay the same, so the same generation
                // set still validates the rebound command.
                return HybridEdgeTypedPosCommandV2.Create(
                    descriptor,
                    command.OperationId,
                    command.IdempotencyKey,
                    command.BusinessId,
                    command.BranchId,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    command.PermissionLeaseId,
                    command.FencingEpoch,
                    command.CreatedAtUtc,
                    command.AggregateId!,
                    current.Version,
                    currentPayload,
                    command.BundlePins);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(currentPayload);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Like EvaluateAsync, but with the connection and transaction passed in, so the resolver's
    /// current item is used. It performs no binding, no refusal check and no caching, and a
    /// non-accepted disposition becomes InvalidDataException.
    /// </summary>
    internal async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
    {
        var result = await EvaluateExactAsync(
            command, generations, lease, cancellationToken, connection, transaction).ConfigureAwait(false);
        if (result.KernelResult.Disposition != PosInventoryStockDisposition.Accepted)
        {
            throw InvalidEvidence();
        }
        return result.Evidence;
    }

    /// <summary>
    /// The descriptor is looked up by command type, contract version 1 and kernel engine. The
    /// command must hold that exact descriptor instance, target the "inventory-item" aggregate type
    /// and carry no branch id.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(HybridEdgeTypedPosCommandV2 command)
    {
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "inventory.stock-mutation",
            1,
            "pos-inventory-stock-mutation-kernel-v1");
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            command.CommandType != descriptor.CommandType ||
            command.CommandContractVersion != 1 ||
            command.EngineVersion != descriptor.EngineVersion ||
            command.AggregateType != "inventory-item" ||
            command.BranchId.HasValue)
        {
            throw InvalidEvidence();
        }
        return descriptor;
    }

    /// <summary>
    /// A command needs exactly two pins and exactly two generations, so a command with three pins
    /// is rejected here. The pin at the index must name the bundle type. The stored generation must
    /// have an equal pin and a verified envelope signature, and its payload bytes must hash to the
    /// pinned SHA-256.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int pinIndex)
    {
        if (command.BundlePins.Length != 2 ||
            generations.Generations.Length != 2 ||
            !string.Equals(command.BundlePins[pinIndex].BundleType, bundleType, StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
        var generation = generations.Require(bundleType);
        if (!Equals(generation.Pin, command.BundlePins[pinIndex]) ||
            !generation.IsEnvelopeSignatureVerified)
        {
            throw InvalidEvidence();
        }
        RequirePayloadSha(generation.CanonicalPayloadUtf8.Span, generation.Pin.PayloadSha256);
        return generation;
    }

    private static void RequireCommandBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosInventoryStockMutationPayloadV1 payload)
    {
        if (!string.Equals(command.AggregateId, payload.ItemStableSyncId, StringComparison.Ordinal) ||
            command.ExpectedAggregateVersion != payload.ExpectedItemVersion)
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// The lease must carry exactly the permissions the descriptor requires, in the same order
    /// under ordinal comparison. Its lease id and fencing epoch must equal the command's. The
    /// SHA-256 recomputed over the permission list must equal the hash stored in the lease.
    /// </summary>
    private static void RequireLeaseBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        var requiredPermissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
            descriptor,
            lease.RequiredUserPermissions,
            false);
        if (lease.LeaseId != command.PermissionLeaseId ||
            lease.FencingEpoch != command.FencingEpoch ||
            !requiredPermissions.SequenceEqual(lease.RequiredUserPermissions, StringComparer.Ordinal) ||
            !string.Equals(
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(requiredPermissions),
                lease.RequiredUserPermissionsSha256,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Picks the authority item matching kind, id and parent id. Take(2) is enough to tell "exactly
    /// one" from "duplicate". The item's version may lag the payload's expected version but not
    /// exceed it: with expected 4, authority versions 3 or 4 pass and 5 fails. The payload's
    /// negative stock policy must be one the item allows.
    /// </summary>
    private static PosInventoryStockMutationSnapshot MapSnapshot(
        HybridEdgeTypedPosCommandV2 command,
        PosInventoryAuthorityPayloadV1 inventory,
        string inventorySha,
        PosBootstrapKernelSnapshot bootstrap,
        HybridEdgePosInventoryStockMutationPayloadV1 payload)
    {
        var selected = inventory.Items
            .Where(item => string.Equals(item.ItemKind, payload.ItemKind, StringComparison.Ordinal) &&
                           string.Equals(item.ItemStableSyncId, payload.ItemStableSyncId, StringComparison.Ordinal) &&
                           string.Equals(item.ParentProductStableSyncId, payload.ParentProductStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (selected.Length != 1 ||
            selected[0].ItemVersion > payload.ExpectedItemVersion ||
            !selected[0].AllowedNegativeStockPolicies.Contains(payload.NegativeStockPolicy, StringComparer.Ordinal))
        {
            throw InvalidEvidence();
        }
        // Both boolean arguments get the same value: true for a business owner, or when either
        // listed inventory adjustment permission is granted.
        var inventoryAuthority = new PosInventoryAuthoritySnapshot(
            bootstrap.SnapshotHash,
            command.BusinessId,
            null,
            command.UserId,
            command.UserScopeSha256,
            command.RoleVersion,
            bootstrap.IsBusinessOwner || bootstrap.GrantedPermissions.Contains(
                "Permissions.Inventory.Adjust",
                StringComparer.Ordinal) ||
            bootstrap.GrantedPermissions.Contains(
                "CanAdjustInventory",
                StringComparer.Ordinal),
            bootstrap.IsBusinessOwner || bootstrap.GrantedPermissions.Contains(
                "Permissions.Inventory.Adjust",
                StringComparer.Ordinal) ||
            bootstrap.GrantedPermissions.Contains(
                "CanAdjustInventory",
                StringComparer.Ordinal));
        var authority = selected[0];
        // The stock quantity and version come from the pinned authority. Callers that have a
        // resolver replace this item with the current state.
        var item = new PosInventoryItemSnapshot(
            inventorySha,
            command.BusinessId,
            null,
            HybridEdgePosInventoryStockMutationCommandParserV2.MapItemKind(authority.ItemKind),
            authority.ItemStableSyncId,
            authority.ItemVersion,
            authority.IsActive,
            authority.StockTrackingEnabled,
            authority.HasRecipe,
            authority.HasVariants,
            authority.ParentProductStableSyncId,
            authority.ParentStockTrackingEnabled,
            authority.ParentHasRecipe,
            authority.ParentHasVariants,
            authority.CurrentQuantity,
            authority.UnitStableSyncId,
            authority.UnitCost);
        return new PosInventoryStockMutationSnapshot(
            inventorySha, inventoryAuthority, item, null);
    }

    /// <summary>
    /// The hash format is checked first so that Convert.FromHexString never sees malformed input.
    /// The constant-time comparison is made over the raw bytes, and both buffers are cleared
    /// afterwards.
    /// </summary>
    private static void RequirePayloadSha(ReadOnlySpan<byte> payload, string expectedSha)
    {
        if (!IsSha(expectedSha))
        {
            throw InvalidEvidence();
        }

        var actual = SHA256.HashData(payload);
        var expected = Convert.FromHexString(expectedSha);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            {
                throw InvalidEvidence();
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actual);
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// Returns null when no replay record matches the operation id or the SHA-256 of the
    /// idempotency key, and the kernel then runs. Any match must be a single record found by both
    /// keys, with disposition "Applied" and an ack version one above the expected item version. Its
    /// command and payload hashes must also match this command.
    /// </summary>
    private static HybridEdgePosInventoryStockMutationExactEvaluationV2? TryEvaluateVerifiedReplay(
        HybridEdgeTypedPosCommandV2 command,
        ReadOnlySpan<byte> canonicalPayload,
        HybridEdgePosInventoryStockMutationPayloadV1 payload,
        PosInventoryAuthorityPayloadV1 inventory)
    {
        var operationReplay = inventory.Items
            .SelectMany(item => item.ReplayEvidence)
            .Where(value => string.Equals(value.OperationStableSyncId, command.OperationId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        var idempotencySha = Sha256(command.IdempotencyKey);
        var idempotencyReplay = inventory.Items
            .SelectMany(item => item.ReplayEvidence)
            .Where(value => string.Equals(value.IdempotencyKeySha256, idempotencySha, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (operationReplay.Length == 0 && idempotencyReplay.Length == 0)
        {
            return null;
        }
        if (operationReplay.Length != 1 ||
            idempotencyReplay.Length != 1 ||
            operationReplay[0] != idempotencyReplay[0])
        {
            throw InvalidEvidence();
        }

        var replay = operationReplay[0];
        var commandSha = command.ComputeCanonicalSha256();
        var payloadSha = Convert.ToHexStringLower(SHA256.HashData(canonicalPayload));
        // The addition is checked, so long.MaxValue throws OverflowException, which
        // EvaluateExactAsync wraps as InvalidDataException.
        var nextVersion = checked(payload.ExpectedItemVersion + 1L);
        // A null CanonicalAckVersion never equals nextVersion, so it is rejected here. That makes
        // the later .Value reads on this record succeed.
        if (!string.Equals(replay.Disposition, "Applied", StringComparison.Ordinal) ||
            replay.CanonicalAckVersion != nextVersion ||
            !string.Equals(replay.CommandSha256, commandSha, StringComparison.Ordinal) ||
            !string.Equals(replay.CommandPayloadSha256, payloadSha, StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }

        // SingleOrDefault throws InvalidOperationException when more than one item matches, and
        // that exception is also wrapped as invalid evidence.
        var authority = inventory.Items.SingleOrDefault(item =>
            item.ItemKind == payload.ItemKind &&
            item.ItemStableSyncId == payload.ItemStableSyncId &&
            item.ParentProductStableSyncId == payload.ParentProductStableSyncId);
        if (authority is null || authority.ItemVersion < replay.CanonicalAckVersion.Value)
        {
            throw InvalidEvidence();
        }
        // The synthesized result is accepted with the quantity unchanged before and after and a
        // zero delta, and its evidence hashes are taken from the replay record instead of being
        // recomputed.
        var result = new PosInventoryStockMutationResult(
            PosInventoryStockDisposition.Accepted,
            null,
            null,
            replay.CommandPayloadSha256,
            replay.KernelInputSha256,
            replay.KernelResultSha256,
            [],
            true,
            payload.ItemStableSyncId,
            payload.ExpectedItemVersion,
            replay.CanonicalAckVersion.Value,
            authority.CurrentQuantity,
            authority.CurrentQuantity,
            0m,
            null,
            [],
            []);
        return new HybridEdgePosInventoryStockMutationExactEvaluationV2(
            new HybridEdgeCommandKernelEvidenceV2(
                replay.KernelInputSha256, replay.KernelResultSha256), result);
    }

    /// <summary>
    /// This check is looser than the replay check: a match on either the operation id or the
    /// idempotency key hash is enough, and the record is not otherwise validated.
    /// </summary>
    private static bool HasCloudReplayEvidence(
        HybridEdgeTypedPosCommandV2 command,
        PosInventoryAuthorityPayloadV1 inventory)
    {
        var idempotencySha = Sha256(command.IdempotencyKey);
        return inventory.Items
            .SelectMany(item => item.ReplayEvidence)
            .Any(value =>
                string.Equals(value.OperationStableSyncId, command.OperationId, StringComparison.Ordinal) ||
                string.Equals(value.IdempotencyKeySha256, idempotencySha, StringComparison.Ordinal));
    }

    /// <summary>
    /// Produces lowercase hex, which is the form IsSha accepts. The replay lookups compare it
    /// ordinally against the stored IdempotencyKeySha256.
    /// </summary>
    private static string Sha256(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        try
        {
            return Convert.ToHexStringLower(SHA256.HashData(bytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Null, wrong-length and uppercase values all return false.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Every validation failure shares this single message, so callers cannot tell causes apart by
    /// message text.
    /// </summary>
    private static InvalidDataException InvalidEvidence() =>
        new("The exact inventory stock mutation kernel evidence is unavailable.");

    /// <summary>
    /// The fields hold the exact instances that TakeValidatedSideEffectEvaluationAsync compares by
    /// reference before it reuses the evaluation.
    /// </summary>
    private sealed record TransactionalEvaluation(
        SqliteTransaction Transaction,
        HybridEdgeTypedPosCommandV2 Command,
        HybridEdgeOfflineCapabilityLeaseBinding Lease,
        HybridEdgePosInventoryStockMutationExactEvaluationV2 Evaluation);
}
