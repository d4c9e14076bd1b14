/*
 * Checks four order commands against the POS kernel inside an open SQLite transaction: table move,
 * table merge, item move and item fire. For each accepted command it returns the kernel's
 * pre-state and result hashes as evidence. The evaluator first validates the command's binding and
 * its two pinned bundle generations, bootstrap then floor. It then reads current state through the
 * shared table-transfer state reader, runs the matching runtime adapter, and throws
 * InvalidDataException on any mismatch or rejection. A second class builds a journal side effect
 * that creates overlay writes bound to the journaled command's canonical hash and applies them as
 * one composite effect.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds one current-state reader, which all four command branches use to load the snapshot the
/// kernel evaluates against.
/// </summary>
internal sealed class HybridEdgePosOrderTableTransferKernelEvidenceEvaluatorV2
{
    private readonly HybridEdgeCurrentTableTransferState _current;

    public HybridEdgePosOrderTableTransferKernelEvidenceEvaluatorV2(
        HybridEdgeCurrentTableTransferState current)
    {
        _current = current;
    }

    /// <summary>
    /// The caller must pass a transaction opened on the given connection. A result is returned only
    /// when the kernel accepts the command; every other outcome surfaces as InvalidDataException.
    /// </summary>
    internal async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        CancellationToken cancellationToken)
    {
        // Rejects a transaction from another connection, any command type outside the four
        // supported ones, an aggregate type other than "order" and a non-null BranchId. It also
        // rejects a descriptor that is not the very instance the registry returns for this type,
        // contract version and engine version; the check is by reference, so an equal copy still
        // fails.
        if (transaction.Connection != connection ||
            command.CommandType is not ("order.table-move-requested"
                or "order.table-merge-requested"
                or "order.items-moved"
                or "order.items-fired") ||
            command.AggregateType != "order" ||
            command.BranchId is not null ||
            !ReferenceEquals(
                command.Descriptor,
                HybridEdgePosCommandRegistryV2.Require(
                    command.CommandType,
                    command.CommandContractVersion,
                    command.EngineVersion)))
        {
            throw new InvalidDataException("The table transfer command binding is invalid.");
        }

        // Pin order is fixed: the bootstrap bundle must sit at index 0 and the floor bundle at
        // index 1.
        var bootstrap = RequireGeneration(command, generations, "pos-bootstrap-v1", 0);
        var floor = RequireGeneration(command, generations, "pos-floor-v3", 1);
        // The expected kernel snapshot comes from the bootstrap payload, trusted against its
        // pinned digest and scoped to the command's business, user scope and role version. All
        // four branches share it.
        var expected = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
            bootstrap.CanonicalPayloadUtf8,
            bootstrap.Pin.PayloadSha256,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        // The command payload bytes and the floor payload buffer are both wiped in the finally
        // block, whether the method returns, is rejected or throws.
        var commandBytes = command.GetCanonicalPayloadJsonUtf8();
        var floorPayload = floor.CanonicalPayloadUtf8.ToArray();
        try
        {
            if (command.CommandType == "order.table-move-requested")
            {
                var move = PosOrderTableMoveCommandPayloadParser.Parse(commandBytes);
                // The envelope's aggregate id and expected version must equal the order id and
                // version inside the payload, so the journal entry and its body cannot describe
                // different orders.
                if (command.AggregateId != move.OrderStableSyncId ||
                    command.ExpectedAggregateVersion != move.ExpectedOrderVersion)
                {
                    throw new InvalidDataException("The table move aggregate is invalid.");
                }

                // Current state is read inside the caller's transaction, together with the floor
                // payload and its pinned digest. The kernel therefore sees the same data the
                // journal write will commit against.
                var snapshot = await _current.ReadMoveAsync(
                    connection,
                    transaction,
                    command.BusinessId,
                    command.NodeId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    floorPayload,
                    floor.Pin.PayloadSha256,
                    move,
                    cancellationToken).ConfigureAwait(false);
                // Branch is passed as null, consistent with the guard that only admits commands
                // without a BranchId.
                var result = PosOrderTableMoveRuntimeAdapter.Execute(
                    new PosOrderTableMoveRuntimeRequest(
                        command.BusinessId,
                        null,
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
                        move),
                    expected,
                    snapshot);
                // Any disposition other than Accepted becomes an exception, so rejected moves
                // never produce evidence.
                if (result.Disposition != PosOrderTableMoveDisposition.Accepted)
                {
                    throw new InvalidDataException("The current table move was rejected by the kernel.");
                }

                return new HybridEdgeCommandKernelEvidenceV2(
                    result.PreStateSha256,
                    result.ResultSha256);
            }
            if (command.CommandType == "order.items-moved")
            {
                var move = PosOrderItemMoveCommandPayloadParser.Parse(commandBytes);
                // For item moves the journaled aggregate is the source order, so the id and
                // version checks use the source-order fields of the payload.
                if (command.AggregateId != move.SourceOrderStableSyncId ||
                    command.ExpectedAggregateVersion != move.ExpectedSourceOrderVersion)
                {
                    throw new InvalidDataException("The item move aggregate is invalid.");
                }

                var snapshot = await _current.ReadItemMoveAsync(
                    connection,
                    transaction,
                    command.BusinessId,
                    command.NodeId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    floorPayload,
                    floor.Pin.PayloadSha256,
                    move,
                    cancellationToken).ConfigureAwait(false);
                var result = PosOrderItemMoveRuntimeAdapter.Execute(
                    new PosOrderItemMoveRuntimeRequest(
                        command.BusinessId,
                        null,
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
                        move),
                    expected,
                    snapshot);
                if (result.Disposition != PosOrderItemMoveDisposition.Accepted)
                {
                    throw new InvalidDataException("The current item move was rejected by the kernel.");
                }

                return new HybridEdgeCommandKernelEvidenceV2(
                    result.PreStateSha256,
                    result.ResultSha256);
            }
            if (command.CommandType == "order.items-fired")
            {
                // Item fire uses a Try parser instead of a throwing one. A parse failure, a null
                // result or a mismatched order id or version all raise the same exception.
                if (!HybridEdgePosOrderItemFireCommandV1.TryParse(commandBytes, out var fire) ||
                    fire is null ||
                    command.AggregateId != fire.OrderStableSyncId ||
                    command.ExpectedAggregateVersion != fire.ExpectedOrderVersion)
                {
                    throw new InvalidDataException("The item fire aggregate is invalid.");
                }

                // Only the order's sync id is handed to the state reader here, not the whole
                // parsed command as in the other branches.
                var snapshot = await _current.ReadItemFireOrderAsync(
                    connection,
                    transaction,
                    command.BusinessId,
                    command.NodeId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    floorPayload,
                    floor.Pin.PayloadSha256,
                    fire.OrderStableSyncId,
                    cancellationToken).ConfigureAwait(false);
                // Unlike the other requests, the fire request has no branch slot and also carries
                // the floor payload digest. The parsed command is converted to the kernel's own
                // command shape first.
                var evaluation = PosOrderItemFireRuntimeAdapter.Execute(
                    new PosOrderItemFireRuntimeRequest(
                        command.BusinessId,
                        command.NodeId,
                        command.DeviceId,
                        command.UserId,
                        command.UserScopeSha256,
                        command.RoleVersion,
                        bootstrap.Pin.SnapshotVersion,
                        floor.Pin.SnapshotVersion,
                        floor.Pin.PayloadSha256,
                        command.OperationId,
                        command.IdempotencyKey,
                        command.CreatedAtUtc,
                        PosOrderItemFireRuntimeAdapter.ToKernelCommand(fire)),
                    expected,
                    snapshot);
                var result = evaluation.Result;
                // Acceptance alone is not enough: the result must also name at least one fired
                // item. A default or empty list is treated as a rejection.
                if (result.Disposition != PosOrderItemFireDisposition.Accepted ||
                    result.FiredOrderItemStableSyncIds.IsDefaultOrEmpty)
                {
                    throw new InvalidDataException(
                        "The current item fire was rejected by the kernel.");
                }

                return new HybridEdgeCommandKernelEvidenceV2(
                    result.PreStateSha256,
                    result.ResultSha256);
            }

            // Reaching this point means the command is a table merge, since the guard admitted
            // only four types and the other three branches have already returned.
            var merge = PosOrderMergeCommandPayloadParser.Parse(commandBytes);
            // As with item moves, the merge is journaled against the source order, and the
            // envelope must match that order's id and expected version.
            if (command.AggregateId != merge.SourceOrderStableSyncId ||
                command.ExpectedAggregateVersion != merge.ExpectedSourceOrderVersion)
            {
                throw new InvalidDataException("The table merge aggregate is invalid.");
            }

            var mergeSnapshot = await _current.ReadMergeAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                command.UserScopeSha256,
                command.RoleVersion,
                floorPayload,
                floor.Pin.PayloadSha256,
                merge,
                cancellationToken).ConfigureAwait(false);
            var mergeResult = PosOrderMergeRuntimeAdapter.Execute(
                new PosOrderMergeRuntimeRequest(
                    command.BusinessId,
                    null,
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
                    merge),
                expected,
                mergeSnapshot);
            if (mergeResult.Disposition != PosOrderMergeDisposition.Accepted)
            {
                throw new InvalidDataException("The current table merge was rejected by the kernel.");
            }

            return new HybridEdgeCommandKernelEvidenceV2(
                mergeResult.PreStateSha256,
                mergeResult.ResultSha256);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(commandBytes);
            CryptographicOperations.ZeroMemory(floorPayload);
        }
    }

    /// <summary>
    /// Requires exactly two pins and two generations, with the pin at the given index having the
    /// given bundle type. The generation found by type must also equal that pin. For example,
    /// asking for "pos-floor-v3" at index 1 passes with pins [bootstrap, floor] and throws with
    /// [floor, bootstrap].
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string type,
        int index)
    {
        if (command.BundlePins.Length != 2 ||
            generations.Generations.Length != 2 ||
            command.BundlePins[index].BundleType != type)
        {
            throw new InvalidDataException(
                "The table transfer requires exact bootstrap and floor pins.");
        }

        var generation = generations.Require(type);
        // The lookup is by type only, so this comparison is what ties the loaded payload to the
        // exact pinned version rather than to any generation of that type.
        if (!Equals(generation.Pin, command.BundlePins[index]))
        {
            throw new InvalidDataException(
                "The table transfer generation does not match its pin.");
        }

        return generation;
    }
}

/// <summary>
/// Wraps table-transfer overlay writes as a transactional side effect of the command journal. The
/// writes are bound to the journaled command through its canonical hash.
/// </summary>
internal static class HybridEdgePosOrderTableTransferOverlaySideEffectV2
{
    /// <summary>
    /// Only the arguments are checked here. The factory is not called until the side effect is
    /// applied, so the writes are produced inside the journal's transaction.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect Create(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        Func<string, IReadOnlyList<HybridEdgeAggregateOverlayWriteV2>> writeFactory)
    {
        ArgumentNullException.ThrowIfNull(overlayStore);
        ArgumentNullException.ThrowIfNull(writeFactory);
        return new DeferredTransactionalSideEffect(overlayStore, writeFactory);
    }

    /// <summary>
    /// Computes the command's canonical hash and passes it to the factory. It throws when the
    /// factory returns null or an empty list, or when any write's CommandSha256 differs ordinally
    /// from that hash. For example, two writes where one carries another hash cause the whole
    /// bundle to be rejected.
    /// </summary>
    internal static IReadOnlyList<HybridEdgeAggregateOverlayWriteV2>
        CreateJournalBoundWrites(
            HybridEdgeTypedPosCommandV2 command,
            Func<string, IReadOnlyList<HybridEdgeAggregateOverlayWriteV2>> writeFactory)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(writeFactory);

        var journalCommandSha256 = command.ComputeCanonicalSha256();
        var writes = writeFactory(journalCommandSha256) ??
            throw new InvalidDataException("The table-transfer overlay bundle is missing.");
        if (writes.Count == 0 ||
            writes.Any(write => !string.Equals(
                write.CommandSha256,
                journalCommandSha256,
                StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "The table-transfer overlay bundle is not bound to its journal command.");
        }

        return writes;
    }

    /// <summary>
    /// Holds the overlay store and write factory until the journal applies the side effect.
    /// </summary>
    private sealed class DeferredTransactionalSideEffect
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
        private readonly Func<string, IReadOnlyList<HybridEdgeAggregateOverlayWriteV2>>
            _writeFactory;

        public DeferredTransactionalSideEffect(
            HybridEdgeAggregateOverlayStoreV2 overlayStore,
            Func<string, IReadOnlyList<HybridEdgeAggregateOverlayWriteV2>> writeFactory)
        {
            _overlayStore = overlayStore;
            _writeFactory = writeFactory;
        }

        /// <summary>
        /// Builds the writes from the command in the journal's write context rather than from one
        /// captured earlier, so the hash check binds them to the command actually being journaled.
        /// </summary>
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(context);
            var writes = CreateJournalBoundWrites(context.Command, _writeFactory);
            // All writes are combined into one composite effect and applied on the same connection
            // and transaction, so they land with the journal entry rather than in a separate unit
            // of work.
            var effect = _overlayStore.CreateCompositeTransactionalSideEffect(writes);
            return effect.ApplyAsync(
                connection,
                transaction,
                context,
                cancellationToken);
        }
    }
}
