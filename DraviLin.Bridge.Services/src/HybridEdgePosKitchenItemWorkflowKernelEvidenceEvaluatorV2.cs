/*
 * Evaluates a kitchen item-workflow command, which marks order lines ready or undoes that, against
 * three signed bundle generations and the current order state. It produces evidence: the pre-state
 * and result hashes from PosKitchenItemWorkflowKernel, plus inventory overlays and, in some cases,
 * a resulting delivery snapshot hash. Every public and internal entry point funnels into
 * EvaluateExactCoreAsync. That method checks the descriptor, pins, lease and payload, maps the
 * signed sources, resolves the current order, runs the kernel and materializes inventory. Accepted
 * evaluations made inside a SQLite transaction are cached per generation set.
 * TakeValidatedSideEffectEvaluationAsync can later consume that cached result once for the same
 * transaction, command and lease instead of evaluating again.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Implements both the connectionless and the transactional evaluator interfaces. Both paths share
/// one core, and they differ only in how current order state and inventory overlays are read.
/// </summary>
internal sealed class HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
      IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Rejection code EvaluateCurrentAsync uses when the kernel accepts a command that changes
    /// nothing: same order version, no item or status transitions, and no inventory overlays.
    /// </summary>
    internal const string UnchangedReason = "kitchen-item-workflow-unchanged";
    /// <summary>
    /// Holds at most one cached evaluation per generation-set instance, keyed by reference
    /// identity. An entry disappears when its generation set is garbage collected, so a result that
    /// is never taken does not pin memory.
    /// </summary>
    private readonly ConditionalWeakTable<
        HybridEdgeCommandJournalV2ExactGenerationSet,
        TransactionalEvaluation
    > _transactionalEvaluations = new();
    private readonly HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2 _inventoryMaterializer;
    private readonly HybridEdgeCurrentKitchenOrderStateResolver _currentOrderStateResolver;

    /// <summary>
    /// Both collaborators are required; passing null for either fails construction immediately
    /// rather than at first evaluation.
    /// </summary>
    public HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2(
        HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2 inventoryMaterializer,
        HybridEdgeCurrentKitchenOrderStateResolver currentOrderStateResolver
    )
    {
        _inventoryMaterializer = inventoryMaterializer
            ?? throw new ArgumentNullException(nameof(inventoryMaterializer));
        _currentOrderStateResolver = currentOrderStateResolver
            ?? throw new ArgumentNullException(nameof(currentOrderStateResolver));
    }

    /// <summary>
    /// True only when all four no-op conditions hold. For example, a result going from version 7 to
    /// 7 with no item transitions, no order status transition and an empty overlay array counts as
    /// unchanged; any single transition makes it false.
    /// </summary>
    internal static bool IsUnchanged(
        HybridEdgePosKitchenItemWorkflowExactEvaluationV2 evaluation)
    {
        PosKitchenItemWorkflowResult result = evaluation.KernelResult;
        return result.ResultingOrderVersion == result.PreviousOrderVersion
               && result.ItemTransitions.IsEmpty
               && result.OrderStatusTransition is null
               && evaluation.LinkedInventoryOverlays.IsEmpty;
    }

    /// <summary>
    /// Delegates to the resolver, which returns the command rebound to the current order together
    /// with the read it used. EvaluateCurrentAsync passes that read on, so the order is not read
    /// twice in the same transaction.
    /// </summary>
    internal Task<(
        HybridEdgeTypedPosCommandV2 Command,
        LocalCurrentOrderReadResult CurrentOrderRead
    )> BindCurrentCommandAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken
    )
    {
        return _currentOrderStateResolver.BindCurrentKitchenCommandAsync(
            connection,
            transaction,
            command,
            cancellationToken);
    }

    /// <summary>
    /// Evaluates against the live order state inside the caller's transaction. It raises
    /// HybridEdgeCurrentCommandRejectedException for rejected or no-op results, and it caches
    /// accepted ones for the later side-effect step.
    /// </summary>
    internal async ValueTask<HybridEdgeCurrentCommandEvaluation> EvaluateCurrentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
    {
        (HybridEdgeTypedPosCommandV2 bound, LocalCurrentOrderReadResult currentOrderRead) =
            await BindCurrentCommandAsync(
                connection,
                transaction,
                command,
                cancellationToken).ConfigureAwait(false);
        // The evaluation runs on the bound command, not the caller's original, and reuses the
        // order read from binding.
        HybridEdgePosKitchenItemWorkflowExactEvaluationV2 evaluation =
            await EvaluateExactAsync(
                connection,
                transaction,
                bound,
                generations,
                lease,
                cancellationToken,
                currentOrderRead).ConfigureAwait(false);
        // A non-accepted disposition becomes a rejection that carries the kernel's code. The
        // requiresOnline flag is set only when the disposition is RequiresOnline.
        if (evaluation.KernelResult.Disposition
            != PosKitchenItemWorkflowDisposition.Accepted)
        {
            throw new HybridEdgeCurrentCommandRejectedException(
                evaluation.KernelResult.Disposition
                    == PosKitchenItemWorkflowDisposition.RequiresOnline,
                evaluation.KernelResult.RejectionCode);
        }

        // Runs after the disposition check, so only accepted results can be rejected as unchanged,
        // and then always with UnchangedReason and requiresOnline false.
        if (IsUnchanged(evaluation))
        {
            throw new HybridEdgeCurrentCommandRejectedException(
                requiresOnline: false,
                UnchangedReason);
        }

        // ConditionalWeakTable.Add throws if the key already exists, so any earlier entry for this
        // generation set is removed first and the newest evaluation replaces it.
        _transactionalEvaluations.Remove(generations);
        _transactionalEvaluations.Add(
            generations,
            new TransactionalEvaluation(
                transaction,
                bound,
                lease,
                evaluation));
        // Returns the bound command so the caller journals the same command instance that was
        // cached. The cache lookup later compares the command by reference.
        return new HybridEdgeCurrentCommandEvaluation(
            bound,
            evaluation.Evidence);
    }

    /// <summary>
    /// Connectionless evaluation. Nothing is cached here because there is no transaction to tie a
    /// later side-effect step to.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        HybridEdgePosKitchenItemWorkflowExactEvaluationV2 evaluation =
            await EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false);

        if (evaluation.KernelResult.Disposition
            != PosKitchenItemWorkflowDisposition.Accepted)
        {
            // Every non-accepted disposition, including RequiresOnline, is reported here as
            // unavailable evidence rather than a typed rejection.
            throw InvalidEvidence();
        }

        return evaluation.Evidence;
    }

    /// <summary>
    /// Transactional evaluation used by the journal. Connection and transaction are null-checked
    /// before any work, and accepted results are cached for TakeValidatedSideEffectEvaluationAsync.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        HybridEdgePosKitchenItemWorkflowExactEvaluationV2 evaluation =
            await EvaluateExactAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        // Only accepted evaluations are cached; a rejected one leaves any existing entry for this
        // generation set in place.
        if (evaluation.KernelResult.Disposition
            == PosKitchenItemWorkflowDisposition.Accepted)
        {
            _transactionalEvaluations.Remove(exactGenerations);
            _transactionalEvaluations.Add(
                exactGenerations,
                new TransactionalEvaluation(
                    transaction,
                    command,
                    offlineLeaseBinding,
                    evaluation));
        }

        // The rejection check follows the caching step, so an accepted result is always stored
        // before its evidence is returned.
        if (evaluation.KernelResult.Disposition
            != PosKitchenItemWorkflowDisposition.Accepted)
        {
            throw InvalidEvidence();
        }

        return evaluation.Evidence;
    }

    /// <summary>
    /// Returns the evaluation to apply as side effects. A cached result is reused only when it was
    /// produced for the same connection, transaction, command and lease instances; otherwise a
    /// fresh evaluation runs inside the given transaction.
    /// </summary>
    internal ValueTask<HybridEdgePosKitchenItemWorkflowExactEvaluationV2>
        TakeValidatedSideEffectEvaluationAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
            HybridEdgeOfflineCapabilityLeaseBinding lease,
            CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The entry is taken out of the table whether or not it matches, so a cached evaluation
        // can be consumed at most once. A second call always recomputes.
        if (_transactionalEvaluations.TryGetValue(
                exactGenerations,
                out TransactionalEvaluation? transactional))
        {
            _transactionalEvaluations.Remove(exactGenerations);
            // All comparisons use reference identity. An equal but distinct command or lease
            // object, or a different transaction, forces re-evaluation rather than reusing
            // possibly stale results.
            if (ReferenceEquals(
                    transaction.Connection,
                    connection)
                && ReferenceEquals(transactional.Transaction, transaction)
                && ReferenceEquals(transactional.Command, command)
                && ReferenceEquals(transactional.Lease, lease))
            {
                return ValueTask.FromResult(transactional.Evaluation);
            }
        }

        // The fallback goes through the public transactional overload, so null connection and
        // transaction arguments are rejected there before the core runs.
        return EvaluateExactAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            lease,
            cancellationToken);
    }

    /// <summary>
    /// Connectionless overload; the core then resolves order state and inventory without a database
    /// transaction.
    /// </summary>
    internal ValueTask<HybridEdgePosKitchenItemWorkflowExactEvaluationV2>
        EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken) =>
        EvaluateExactCoreAsync(
            connection: null,
            transaction: null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);

    /// <summary>
    /// The optional currentOrderRead lets EvaluateCurrentAsync hand over an order read it already
    /// made, which the resolver can reuse.
    /// </summary>
    internal ValueTask<HybridEdgePosKitchenItemWorkflowExactEvaluationV2>
        EvaluateExactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        LocalCurrentOrderReadResult? currentOrderRead = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        return EvaluateExactCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken,
            currentOrderRead);
    }

    /// <summary>
    /// Shared evaluation core. It validates every input binding before reading any state, so a
    /// mismatched pin, lease or payload fails before the kernel runs. Failures surface only as
    /// InvalidDataException or OperationCanceledException.
    /// </summary>
    private async ValueTask<HybridEdgePosKitchenItemWorkflowExactEvaluationV2>
        EvaluateExactCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        LocalCurrentOrderReadResult? currentOrderRead = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();

        // Connection and transaction must be supplied together or omitted together. When supplied,
        // the transaction must belong to that exact connection object.
        if ((connection is null) != (transaction is null)
            || connection is not null
            && !ReferenceEquals(transaction!.Connection, connection))
        {
            throw InvalidEvidence();
        }

        try
        {
            HybridEdgePosCommandDescriptorV2 descriptor =
                RequireDescriptor(command);

            // The descriptor's required bundle types are positional: index 0 is the bootstrap
            // bundle, 1 the floor bundle and 2 the inventory bundle. Each must sit at the same
            // index in the command's pins.
            HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration =
                RequireGeneration(command, exactGenerations,
                    descriptor.RequiredBundleTypes[0], pinIndex: 0);
            HybridEdgeCommandJournalV2ExactGeneration floorGeneration =
                RequireGeneration(command, exactGenerations,
                    descriptor.RequiredBundleTypes[1], pinIndex: 1);
            HybridEdgeCommandJournalV2ExactGeneration inventoryGeneration =
                RequireGeneration(command, exactGenerations,
                    descriptor.RequiredBundleTypes[2], pinIndex: 2);
            // The lease is checked after the generations and before the payload is parsed, so a
            // lease mismatch fails without touching payload data.
            RequireLeaseBinding(command, offlineLeaseBinding, descriptor);

            // The canonical payload buffer is cleared in the finally block below, including when
            // parsing or the kernel throws.
            byte[] payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            try
            {
                // Disposing the timing at the end of the block closes the measurement. The Mark
                // calls split it into signed-sources, current-order, kernel and inventory phases.
                using var timing = new HybridEdgeLocalOperationTiming("kitchen.evaluate");
                HybridEdgePosKitchenItemWorkflowPayloadV1 payload =
                    HybridEdgePosKitchenItemWorkflowPayloadV1.Parse(payloadBytes);
                // The payload must name the same order and expected version as the command
                // envelope, so the two cannot diverge.
                RequireCommandBinding(command, payload);

                // The digest is passed as trusted because RequireGeneration has already hashed
                // this payload and compared it with the pin. The mapper also binds the snapshot to
                // the command's business, user scope and role version.
                PosBootstrapKernelSnapshot bootstrap =
                    PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                        bootstrapGeneration.CanonicalPayloadUtf8,
                        bootstrapGeneration.Pin.PayloadSha256,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion);
                // The floor payload is hashed against its pinned digest again immediately before
                // it is parsed and validated for the command's scope.
                RequirePayloadSha(
                    floorGeneration.CanonicalPayloadUtf8.Span,
                    floorGeneration.Pin.PayloadSha256);
                PosFloorPayloadV2 floor =
                    PosFloorPayloadV2Validator.ParseAndValidate(
                        floorGeneration.CanonicalPayloadUtf8,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion);
                // Computed from the signed floor data before the current state is read. It decides
                // later whether a local delivery snapshot hash is produced.
                bool hasSignedCourierAuthority =
                    HasSignedCourierAuthority(floor, payload.OrderSyncId);
                timing.Mark("signed-sources");

                // The connectionless resolver reads without a transaction. Otherwise the caller's
                // connection and transaction, plus any prior order read, are used.
                HybridEdgeCurrentOrderStateV1 current = connection is null
                    ? await _currentOrderStateResolver.ResolveCurrentStateAsync(
                            command,
                            exactGenerations,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await _currentOrderStateResolver.ResolveCurrentStateAsync(
                            connection,
                            transaction!,
                            command,
                            exactGenerations,
                            cancellationToken,
                            currentOrderRead)
                        .ConfigureAwait(false);
                PosOpenOrderSnapshot order = current.Order;
                timing.Mark("current-order");
                // The floor digest serves as the snapshot's identity, and the order sync id is
                // checked again inside MapSnapshot.
                PosKitchenItemWorkflowSnapshot snapshot = MapSnapshot(
                    command,
                    order,
                    floorGeneration.Pin.PayloadSha256,
                    bootstrap,
                    payload.OrderSyncId);
                // The engine version comes from the registered descriptor and the snapshot version
                // from the floor pin. Command identity, idempotency key and creation time come
                // from the command envelope.
                var executionContext = new PosKernelExecutionContext(
                    command.BusinessId,
                    null,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    descriptor.EngineVersion,
                    "pos-kitchen-item-workflow-v1",
                    floorGeneration.Pin.SnapshotVersion,
                    command.OperationId,
                    command.IdempotencyKey,
                    command.CreatedAtUtc,
                    bootstrap.Policy,
                    command.UserScopeSha256,
                    command.RoleVersion);

                PosKitchenItemWorkflowResult result =
                    PosKitchenItemWorkflowKernel.Evaluate(
                        executionContext,
                        MapCommand(payload),
                        snapshot);
                // Both kernel hashes must be 64 lowercase hex characters, or the evidence is
                // treated as unavailable.
                if (!IsSha(result.PreStateSha256) || !IsSha(result.ResultSha256))
                {
                    throw InvalidEvidence();
                }
                // Null in most cases. It is only computed for an accepted MarkReady where neither
                // signed courier authority nor a courier collection applies.
                string? resultingDeliverySnapshotSha256 =
                    ComputeLocalResultingDeliverySnapshotSha256(
                        current,
                        result,
                        payload,
                        hasSignedCourierAuthority,
                        command.BusinessId);
                timing.Mark("kernel");
                // Inventory overlays are materialized only for accepted results and use the same
                // connection choice as the state read. Every other disposition yields an empty
                // array.
                ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>
                    inventoryOverlays = result.Disposition
                                        == PosKitchenItemWorkflowDisposition.Accepted
                        ? connection is null
                            ? await _inventoryMaterializer.MaterializeAsync(
                                    command,
                                    payload,
                                    bootstrapGeneration,
                                    inventoryGeneration,
                                    bootstrap,
                                    order,
                                    result,
                                    cancellationToken)
                                .ConfigureAwait(false)
                            : await _inventoryMaterializer.MaterializeAsync(
                                    connection,
                                    transaction!,
                                    command,
                                    payload,
                                    bootstrapGeneration,
                                    inventoryGeneration,
                                    bootstrap,
                                    order,
                                    result,
                                    cancellationToken)
                                .ConfigureAwait(false)
                        : [];
                timing.Mark("inventory");
                // Bundles the kernel hashes as journal evidence with the full kernel result,
                // overlays and optional delivery hash, so the side-effect step can reuse them.
                return new HybridEdgePosKitchenItemWorkflowExactEvaluationV2(
                    new HybridEdgeCommandKernelEvidenceV2(
                        result.PreStateSha256,
                        result.ResultSha256),
                    result,
                    inventoryOverlays,
                    resultingDeliverySnapshotSha256);
            }
            finally
            {
                // Clears the payload copy returned by GetCanonicalPayloadJsonUtf8 once evaluation
                // finishes or fails.
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged and is never turned into invalid evidence.
            throw;
        }
        catch (InvalidDataException)
        {
            // InvalidDataException, including every InvalidEvidence() thrown above, passes through
            // with its own message instead of being wrapped again.
            throw;
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidOperationException or JsonException
                  or KeyNotFoundException or OverflowException
                  or PosBootstrapKernelSnapshotMappingException
                  or PosFloorOpenOrderSnapshotMappingException)
        {
            // Only the listed parse, mapping and lookup exception types are wrapped. Any other
            // exception type propagates as thrown.
            throw new InvalidDataException(
                "The kitchen item-workflow evidence is invalid.",
                exception);
        }
    }

    /// <summary>
    /// Looks up the registered kitchen item-workflow descriptor for contract version 1. The command
    /// must carry that exact descriptor instance, target an "order" aggregate, have no branch id
    /// and declare contract version 1.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(
        HybridEdgeTypedPosCommandV2 command)
    {
        HybridEdgePosCommandDescriptorV2 descriptor =
            HybridEdgePosCommandRegistryV2.Require(
                "kitchen.item-workflow",
                1,
                "pos-kitchen-item-workflow-kernel-v1");
        if (!ReferenceEquals(command.Descriptor, descriptor)
            || command.AggregateType != "order"
            || command.BranchId.HasValue
            || command.CommandContractVersion != 1)
        {
            throw InvalidEvidence();
        }
        return descriptor;
    }

    /// <summary>
    /// Requires exactly three pins and three generations. The pin at pinIndex must name the
    /// expected bundle type, and the generation for that type must carry an equal pin, a verified
    /// envelope signature and a payload whose SHA-256 matches the pin.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int pinIndex)
    {
        if (command.BundlePins.Length != 3 || generations.Generations.Length != 3
            || !string.Equals(
                command.BundlePins[pinIndex].BundleType,
                bundleType,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
        HybridEdgeCommandJournalV2ExactGeneration generation =
            generations.Require(bundleType);
        if (!Equals(generation.Pin, command.BundlePins[pinIndex])
            || !generation.IsEnvelopeSignatureVerified)
        {
            throw InvalidEvidence();
        }
        RequirePayloadSha(
            generation.CanonicalPayloadUtf8.Span,
            generation.Pin.PayloadSha256);
        return generation;
    }

    /// <summary>
    /// Ordinal comparison means sync ids differing only in case count as different orders.
    /// </summary>
    private static void RequireCommandBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosKitchenItemWorkflowPayloadV1 payload)
    {
        if (!string.Equals(command.AggregateId, payload.OrderSyncId, StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != payload.ExpectedOrderVersion)
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// The lease's permission list must equal the descriptor's required permissions exactly, in the
    /// same order and without falling back to descriptor defaults. Its id and fencing epoch must
    /// match the command, and its stored permission hash must equal the hash computed from the
    /// list.
    /// </summary>
    private static void RequireLeaseBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        ImmutableArray<string> permissions;
        try
        {
            permissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                descriptor,
                lease.RequiredUserPermissions,
                allowDescriptorDefault: false);
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            // Permission validation failures are reduced to the generic invalid-evidence error, so
            // the caller cannot tell which rule failed.
            throw InvalidEvidence();
        }

        if (lease.LeaseId != command.PermissionLeaseId
            || lease.FencingEpoch != command.FencingEpoch
            || !permissions.SequenceEqual(
                lease.RequiredUserPermissions,
                StringComparer.Ordinal)
            || !string.Equals(
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions),
                lease.RequiredUserPermissionsSha256,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Converts the resolved open order into the kernel's kitchen snapshot. It fails when the order
    /// is not the one named in the payload or its item array is uninitialized.
    /// </summary>
    private static PosKitchenItemWorkflowSnapshot MapSnapshot(
        HybridEdgeTypedPosCommandV2 command,
        PosOpenOrderSnapshot order,
        string floorSha,
        PosBootstrapKernelSnapshot bootstrap,
        string orderSyncId)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (!string.Equals(
                order.OrderStableSyncId,
                orderSyncId,
                StringComparison.Ordinal)
            || order.Items.IsDefault)
        {
            throw InvalidEvidence();
        }

        // Kitchen authority is granted to business owners or to users whose bootstrap grants
        // "CanManageKitchen", matched case-sensitively.
        var authority = new PosKitchenAuthoritySnapshot(
            bootstrap.SnapshotHash,
            bootstrap.BusinessId,
            command.UserId,
            bootstrap.UserScopeSha256,
            bootstrap.RoleVersion,
            bootstrap.IsBusinessOwner
            || bootstrap.GrantedPermissions.Contains(
                "CanManageKitchen",
                StringComparer.Ordinal));
        var snapshot = new PosKitchenOrderSnapshot(
            floorSha,
            bootstrap.BusinessId,
            order.OrderStableSyncId,
            order.Version,
            order.TableStableSyncId,
            order.OrderType,
            order.Status,
            order.CurrencyCode,
            PosOrderSettlement.IsFinanciallySettled(
                order.FinalAmount,
                order.AmountPaid,
                order.AmountDue),
            order.DeliveryStatus,
            order.IsDeliveryWorkflowBypassed,
            order.IsActuallyDelivered,
            order.Items
                .OrderBy(static item => item.OrderItemStableSyncId, StringComparer.Ordinal)
                .Select(item => new PosKitchenOrderItemSnapshot(
                    item.OrderItemStableSyncId,
                    item.Version,
                    item.Quantity,
                    item.QuantityPaid,
                    item.Status,
                    item.PreparationStatus,
                    item.IsPreparationWorkflowBypassed,
                    PosHeldLineRule.IsWaiting(item)))
                .ToImmutableArray());
        return new PosKitchenItemWorkflowSnapshot(
            floorSha,
            authority,
            snapshot);
    }

    /// <summary>
    /// Reports whether the signed floor data gives this order a courier read key. The order-details
    /// section must be available, otherwise the evidence is rejected.
    /// </summary>
    private static bool HasSignedCourierAuthority(
        PosFloorPayloadV2 floor,
        string orderStableSyncId)
    {
        if (floor.OrderDetails.State != PosBundleSectionStateV1.Available
            || floor.OrderDetails.Data is null)
        {
            throw InvalidEvidence();
        }

        // Take(2) is enough to tell zero, one or several matches apart without scanning every open
        // order.
        PosFloorOpenOrderV2[] matches = floor.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(
                order.SyncId,
                orderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // No match means no courier authority; one match decides by its courier key; duplicate
        // matches for one order id are rejected as invalid.
        return matches.Length switch
        {
            0 => false,
            1 => matches[0].DeliveryOperational.CourierStableReadKey is not null,
            _ => throw InvalidEvidence()
        };
    }

    /// <summary>
    /// Rebuilds the open order as it would look after the kernel result and hashes it with the
    /// delivery lifecycle hash. It only copies kernel-owned fields, and rejects the result if any
    /// identity, quantity or count differs.
    /// </summary>
    private static string? ComputeLocalResultingDeliverySnapshotSha256(
        HybridEdgeCurrentOrderStateV1 current,
        PosKitchenItemWorkflowResult result,
        HybridEdgePosKitchenItemWorkflowPayloadV1 payload,
        bool hasSignedCourierAuthority,
        int businessId)
    {
        if (result.Disposition != PosKitchenItemWorkflowDisposition.Accepted
            || payload.Action != "MarkReady"
            || hasSignedCourierAuthority
            || current.IsCourierCollection)
        {
            return null;
        }

        PosKitchenOrderSnapshot resulting = result.ResultingOrder
            ?? throw InvalidEvidence();
        PosOpenOrderSnapshot before = current.Order;
        // The resulting version must be exactly one above the prior version; for example, before 7
        // requires previous 7 and resulting 8. Table, type, currency and line count must all be
        // unchanged.
        if (businessId <= 0
            || result.PreviousOrderVersion != before.Version
            || result.ResultingOrderVersion != resulting.Version
            || resulting.Version != before.Version + 1
            || !string.Equals(
                resulting.OrderStableSyncId,
                before.OrderStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                resulting.TableStableSyncId,
                before.TableStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                resulting.OrderType,
                before.OrderType,
                StringComparison.Ordinal)
            || !string.Equals(
                resulting.CurrencyCode,
                before.CurrencyCode,
                StringComparison.Ordinal)
            || before.Items.IsDefault
            || resulting.Items.IsDefault
            || before.Items.Length != resulting.Items.Length)
        {
            throw InvalidEvidence();
        }

        // Indexes resulting lines by sync id. Duplicate ids make ToDictionary throw
        // ArgumentException, which the core wraps as InvalidDataException.
        Dictionary<string, PosKitchenOrderItemSnapshot> resultingItems =
            resulting.Items.ToDictionary(
                static item => item.OrderItemStableSyncId,
                StringComparer.Ordinal);
        if (resultingItems.Count != resulting.Items.Length)
        {
            throw InvalidEvidence();
        }

        // Each prior line must appear once, have a resulting counterpart and keep its quantity and
        // paid quantity. Only version, status, preparation status and the bypass flag are taken
        // from the result.
        var witnessed = new HashSet<string>(StringComparer.Ordinal);
        ImmutableArray<PosOpenOrderItemSnapshot> items = before.Items.Select(item =>
        {
            if (!witnessed.Add(item.OrderItemStableSyncId)
                || !resultingItems.TryGetValue(item.OrderItemStableSyncId, out PosKitchenOrderItemSnapshot? change)
                || change.Quantity != item.Quantity
                || change.QuantityPaid != item.QuantityPaid)
            {
                throw InvalidEvidence();
            }

            return item with
            {
                Version = change.Version,
                Status = change.Status,
                PreparationStatus = change.PreparationStatus,
                IsPreparationWorkflowBypassed = change.IsPreparationWorkflowBypassed
            };
        }).ToImmutableArray();
        // Confirms that every resulting line was matched by a prior line.
        if (witnessed.Count != resultingItems.Count)
        {
            throw InvalidEvidence();
        }

        // Hashes the prior order with the resulting order-level status, delivery and version
        // fields and the updated lines, scoped to the business id.
        return HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2
            .ComputeCanonicalOrderSnapshotHash(
                before with
                {
                    Version = resulting.Version,
                    Status = resulting.Status,
                    DeliveryStatus = resulting.DeliveryStatus,
                    IsDeliveryWorkflowBypassed =
                        resulting.IsDeliveryWorkflowBypassed,
                    IsActuallyDelivered = resulting.IsActuallyDelivered,
                    Items = items
                },
                businessId);
    }

    /// <summary>
    /// Only the exact string "MarkReady" maps to MarkReady; any other action value maps to
    /// UndoReady.
    /// </summary>
    private static PosKitchenItemWorkflowCommand MapCommand(
        HybridEdgePosKitchenItemWorkflowPayloadV1 payload)
    {
        return new PosKitchenItemWorkflowCommand(
            payload.OrderSyncId,
            payload.ExpectedOrderVersion,
            payload.ExpectedKitchenSnapshotSha256,
            payload.Action == "MarkReady"
                ? PosKitchenItemWorkflowAction.MarkReady
                : PosKitchenItemWorkflowAction.UndoReady,
            payload.Items
                .Select(item => new PosKitchenItemWorkflowLineCommand(
                    item.OrderItemSyncId,
                    item.ExpectedItemVersion))
                .ToImmutableArray());
    }

    /// <summary>
    /// Hashes the payload with SHA-256 and compares it with the pinned digest in fixed time. The
    /// expected value is validated as lowercase hex before decoding, so FromHexString cannot fail
    /// on malformed input.
    /// </summary>
    private static void RequirePayloadSha(
        ReadOnlySpan<byte> payload,
        string expectedSha)
    {
        if (!IsSha(expectedSha))
        {
            throw InvalidEvidence();
        }
        byte[] actual = SHA256.HashData(payload);
        byte[] expected = Convert.FromHexString(expectedSha);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(
                    actual,
                    expected))
            {
                throw InvalidEvidence();
            }
        }
        finally
        {
            // Both digest buffers are cleared whether the comparison succeeds or throws.
            CryptographicOperations.ZeroMemory(actual);
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    private static bool IsSha(string? value)
    {
        // Accepts only 64 lowercase hex characters, so a digest with uppercase letters, or a null
        // or short value, is rejected.
        return value is { Length: 64 }
            && value.All(static character =>
                character is >= '0' and <= '9'
                    or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Returns a new exception on each call for callers to throw. It always carries the same
    /// message, so callers cannot tell which check failed.
    /// </summary>
    private static InvalidDataException InvalidEvidence()
    {
        return new InvalidDataException(
            "The exact kitchen item-workflow kernel evidence is unavailable.");
    }
    /// <summary>
    /// Captures the inputs an accepted evaluation was made for.
    /// TakeValidatedSideEffectEvaluationAsync compares the transaction, command and lease by
    /// reference before reusing the evaluation.
    /// </summary>
    private sealed record TransactionalEvaluation(
        SqliteTransaction Transaction,
        HybridEdgeTypedPosCommandV2 Command,
        HybridEdgeOfflineCapabilityLeaseBinding Lease,
        HybridEdgePosKitchenItemWorkflowExactEvaluationV2 Evaluation);

}
