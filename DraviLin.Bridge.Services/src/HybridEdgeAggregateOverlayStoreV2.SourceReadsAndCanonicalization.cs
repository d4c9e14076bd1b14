/*
 * Reads the local overlay store's evidence for cash shifts, stock mutations, order notes, payments
 * and customers, and records Cloud-verified canonicalization of acknowledged operations.
 * Cash-shift state is built in one place, ReadCashShiftOpenGuardLifecycleAsync. It seeds a shift
 * from the signed snapshot or from the local Open lifecycle entry, checks the local history
 * against the signed register, and then folds that history through the resolver. Most public reads
 * open their own connection and deferred transaction, delegate to an InTransaction variant that
 * takes the caller's connection and transaction, and commit. Canonicalization runs in a
 * non-deferred transaction: journal, claim and overlay checks come first, then the protected
 * authority proof, the canonicalization row and the overlay state flip, and any exception rolls
 * everything back. Mismatches surface either as InvalidOverlay() exceptions or as NoMatch or null
 * results, depending on the method.
 */
using System.Buffers;
using System.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    internal enum SettledScopeExclusion
    {
        None,
        WholeOperations,
        InventoryLines
    }

    /// <summary>
    /// Returns the shift as a snapshot (OriginalAggregate) together with its folded cash identity,
    /// or null when neither the signed snapshot nor a local Open lifecycle entry names the shift.
    /// Every inconsistency between the signed snapshot, the local history and the protected
    /// commands throws InvalidOverlay() instead of returning a partial state. Connection and
    /// transaction come from the caller and are never committed here.
    /// </summary>
    private async Task<(PosCashShiftStateSnapshot? OriginalAggregate, HybridEdgeCurrentCashShiftState?CurrentCashIdentity)?> ReadCashShiftOpenGuardLifecycleAsync(
        HybridEdgeTypedPosCommandV2 command,
        long? historicalVersion,
        PosCashShiftLifecycleSnapshotPayloadV1 signed,
        string shiftId,
        int businessId,
        string nodeId,
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // The signed active shift's version is used only when that shift is this shiftId; for any
        // other shift the history read receives 1. For example, a signed active shift at version 4
        // with the same id passes 4.
        var historicalEpoch = signed.ActiveShift?.CashShiftStableSyncId == shiftId
            ? signed.ActiveShift.Version
            : 1L;
        var history = await ReadCashShiftHistoryAsync(
            businessId,
            nodeId,
            shiftId,
            cancellationToken,
            connection,
            transaction,
            historicalEpoch).ConfigureAwait(false);
        // A historical replay must be anchored. Exactly one history entry must carry this
        // command's canonical hash, start at historicalVersion and have the payload kind of the
        // command type. Without a historicalVersion, this block is skipped, which is what lets
        // ResolveLocalCashShiftStateAsync pass a null command.
        if (historicalVersion is not null)
        {
            if (command is null)
            {
                throw InvalidOverlay();
            }
            // Only the lifecycle and cash-movement command types can replay against a cash shift;
            // each maps to the payload kind its journal entry must carry, and any other type is
            // rejected.
            var expectedType = command.CommandType switch
            {
                "cash-shift.lifecycle" => "pos-cash-shift-lifecycle-v1",
                "cash-movement.created" => "pos-cash-movement-v1",
                _ => throw InvalidOverlay()
            };
            // SingleOrDefault throws InvalidOperationException, not InvalidOverlay(), when two
            // entries share the hash. When no entry has the hash, the null check below rejects it.
            var predecessor = history.Entries.SingleOrDefault(entry =>
                entry.CommandSha256 == command.ComputeCanonicalSha256());
            if (predecessor is null ||
                predecessor.CommandSha256 != command.ComputeCanonicalSha256() ||
                predecessor.PreviousAggregateVersion != historicalVersion ||
                predecessor.PayloadKind != expectedType)
            {
                throw InvalidOverlay();
            }
            // The returned command is discarded; only the successful protected read of the matched
            // predecessor is required before the fold proceeds.
            await ReadExactProtectedCommandAsync(
                connection,
                transaction,
                predecessor,
                cancellationToken).ConfigureAwait(false);
        }

        // The signed snapshot is the preferred seed, but only when its active shift is the one
        // being resolved; otherwise the seed may come from the local Open entry found below.
        PosCashShiftStateSnapshot? original = signed.ActiveShift is { } active &&
            active.CashShiftStableSyncId == shiftId
                ? new PosCashShiftStateSnapshot(
                    active.CashShiftStableSyncId,
                    active.RegisterStableSyncId,
                    active.Version,
                    active.UserId,
                    active.CurrencyCode,
                    active.IsOpen,
                    active.OpeningAmount,
                    active.ExpectedClosingAmount,
                    active.ActualClosingAmount,
                    active.OpenedAtUtc,
                    active.ClosedAtUtc)
                : null;
        // Holds the register epoch of the single local Open entry. A second Open entry finds it
        // already set and throws, so at most one Open is accepted per history.
        long? requiredOpenRegisterEpoch = null;
        foreach (var entry in history.Entries.Where(entry =>
                     entry.PayloadKind == "pos-cash-shift-lifecycle-v1"))
        {
            // Every lifecycle entry, open or not, must agree with its protected command on the
            // user and must belong to the signed register; this check runs before non-Open entries
            // are skipped.
            var predecessor = HybridEdgeAggregateOverlayStoreV2.ReadCashShiftOpenGuardLifecycle(entry);
            var typed = await ReadExactProtectedCommandAsync(
                connection,
                transaction,
                entry,
                cancellationToken).ConfigureAwait(false);
            if (predecessor.Intent.UserId != typed.UserId ||
                predecessor.Intent.RegisterStableSyncId != signed.Register.RegisterStableSyncId)
            {
                throw InvalidOverlay();
            }
            // Closes and other non-opening lifecycle entries were validated above but contribute
            // nothing to the seed; only the Open entry is examined further.
            if (!predecessor.Intent.IsOpen)
            {
                continue;
            }

            // The canonical payload bytes are zeroed in the finally block, so they do not outlive
            // the parse even when validation throws.
            var body = typed.GetCanonicalPayloadJsonUtf8();
            try
            {
                var openPayload = HybridEdgePosCashShiftLifecyclePayloadV1.Parse(body);
                // The Open must be the shift's first step (expected version 0, predecessor 0 to
                // resulting 1), must name this register and shift, and must not carry a register
                // epoch newer than the signed register's. For example, an Open at epoch 6 against
                // a signed register at epoch 5 throws.
                if (requiredOpenRegisterEpoch is not null ||
                    openPayload.Operation != "Open" ||
                    openPayload.ExpectedCashShiftVersion != 0 ||
                    predecessor.PreviousVersion != 0 ||
                    predecessor.ResultingVersion != 1 ||
                    openPayload.RegisterStableSyncId != signed.Register.RegisterStableSyncId ||
                    openPayload.CashShiftStableSyncId != shiftId ||
                    openPayload.RegisterEpoch > signed.Register.RegisterEpoch)
                {
                    throw InvalidOverlay();
                }
                // Recorded so that the epoch range check later can require the history epoch to be
                // at least the epoch the shift was opened under.
                requiredOpenRegisterEpoch = openPayload.RegisterEpoch;
                // Used only when the signed snapshot did not already supply this shift. The seed
                // is the just-opened state: version 1, open, actual closing amount 0, and no close
                // time.
                original ??= new PosCashShiftStateSnapshot(
                    predecessor.Intent.CashShiftStableSyncId,
                    predecessor.Intent.RegisterStableSyncId,
                    1L,
                    predecessor.Intent.UserId,
                    predecessor.Intent.CurrencyCode,
                    true,
                    predecessor.Intent.OpeningAmount,
                    predecessor.Intent.ExpectedClosingAmount,
                    0m,
                    predecessor.Intent.OccurredAtUtc,
                    null);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(body);
            }
        }
        // Neither source knows the shift, so the caller gets no state rather than an error.
        if (original is null)
        {
            return null;
        }
        // Whichever source seeded it, the seed must be this shift on the signed register and must
        // be open; a signed snapshot showing the shift already closed is rejected here.
        if (original.CashShiftStableSyncId != shiftId ||
            original.RegisterStableSyncId != signed.Register.RegisterStableSyncId ||
            !original.IsOpen)
        {
            throw InvalidOverlay();
        }
        // The epoch is taken from the local projection's balance first, then from the Open entry,
        // then from the signed register. For example, with no local projection, an Open at epoch 3
        // and a signed register at epoch 5, historyEpoch is 3 and the else branch below rejects
        // it.
        var historyEpoch = history.LocalCurrent?.Balance.RegisterEpoch
            ?? requiredOpenRegisterEpoch
            ?? signed.Register.RegisterEpoch;
        // && binds tighter than ||, so this requires requiredEpoch ≤ historyEpoch ≤ signed epoch.
        // For example, an Open at 3 with a local balance at epoch 2 throws.
        if (historyEpoch > signed.Register.RegisterEpoch ||
            requiredOpenRegisterEpoch is { } requiredEpoch &&
            historyEpoch < requiredEpoch)
        {
            throw InvalidOverlay();
        }
        // The fold starts from the seed's version and expected closing amount at the checked
        // epoch, always marked open; the history entries then move it forward.
        var currentCash = new HybridEdgeCurrentCashShiftState(
            original.CashShiftStableSyncId,
            original.RegisterStableSyncId,
            historyEpoch,
            original.Version,
            original.CurrencyCode,
            original.ExpectedClosingAmount,
            IsOpen: true);
        // The fold target is historicalVersion when one is given. Otherwise it is the highest of
        // the seed version, the local projection's cash-shift version and every entry's resulting
        // version. For example, with a seed at 1, a local projection at 3 and entries ending at 5,
        // the target is 5.
        var current = HybridEdgeCurrentCashShiftStateResolver.FoldHistory(
            businessId,
            nodeId,
            currentCash,
            history.Entries,
            history.LocalCurrent,
            historicalVersion ?? Math.Max(
                original.Version,
                Math.Max(
                    history.LocalCurrent?.Balance.CashShiftVersion
                        ?? original.Version,
                    history.Entries.Select(entry =>
                            entry.ResultingAggregateVersion)
                        .DefaultIfEmpty(original.Version)
                        .Max())));
        // With a local projection, its continuity movements must trace back to visible lifecycle
        // operations. A projection on an older register epoch than the signed one is accepted only
        // with a caught-up fence continuity.
        if (history.LocalCurrent is { } historyProjection)
        {
            // Movements with SourceSessionId 0 are left out of the source check, even when their
            // source kind is the continuity kind.
            var lifecycleSourceMovements = historyProjection.Movements
                .Where(movement =>
                    movement.SourceKind == HybridEdgeContinuityV1.SourceKind &&
                    movement.SourceSessionId != 0);
            await RequireLifecycleMovementSourcesAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                lifecycleSourceMovements,
                cancellationToken).ConfigureAwait(false);
            // The fence check is skipped when the projection already sits at the signed epoch; it
            // is consulted only when the projection lags.
            if (historyProjection.Balance.RegisterEpoch < signed.Register.RegisterEpoch &&
                !await HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1.HasCaughtUpLifecycleFenceContinuityAsync(
                    connection,
                    transaction,
                    historyProjection.Balance,
                    signed.Register.RegisterEpoch,
                    cancellationToken).ConfigureAwait(false))
            {
                throw InvalidOverlay();
            }
        }
        else if (historyEpoch != signed.Register.RegisterEpoch)
        {
            // Without a local projection there is nothing to reconcile a lagging epoch, so the
            // history epoch must equal the signed register epoch exactly.
            throw InvalidOverlay();
        }
        // A closed shift takes its closing time from its close lifecycle entry; Single throws if
        // there is not exactly one.
        DateTimeOffset? closedAtUtc = current.IsOpen
            ? null
            : history.Entries
                .Where(entry => entry.PayloadKind == "pos-cash-shift-lifecycle-v1")
                .Select(HybridEdgeAggregateOverlayStoreV2.ReadCashShiftOpenGuardLifecycle)
                .Where(lifecycle => !lifecycle.Intent.IsOpen)
                .Single()
                .Intent.OccurredAtUtc;
        // The seed's identity fields are kept, while version, openness, expected closing amount
        // and close time come from the fold; the second element is the folded cash identity
        // itself.
        return (
            original with
            {
                Version = current.Version,
                IsOpen = current.IsOpen,
                ExpectedClosingAmount = current.ExpectedClosingAmount,
                ClosedAtUtc = closedAtUtc
            },
            current);
    }
    /// <summary>
    /// Every continuity movement must be sourced by a visible cash-shift lifecycle operation of
    /// this business and node; otherwise the projection is invalid.
    /// </summary>
    private static async Task RequireLifecycleMovementSourcesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        IEnumerable<HybridEdgeLocalCurrentCashMovementProjectionV1> movements,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before each movement's query, so a long movement list can be
        // abandoned between database round trips.
        foreach (var movement in movements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A movement from another business or node, or with a source operation id that is not
            // a canonical GUID, fails before any query runs.
            if (movement.BusinessId != businessId
                || !string.Equals(movement.NodeId, nodeId, StringComparison.Ordinal)
                || !IsCanonicalGuid(movement.SourceOperationId))
            {
                throw InvalidOverlay();
            }
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The source must be a journal entry of the continuity lifecycle command type with the
            // same operation id, business and node; only its transport state is read.
            command.CommandText = """
                SELECT transport_state
                FROM hybrid_edge_command_v2_journal
                WHERE operation_id = $operationId
                  AND business_id = $businessId
                  AND node_id = $nodeId
                  AND command_type = $commandType;
                """;
            AddParameter(command, "$operationId", movement.SourceOperationId);
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$commandType", HybridEdgeContinuityV1.LifecycleCommandType);
            // A missing row yields a null scalar, which fails the string pattern, so an absent
            // journal entry and an invisible transport state both throw.
            if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string state
                || !IsVisibleTransportState(state))
            {
                throw InvalidOverlay();
            }
        }
    }

    /// <summary>
    /// The current state of the shift a cash command acts on, folded from the signed snapshot and
    /// this node's visible lifecycle and movement entries. With register set, the shift is the
    /// register's active shift in the signed snapshot (the predecessor of a register Open). Null
    /// when there is no such shift.
    /// </summary>
    internal async Task<PosCashShiftStateSnapshot?> ResolveCashShiftLifecycleStateAsync(
        HybridEdgeTypedPosCommandV2 command,
        PosCashShiftLifecycleSnapshotPayloadV1 signed,
        long? historicalVersion,
        CancellationToken cancellationToken,
        SqliteConnection? connection = null,
        SqliteTransaction? transaction = null,
        bool register = false)
    {
        // Command and signed snapshot are required even in register mode, because the command's
        // business and node scope every history query.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(signed);
        // A connection without its transaction, or the reverse, is rejected, so the code below
        // either uses both as given or opens its own pair.
        if ((connection is null) != (transaction is null))
            throw InvalidOverlay();
        string? shiftId;
        // In register mode the shift is whatever the signed snapshot has active on the register.
        // With none active, shiftId is null and the method returns null.
        if (register)
        {
            shiftId = signed.ActiveShift?.CashShiftStableSyncId;
        }
        else
        {
            // The payload bytes are zeroed in the finally block after the shift id is extracted,
            // including when parsing throws or the command type is unsupported.
            var payload = command.GetCanonicalPayloadJsonUtf8();
            try
            {
                shiftId = command.CommandType switch
                {
                    "cash-shift.lifecycle" =>
                        HybridEdgePosCashShiftLifecyclePayloadV1.Parse(payload).CashShiftStableSyncId,
                    "cash-movement.created" =>
                        HybridEdgePosCashMovementPayloadV1.Parse(payload).CashShiftStableSyncId,
                    _ => throw InvalidOverlay()
                };
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
        if (shiftId is null)
        {
            return null;
        }

        // The caller's transaction is used as-is and left for the caller to commit or roll back.
        if (connection is not null && transaction is not null)
        {
            return (await ReadCashShiftOpenGuardLifecycleAsync(command, historicalVersion, signed, shiftId,
                    command.BusinessId, command.NodeId, connection, transaction, cancellationToken)
                .ConfigureAwait(false))?.OriginalAggregate;
        }
        // The owned transaction is deferred because this path only reads. If the read throws,
        // CommitAsync is never reached and the transaction is disposed uncommitted.
        await using var owned = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var ownedTransaction = owned.BeginTransaction(deferred: true);
        var state = await ReadCashShiftOpenGuardLifecycleAsync(command, historicalVersion, signed, shiftId,
                command.BusinessId, command.NodeId, owned, ownedTransaction, cancellationToken)
            .ConfigureAwait(false);
        await ownedTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return state?.OriginalAggregate;
    }

    /// <summary>
    /// The current cash identity of one shift this node holds open: the signed snapshot folded
    /// with the local lifecycle and movement history. Invalid when the node holds no such shift.
    /// </summary>
    internal async Task<HybridEdgeCurrentCashShiftState> ResolveLocalCashShiftStateAsync(
        int businessId,
        string nodeId,
        string cashShiftStableSyncId,
        PosCashShiftLifecycleSnapshotPayloadV1 signed,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(signed);
        // Scope validation runs before a connection is opened, so a bad business, node or shift id
        // fails without touching the database.
        ValidateScope(businessId, nodeId, "cash-shift", cashShiftStableSyncId);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        // The command is passed as null with a null historical version, so the replay anchor
        // check, the only place the command is read, is never reached.
        var state = await ReadCashShiftOpenGuardLifecycleAsync(null!, null, signed, cashShiftStableSyncId,
                businessId, nodeId, connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Unlike ResolveCashShiftLifecycleStateAsync, an unknown shift is an error here: a null
        // state becomes InvalidOverlay().
        return state?.CurrentCashIdentity ?? throw InvalidOverlay();
    }

    /// <summary>
    /// Acknowledged cash movements of one shift that retention already retired from the live
    /// overlay (discarded with a released claim), with resulting versions after the seed and up
    /// to the expected version, in version order.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>> ReadAcknowledgedRetiredCashCarryAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string cashShiftStableSyncId,
        long seedVersion,
        long expectedVersion,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ValidateScope(businessId, nodeId, "cash-shift", cashShiftStableSyncId);
        // The transaction must belong to the given connection, the seed must be non-negative, and
        // the expected version may not precede the seed.
        if (!ReferenceEquals(transaction.Connection, connection) || seedVersion < 0 || expectedVersion < seedVersion)
            throw InvalidOverlay();
        // Equal versions mean there is no span to carry, so no query runs.
        if (expectedVersion == seedVersion)
            return [];
        var operationIds = new List<string>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The version window is half-open, (seed, expected]: for seed 2 and expected 5 it
            // covers resulting versions 3, 4 and 5. The row count is capped by the same
            // MaximumActiveInventoryCanonicalizationOperations limit used elsewhere in this file.
            command.CommandText = """
                SELECT o.operation_id
                FROM hybrid_edge_aggregate_overlays AS o
                INNER JOIN hybrid_edge_command_v2_journal AS j
                  ON j.operation_id = o.operation_id
                WHERE o.business_id = $businessId
                  AND o.node_id = $nodeId
                  AND o.aggregate_type = 'cash-shift'
                  AND o.aggregate_id = $cashShiftStableSyncId
                  AND o.state = 'discarded'
                  AND o.command_type = 'cash-movement.created'
                  AND o.resulting_aggregate_version > $seedVersion
                  AND o.resulting_aggregate_version <= $expectedVersion
                  AND j.transport_state = 'acked'
                ORDER BY o.resulting_aggregate_version, o.operation_id
                LIMIT $limit;
                """;
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$cashShiftStableSyncId", cashShiftStableSyncId);
            AddParameter(command, "$seedVersion", seedVersion);
            AddParameter(command, "$expectedVersion", expectedVersion);
            AddParameter(command, "$limit", MaximumActiveInventoryCanonicalizationOperations);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                operationIds.Add(reader.GetString(0));
        }
        var entries = new List<HybridEdgeAggregateOverlayEntryV2>();
        foreach (var operationId in operationIds)
        {
            // Each id is read again through the projection scope restricted to that retired
            // operation, so the returned entry comes from the same reader as live entries.
            var rows = await ReadProjectionScopeAsync(connection, transaction, businessId, nodeId,
                "cash-shift", cashShiftStableSyncId, cancellationToken,
                exactRetiredOperationId: operationId).ConfigureAwait(false);
            // A retired carry must be one acknowledged movement entry; anything else is not carry.
            if (rows.Count != 1
                || rows[0].TransportState != "acked"
                || rows[0].PayloadKind != "pos-cash-movement-v1")
                throw InvalidOverlay();
            entries.Add(rows[0]);
        }
        // OrderBy is stable, so entries sharing a resulting version keep the SQL order, which
        // breaks ties by operation id.
        return entries.OrderBy(entry => entry.ResultingAggregateVersion).ToArray();
    }

    /// <summary>
    /// Operation ids of this node's active stock mutations (inventory-item overlays), oldest first,
    /// at most one replay window.
    /// </summary>
    internal Task<IReadOnlyList<string>> ReadActiveInventoryOperationIdsAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken) =>
        ReadInventoryOperationIdsAsync(businessId, nodeId, canonicalized: false, cancellationToken);

    /// <summary>
    /// Operation ids of this node's most recently canonicalized stock mutations, newest first, at
    /// most one replay window.
    /// </summary>
    internal Task<IReadOnlyList<string>> ReadRecentCanonicalizedInventoryOperationIdsAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken) =>
        ReadInventoryOperationIdsAsync(businessId, nodeId, canonicalized: true, cancellationToken);

    private async Task<IReadOnlyList<string>> ReadInventoryOperationIdsAsync(
        int businessId,
        string nodeId,
        bool canonicalized,
        CancellationToken cancellationToken)
    {
        // The node id is bounded by the same operation limit constant. This method opens no
        // transaction, so its single SELECT runs on its own.
        if (businessId <= 0 || !IsBounded(nodeId, MaximumActiveInventoryCanonicalizationOperations))
            throw InvalidOverlay();
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // GROUP BY collapses an operation's several inventory-item overlays into one id.
        // Canonicalized ids are ranked by their latest canonicalization time, then latest local
        // sequence, newest first. Active ids are ranked by their earliest local sequence, then
        // operation id, oldest first.
        command.CommandText = canonicalized
            ? """
                SELECT o.operation_id
                FROM hybrid_edge_aggregate_overlays AS o
                INNER JOIN hybrid_edge_aggregate_overlay_canonicalizations AS c
                  ON c.operation_id = o.operation_id
                WHERE o.business_id = $businessId
                  AND o.node_id = $nodeId
                  AND o.aggregate_type = 'inventory-item'
                  AND o.state = 'canonicalized'
                GROUP BY o.operation_id
                ORDER BY MAX(c.canonicalized_at_utc) DESC, MAX(o.local_sequence) DESC
                LIMIT $limit;
                """
            : """
                SELECT o.operation_id
                FROM hybrid_edge_aggregate_overlays AS o
                WHERE o.business_id = $businessId
                  AND o.node_id = $nodeId
                  AND o.aggregate_type = 'inventory-item'
                  AND o.state = 'active'
                GROUP BY o.operation_id
                ORDER BY MIN(o.local_sequence), o.operation_id
                LIMIT $limit;
                """;
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        // The same constant caps the returned ids, which matches the replay window stated in the
        // wrappers' summaries.
        AddParameter(command, "$limit", MaximumActiveInventoryCanonicalizationOperations);
        var ids = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>
    /// The visible entries that set an order's notes up to a target version: its local creation
    /// and every note edit, active or canonicalized, in replay order.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>> ReadCurrentOrderNoteSourcesInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ValidateScope(businessId, nodeId, "order", orderStableSyncId);
        // The target must lie between 1 and long.MaxValue - 1; zero and negative targets, as well
        // as the maximum value, are rejected.
        if (!ReferenceEquals(transaction.Connection, connection) || targetVersion is <= 0 or >= long.MaxValue)
            throw InvalidOverlay();
        // The claim bundle check runs before the projection read and receives the same target
        // version.
        await RequireCompleteClaimBundlesAsync(connection, transaction, businessId, nodeId,
            "order", orderStableSyncId, cancellationToken, targetVersion).ConfigureAwait(false);
        // Canonicalized entries are included so note edits already accepted by Cloud still count
        // toward the current notes; entries resulting above the target are excluded.
        var entries = await ReadProjectionScopeAsync(connection, transaction, businessId, nodeId,
            "order", orderStableSyncId, cancellationToken,
            includeCanonicalized: true,
            maximumResultingAggregateVersion: targetVersion).ConfigureAwait(false);
        // Other order entries, such as payments, are dropped before OrderForReplay arranges the
        // remaining ones.
        return OrderForReplay(entries.Where(entry =>
            entry.CommandType is "order.created" or "order.note-updated"));
    }

    /// <summary>
    /// The canonicalized entry and protected command of one payment operation of an order; null
    /// when the payment is not canonicalized on this order.
    /// </summary>
    internal async Task<HybridEdgeHistoricalPaymentOverlaySourceV2?> ReadExactCanonicalizedPaymentSourceAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string paymentOperationId,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A deferred transaction gives the count query and the projection read one consistent view
        // without taking the write lock.
        await using var transaction = connection.BeginTransaction(deferred: true);
        var source = await ReadExactCanonicalizedPaymentSourceInTransactionAsync(connection, transaction,
            businessId, nodeId, orderStableSyncId, paymentOperationId, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return source;
    }

    internal async Task<HybridEdgeHistoricalPaymentOverlaySourceV2?> ReadExactCanonicalizedPaymentSourceInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string paymentOperationId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ValidateScope(businessId, nodeId, "order", orderStableSyncId);
        // The payment operation id must be a canonical GUID, and the transaction must belong to
        // the connection.
        if (!ReferenceEquals(transaction.Connection, connection) || !IsCanonicalGuid(paymentOperationId))
            throw InvalidOverlay();
        await using (var state = connection.CreateCommand())
        {
            state.Transaction = transaction;
            // Exactly one canonicalized payment-state overlay of a manual or cash payment must
            // match. A count of 0, meaning not canonicalized or not on this order, returns null
            // instead of throwing.
            state.CommandText = """
                SELECT COUNT(*)
                FROM hybrid_edge_aggregate_overlays
                WHERE operation_id = $operationId
                  AND business_id = $businessId
                  AND node_id = $nodeId
                  AND aggregate_type = 'order'
                  AND aggregate_id = $orderStableSyncId
                  AND state = 'canonicalized'
                  AND payload_kind = 'pos-order-payment-state-v1'
                  AND command_type IN ('payment.manual-created', 'payment.cash-created');
                """;
            AddParameter(state, "$operationId", paymentOperationId);
            AddParameter(state, "$businessId", businessId);
            AddParameter(state, "$nodeId", nodeId);
            AddParameter(state, "$orderStableSyncId", orderStableSyncId);
            // The scalar is converted with the invariant culture before it is compared, so its
            // boxed integer type does not matter.
            if (Convert.ToInt64(await state.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    System.Globalization.CultureInfo.InvariantCulture) != 1)
                return null;
        }
        // Once the count has confirmed that the row exists, failing to find it through the
        // projection read means the store disagrees with itself, which throws instead of returning
        // null.
        var entry = (await ReadProjectionScopeAsync(connection, transaction, businessId, nodeId,
                "order", orderStableSyncId, cancellationToken,
                includeCanonicalized: true,
                exactOperationId: paymentOperationId).ConfigureAwait(false))
            .SingleOrDefault(row => row.OperationId == paymentOperationId) ?? throw InvalidOverlay();
        var command = await ReadExactProtectedCommandAsync(connection, transaction, entry, cancellationToken)
            .ConfigureAwait(false);
        return new HybridEdgeHistoricalPaymentOverlaySourceV2(entry, command);
    }

    /// <summary>
    /// An order created on this node whose first payment (version 1 to 2) has left the active chain
    /// as canonicalized while later local work stays active: the active chain, its root creation
    /// and command, the payment's entry and command, and the payment's verified terminal ACK. Null
    /// when the order's history has another shape.
    /// </summary>
    internal async Task<HybridEdgeRetainedLocalPaymentSourceReadV1?> ReadExactRetainedLocalPaymentSourceAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string paymentOperationId,
        long expectedOrderVersion,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var source = await ReadExactRetainedLocalPaymentSourceInTransactionAsync(connection, transaction,
                businessId, nodeId, orderStableSyncId, paymentOperationId, expectedOrderVersion, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return source;
    }

    internal async Task<HybridEdgeRetainedLocalPaymentSourceReadV1?> ReadExactRetainedLocalPaymentSourceInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        string paymentOperationId,
        long expectedOrderVersion,
        CancellationToken cancellationToken)
    {
        // Version 3 is the least expected version that fits the shape: the creation reaches 1, the
        // payment reaches 2, and at least one later step stays active.
        if (expectedOrderVersion < 3)
            throw InvalidOverlay();
        var active = await ReadActiveChainAsync(connection, transaction, businessId, nodeId,
            "order", orderStableSyncId, cancellationToken).ConfigureAwait(false);
        // The active chain must start with this node's order creation (0 to 1), have every later
        // entry start at version 2 or above, and not run past the expected version. For example,
        // [created 0 to 1, note 2 to 3] with expected 3 passes this check.
        if (active.Count < 2
            || active[0] is not { CommandType: "order.created", PreviousAggregateVersion: 0, ResultingAggregateVersion: 1 } root
            || active.Skip(1).Any(entry => entry.PreviousAggregateVersion < 2)
            || active[^1].ResultingAggregateVersion > expectedOrderVersion)
            return null;
        // The canonicalized payment must be exactly the step from 1 to 2 that the active chain
        // skips. A payment at any other position returns null.
        var payment = await ReadExactCanonicalizedPaymentSourceInTransactionAsync(connection, transaction,
            businessId, nodeId, orderStableSyncId, paymentOperationId, cancellationToken).ConfigureAwait(false);
        if (payment is null
            || payment.Entry.PreviousAggregateVersion != 1
            || payment.Entry.ResultingAggregateVersion != 2)
            return null;
        // Without a verified terminal acknowledgement for the payment operation, the shape is not
        // accepted and null is returned.
        var ack = await TryReadVerifiedStockAckAsync(connection, transaction, paymentOperationId, cancellationToken)
            .ConfigureAwait(false);
        if (ack is null)
            return null;
        // The root's protected command is read last, after every check that can return null has
        // passed.
        var rootCommand = await ReadExactProtectedCommandAsync(connection, transaction, root, cancellationToken)
            .ConfigureAwait(false);
        return new HybridEdgeRetainedLocalPaymentSourceReadV1(active, root, rootCommand, payment, ack);
    }

    /// <summary>
    /// The local entries of one customer between its signed revision and the expected revision,
    /// which must form one unbroken chain; empty when the signed revision is already current.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>> ReadExactCurrentCustomerLocalPrefixAsync(
        int businessId,
        string nodeId,
        string customerStableSyncId,
        long expectedCustomerRevision,
        long signedCustomerRevision,
        CancellationToken cancellationToken)
    {
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var prefix = await ReadExactCurrentCustomerLocalPrefixInTransactionAsync(connection, transaction,
                businessId, nodeId, customerStableSyncId, expectedCustomerRevision, signedCustomerRevision,
                cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return prefix;
    }

    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>> ReadExactCurrentCustomerLocalPrefixInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string customerStableSyncId,
        long expectedCustomerRevision,
        long signedCustomerRevision,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ValidateScope(businessId, nodeId, "customer", customerStableSyncId);
        // The revisions must satisfy 0 ≤ signed ≤ expected < long.MaxValue, and the transaction
        // must belong to the connection.
        if (!ReferenceEquals(transaction.Connection, connection)
            || signedCustomerRevision < 0
            || expectedCustomerRevision < signedCustomerRevision
            || expectedCustomerRevision >= long.MaxValue)
            throw InvalidOverlay();
        // Equal revisions mean the signed customer is already current, so there is no local prefix
        // to read.
        if (expectedCustomerRevision == signedCustomerRevision)
            return [];
        // Claim bundles are checked up to the expected revision before the entries are read.
        await RequireCompleteClaimBundlesAsync(connection, transaction, businessId, nodeId,
            "customer", customerStableSyncId, cancellationToken, expectedCustomerRevision).ConfigureAwait(false);
        // Canonicalized entries are included, since a step Cloud has already accepted still
        // belongs to the chain above the signed revision; entries that start below the signed
        // revision are dropped.
        var prefix = (await ReadProjectionScopeAsync(connection, transaction, businessId, nodeId,
                "customer", customerStableSyncId, cancellationToken,
                includeCanonicalized: true,
                maximumResultingAggregateVersion: expectedCustomerRevision).ConfigureAwait(false))
            .Where(entry => entry.PreviousAggregateVersion >= signedCustomerRevision)
            .OrderBy(entry => entry.ResultingAggregateVersion)
            .ToArray();
        // The prefix must step from the signed revision to the expected one, one version at a time.
        if (prefix.Length != expectedCustomerRevision - signedCustomerRevision
            || prefix.Where((entry, index) => entry.PreviousAggregateVersion != signedCustomerRevision + index).Any())
            throw InvalidOverlay();
        return prefix;
    }

    /// <summary>
    /// The payment-state entry and protected command filed under one receipt and local sequence,
    /// when its order's visible chain is shorter than the read depth bound; null when there is no
    /// single such entry, the chain is too deep, or its evidence does not verify.
    /// </summary>
    internal async Task<HybridEdgeHistoricalPaymentOverlaySourceV2?> TryReadExactLimitedAsync(
        string receiptId,
        long localSequence,
        int exclusiveMaximumReadDepth,
        CancellationToken cancellationToken)
    {
        // Unlike the other reads, bad input returns null here instead of throwing. The depth bound
        // must be at least 2, because the bound is exclusive and a chain needs at least one entry.
        if (!IsBounded(receiptId, MaximumActiveInventoryCanonicalizationOperations)
            || localSequence <= 0
            || exclusiveMaximumReadDepth <= 1)
            return null;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            (int BusinessId, string NodeId, string OrderStableSyncId, string OperationId)? scope = null;
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // LIMIT 2 is enough to tell one match from many; a second row clears scope, so an
                // ambiguous receipt and sequence returns null.
                command.CommandText = """
                    SELECT business_id, node_id, aggregate_id, operation_id
                    FROM hybrid_edge_aggregate_overlays
                    WHERE receipt_id = $receiptId
                      AND local_sequence = $localSequence
                      AND aggregate_type = 'order'
                      AND payload_kind = 'pos-order-payment-state-v1'
                      AND state IN ('active', 'canonicalized')
                    LIMIT 2;
                    """;
                AddParameter(command, "$receiptId", receiptId);
                AddParameter(command, "$localSequence", localSequence);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    scope = (reader.GetInt32(0), reader.GetString(1), reader.GetString(2), reader.GetString(3));
                    if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        scope = null;
                }
            }
            // Each early return commits the read-only transaction before returning null.
            if (scope is not { } found)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }
            // Counts the order's active and canonicalized entries. If that count reaches the
            // exclusive bound, the method returns null without reading the chain. For example,
            // with a bound of 10, an order with 10 visible entries returns null.
            await using (var depth = connection.CreateCommand())
            {
                depth.Transaction = transaction;
                depth.CommandText = """
                    SELECT COUNT(*)
                    FROM hybrid_edge_aggregate_overlays
                    WHERE business_id = $businessId
                      AND node_id = $nodeId
                      AND aggregate_type = 'order'
                      AND aggregate_id = $orderStableSyncId
                      AND state IN ('active', 'canonicalized');
                    """;
                AddParameter(depth, "$businessId", found.BusinessId);
                AddParameter(depth, "$nodeId", found.NodeId);
                AddParameter(depth, "$orderStableSyncId", found.OrderStableSyncId);
                if (Convert.ToInt64(await depth.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                        System.Globalization.CultureInfo.InvariantCulture) >= exclusiveMaximumReadDepth)
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return null;
                }
            }
            // The entry is read through the projection scope for that operation, and the receipt
            // id and local sequence must match again, so any difference between the two reads
            // returns null.
            var entry = (await ReadProjectionScopeAsync(connection, transaction, found.BusinessId, found.NodeId,
                    "order", found.OrderStableSyncId, cancellationToken,
                    includeCanonicalized: true,
                    exactOperationId: found.OperationId).ConfigureAwait(false))
                .SingleOrDefault(row => row.ReceiptId == receiptId && row.LocalSequence == localSequence);
            if (entry is null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }
            var protectedCommand = await ReadExactProtectedCommandAsync(connection, transaction, entry, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return new HybridEdgeHistoricalPaymentOverlaySourceV2(entry, protectedCommand);
        }
        catch (Exception exception) when (exception is InvalidDataException or CryptographicException)
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// The bundle type is required of proofs on the order-head paths and filters the retained
    /// proofs read back for an order.
    /// </summary>
    private const string CanonicalInclusionBundleType = "pos-aggregate-overlay-canonical-inclusion-v1";

    /// <summary>
    /// Records a verified authority proof and marks the operation's active overlays
    /// canonicalized, in one transaction. NoMatch when the journal, claims or overlays do not
    /// agree with the proof exactly; AlreadyCanonicalized when the operation already carries the
    /// same canonicalization.
    /// </summary>
    internal async Task<HybridEdgeAggregateOverlayCanonicalizationOutcomeV2> CanonicalizeVerifiedOperationAsync(
        HybridEdgeAggregateOverlayVerifiedOperationV2 proof,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(proof);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The transaction is not deferred, so SQLite takes the write lock at begin, and the checks
        // and writes that follow see no concurrent writer.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var outcome = await CanonicalizeVerifiedOperationInTransactionAsync(
                    connection, transaction, proof, cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return outcome;
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled caller still gets its
            // partial writes undone before the exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Canonicalizes an included order creation and attaches Cloud's canonical order head to it,
    /// in one transaction. NoMatch unless the operation is the candidate's order creation and the
    /// head names the same order.
    /// </summary>
    internal async Task<HybridEdgeAggregateOverlayCanonicalizationOutcomeV2> CanonicalizeVerifiedOrderCreatedWithHeadAsync(
        HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate,
        HybridEdgeAggregateOverlayVerifiedOperationV2 proof,
        PosAggregateOverlayCanonicalInclusionOperationV1 operation,
        PosAggregateOverlayCanonicalOrderHeadV1 head,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(head);
        // The candidate, proof, operation and head are matched in memory first, and only an order
        // creation qualifies; a mismatch returns NoMatch without opening a connection.
        if (!IsExactOrderHeadInclusion(candidate, proof, operation, head)
            || !string.Equals(operation.CommandType, "order.created", StringComparison.Ordinal))
        {
            return HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.NoMatch;
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var outcome = await CanonicalizeVerifiedOperationInTransactionAsync(
                    connection, transaction, proof, cancellationToken)
                .ConfigureAwait(false);
            // Both success outcomes attach the head. On the Canonicalized path the proof is
            // already stored, so storing it again matches the existing generation and writes
            // nothing; on the AlreadyCanonicalized path this call may file a new generation. Other
            // outcomes commit with nothing written.
            if (outcome is HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.Canonicalized
                or HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.AlreadyCanonicalized)
            {
                await StoreAuthorityProofAsync(connection, transaction, proof, cancellationToken)
                    .ConfigureAwait(false);
                // The head attachment refers to the proof's generation, so the proof must be
                // stored first in the same transaction.
                await AttachCanonicalOrderHeadAsync(
                        connection, transaction, proof, operation.PrimaryAggregateId, head.CanonicalOrderId, head.Order.Version,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return outcome;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Attaches a newer verified canonical head to an order whose operation is already
    /// canonicalized. Refreshed when a new attachment was written, Unchanged when it was already
    /// there, NoMatch when the operation is not canonicalized or the proof does not bind it.
    /// </summary>
    internal async Task<HybridEdgeCanonicalOrderHeadRefreshOutcomeV1> RefreshVerifiedCanonicalOrderHeadAsync(
        HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate,
        HybridEdgeAggregateOverlayVerifiedOperationV2 proof,
        PosAggregateOverlayCanonicalInclusionOperationV1 operation,
        PosAggregateOverlayCanonicalOrderHeadV1 head,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(head);
        if (!IsExactOrderHeadInclusion(candidate, proof, operation, head))
        {
            return HybridEdgeCanonicalOrderHeadRefreshOutcomeV1.NoMatch;
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // The refresh needs the operation to be canonicalized already. The stored row's
            // generation id is not compared, so a newer authority generation may bind a head to an
            // earlier canonicalization.
            var canonicalization = await ReadCanonicalizationAsync(
                    connection, transaction, proof.OperationId, cancellationToken)
                .ConfigureAwait(false);
            // Business, node, command type, command hash and claim vector must all equal the
            // proof's; any difference returns NoMatch after committing the unchanged transaction.
            if (canonicalization is not { } existing
                || existing.BusinessId != proof.BusinessId
                || !string.Equals(existing.NodeId, proof.NodeId, StringComparison.Ordinal)
                || !string.Equals(existing.CommandType, proof.CommandType, StringComparison.Ordinal)
                || !FixedSha(existing.CommandSha256, proof.CommandSha256)
                || !FixedSha(existing.ClaimVectorSha256, ComputeClaimVectorSha256(proof.Claims)))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return HybridEdgeCanonicalOrderHeadRefreshOutcomeV1.NoMatch;
            }
            await StoreAuthorityProofAsync(connection, transaction, proof, cancellationToken)
                .ConfigureAwait(false);
            var attached = await AttachCanonicalOrderHeadAsync(
                    connection, transaction, proof, operation.PrimaryAggregateId, head.CanonicalOrderId, head.Order.Version,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // A conflict on the attachment key leaves the existing row in place, which is reported
            // as Unchanged rather than as a failure.
            return attached
                ? HybridEdgeCanonicalOrderHeadRefreshOutcomeV1.Refreshed
                : HybridEdgeCanonicalOrderHeadRefreshOutcomeV1.Unchanged;
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The retained canonical inclusion proofs that bind one order: those attached to its
    /// canonical heads and those of canonicalized operations of the order, newest authority
    /// first. Each proof is unprotected and checked against its stored digests; the caller
    /// disposes the returned proofs.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeRetainedCanonicalInclusionAuthorityProofV1>>
        ReadRetainedCanonicalInclusionAuthorityProofsInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // The order id must be a canonical GUID and the node id bounded, and the transaction must
        // belong to the connection.
        if (!ReferenceEquals(transaction.Connection, connection)
            || businessId <= 0
            || !IsBounded(nodeId, MaximumActiveInventoryCanonicalizationOperations)
            || !IsCanonicalGuid(orderStableSyncId))
        {
            throw InvalidOverlay();
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Generations are collected from the order's head attachments and from canonicalizations
        // whose journal entry targets the order; UNION removes duplicates. Results are newest
        // issued first, with generation id breaking ties, and capped by the operation limit.
        command.CommandText = """
            SELECT p.generation_id, p.business_id, p.node_id, p.bundle_type,
                   p.authority_payload_sha256, p.authority_response_sha256,
                   p.authority_signing_key_id, p.authority_branch_id,
                   p.authority_device_id, p.authority_user_id,
                   p.authority_user_scope_sha256, p.authority_role_version,
                   p.authority_contract_version, p.authority_snapshot_version,
                   p.authority_issued_at_utc, p.authority_fresh_until_utc,
                   p.authority_stale_until_utc, p.authority_etag,
                   p.authority_verified_at_utc, p.proof_protection_key_id,
                   p.protected_authority_proof_sha256, p.protected_authority_proof_blob
            FROM hybrid_edge_aggregate_overlay_authority_proofs AS p
            WHERE p.business_id = $businessId
              AND p.node_id = $nodeId
              AND p.bundle_type = $bundleType
              AND p.generation_id IN (
                  SELECT h.authority_generation_id
                  FROM hybrid_edge_canonical_order_head_attachments AS h
                  WHERE h.business_id = $businessId
                    AND h.node_id = $nodeId
                    AND h.order_stable_sync_id = $orderStableSyncId
                  UNION
                  SELECT c.authority_generation_id
                  FROM hybrid_edge_aggregate_overlay_canonicalizations AS c
                  INNER JOIN hybrid_edge_command_v2_journal AS j
                    ON j.operation_id = c.operation_id
                  WHERE c.business_id = $businessId
                    AND c.node_id = $nodeId
                    AND j.aggregate_type = 'order'
                    AND j.aggregate_id = $orderStableSyncId)
            ORDER BY p.authority_issued_at_utc DESC, p.generation_id
            LIMIT $limit;
            """;
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$bundleType", CanonicalInclusionBundleType);
        AddParameter(command, "$orderStableSyncId", orderStableSyncId);
        AddParameter(command, "$limit", MaximumActiveInventoryCanonicalizationOperations);
        var proofs = new List<HybridEdgeRetainedCanonicalInclusionAuthorityProofV1>();
        try
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The constructor arguments follow the column order 0 to 18. Only the branch id at
                // ordinal 7 may be NULL. Ordinals 19 to 21 are read separately for the integrity
                // checks.
                var context = new HybridEdgeAggregateOverlayAuthorityProofContextV2(
                    reader.GetString(0),
                    reader.GetInt32(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetInt64(7),
                    reader.GetString(8),
                    reader.GetString(9),
                    reader.GetString(10),
                    reader.GetInt32(11),
                    reader.GetInt32(12),
                    reader.GetString(13),
                    reader.GetString(14),
                    reader.GetString(15),
                    reader.GetString(16),
                    reader.GetString(17),
                    reader.GetString(18));
                var blob = (byte[])reader.GetValue(21);
                // The stored ciphertext must hash to its recorded digest under this protector's
                // key, and the opened proof must hash to the generation it is filed under.
                if (!string.Equals(reader.GetString(19), _authorityProofProtector.KeyId, StringComparison.Ordinal)
                    || !FixedSha(Sha(blob), reader.GetString(20)))
                {
                    throw InvalidOverlay();
                }
                // The context rebuilt from the row is passed to Unprotect, the same kind of
                // context StoreAuthorityProofAsync gives Protect.
                var plaintext = _authorityProofProtector.Unprotect(context, blob);
                if (!FixedSha(Sha(plaintext), context.ResponseSha256)
                    || !FixedSha(context.GenerationId, context.ResponseSha256))
                {
                    // The rejected plaintext is zeroed here because it has not yet been handed to
                    // a proof object that would own it.
                    CryptographicOperations.ZeroMemory(plaintext);
                    throw InvalidOverlay();
                }
                // From here the proof object owns the plaintext, and disposing it clears the
                // buffer.
                proofs.Add(new HybridEdgeRetainedCanonicalInclusionAuthorityProofV1(context, plaintext));
            }
            return proofs;
        }
        catch
        {
            // Proofs built before the failure are disposed so their plaintext does not survive the
            // exception; the caller never receives them.
            foreach (var proof in proofs)
            {
                proof.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// A pure check that makes no database calls. The operation must be one the candidate includes;
    /// the proof must name the candidate's operation, business and node and use the canonical
    /// inclusion bundle type; the head must describe the same order with a positive canonical id.
    /// </summary>
    private static bool IsExactOrderHeadInclusion(
        HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 candidate,
        HybridEdgeAggregateOverlayVerifiedOperationV2 proof,
        PosAggregateOverlayCanonicalInclusionOperationV1 operation,
        PosAggregateOverlayCanonicalOrderHeadV1 head) =>
        HybridEdgeAggregateOverlayCanonicalInclusionProcessorV1.IsIncludedOperation(candidate, operation)
        && string.Equals(proof.OperationId, candidate.OperationId, StringComparison.Ordinal)
        && proof.BusinessId == candidate.BusinessId
        && string.Equals(proof.NodeId, candidate.NodeId, StringComparison.Ordinal)
        && string.Equals(proof.AuthorityBundleType, CanonicalInclusionBundleType, StringComparison.Ordinal)
        && string.Equals(operation.PrimaryAggregateType, "order", StringComparison.Ordinal)
        && string.Equals(head.Order.SyncId, operation.PrimaryAggregateId, StringComparison.Ordinal)
        && head.CanonicalOrderId > 0;

    /// <summary>
    /// Holds the stored canonicalization fields that callers compare against a new proof to decide
    /// between AlreadyCanonicalized, NoMatch and refresh.
    /// </summary>
    private sealed record StoredCanonicalizationV2(
        int BusinessId,
        string NodeId,
        string CommandType,
        string CommandSha256,
        string ClaimVectorSha256,
        string AuthorityGenerationId);

    private static async Task<StoredCanonicalizationV2?> ReadCanonicalizationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT business_id, node_id, command_type, command_sha256,
                   claim_vector_sha256, authority_generation_id
            FROM hybrid_edge_aggregate_overlay_canonicalizations
            WHERE operation_id = $operationId;
            """;
        AddParameter(command, "$operationId", operationId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Only the first row is read; when no canonicalization exists for the operation, the
        // result is null.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? new StoredCanonicalizationV2(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5))
            : null;
    }

    /// <summary>
    /// Core of canonicalization inside the caller's transaction: the journal must be acked for the
    /// proof's command, the operation's claims and overlays must match the proof's claims one for
    /// one, then the proof, the canonicalization row and the overlay states are written.
    /// </summary>
    private async Task<HybridEdgeAggregateOverlayCanonicalizationOutcomeV2> CanonicalizeVerifiedOperationInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayVerifiedOperationV2 proof,
        CancellationToken cancellationToken)
    {
        var claims = proof.Claims;
        // For example, two claims where one declares a bundle size of 3, or two claims on the same
        // aggregate, return UnsupportedClaimBundle before any database read.
        if (claims.Count == 0
            || claims.Count > MaximumAggregateBundleSize
            || (proof.RequireSingleClaimBundle && claims.Count != 1)
            || claims.Any(claim => claim.BundleSize is { } size && size != claims.Count)
            || claims.Select(static claim => (claim.AggregateType, claim.AggregateId)).Distinct().Count() != claims.Count)
        {
            return HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.UnsupportedClaimBundle;
        }
        // Besides the shape checks on operation id, business and node, the authority generation id
        // must match the authority response hash.
        if (!IsCanonicalGuid(proof.OperationId)
            || proof.BusinessId <= 0
            || !IsBounded(proof.NodeId, MaximumActiveInventoryCanonicalizationOperations)
            || !FixedSha(proof.AuthorityGenerationId, proof.AuthorityResponseSha256))
        {
            return HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.NoMatch;
        }

        // The claim vector is computed before the existing-row lookup, so a repeated call is
        // compared on the same digest that the insert stores.
        var claimVector = ComputeClaimVectorSha256(claims);
        if (await ReadCanonicalizationAsync(connection, transaction, proof.OperationId, cancellationToken)
                .ConfigureAwait(false) is { } existing)
        {
            // An existing canonicalization is never rewritten. A repeat of the same
            // canonicalization is AlreadyCanonicalized; anything else filed under this operation
            // is NoMatch.
            return existing.BusinessId == proof.BusinessId
                && string.Equals(existing.NodeId, proof.NodeId, StringComparison.Ordinal)
                && string.Equals(existing.CommandType, proof.CommandType, StringComparison.Ordinal)
                && FixedSha(existing.CommandSha256, proof.CommandSha256)
                && FixedSha(existing.ClaimVectorSha256, claimVector)
                ? HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.AlreadyCanonicalized
                : HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.NoMatch;
        }

        await using (var journal = connection.CreateCommand())
        {
            journal.Transaction = transaction;
            // The journal must agree with the proof on scope, command type, every recorded digest,
            // and an acknowledged transport state before any overlay is touched.
            journal.CommandText = """
                SELECT business_id, node_id, command_type, command_sha256, transport_state,
                       command_payload_sha256, kernel_canonical_input_hash
                FROM hybrid_edge_command_v2_journal
                WHERE operation_id = $operationId;
                """;
            AddParameter(journal, "$operationId", proof.OperationId);
            await using var reader = await journal.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                || reader.GetInt32(0) != proof.BusinessId
                || !string.Equals(reader.GetString(1), proof.NodeId, StringComparison.Ordinal)
                || !string.Equals(reader.GetString(2), proof.CommandType, StringComparison.Ordinal)
                || !FixedSha(reader.GetString(3), proof.CommandSha256)
                || !string.Equals(reader.GetString(4), "acked", StringComparison.Ordinal)
                || !FixedSha(reader.GetString(5), proof.CommandPayloadSha256)
                || !FixedSha(reader.GetString(6), proof.KernelInputSha256))
            {
                return HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.NoMatch;
            }
        }

        var stored = new List<(string AggregateType, string AggregateId, long Previous, long Resulting,
            int Ordinal, int BundleSize, string ResultSha256, string State)>();
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            // The join requires each claim to have an overlay with exactly the same versions. A
            // claim without one drops out of the result and fails the count check that follows.
            select.CommandText = """
                SELECT c.aggregate_type, c.aggregate_id, c.previous_aggregate_version,
                       c.resulting_aggregate_version, c.claim_ordinal, c.bundle_size,
                       o.result_sha256, o.state
                FROM hybrid_edge_command_v2_aggregate_claims AS c
                INNER JOIN hybrid_edge_aggregate_overlays AS o
                  ON o.operation_id = c.operation_id
                 AND o.aggregate_type = c.aggregate_type
                 AND o.aggregate_id = c.aggregate_id
                 AND o.previous_aggregate_version = c.previous_aggregate_version
                 AND o.resulting_aggregate_version = c.resulting_aggregate_version
                WHERE c.operation_id = $operationId
                  AND c.business_id = $businessId
                  AND c.node_id = $nodeId
                ORDER BY c.claim_ordinal;
                """;
            AddParameter(select, "$operationId", proof.OperationId);
            AddParameter(select, "$businessId", proof.BusinessId);
            AddParameter(select, "$nodeId", proof.NodeId);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                stored.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2), reader.GetInt64(3),
                    reader.GetInt32(4), reader.GetInt32(5), reader.GetString(6), reader.GetString(7)));
            }
        }
        if (stored.Count != claims.Count)
        {
            return HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.NoMatch;
        }
        foreach (var claim in claims)
        {
            // A claim with no stored row yields the default tuple, whose null AggregateType marks
            // it as missing. A claim's previous version and ordinal are compared only when the
            // claim supplies them.
            var match = stored.FirstOrDefault(row =>
                string.Equals(row.AggregateType, claim.AggregateType, StringComparison.Ordinal)
                && string.Equals(row.AggregateId, claim.AggregateId, StringComparison.Ordinal));
            if (match.AggregateType is null
                || match.Resulting != claim.ResultingAggregateVersion
                || (claim.PreviousAggregateVersion is { } previous && previous != match.Previous)
                || (claim.ClaimOrdinal is { } ordinal && ordinal != match.Ordinal)
                || match.BundleSize != claims.Count
                || !FixedSha(match.ResultSha256, claim.KernelResultSha256)
                || !IsSha256(claim.CanonicalAckSha256)
                || !string.Equals(match.State, "active", StringComparison.Ordinal))
            {
                return HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.NoMatch;
            }
        }

        // The proof is stored before the canonicalization row, whose authority_generation_id
        // refers to it.
        await StoreAuthorityProofAsync(connection, transaction, proof, cancellationToken).ConfigureAwait(false);
        // One timestamp is shared by the canonicalization row and every overlay update in this
        // call.
        var now = FormatNow(_timeProvider.GetUtcNow());
        await using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO hybrid_edge_aggregate_overlay_canonicalizations (
                    operation_id, business_id, node_id, command_type, command_sha256,
                    bundle_size, claim_vector_sha256, authority_generation_id,
                    authority_payload_sha256, authority_response_sha256,
                    authority_signing_key_id, authority_verified_at_utc, canonicalized_at_utc)
                VALUES (
                    $operationId, $businessId, $nodeId, $commandType, $commandSha256,
                    $bundleSize, $claimVectorSha256, $generationId,
                    $payloadSha256, $responseSha256,
                    $signingKeyId, $verifiedAtUtc, $now);
                """;
            AddParameter(insert, "$operationId", proof.OperationId);
            AddParameter(insert, "$businessId", proof.BusinessId);
            AddParameter(insert, "$nodeId", proof.NodeId);
            AddParameter(insert, "$commandType", proof.CommandType);
            AddParameter(insert, "$commandSha256", proof.CommandSha256);
            AddParameter(insert, "$bundleSize", claims.Count);
            AddParameter(insert, "$claimVectorSha256", claimVector);
            AddParameter(insert, "$generationId", proof.AuthorityGenerationId);
            AddParameter(insert, "$payloadSha256", proof.AuthorityPayloadSha256);
            AddParameter(insert, "$responseSha256", proof.AuthorityResponseSha256);
            AddParameter(insert, "$signingKeyId", proof.AuthoritySigningKeyId);
            AddParameter(insert, "$verifiedAtUtc", FormatNow(proof.AuthorityVerifiedAtUtc));
            AddParameter(insert, "$now", now);
            // An insert that does not write exactly one row throws, and the caller's catch rolls
            // back the proof stored above.
            if (await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw InvalidOverlay();
            }
        }
        await using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = """
                UPDATE hybrid_edge_aggregate_overlays
                SET state = 'canonicalized', updated_at_utc = $now
                WHERE operation_id = $operationId
                  AND business_id = $businessId
                  AND node_id = $nodeId
                  AND state = 'active';
                """;
            AddParameter(update, "$operationId", proof.OperationId);
            AddParameter(update, "$businessId", proof.BusinessId);
            AddParameter(update, "$nodeId", proof.NodeId);
            AddParameter(update, "$now", now);
            // The update count must equal the claim count. Every stored row was checked as active,
            // so a smaller count means the overlays changed after the check, and the exception
            // rolls back the transaction.
            if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != claims.Count)
            {
                throw InvalidOverlay();
            }
        }
        return HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.Canonicalized;
    }

    /// <summary>
    /// Stores the authority proof once, protected under the authority proof protector; a proof
    /// already filed under the same generation must name the same business, node and authority.
    /// </summary>
    private async Task StoreAuthorityProofAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayVerifiedOperationV2 proof,
        CancellationToken cancellationToken)
    {
        // A generation already on file is reused without being written again, but only if it names
        // the same business, node, bundle type, payload digest and signing key.
        await using (var existing = connection.CreateCommand())
        {
            existing.Transaction = transaction;
            existing.CommandText = """
                SELECT business_id, node_id, bundle_type, authority_payload_sha256,
                       authority_signing_key_id
                FROM hybrid_edge_aggregate_overlay_authority_proofs
                WHERE generation_id = $generationId;
                """;
            AddParameter(existing, "$generationId", proof.AuthorityGenerationId);
            await using var reader = await existing.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (reader.GetInt32(0) != proof.BusinessId
                    || !string.Equals(reader.GetString(1), proof.NodeId, StringComparison.Ordinal)
                    || !string.Equals(reader.GetString(2), proof.AuthorityBundleType, StringComparison.Ordinal)
                    || !FixedSha(reader.GetString(3), proof.AuthorityPayloadSha256)
                    || !string.Equals(reader.GetString(4), proof.AuthoritySigningKeyId, StringComparison.Ordinal))
                {
                    throw InvalidOverlay();
                }
                return;
            }
        }

        // Timestamps are formatted before they enter the context, so the stored columns and the
        // protection context use the same text that ReadRetained later reads back.
        var context = new HybridEdgeAggregateOverlayAuthorityProofContextV2(
            proof.AuthorityGenerationId,
            proof.BusinessId,
            proof.NodeId,
            proof.AuthorityBundleType,
            proof.AuthorityPayloadSha256,
            proof.AuthorityResponseSha256,
            proof.AuthoritySigningKeyId,
            proof.AuthorityBranchId,
            proof.AuthorityDeviceId,
            proof.AuthorityUserId,
            proof.AuthorityUserScopeSha256,
            proof.AuthorityRoleVersion,
            proof.AuthorityContractVersion,
            proof.AuthoritySnapshotVersion,
            FormatNow(proof.AuthorityIssuedAtUtc),
            FormatNow(proof.AuthorityFreshUntilUtc),
            FormatNow(proof.AuthorityStaleUntilUtc),
            proof.AuthorityETag,
            FormatNow(proof.AuthorityVerifiedAtUtc));
        // The proof's response bytes are copied, and the copy is zeroed in the finally block
        // whether the digest check, Protect or the insert fails.
        var plaintext = proof.CopyCanonicalAuthorityResponseUtf8();
        try
        {
            // The copied response must match the proof's recorded response digest before it is
            // protected, so only bytes matching the generation are stored.
            if (!FixedSha(Sha(plaintext), proof.AuthorityResponseSha256))
            {
                throw InvalidOverlay();
            }
            // The context is passed to Protect, and the read path supplies the same context fields
            // to Unprotect, so the stored blob is opened with the context it was stored under.
            var protectedProof = _authorityProofProtector.Protect(context, plaintext);
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO hybrid_edge_aggregate_overlay_authority_proofs (
                    generation_id, business_id, node_id, bundle_type,
                    authority_payload_sha256, authority_response_sha256,
                    authority_signing_key_id, authority_verified_at_utc, authority_branch_id,
                    authority_device_id, authority_user_id, authority_user_scope_sha256,
                    authority_role_version, authority_contract_version,
                    authority_snapshot_version, authority_issued_at_utc,
                    authority_fresh_until_utc, authority_stale_until_utc, authority_etag,
                    proof_protection_key_id, protected_authority_proof_sha256,
                    protected_authority_proof_blob)
                VALUES (
                    $generationId, $businessId, $nodeId, $bundleType,
                    $payloadSha256, $responseSha256,
                    $signingKeyId, $verifiedAtUtc, $branchId,
                    $deviceId, $userId, $userScopeSha256,
                    $roleVersion, $contractVersion,
                    $snapshotVersion, $issuedAtUtc,
                    $freshUntilUtc, $staleUntilUtc, $etag,
                    $protectionKeyId, $protectedSha256,
                    $protectedBlob);
                """;
            AddParameter(insert, "$generationId", context.GenerationId);
            AddParameter(insert, "$businessId", context.BusinessId);
            AddParameter(insert, "$nodeId", context.NodeId);
            AddParameter(insert, "$bundleType", context.BundleType);
            AddParameter(insert, "$payloadSha256", context.PayloadSha256);
            AddParameter(insert, "$responseSha256", context.ResponseSha256);
            AddParameter(insert, "$signingKeyId", context.SigningKeyId);
            AddParameter(insert, "$verifiedAtUtc", context.VerifiedAtUtc);
            AddParameter(insert, "$branchId", context.BranchId);
            AddParameter(insert, "$deviceId", context.DeviceId);
            AddParameter(insert, "$userId", context.UserId);
            AddParameter(insert, "$userScopeSha256", context.UserScopeSha256);
            AddParameter(insert, "$roleVersion", context.RoleVersion);
            AddParameter(insert, "$contractVersion", context.ContractVersion);
            AddParameter(insert, "$snapshotVersion", context.SnapshotVersion);
            AddParameter(insert, "$issuedAtUtc", context.IssuedAtUtc);
            AddParameter(insert, "$freshUntilUtc", context.FreshUntilUtc);
            AddParameter(insert, "$staleUntilUtc", context.StaleUntilUtc);
            AddParameter(insert, "$etag", context.ETag);
            AddParameter(insert, "$protectionKeyId", _authorityProofProtector.KeyId);
            // The digest of the protected blob is stored next to it and is checked against the
            // blob before it is unprotected on read.
            AddParameter(insert, "$protectedSha256", Sha(protectedProof));
            AddParameter(insert, "$protectedBlob", protectedProof);
            if (await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw InvalidOverlay();
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Attaches a canonical order head to an acked operation of the order under a stored proof.
    /// True when a new attachment was written, false when it already existed.
    /// </summary>
    private async Task<bool> AttachCanonicalOrderHeadAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayVerifiedOperationV2 proof,
        string orderStableSyncId,
        int canonicalOrderId,
        long orderVersion,
        CancellationToken cancellationToken)
    {
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // The conflict key covers business, node, order, canonical order id and operation. A
        // repeat attachment keeps the existing row's order version and generation, and the
        // returned value is false.
        insert.CommandText = """
            INSERT INTO hybrid_edge_canonical_order_head_attachments (
                business_id, node_id, order_stable_sync_id, canonical_order_id,
                operation_id, authority_generation_id, order_version, attached_at_utc)
            VALUES (
                $businessId, $nodeId, $orderStableSyncId, $canonicalOrderId,
                $operationId, $generationId, $orderVersion, $now)
            ON CONFLICT (business_id, node_id, order_stable_sync_id, canonical_order_id, operation_id)
            DO NOTHING;
            """;
        AddParameter(insert, "$businessId", proof.BusinessId);
        AddParameter(insert, "$nodeId", proof.NodeId);
        AddParameter(insert, "$orderStableSyncId", orderStableSyncId);
        AddParameter(insert, "$canonicalOrderId", canonicalOrderId);
        AddParameter(insert, "$orderVersion", orderVersion);
        AddParameter(insert, "$operationId", proof.OperationId);
        AddParameter(insert, "$generationId", proof.AuthorityGenerationId);
        AddParameter(insert, "$now", FormatNow(_timeProvider.GetUtcNow()));
        return await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }
}
