/*
 * Checks a delivery-lifecycle POS command against its pinned, signature-verified bundle
 * generations, its offline lease and the order's current state, runs PosDeliveryLifecycleKernel,
 * and returns the kernel's pre-state and result digests as evidence. The evaluation entry points
 * all reach EvaluateExactCoreAsync, which validates descriptor, pins and lease, parses the
 * payload, builds a snapshot from either the signed floor order or a locally composed order, and
 * may materialize inventory overlays. Accepted transactional evaluations are cached per
 * generation-set instance and taken once by TakeValidatedSideEffectEvaluationAsync. Validation
 * failures surface as InvalidDataException, while EvaluateCurrentAsync reports kernel rejections
 * with HybridEdgeCurrentCommandRejectedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Serilog;

namespace DraviLin.Bridge.Services;

// Builds delivery lifecycle kernel evidence from signed bundles and the current order state.
internal sealed partial class HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2 :
    IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
    IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Static, so it is shared by every instance. It maps "businessId:aggregateId" to the
    /// Environment.TickCount64 value of the last refusal warning for that order, and
    /// LogRefusedBinding reads it to throttle repeats.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> RefusalLoggedAtTicks =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Used only when a contract version 2 command is accepted, to turn the kernel result into
    /// inventory lifecycle overlays for the same order.
    /// </summary>
    private readonly HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2 _inventoryMaterializer;
    /// <summary>
    /// Keyed by the generation-set object's identity, because ConditionalWeakTable compares keys by
    /// reference. The table does not keep a key alive, so an entry disappears with its generation
    /// set. EvaluateCurrentAsync and the transactional EvaluateAsync write entries, and
    /// TakeValidatedSideEffectEvaluationAsync consumes them.
    /// </summary>
    private readonly ConditionalWeakTable<HybridEdgeCommandJournalV2ExactGenerationSet, TransactionalEvaluation>
        _transactionalEvaluations = [];

    /// <summary>
    /// Rejection code for an accepted result that would change nothing. It is internal so callers
    /// can recognise it as distinct from kernel rejection codes.
    /// </summary>
    internal const string UnchangedReason = "delivery-lifecycle-unchanged";
    /// <summary>
    /// Binds commands to the current delivery digest and resolves the order's current state, either
    /// inside a caller's transaction or without one.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver _currentOrderStateResolver;
    /// <summary>
    /// Records the exact instances an evaluation was computed for. A later take compares each one
    /// by reference before it reuses the cached evaluation.
    /// </summary>
    private sealed record TransactionalEvaluation(
        SqliteTransaction Transaction,
        HybridEdgeTypedPosCommandV2 Command,
        HybridEdgeOfflineCapabilityLeaseBinding Lease,
        HybridEdgePosDeliveryLifecycleExactEvaluationV2 Evaluation);
    /// <summary>
    /// Result of BindComposedDeliverySnapshot: the digest placed into the snapshot, the courier
    /// facts that were hashed to reach it, and diagnostics for the refusal log.
    /// </summary>
    internal sealed record ComposedDeliveryBinding(
        string SnapshotHash,
        string? CourierStableSyncId,
        string? CourierUserStableSyncId,
        string? CourierName,
        HybridEdgeDeliverySnapshotBindingDiagnosticsV1 Diagnostics);
    /// <summary>
    /// When the kernel returns this rejection code, EvaluateExactCoreAsync calls LogRefusedBinding.
    /// Other rejection codes are not logged here.
    /// </summary>
    private const string SnapshotMismatchCode = "delivery-snapshot-mismatch";
    /// <summary>
    /// Entry count at which the refusal throttle map is emptied before the next key is inserted.
    /// </summary>
    private const int MaximumRefusalLogOrders = 256;

    public HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentKitchenOrderStateResolver currentOrderStateResolver,
        HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2 inventoryMaterializer)
    {
        _inventoryMaterializer = inventoryMaterializer;
        // Every evaluation path resolves order state through this resolver, so a missing one fails
        // at construction rather than on the first command.
        _currentOrderStateResolver = currentOrderStateResolver ??
            throw new ArgumentNullException(nameof(currentOrderStateResolver));
    }

    /// <summary>
    /// An accepted result that changes nothing: same version, no item, status or courier
    /// transition, and no inventory overlay. EvaluateCurrentAsync refuses it as unchanged.
    /// </summary>
    internal static bool IsUnchanged(HybridEdgePosDeliveryLifecycleExactEvaluationV2 evaluation) =>
        evaluation.KernelResult.ResultingOrderVersion == evaluation.KernelResult.PreviousOrderVersion &&
        evaluation.KernelResult.ItemTransitions.IsEmpty &&
        evaluation.KernelResult.StatusTransition is null &&
        evaluation.KernelResult.CourierTransition is null &&
        evaluation.LinkedInventoryOverlays.IsEmpty;

    /// <summary>
    /// The resolver first binds the command to the order's current delivery state inside the
    /// transaction. It returns either the same instance or a new command, together with the order
    /// read it performed, and that read is passed on to the later state resolution. A different
    /// instance turns on digest rebinding in the core, and the rebound command comes back as
    /// BoundCommand.
    /// </summary>
    internal async ValueTask<HybridEdgePosDeliveryLifecycleExactEvaluationV2> EvaluatePreflightAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
    {
        (HybridEdgeTypedPosCommandV2 boundCommand, LocalCurrentOrderReadResult currentOrderRead) = await
            _currentOrderStateResolver.BindCurrentDeliveryCommandAsync(
                connection,
                transaction,
                command,
                cancellationToken).ConfigureAwait(false);
        // The last argument is true exactly when the resolver returned a new command instance, so
        // an unchanged command is evaluated as given.
        return await EvaluateExactCoreAsync(
            connection,
            transaction,
            boundCommand,
            generations,
            lease,
            cancellationToken,
            currentOrderRead,
            !ReferenceEquals(command, boundCommand)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the preflight and turns non-accepted and no-op outcomes into
    /// HybridEdgeCurrentCommandRejectedException. Otherwise it caches the accepted evaluation for a
    /// later take and returns the command to continue with, bound if it was rebound, together with
    /// its evidence.
    /// </summary>
    internal async ValueTask<HybridEdgeCurrentCommandEvaluation> EvaluateCurrentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
    {
        HybridEdgePosDeliveryLifecycleExactEvaluationV2 evaluation = await EvaluatePreflightAsync(
            connection,
            transaction,
            command,
            generations,
            lease,
            cancellationToken).ConfigureAwait(false);
        // The flag passed on is true only for a stale rejection, so the caller can tell a stale
        // command from other rejections.
        if (evaluation.KernelResult.Disposition != PosDeliveryLifecycleDisposition.Accepted)
        {
            // The kernel's rejection code passes through unchanged, so the caller sees the same
            // code the kernel produced.
            throw new HybridEdgeCurrentCommandRejectedException(
                evaluation.KernelResult.Disposition == PosDeliveryLifecycleDisposition.RequiresOnline,
                evaluation.KernelResult.RejectionCode);
        }

        // Checked only after acceptance. For example, an accepted result whose resulting and
        // previous versions are both 4, with no transitions and no overlays, is refused with
        // UnchangedReason.
        if (IsUnchanged(evaluation))
        {
            throw new HybridEdgeCurrentCommandRejectedException(false, UnchangedReason);
        }

        // Stored under the bound command, so a later take must pass that same instance.
        command = evaluation.BoundCommand ?? command;
        // Remove before Add, because ConditionalWeakTable.Add throws when the key is already
        // present. The entry lives only as long as the generations object.
        _transactionalEvaluations.Remove(generations);
        // The transaction and lease are stored with the result, so a take from another transaction
        // or with another lease evaluates again instead of reusing this result.
        _transactionalEvaluations.Add(generations, new TransactionalEvaluation(
            transaction,
            command,
            lease,
            evaluation));
        return new(command, evaluation.Evidence);
    }

    /// <summary>
    /// Non-transactional entry: the core resolves current state without a connection and caches
    /// nothing. Rejected and requires-online outcomes both become the same InvalidDataException, so
    /// only accepted evidence is ever returned.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        HybridEdgePosDeliveryLifecycleExactEvaluationV2 evaluation = await EvaluateExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false);
        // Unlike EvaluateCurrentAsync, a stale outcome is not distinguished from other rejections
        // here.
        if (evaluation.KernelResult.Disposition != PosDeliveryLifecycleDisposition.Accepted)
        {
            throw InvalidEvidence();
        }

        return evaluation.Evidence;
    }

    /// <summary>
    /// Transactional interface entry. The command is evaluated exactly as given, with no digest
    /// rebinding, and an accepted result is cached for the same generation set.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // Checked here because the core treats a null connection and a null transaction together
        // as the non-transactional path. Without this check, a call with both null would quietly
        // switch paths.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        HybridEdgePosDeliveryLifecycleExactEvaluationV2 evaluation = await EvaluateExactAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false);
        // Only accepted evaluations are cached. The caching step runs before the throw below, so
        // it is reached only for results that are then returned.
        if (evaluation.KernelResult.Disposition == PosDeliveryLifecycleDisposition.Accepted)
        {
            _transactionalEvaluations.Remove(exactGenerations);
            _transactionalEvaluations.Add(exactGenerations, new TransactionalEvaluation(
                transaction,
                command,
                offlineLeaseBinding,
                evaluation));
        }

        if (evaluation.KernelResult.Disposition != PosDeliveryLifecycleDisposition.Accepted)
        {
            throw InvalidEvidence();
        }

        return evaluation.Evidence;
    }

    /// <summary>
    /// Returns the evaluation cached for this generation set when every stored instance matches.
    /// Otherwise it evaluates again through the transactional EvaluateExactAsync, which does no
    /// rebinding, so the command's expected digest must already bind.
    /// </summary>
    internal ValueTask<HybridEdgePosDeliveryLifecycleExactEvaluationV2> TakeValidatedSideEffectEvaluationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
    {
        // Checked before the cache lookup, so a cancelled caller leaves any cached entry in place.
        cancellationToken.ThrowIfCancellationRequested();
        if (_transactionalEvaluations.TryGetValue(
                exactGenerations,
                out TransactionalEvaluation? stored))
        {
            // A caller whose instances do not match also discards the entry. The original caller
            // then falls through to a fresh evaluation.
            _transactionalEvaluations.Remove(exactGenerations);
            // The cached evaluation is reused only for the very same connection, transaction,
            // command and lease instances; any other caller evaluates again. The entry is removed
            // first, so it is taken at most once.
            if (ReferenceEquals(transaction.Connection, connection) &&
                ReferenceEquals(stored.Transaction, transaction) &&
                ReferenceEquals(stored.Command, command) &&
                ReferenceEquals(stored.Lease, lease))
            {
                // Returned synchronously without touching the database. The result reflects the
                // state read when it was cached, within the same transaction.
                return ValueTask.FromResult(stored.Evaluation);
            }
        }

        // Reached when nothing is cached, when the entry was already taken, or when any instance
        // differs.
        return EvaluateExactAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            lease,
            cancellationToken);
    }

    /// <summary>
    /// Both nulls select the non-transactional path in the core, where the resolver reads current
    /// state on its own.
    /// </summary>
    internal ValueTask<HybridEdgePosDeliveryLifecycleExactEvaluationV2> EvaluateExactAsync(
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
    /// Rejects nulls here so a transactional caller cannot slip into the non-transactional path by
    /// passing two nulls.
    /// </summary>
    internal ValueTask<HybridEdgePosDeliveryLifecycleExactEvaluationV2> EvaluateExactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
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

    /// <summary>
    /// Runs the checks in a fixed order: descriptor, the first two pinned generations, lease,
    /// payload and its binding to the envelope, bootstrap mapping, floor validation, snapshot
    /// mapping, optional digest rebinding, kernel evaluation, output digest check, refusal logging
    /// and overlays. Any failed check throws before the kernel runs, and the optional parameters
    /// are set only by EvaluatePreflightAsync.
    /// </summary>
    private async ValueTask<HybridEdgePosDeliveryLifecycleExactEvaluationV2> EvaluateExactCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        LocalCurrentOrderReadResult? currentOrderRead = null,
        bool bindCurrentDeliveryDigest = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        // The connection and transaction must be given together and belong to each other; the
        // null-connection path resolves order state without a transaction.
        if ((connection is null) != (transaction is null) ||
            (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
        {
            throw InvalidEvidence();
        }

        // Everything that parses or maps data runs inside this try, so its known failure types can
        // be wrapped uniformly below.
        try
        {
            // Must come first, because the bundle types used for the generation lookups below are
            // read from the descriptor it returns.
            HybridEdgePosCommandDescriptorV2 descriptor = RequireDescriptor(command);
            // By position, descriptor bundle type 0 is mapped as the bootstrap and type 1 is
            // parsed as the floor. The pin at the same index must name that type.
            HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration = RequireGeneration(
                command,
                exactGenerations,
                descriptor.RequiredBundleTypes[0],
                pinIndex: 0);
            HybridEdgeCommandJournalV2ExactGeneration floorGeneration = RequireGeneration(
                command,
                exactGenerations,
                descriptor.RequiredBundleTypes[1],
                pinIndex: 1);
            // The lease is checked before any payload bytes are parsed, so a mismatched lease
            // fails without parsing.
            RequireLeaseBinding(command, offlineLeaseBinding, descriptor);

            byte[] payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            // The canonical payload bytes are zeroed in the matching finally whether parsing,
            // mapping or the kernel throws.
            try
            {
                HybridEdgePosDeliveryLifecyclePayloadV1 payload =
                    HybridEdgePosDeliveryLifecyclePayloadV1.Parse(payloadBytes);
                // The envelope's aggregate id and expected version must equal the payload's order
                // id and expected order version, so the two cannot disagree.
                RequireCommandBinding(command, payload);

                // The pinned digest is handed over as trusted. RequireGeneration has already
                // rehashed these exact bytes against it and checked the envelope signature.
                PosBootstrapKernelSnapshot bootstrap = PosBootstrapKernelSnapshotMapper
                    .MapCanonicalPayloadWithTrustedDigest(
                        bootstrapGeneration.CanonicalPayloadUtf8,
                        bootstrapGeneration.Pin.PayloadSha256,
                        command.BusinessId,
                        command.UserScopeSha256,
                        command.RoleVersion);
                // The floor bytes are hashed against their pin again directly before parsing. The
                // validator then scopes the floor to the command's business, user scope and role
                // version.
                RequirePayloadSha(floorGeneration.CanonicalPayloadUtf8.Span, floorGeneration.Pin.PayloadSha256);
                PosFloorPayloadV2 floor = PosFloorPayloadV2Validator.ParseAndValidate(
                    floorGeneration.CanonicalPayloadUtf8,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);

                (
                    PosDeliveryLifecycleSnapshot snapshot,
                    PosOpenOrderSnapshot currentOrder,
                    HybridEdgeDeliverySnapshotBindingDiagnosticsV1 snapshotBinding) = await MapSnapshotAsync(
                    connection!,
                    transaction!,
                    command,
                    exactGenerations,
                    floor,
                    bootstrap,
                    payload,
                    cancellationToken,
                    currentOrderRead).ConfigureAwait(false);
                // Only on the preflight path that rebound the command: the expected digest is
                // replaced with the computed snapshot hash and the command is recreated around the
                // new canonical payload. The kernel then sees a matching digest, and the rebound
                // command is returned to the caller.
                if (bindCurrentDeliveryDigest)
                {
                    // The payload itself is rewritten, so the kernel command built from it below
                    // carries the computed snapshot hash as its expected digest.
                    payload = payload with
                    {
                        ExpectedDeliverySnapshotSha256 = snapshot.SnapshotHash,
                    };
                    byte[] currentPayload = HybridEdgePosDeliveryLifecycleCommandParserV2
                        .CreateCanonicalPayload(payload);
                    try
                    {
                        // Every envelope field except the payload is copied unchanged. The lease
                        // id, fencing epoch and bundle pins checked earlier therefore still hold
                        // for the rebuilt command, and its expected aggregate version comes from
                        // the payload.
                        command = HybridEdgeTypedPosCommandV2.Create(
                            command.Descriptor,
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
                            command.AggregateId,
                            payload.ExpectedOrderVersion,
                            currentPayload,
                            command.BundlePins);
                    }
                    finally
                    {
                        // Cleared even if Create throws; Create is expected to keep its own copy
                        // of the payload.
                        CryptographicOperations.ZeroMemory(currentPayload);
                    }
                }

                // The branch is null, consistent with RequireDescriptor refusing commands that
                // carry a branch. The engine version comes from the descriptor, the snapshot
                // version from the floor pin, and the policy from the bootstrap.
                var context = new PosKernelExecutionContext(
                    command.BusinessId,
                    null,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    descriptor.EngineVersion,
                    "pos-delivery-lifecycle-v1",
                    floorGeneration.Pin.SnapshotVersion,
                    command.OperationId,
                    command.IdempotencyKey,
                    command.CreatedAtUtc,
                    bootstrap.Policy,
                    command.UserScopeSha256,
                    command.RoleVersion);
                // The kernel sees the snapshot hash chosen during mapping and, on the rebinding
                // path, a payload whose expected digest equals it.
                PosDeliveryLifecycleResult result = PosDeliveryLifecycleKernel.Evaluate(
                    context,
                    HybridEdgePosDeliveryLifecycleCommandParserV2.ToKernelCommand(payload),
                    snapshot);
                // Both kernel digests must be 64 lowercase hex characters before they can become
                // evidence. Malformed output is treated as invalid evidence, whatever the
                // disposition.
                if (!IsSha(result.PreStateSha256) || !IsSha(result.ResultSha256))
                {
                    throw InvalidEvidence();
                }

                // Only a snapshot mismatch is logged, with the diagnostics gathered while the
                // snapshot was mapped. The rejection itself is still returned to the caller.
                if (string.Equals(result.RejectionCode, SnapshotMismatchCode, StringComparison.Ordinal))
                {
                    LogRefusedBinding(
                        command,
                        payload,
                        snapshot.SnapshotHash,
                        snapshotBinding);
                }

                // Inventory overlays are built only for contract version 2 and accepted results;
                // the third required bundle is looked up only in that case.
                ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2> overlays =
                    command.CommandContractVersion == 2 &&
                    result.Disposition == PosDeliveryLifecycleDisposition.Accepted
                        ? await _inventoryMaterializer.MaterializeDeliveryAsync(
                            connection!,
                            transaction!,
                            command,
                            bootstrapGeneration,
                            RequireGeneration(command, exactGenerations, descriptor.RequiredBundleTypes[2], pinIndex: 2),
                            bootstrap,
                            currentOrder,
                            result,
                            cancellationToken).ConfigureAwait(false)
                        : ImmutableArray<HybridEdgePosInventoryOrderLifecycleOverlayV2>.Empty;

                // BoundCommand is set only on the rebinding path. Otherwise it is null, which
                // EvaluateCurrentAsync resolves to the original command with ??.
                return new HybridEdgePosDeliveryLifecycleExactEvaluationV2(
                    new HybridEdgeCommandKernelEvidenceV2(result.PreStateSha256, result.ResultSha256),
                    result,
                    overlays,
                    bindCurrentDeliveryDigest ? command : null);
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
        catch (InvalidDataException)
        {
            // InvalidDataException raised by the checks above passes through as it is, so it is
            // not wrapped a second time by the filter below.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or JsonException or KeyNotFoundException or OverflowException or PosBootstrapKernelSnapshotMappingException)
        {
            // Known parse and validation failures are wrapped as InvalidDataException, so callers
            // handle one evidence-failure type; cancellation passes through unchanged.
            throw new InvalidDataException("The delivery lifecycle evidence is invalid.", exception);
        }
    }

    /// <summary>
    /// Writes one warning comparing the command's expected digest and version with the computed
    /// digest and the floor, history and local delivery versions behind it. Digests are shortened
    /// through HybridEdgeDeliveryCourierFactsV1.Short.
    /// </summary>
    private static void LogRefusedBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosDeliveryLifecyclePayloadV1 payload,
        string computed,
        HybridEdgeDeliverySnapshotBindingDiagnosticsV1 binding)
    {
        // Renders a missing version as "none" instead of an empty value, so an absent source stays
        // visible in the log.
        static string Version(long? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "none";
        long nowTicks = Environment.TickCount64;
        // The key uses the invariant-culture business id, so the same order maps to the same key
        // under any culture.
        string key = $"{command.BusinessId.ToString(CultureInfo.InvariantCulture)}:{command.AggregateId}";
        // Logs at most once per order per 60 seconds using the monotonic tick count. The map is
        // cleared outright at 256 entries, which bounds memory at the cost of allowing an early
        // repeat.
        if (RefusalLoggedAtTicks.TryGetValue(key, out long lastTicks) &&
            nowTicks - lastTicks < 60_000)
        {
            return;
        }

        // Emptying happens before the new key is written, so the entry for this order survives the
        // clear.
        if (RefusalLoggedAtTicks.Count >= MaximumRefusalLogOrders)
        {
            RefusalLoggedAtTicks.Clear();
        }

        RefusalLoggedAtTicks[key] = nowTicks;
        // The ":l" format specifier makes Serilog render these strings literally without quotes.
        // BusinessId and CourierPresent are logged as structured values.
        Log.Warning(
            "Delivery snapshot binding refused. BusinessId={BusinessId} OrderId={OrderId:l} Path={Path:l} CommandVersion={CommandVersion:l} CurrentVersion={CurrentVersion:l} FloorVersion={FloorVersion:l} HeadVersion={HeadVersion:l} DeliveryStateVersion={DeliveryStateVersion:l} Expected={Expected:l} Computed={Computed:l} FloorDigest={FloorDigest:l} HeadDigest={HeadDigest:l} CourierSource={CourierSource:l} CourierPresent={CourierPresent}",
            command.BusinessId,
            command.AggregateId,
            binding.Path,
            Version(payload.ExpectedOrderVersion),
            Version(binding.CurrentVersion),
            Version(binding.FloorVersion),
            Version(binding.HistoryVersion),
            Version(binding.DeliveryStateVersion),
            HybridEdgeDeliveryCourierFactsV1.Short(payload.ExpectedDeliverySnapshotSha256),
            HybridEdgeDeliveryCourierFactsV1.Short(computed),
            HybridEdgeDeliveryCourierFactsV1.Short(binding.FloorDigest),
            HybridEdgeDeliveryCourierFactsV1.Short(binding.HistoryDigest),
            binding.CourierSource,
            binding.CourierPresent);
    }

    /// <summary>
    /// Both registered contract versions are evaluated. The command must carry the registry's own
    /// descriptor instance for its version, target the "order" aggregate and carry no branch.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(
        HybridEdgeTypedPosCommandV2 command)
    {
        // Type and version are checked before the registry lookup, so any version other than 1 or
        // 2 is refused without consulting the registry.
        if (command.CommandType != "delivery.lifecycle" ||
            command.CommandContractVersion is not (1 or 2))
        {
            throw InvalidEvidence();
        }

        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            "delivery.lifecycle",
            command.CommandContractVersion,
            "pos-delivery-lifecycle-kernel-v1");
        // Reference equality means a descriptor that is equal in value but a separate instance is
        // still refused.
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            command.AggregateType != "order" ||
            command.BranchId.HasValue)
        {
            throw InvalidEvidence();
        }

        return descriptor;
    }

    /// <summary>
    /// Verifies one pinned generation. For a descriptor that lists three bundle types, the command
    /// must carry exactly three pins and the generation set exactly three generations, whichever
    /// index is asked for.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int pinIndex)
    {
        // Pins, generations and descriptor bundle types must have the same count, and the pin at
        // this index must name the requested bundle type, before the generation is accepted.
        int bundleCount = command.Descriptor.RequiredBundleTypes.Length;
        if (command.BundlePins.Length != bundleCount ||
            generations.Generations.Length != bundleCount ||
            !string.Equals(command.BundlePins[pinIndex].BundleType, bundleType, StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }

        // Looked up by bundle type, not by position; the pin comparison below then ties the lookup
        // back to the position.
        HybridEdgeCommandJournalV2ExactGeneration generation = generations.Require(bundleType);
        // The generation must equal the command's pin exactly and have a verified envelope
        // signature; its payload bytes are then rehashed against the pinned digest.
        if (!Equals(generation.Pin, command.BundlePins[pinIndex]) ||
            !generation.IsEnvelopeSignatureVerified)
        {
            throw InvalidEvidence();
        }

        // Rehashing the payload bytes proves they are the bytes the pin describes, beyond the
        // equality of the pin records themselves.
        RequirePayloadSha(generation.CanonicalPayloadUtf8.Span, generation.Pin.PayloadSha256);
        return generation;
    }

    /// <summary>
    /// A mismatch in either order id or expected version throws, so a payload cannot act on an
    /// order other than the envelope's.
    /// </summary>
    private static void RequireCommandBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosDeliveryLifecyclePayloadV1 payload)
    {
        if (!string.Equals(command.AggregateId, payload.OrderSyncId, StringComparison.Ordinal) ||
            command.ExpectedAggregateVersion != payload.ExpectedOrderVersion)
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Validates the offline lease against the command and the descriptor's required user
    /// permissions.
    /// </summary>
    private static void RequireLeaseBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        ImmutableArray<string> expectedPermissions;
        try
        {
            // RequireExact derives the permission list the descriptor demands from the lease's
            // list. Its known failure types become InvalidEvidence, so lease problems report like
            // every other evidence failure.
            expectedPermissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                descriptor,
                lease.RequiredUserPermissions);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            throw InvalidEvidence();
        }

        // The lease must match the command's lease id and fencing epoch, list exactly the
        // permissions the descriptor requires in that order, and carry their matching digest.
        if (lease.LeaseId != command.PermissionLeaseId ||
            lease.FencingEpoch != command.FencingEpoch ||
            !lease.RequiredUserPermissions.SequenceEqual(expectedPermissions, StringComparer.Ordinal) ||
            !string.Equals(
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(expectedPermissions),
                lease.RequiredUserPermissionsSha256,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Builds the kernel snapshot and also returns the resolver's current order, which the
    /// inventory materializer needs, and the diagnostics used if the binding is later refused.
    /// </summary>
    private async ValueTask<(
        PosDeliveryLifecycleSnapshot Snapshot,
        PosOpenOrderSnapshot Order,
        HybridEdgeDeliverySnapshotBindingDiagnosticsV1 SnapshotBinding)> MapSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        PosFloorPayloadV2 floor,
        PosBootstrapKernelSnapshot bootstrap,
        HybridEdgePosDeliveryLifecyclePayloadV1 payload,
        CancellationToken cancellationToken,
        LocalCurrentOrderReadResult? currentOrderRead)
    {
        // Floor order details must be available even when a local overlay exists, because the
        // floor order can still feed the composed courier facts.
        if (floor.OrderDetails.State != PosBundleSectionStateV1.Available ||
            floor.OrderDetails.Data is null)
        {
            throw InvalidEvidence();
        }

        // Take(2) is enough to tell a duplicate order id from a single match; two or more matches
        // are refused.
        PosFloorOpenOrderV2[] matches = floor.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(order.SyncId, payload.OrderSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matches.Length > 1)
        {
            throw InvalidEvidence();
        }

        // currentOrderRead is forwarded only on the transactional path. The non-transactional
        // overload resolves state from the command and generations alone.
        HybridEdgeCurrentOrderStateV1 current = connection is null
            ? await _currentOrderStateResolver.ResolveCurrentStateAsync(
                command,
                exactGenerations,
                cancellationToken).ConfigureAwait(false)
            : await _currentOrderStateResolver.ResolveCurrentStateAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                cancellationToken,
                currentOrderRead).ConfigureAwait(false);
        // Without a local overlay the signed floor order is the only source and must exist; with
        // an overlay the floor order is optional.
        if (!current.HasActiveLocalOverlay)
        {
            if (matches.Length != 1)
            {
                throw InvalidEvidence();
            }

            // Without a local overlay, the kernel sees the signed floor order exactly, including
            // its item list and courier.
            PosDeliveryLifecycleSnapshot signed = MapSignedSnapshot(
                command,
                floor,
                bootstrap,
                payload,
                matches[0]);
            // The diagnostics label this path "signed" with courier source "floor", and still
            // record cloud history and local delivery versions for comparison in the log.
            return (
                signed,
                current.Order,
                new HybridEdgeDeliverySnapshotBindingDiagnosticsV1(
                    "signed",
                    current.Order.Version,
                    matches[0].Version,
                    matches[0].DeliverySnapshotSha256,
                    current.CloudDeliveryFacts?.Revision,
                    current.CloudDeliveryFacts?.DeliverySnapshotSha256,
                    current.DeliveryState?.Version,
                    "floor",
                    signed.Order.CourierStableSyncId is not null ||
                        signed.Order.CourierUserStableSyncId is not null ||
                        signed.Order.CourierName is not null));
        }

        (PosDeliveryLifecycleSnapshot snapshot, HybridEdgeDeliverySnapshotBindingDiagnosticsV1 diagnostics) =
            MapLocallyComposedSnapshot(
                command,
                floor,
                bootstrap,
                payload,
                current,
                matches.Length == 1 ? matches[0] : null);
        // Both paths return the resolver's current order, not the floor order, as the order handed
        // to the inventory materializer.
        return (snapshot, current.Order, diagnostics);
    }

    /// <summary>
    /// Maps a signed floor order into the kernel's snapshot. Its courier must resolve from the
    /// floor, or the evaluation fails.
    /// </summary>
    private static PosDeliveryLifecycleSnapshot MapSignedSnapshot(
        HybridEdgeTypedPosCommandV2 command,
        PosFloorPayloadV2 floor,
        PosBootstrapKernelSnapshot bootstrap,
        HybridEdgePosDeliveryLifecyclePayloadV1 payload,
        PosFloorOpenOrderV2 order)
    {
        // Throws when the floor courier cannot be resolved, whereas the composed path falls back
        // to other sources instead.
        PosFloorCourierAuthorityV1? currentCourier = ResolveCurrentCourierAuthority(floor, order);
        string snapshotHash = ComputeCanonicalOrderSnapshotHash(
            order,
            bootstrap.BusinessId,
            currentCourier);
        // The locally computed hash wins. Only when it differs from the expected digest, and the
        // signed floor's own digest equals it, is the signed digest used instead, so a command
        // bound to the signed value still passes.
        if (!string.Equals(snapshotHash, payload.ExpectedDeliverySnapshotSha256, StringComparison.Ordinal) &&
            string.Equals(
                order.DeliverySnapshotSha256,
                payload.ExpectedDeliverySnapshotSha256,
                StringComparison.Ordinal))
        {
            snapshotHash = order.DeliverySnapshotSha256;
        }

        // Delivery may be managed by the business owner or by anyone granted the exact
        // CanManageDelivery permission, compared ordinally.
        var delivery = new PosDeliveryAuthoritySnapshot(
            bootstrap.SnapshotHash,
            bootstrap.BusinessId,
            command.UserId,
            bootstrap.UserScopeSha256,
            bootstrap.RoleVersion,
            CanManageDelivery: bootstrap.IsBusinessOwner ||
                bootstrap.GrantedPermissions.Contains("CanManageDelivery", StringComparer.Ordinal));
        // Items are sorted by parsed GUID, the same order the hash uses. The hash call above has
        // already refused non-canonical item ids, so ParseExact here does not fail.
        var orderSnapshot = new PosDeliveryOrderSnapshot(
            snapshotHash,
            bootstrap.BusinessId,
            order.SyncId,
            order.Version,
            order.TableSyncId,
            order.OrderType,
            order.Status,
            order.Currency,
            PosOrderSettlement.IsFinanciallySettled(
                order.FinalAmount,
                order.AmountPaid,
                order.AmountDue),
            order.DeliveryOperational.DeliveryStatus,
            order.DeliveryOperational.IsWorkflowBypassed,
            order.DeliveryOperational.IsActuallyDelivered,
            currentCourier?.CourierStableSyncId,
            currentCourier?.CourierUserStableSyncId,
            order.DeliveryOperational.CourierDisplayName,
            [.. order.Items
                .OrderBy(item => Guid.ParseExact(item.SyncId, "D"))
                .Select(item => new PosDeliveryOrderItemSnapshot(
                    item.SyncId,
                    item.Version,
                    item.Quantity,
                    item.QuantityPaid,
                    item.Status,
                    item.PreparationStatus,
                    item.IsPreparationWorkflowBypassed))]);
        // The courier authority comes from the payload's requested courier, not from the order's
        // current courier, and is null when the payload names no courier.
        var courier = MapCourierAuthority(floor, bootstrap.BusinessId, payload);
        return new PosDeliveryLifecycleSnapshot(snapshotHash, delivery, orderSnapshot, courier);
    }

    /// <summary>
    /// Builds the kernel snapshot from the locally overlaid order, with the digest and courier
    /// facts chosen by BindComposedDeliverySnapshot.
    /// </summary>
    private static (PosDeliveryLifecycleSnapshot Snapshot, HybridEdgeDeliverySnapshotBindingDiagnosticsV1 Diagnostics)
        MapLocallyComposedSnapshot(
            HybridEdgeTypedPosCommandV2 command,
            PosFloorPayloadV2 floor,
            PosBootstrapKernelSnapshot bootstrap,
            HybridEdgePosDeliveryLifecyclePayloadV1 payload,
            HybridEdgeCurrentOrderStateV1 current,
            PosFloorOpenOrderV2? signedFloorOrder)
    {
        ArgumentNullException.ThrowIfNull(current);
        PosOpenOrderSnapshot order = current.Order;
        // The composed path requires the command, the payload and the local order to agree on id
        // and version, so the hash is over the state the command expects.
        if (!current.HasActiveLocalOverlay ||
            !string.Equals(command.AggregateId, order.OrderStableSyncId, StringComparison.Ordinal) ||
            command.ExpectedAggregateVersion != order.Version ||
            payload.ExpectedOrderVersion != order.Version)
        {
            throw InvalidEvidence();
        }

        // Returns the digest to bind and the courier fields hashed to reach it. It throws when no
        // digest could be computed at all.
        ComposedDeliveryBinding resolved = BindComposedDeliverySnapshot(
            order,
            current,
            floor,
            signedFloorOrder,
            bootstrap.BusinessId,
            payload.ExpectedDeliverySnapshotSha256);
        string snapshotHash = resolved.SnapshotHash;
        string? courierStableSyncId = resolved.CourierStableSyncId;
        string? courierUserStableSyncId = resolved.CourierUserStableSyncId;
        string? courierName = resolved.CourierName;
        HybridEdgeDeliverySnapshotBindingDiagnosticsV1 diagnostics = resolved.Diagnostics;

        // Same authority rule as the signed path, so both paths grant delivery management
        // identically.
        var delivery = new PosDeliveryAuthoritySnapshot(
            bootstrap.SnapshotHash,
            bootstrap.BusinessId,
            command.UserId,
            bootstrap.UserScopeSha256,
            bootstrap.RoleVersion,
            CanManageDelivery: bootstrap.IsBusinessOwner ||
                bootstrap.GrantedPermissions.Contains("CanManageDelivery", StringComparer.Ordinal));
        // Uses the resolved courier fields rather than the order's own, so the snapshot's courier
        // matches the facts that produced its hash.
        var orderSnapshot = new PosDeliveryOrderSnapshot(
            snapshotHash,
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
            courierStableSyncId,
            courierUserStableSyncId,
            courierName,
            [.. order.Items
                .OrderBy(item => Guid.ParseExact(item.OrderItemStableSyncId, "D"))
                .Select(item => new PosDeliveryOrderItemSnapshot(
                    item.OrderItemStableSyncId,
                    item.Version,
                    item.Quantity,
                    item.QuantityPaid,
                    item.Status,
                    item.PreparationStatus,
                    item.IsPreparationWorkflowBypassed))]);
        var courier = MapCourierAuthority(floor, bootstrap.BusinessId, payload);
        return (
            new PosDeliveryLifecycleSnapshot(snapshotHash, delivery, orderSnapshot, courier),
            diagnostics);
    }

    /// <summary>
    /// Chooses the snapshot digest for a locally composed order in stages: first a hash from the
    /// local or floor courier facts, then the signed floor digest, then a hash from the merged
    /// courier facts, and last the cloud history digest. For example, with a local delivery version
    /// of 7 against a floor order at version 5, the local courier is used; at 7 against 7 the floor
    /// courier is used.
    /// </summary>
    internal static ComposedDeliveryBinding BindComposedDeliverySnapshot(
        PosOpenOrderSnapshot order,
        HybridEdgeCurrentOrderStateV1 current,
        PosFloorPayloadV2 floor,
        PosFloorOpenOrderV2? signedFloorOrder,
        int businessId,
        string expected)
    {
        PosDeliveryOrderSnapshot? deliveryState = current.DeliveryState;
        // Local delivery state supplies the courier facts only when there is no signed floor order
        // or the local version is newer than it; otherwise the floor's courier is used.
        bool localIsCurrent = deliveryState is not null &&
            (signedFloorOrder is null || deliveryState.Version > signedFloorOrder.Version);
        // With no signed floor order to check, courier facts count as trusted. An unresolvable
        // floor courier skips the first hash attempt and leaves the fallback below to bind.
        bool courierFactsTrusted = true;
        PosFloorCourierAuthorityV1? floorCourier = null;
        if (!localIsCurrent && signedFloorOrder is not null)
        {
            courierFactsTrusted = HybridEdgeDeliveryCourierFactsV1.TryResolveFloorCourier(
                floor,
                signedFloorOrder,
                out floorCourier);
        }
        string? courierStableSyncId = localIsCurrent
            ? deliveryState!.CourierStableSyncId
            : floorCourier?.CourierStableSyncId;
        string? courierUserStableSyncId = localIsCurrent
            ? deliveryState!.CourierUserStableSyncId
            : floorCourier?.CourierUserStableSyncId;
        string? courierName = localIsCurrent
            ? deliveryState!.CourierName
            : signedFloorOrder?.DeliveryOperational.CourierDisplayName;
        // Labels where the courier facts came from. It is replaced only if a later stage produces
        // the matching digest.
        string source = localIsCurrent ? "local" : signedFloorOrder is null ? "none" : "floor";

        string? resolved = null;
        if (courierFactsTrusted)
        {
            resolved = BindComposedHash(
                order,
                current,
                businessId,
                expected,
                courierStableSyncId,
                courierUserStableSyncId,
                courierName);
            // The fallback to the signed floor digest applies only when that floor order is the
            // same order at the same version as the local state, so an older signed digest is
            // never reused.
            if (!string.Equals(resolved, expected, StringComparison.Ordinal) &&
                signedFloorOrder is { } floorOrder &&
                floorOrder.Version == order.Version &&
                string.Equals(floorOrder.SyncId, order.OrderStableSyncId, StringComparison.Ordinal) &&
                string.Equals(
                    floorOrder.DeliverySnapshotSha256,
                    expected,
                    StringComparison.Ordinal))
            {
                resolved = floorOrder.DeliverySnapshotSha256;
            }
        }

        // The cloud history fact is derived for this order version, and its version and digest are
        // recorded in the diagnostics even when no stage uses it.
        HybridEdgeDeliveryCourierFactV1? cloudHistoryFact =
            HybridEdgeDeliveryCourierFactV1.FromHistory(current.CloudDeliveryFacts, order.Version);
        HybridEdgeDeliveryCourierFactV1? composedClock = null;
        // The second attempt runs only when the first did not match. It rebuilds the courier from
        // the merged local, floor and cloud-history facts, and finally accepts the cloud-history
        // digest when it is for this exact version and equals the expected one.
        if (!string.Equals(resolved, expected, StringComparison.Ordinal))
        {
            composedClock = HybridEdgeDeliveryCourierFactsV1.Resolve(
                HybridEdgeDeliveryCourierFactV1.FromLocal(deliveryState, order.OrderStableSyncId, order.Version),
                signedFloorOrder is null
                    ? null
                    : HybridEdgeDeliveryCourierFactV1.FromFloor(floor, signedFloorOrder),
                cloudHistoryFact);
            string? composed = composedClock?.IsCourierKnown == true
                ? BindComposedHash(
                    order,
                    current,
                    businessId,
                    expected,
                    composedClock.CourierStableSyncId,
                    composedClock.CourierUserStableSyncId,
                    composedClock.CourierName)
                : null;
            if (!string.Equals(composed, expected, StringComparison.Ordinal) &&
                cloudHistoryFact is { } loggedHistoryFact &&
                loggedHistoryFact.Version is { } authoritativeHistoryVersion &&
                loggedHistoryFact.CloudDeliverySnapshotSha256 is { } historyDigest &&
                authoritativeHistoryVersion == order.Version &&
                string.Equals(historyDigest, expected, StringComparison.Ordinal))
            {
                // The history fact replaces the merged facts, so the courier fields and source
                // reported below are those of the history entry.
                composedClock = loggedHistoryFact;
                composed = historyDigest;
            }
            // Courier fields and source are replaced only when the composed hash actually matches,
            // so the diagnostics describe the facts that produced the bound hash.
            if (string.Equals(composed, expected, StringComparison.Ordinal))
            {
                resolved = composed;
                courierStableSyncId = composedClock!.CourierStableSyncId;
                courierUserStableSyncId = composedClock.CourierUserStableSyncId;
                courierName = composedClock.CourierName;
                source = composedClock.SourceName;
            }
        }

        // A result that is non-null but unequal to the expected digest is still returned; the
        // kernel then reports the mismatch and this class logs it. Only null, meaning no trusted
        // hash, is refused here.
        if (resolved is null)
        {
            throw InvalidEvidence();
        }

        // The diagnostics always carry path "composed", together with the floor, history and local
        // versions that were available for comparison.
        return new ComposedDeliveryBinding(
            resolved,
            courierStableSyncId,
            courierUserStableSyncId,
            courierName,
            new HybridEdgeDeliverySnapshotBindingDiagnosticsV1(
                "composed",
                order.Version,
                signedFloorOrder?.Version,
                signedFloorOrder?.DeliverySnapshotSha256,
                cloudHistoryFact?.Version,
                cloudHistoryFact?.CloudDeliverySnapshotSha256,
                deliveryState?.Version,
                source,
                courierStableSyncId is not null ||
                    courierUserStableSyncId is not null ||
                    courierName is not null));
    }

    /// <summary>
    /// Returns the order's plain hash unless that misses the expected digest and the hash with
    /// tombstones hits it. In every other case the plain hash is returned.
    /// </summary>
    private static string? BindComposedHash(
        PosOpenOrderSnapshot order,
        HybridEdgeCurrentOrderStateV1 current,
        int businessId,
        string expected,
        string? courierId,
        string? courierUserId,
        string? courierName)
    {
        string computed = ComputeCanonicalOrderSnapshotHash(
            order,
            businessId,
            courierId,
            courierUserId,
            courierName);
        // Cancellation tombstones are tried only as a second candidate after the plain hash fails,
        // so an expected digest computed either with or without cancelled items can bind.
        if (!string.Equals(computed, expected, StringComparison.Ordinal) &&
            !current.CancellationTombstones.IsDefaultOrEmpty)
        {
            string withTombstones = ComputeCanonicalOrderSnapshotHash(
                order with
                {
                    Items = order.Items.AddRange(current.CancellationTombstones),
                },
                businessId,
                courierId,
                courierUserId,
                courierName);
            if (string.Equals(withTombstones, expected, StringComparison.Ordinal))
            {
                computed = withTombstones;
            }
        }

        return computed;
    }

    /// <summary>
    /// Turns an unresolvable floor courier into invalid evidence. The signed path calls it, while
    /// the composed path tolerates the failure.
    /// </summary>
    private static PosFloorCourierAuthorityV1? ResolveCurrentCourierAuthority(
        PosFloorPayloadV2 floor,
        PosFloorOpenOrderV2 order)
    {
        if (!HybridEdgeDeliveryCourierFactsV1.TryResolveFloorCourier(
                floor,
                order,
                out PosFloorCourierAuthorityV1? courier))
        {
            throw InvalidEvidence();
        }

        return courier;
    }

    private static PosDeliveryCourierSnapshot? MapCourierAuthority(
        PosFloorPayloadV2 floor,
        int businessId,
        HybridEdgePosDeliveryLifecyclePayloadV1 payload)
    {
        // No courier fields in the payload means the command does not change the courier, so no
        // roster entry is required.
        if (payload.CourierStableSyncId is null &&
            payload.CourierUserStableSyncId is null &&
            !payload.ExpectedCourierRevision.HasValue)
        {
            return null;
        }
        // Once the payload names a courier, the signed roster must be present, or the command
        // cannot be checked against it.
        if (floor.CourierRoster.State != PosBundleSectionStateV1.Available ||
            floor.CourierRoster.Data is null)
        {
            throw InvalidEvidence();
        }

        // Take(2) is enough to tell a unique match from an ambiguous one.
        PosFloorCourierAuthorityV1[] matches = floor.CourierRoster.Data.Items
            .Where(courier => string.Equals(courier.CourierStableSyncId, payload.CourierStableSyncId, StringComparison.Ordinal) &&
                              string.Equals(courier.CourierUserStableSyncId, payload.CourierUserStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Exactly one roster entry must match both ids, and its revision must equal the expected
        // revision; null ids match only entries whose ids are also null.
        if (matches.Length != 1 || matches[0].Revision != payload.ExpectedCourierRevision)
        {
            throw InvalidEvidence();
        }

        PosFloorCourierAuthorityV1 courier = matches[0];
        return new PosDeliveryCourierSnapshot(
            courier.CourierStableSyncId,
            courier.CourierUserStableSyncId,
            courier.DisplayName,
            businessId,
            courier.IsActive,
            courier.IsAvailable,
            courier.Revision,
            0);
    }

    /// <summary>
    /// Fingerprints a signed floor order, taking the courier ids from the resolved roster entry and
    /// the display name from the order.
    /// </summary>
    internal static string ComputeCanonicalOrderSnapshotHash(
        PosFloorOpenOrderV2 order,
        int businessId,
        PosFloorCourierAuthorityV1? currentCourier)
    {
        ArgumentNullException.ThrowIfNull(order);
        // The floor's courier read key and the resolved courier must be both present or both
        // absent, and must agree when present, so the hash never uses a courier the order does not
        // reference.
        if (businessId <= 0 ||
            order.Version is <= 0 or int.MaxValue ||
            order.Items.IsDefault ||
            (order.DeliveryOperational.CourierStableReadKey is null) !=
                (currentCourier is null) ||
            (currentCourier is not null &&
             !string.Equals(
                 order.DeliveryOperational.CourierStableReadKey,
                 currentCourier.CourierStableSyncId,
                 StringComparison.Ordinal)))
        {
            throw InvalidEvidence();
        }

        return ComputeCanonicalOrderSnapshotHashCore(
            businessId,
            order.SyncId,
            order.Version,
            order.TableSyncId,
            order.OrderType,
            order.Status,
            order.Currency,
            PosOrderSettlement.IsFinanciallySettled(
                order.FinalAmount,
                order.AmountPaid,
                order.AmountDue),
            order.DeliveryOperational.DeliveryStatus,
            order.DeliveryOperational.IsWorkflowBypassed,
            order.DeliveryOperational.IsActuallyDelivered,
            currentCourier?.CourierStableSyncId,
            currentCourier?.CourierUserStableSyncId,
            order.DeliveryOperational.CourierDisplayName,
            order.Items.Select(item => new DeliverySnapshotHashItem(
                item.SyncId,
                item.Version,
                item.Quantity,
                item.QuantityPaid,
                item.Status,
                item.PreparationStatus,
                item.IsPreparationWorkflowBypassed)));
    }

    /// <summary>
    /// Fingerprints a local open order. The courier facts are supplied by the caller and default to
    /// none.
    /// </summary>
    internal static string ComputeCanonicalOrderSnapshotHash(
        PosOpenOrderSnapshot order,
        int businessId,
        string? courierStableSyncId = null,
        string? courierUserStableSyncId = null,
        string? courierName = null)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (businessId <= 0 ||
            order.Version is <= 0 or >= int.MaxValue ||
            order.Items.IsDefault)
        {
            throw InvalidEvidence();
        }

        return ComputeCanonicalOrderSnapshotHashCore(
            businessId,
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
            courierStableSyncId,
            courierUserStableSyncId,
            courierName,
            order.Items.Select(item => new DeliverySnapshotHashItem(
                item.OrderItemStableSyncId,
                item.Version,
                item.Quantity,
                item.QuantityPaid,
                item.Status,
                item.PreparationStatus,
                item.IsPreparationWorkflowBypassed)));
    }

    /// <summary>
    /// Fingerprints a kernel-side order snapshot with the same text as the source-side overloads,
    /// so equal field values give the same digest.
    /// </summary>
    internal static string ComputeCanonicalOrderSnapshotHash(PosDeliveryOrderSnapshot order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.BusinessId <= 0 ||
            order.Version is <= 0 or >= int.MaxValue ||
            order.Items.IsDefault)
        {
            throw InvalidEvidence();
        }

        return ComputeCanonicalOrderSnapshotHashCore(
            order.BusinessId,
            order.OrderStableSyncId,
            order.Version,
            order.TableStableSyncId,
            order.OrderType,
            order.Status,
            order.CurrencyCode,
            order.IsFinanciallySettled,
            order.DeliveryStatus,
            order.IsDeliveryWorkflowBypassed,
            order.IsActuallyDelivered,
            order.CourierStableSyncId,
            order.CourierUserStableSyncId,
            order.CourierName,
            order.Items.Select(item => new DeliverySnapshotHashItem(
                item.OrderItemStableSyncId,
                item.Version,
                item.Quantity,
                item.QuantityPaid,
                item.Status,
                item.PreparationStatus,
                item.IsPreparationWorkflowBypassed)));
    }

    /// <summary>
    /// Builds the versioned fingerprint text and returns its SHA-256 as lowercase hex. All three
    /// overloads end here, so they share one format.
    /// </summary>
    private static string ComputeCanonicalOrderSnapshotHashCore(
        int businessId,
        string? orderStableSyncId,
        long orderVersion,
        string? tableStableSyncId,
        string? orderType,
        string? status,
        string? currencyCode,
        bool isFinanciallySettled,
        string? deliveryStatus,
        bool isDeliveryWorkflowBypassed,
        bool isActuallyDelivered,
        string? courierStableSyncId,
        string? courierUserStableSyncId,
        string? courierName,
        IEnumerable<DeliverySnapshotHashItem> sourceItems)
    {
        // Versions must lie strictly between 0 and int.MaxValue even though the type is long,
        // which keeps this check in step with the overloads that feed it.
        if (businessId <= 0 ||
            orderVersion is <= 0 or >= int.MaxValue ||
            sourceItems is null)
        {
            throw InvalidEvidence();
        }

        // The order id must already be canonical; no case or brace normalisation happens here.
        string canonicalOrderStableSyncId = RequireCanonicalStableId(orderStableSyncId);
        // Items are deduplicated and sorted by parsed GUID, so input order never changes the hash
        // and a repeated item id is refused.
        var itemSeenIds = new HashSet<Guid>();
        (DeliverySnapshotHashItem item, string canonicalItemStableSyncId, Guid ordinal)[] items =
            sourceItems.Select(item =>
                {
                    // The Select runs lazily, so each item is checked and recorded in the set as
                    // ToArray consumes it.
                    string stableSyncId = RequireCanonicalStableId(item.StableSyncId);
                    // ParseExact cannot fail here, because RequireCanonicalStableId has just
                    // accepted the same text.
                    var itemId = Guid.ParseExact(stableSyncId, "D");
                    // A repeated item id fails on the second Add. For example, two items both with
                    // id x refuse the whole hash, even if their other fields differ.
                    if (!itemSeenIds.Add(itemId) ||
                        item.Version is <= 0 or >= int.MaxValue)
                    {
                        throw InvalidEvidence();
                    }

                    return (item, stableSyncId, itemId);
                })
                .OrderBy(item => item.itemId)
                .ToArray();
        // The fingerprint text is a fixed field order joined with '|', led by a version tag;
        // changing any field, its order or its encoding changes every hash and breaks matching
        // against digests already signed or stored.
        string text = string.Join('|', new[]
        {
            "delivery-lifecycle-snapshot-v2",
            businessId.ToString(CultureInfo.InvariantCulture),
            Encode(canonicalOrderStableSyncId),
            orderVersion.ToString(CultureInfo.InvariantCulture),
            Encode(tableStableSyncId),
            Encode(orderType),
            Encode(status),
            Encode(currencyCode),
            isFinanciallySettled ? "1" : "0",
            Encode(deliveryStatus),
            isDeliveryWorkflowBypassed ? "1" : "0",
            isActuallyDelivered ? "1" : "0",
            Encode(courierStableSyncId),
            Encode(courierUserStableSyncId),
            Encode(courierName),
            string.Join(';', items.Select(item => string.Join(',', new[]
            {
                Encode(item.canonicalItemStableSyncId),
                item.item.Version.ToString(CultureInfo.InvariantCulture),
                CanonicalDecimal(item.item.Quantity),
                CanonicalDecimal(item.item.QuantityPaid),
                Encode(item.item.Status),
                Encode(item.item.PreparationStatus),
                item.item.IsPreparationWorkflowBypassed ? "1" : "0",
            }))),
        });
        // Yields 64 lowercase hex characters, which is exactly the form IsSha accepts and the form
        // compared with expected digests.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// The id must be a non-empty GUID already in lowercase hyphenated "D" form. An uppercase or
    /// braced spelling of the same GUID is refused rather than normalised, so every caller hashes
    /// the same text.
    /// </summary>
    private static string RequireCanonicalStableId(string? value)
    {
        // For example, an uppercase spelling of a valid GUID parses, but it differs from
        // parsed.ToString("D") and is refused.
        if (!Guid.TryParseExact(value, "D", out Guid parsed) ||
            parsed == Guid.Empty ||
            !string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }

        return value!;
    }

    private readonly record struct DeliverySnapshotHashItem(
        string? StableSyncId,
        long Version,
        decimal Quantity,
        decimal QuantityPaid,
        string? Status,
        string? PreparationStatus,
        bool IsPreparationWorkflowBypassed);

    /// <summary>
    /// Length-prefixing each string with its UTF-8 byte count keeps the joined text unambiguous, so
    /// a value containing '|', ',' or ';' cannot shift into a neighbouring field. Null becomes
    /// "-1:" and an empty string "0:", so the two hash differently.
    /// </summary>
    private static string Encode(string? value)
    {
        // For example, "ab|c" encodes as "4:ab|c", and a two-byte UTF-8 character counts as 2, not
        // 1.
        return value is null
            ? "-1:"
            : Encoding.UTF8.GetByteCount(value).ToString(CultureInfo.InvariantCulture) + ":" + value;
    }

    /// <summary>
    /// "G29" with invariant culture makes the text independent of trailing zeros and locale, so
    /// 2.50m and 2.5m both give "2.5".
    /// </summary>
    private static string CanonicalDecimal(decimal value)
    {
        return value.ToString("G29", CultureInfo.InvariantCulture);
    }

    private static void RequirePayloadSha(
        ReadOnlySpan<byte> payload,
        string? expectedSha)
    {
        // The expected value is validated first, so FromHexString always receives 64 valid hex
        // characters and yields 32 bytes.
        if (!IsSha(expectedSha))
        {
            throw InvalidEvidence();
        }

        // Compared in fixed time, and both buffers are zeroed afterwards.
        byte[] computed = SHA256.HashData(payload);
        byte[] expected = Convert.FromHexString(expectedSha!);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(computed, expected))
            {
                throw InvalidEvidence();
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(computed);
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// Only 64 lowercase hex characters are accepted, matching the lowercased output of the
    /// snapshot hash.
    /// </summary>
    private static bool IsSha(string? value)
    {
        return value is { Length: 64 } &&
               value.All(character =>
                   character is >= 'a' and <= 'f' ||
                   character is >= '0' and <= '9');
    }

    /// <summary>
    /// Every check shares one message, so the message alone does not tell which check failed. The
    /// inner exception is present only when the core's filter wraps a library error.
    /// </summary>
    private static InvalidDataException InvalidEvidence()
    {
        return new InvalidDataException("The exact delivery lifecycle kernel evidence is unavailable.");
    }
}
