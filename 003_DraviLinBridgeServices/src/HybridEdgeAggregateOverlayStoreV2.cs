using DraviLin.Bridge.Shortcuts;
using DraviLin.Bridge.Synchronization;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Builds a side effect that runs the open guard for one new shift inside the journal's
    /// transaction. A null verifiedBusinessWideAbsentAtUtc means no signed absence is available, so
    /// any earlier open shift keeps blocking.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateCashShiftOpenGuardSideEffect(
        int businessId,
        string nodeId,
        string operationId,
        string cashShiftStableSyncId,
        DateTimeOffset? verifiedBusinessWideAbsentAtUtc)
    {
        return new CashShiftOpenGuardSideEffect(
            this,
            businessId,
            nodeId,
            operationId,
            cashShiftStableSyncId,
            verifiedBusinessWideAbsentAtUtc);
    }

    /// <summary>
    /// Collects every cash-shift id this business and node knows about, from both the overlay rows
    /// and the local current-cash projection. The ordinal SortedSet merges ids found in both places
    /// and gives a stable, culture-independent order.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReadCashShiftOpenGuardIdsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        var ids = new SortedSet<string>(StringComparer.Ordinal);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT DISTINCT aggregate_id FROM hybrid_edge_aggregate_overlays
WHERE business_id = $businessId AND node_id = $nodeId
  AND aggregate_type = 'cash-shift'
  AND state IN ('active', 'canonicalized');
""";
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var shiftId = reader.GetString(0);
                // A malformed id in the overlay table fails the whole read rather than being
                // skipped, so the guard never judges on a partial list.
                if (!IsCanonicalGuid(shiftId))
                    throw InvalidOverlay(null);
                ids.Add(shiftId);
            }
        }

        // The local current-cash tables may not exist yet. In that case only the overlay ids
        // count, and any other SQLite error still propagates.
        try
        {
            var projections = await ReadLocalCurrentCashProjectionsAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    cancellationToken)
                .ConfigureAwait(false);
            foreach (var projection in projections)
                ids.Add(projection.Balance.CashShiftStableSyncId);
        }
        catch (SqliteException exception)
            when (IsMissingLocalCurrentCashTable(
                exception,
                "hybrid_edge_local_current_cash_balances"))
        {
        }

        return ids.ToArray();
    }

    /// <summary>
    /// Returns true when this shift should block a new open. A shift that folds to closed, or has
    /// no foldable state, never blocks. An open shift stops blocking only when a signed absence was
    /// captured after its latest local fact and every operation in its history was acknowledged
    /// before that absence.
    /// </summary>
    private async Task<bool> HasOpenCashShiftForGuardAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string shiftId,
        DateTimeOffset? verifiedAbsenceUtc,
        CancellationToken cancellationToken)
    {
        var history = await ReadCashShiftHistoryAsync(
                businessId,
                nodeId,
                shiftId,
                cancellationToken,
                connection,
                transaction)
            .ConfigureAwait(false);
        var state = FoldExistingCashShiftOpen(
            businessId,
            nodeId,
            shiftId,
            history.Item1,
            history.Item2);
        // Both null and closed count as not open, so a close-only history with no local opening
        // does not block.
        if (state is null || !state.IsOpen)
            return false;
        var latestLocalFactUtc = ReadLatestCashShiftOpenGuardFactUtc(
            history.Item1,
            history.Item2);
        // hasUnresolvedHistory is passed as false because unresolved history is checked by the
        // acknowledgement query.
        if (!CanUseSignedAbsenceAfterAcknowledgedHistory(
                verifiedAbsenceUtc,
                latestLocalFactUtc,
                hasUnresolvedHistory: false))
        {
            // Without a usable absence timestamp, the local view that the shift is open wins.
            return true;
        }
        return !await IsCashShiftHistoryAcknowledgedForOpenAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                shiftId,
                cancellationToken,
                verifiedAbsenceUtc)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// True only when both instants are set, both carry a zero offset, and the absence is strictly
    /// later. For example, an absence at 10:05Z after a last fact at 10:00Z gives true. Equal
    /// instants give false, and so does a +03:00 offset, even for the same instant.
    /// </summary>
    internal static bool CanUseSignedAbsenceAfterAcknowledgedHistory(
        DateTimeOffset? absenceCapturedAtUtc,
        DateTimeOffset latestLocalFactAtUtc,
        bool hasUnresolvedHistory)
    {
        if (hasUnresolvedHistory ||
            absenceCapturedAtUtc is not { } absenceUtc ||
            absenceUtc == default ||
            absenceUtc.Offset != TimeSpan.Zero ||
            latestLocalFactAtUtc == default ||
            latestLocalFactAtUtc.Offset != TimeSpan.Zero)
        {
            return false;
        }
        return absenceUtc > latestLocalFactAtUtc;
    }

    /// <summary>
    /// Rebuilds the current state of one shift. A local opening entry (version 0 to 1) takes
    /// precedence over the projection as the seed. With neither, the entries may only be a
    /// cloud-opened close-only history, which is validated and reported as null.
    /// </summary>
    internal static HybridEdgeCurrentCashShiftState? FoldExistingCashShiftOpen(
        int businessId,
        string nodeId,
        string shiftId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        HybridEdgeLocalCurrentCashProjectionV1? projection)
    {
        ValidateScope(businessId, nodeId, "cash-shift", shiftId);
        var opening = ReadCashShiftOpenGuardOpening(
            businessId,
            nodeId,
            shiftId,
            entries);
        var seed = opening is null
            ? SeedCashShiftOpenGuardFromProjection(
                businessId,
                nodeId,
                shiftId,
                projection)
            : new HybridEdgeCurrentCashShiftState(
                opening.Intent.CashShiftStableSyncId,
                opening.Intent.RegisterStableSyncId,
                projection?.Balance.RegisterEpoch ?? 1,
                opening.ResultingVersion,
                opening.Intent.CurrencyCode,
                opening.Intent.ExpectedClosingAmount,
                IsOpen: true);
        if (seed is null)
        {
            // Called for its validation only. It throws on anything except movements followed by
            // at most one close, and the bool result is ignored.
            RequireCloudOpenedCashShiftCloseOnlyHistory(
                businessId,
                nodeId,
                shiftId,
                entries,
                requireClose: false);
            return null;
        }
        return HybridEdgeCurrentCashShiftStateResolver.FoldHistory(
            businessId,
            nodeId,
            seed,
            entries,
            projection);
    }

    /// <summary>
    /// True when the shift is known closed on the given register. With no local seed, it requires a
    /// validated cloud-opened history that ends in exactly one close on that register.
    /// </summary>
    internal static bool HasProtectedClosedCashShiftBaseline(
        int businessId,
        string nodeId,
        string shiftId,
        string registerStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        HybridEdgeLocalCurrentCashProjectionV1? projection)
    {
        if (!IsCanonicalGuid(registerStableSyncId))
            throw InvalidOverlay(null);
        var state = FoldExistingCashShiftOpen(
            businessId,
            nodeId,
            shiftId,
            entries,
            projection);
        if (state is not null)
            return !state.IsOpen && state.RegisterStableSyncId == registerStableSyncId;
        return RequireCloudOpenedCashShiftCloseOnlyHistory(
            businessId,
            nodeId,
            shiftId,
            entries,
            requireClose: true,
            registerStableSyncId);
    }

    /// <summary>
    /// Validates a shift history whose opening happened in the cloud. Entries are walked in
    /// resulting-version order and must form an unbroken chain in which each step is previous + 1.
    /// Movements may come only before the close, there may be at most one close, and movements with
    /// no close are rejected.
    /// </summary>
    private static bool RequireCloudOpenedCashShiftCloseOnlyHistory(
        int businessId,
        string nodeId,
        string shiftId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        bool requireClose,
        string? registerStableSyncId = null)
    {
        var lifecycleCount = 0;
        var movementCount = 0;
        long? previousVersion = null;
        // The first entry may start at any positive version because the opening is not held
        // locally. The chain rule applies only from the second entry onward.
        foreach (var entry in entries.OrderBy(
                     value => value.ResultingAggregateVersion))
        {
            if (entry.BusinessId != businessId ||
                entry.NodeId != nodeId ||
                entry.AggregateType != "cash-shift" ||
                entry.AggregateId != shiftId)
            {
                throw InvalidOverlay(null);
            }
            if (entry.CommandType == "cash-shift.lifecycle" &&
                entry.PayloadKind == "pos-cash-shift-lifecycle-v1")
            {
                var lifecycle = ReadCashShiftOpenGuardLifecycle(entry);
                // A second lifecycle entry, or an open lifecycle, is never allowed here. Versions
                // must agree between the payload and the entry row.
                if (lifecycle.Intent.IsOpen ||
                    lifecycleCount != 0 ||
                    lifecycle.PreviousVersion <= 0 ||
                    lifecycle.ResultingVersion !=
                    checked(lifecycle.PreviousVersion + 1) ||
                    entry.PreviousAggregateVersion !=
                    lifecycle.PreviousVersion ||
                    entry.ResultingAggregateVersion !=
                    lifecycle.ResultingVersion ||
                    (previousVersion.HasValue &&
                     lifecycle.PreviousVersion != previousVersion.Value) ||
                    lifecycle.Intent.CashShiftStableSyncId != shiftId ||
                    !IsCanonicalGuid(lifecycle.Intent.RegisterStableSyncId) ||
                    (registerStableSyncId is not null &&
                     lifecycle.Intent.RegisterStableSyncId !=
                     registerStableSyncId) ||
                    lifecycle.Intent.CurrencyCode != "TRY" ||
                    lifecycle.Intent.ExpectedClosingAmount < 0m ||
                    lifecycle.Intent.ExpectedClosingAmount >
                    999_999_999.99m ||
                    lifecycle.Intent.ActualClosingAmount < 0m ||
                    lifecycle.Intent.ActualClosingAmount >
                    999_999_999.99m)
                {
                    throw InvalidOverlay(null);
                }
                previousVersion = lifecycle.ResultingVersion;
                lifecycleCount++;
                continue;
            }
            if ((entry.CommandType is not
                    ("cash-movement.created" or
                     "payment.cash-created" or
                     "payment.reversed" or
                     "payment.refunded") ||
                 entry.PayloadKind != "pos-cash-movement-v1" ||
                 lifecycleCount != 0))
            {
                throw InvalidOverlay(null);
            }
            var movementBytes = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                var movement = HybridEdgePosCashMovementOverlayV1.Parse(
                    movementBytes);
                if (movement.PreviousVersion <= 0 ||
                    movement.ResultingVersion !=
                    checked(movement.PreviousVersion + 1) ||
                    entry.PreviousAggregateVersion !=
                    movement.PreviousVersion ||
                    entry.ResultingAggregateVersion !=
                    movement.ResultingVersion ||
                    (previousVersion.HasValue &&
                     movement.PreviousVersion != previousVersion.Value) ||
                    movement.Intent.CashShiftStableSyncId != shiftId ||
                    !IsCanonicalGuid(movement.Intent.RegisterStableSyncId) ||
                    (registerStableSyncId is not null &&
                     movement.Intent.RegisterStableSyncId !=
                     registerStableSyncId) ||
                    movement.Intent.CurrencyCode != "TRY")
                {
                    throw InvalidOverlay(null);
                }
                previousVersion = movement.ResultingVersion;
                movementCount++;
            }
            finally
            {
                // Payload bytes are zeroed once parsed, whether parsing succeeded or threw.
                CryptographicOperations.ZeroMemory(movementBytes);
            }
        }
        // The loop already rejects a second close. This check also rejects movements with no
        // close.
        if (lifecycleCount > 1 ||
            (lifecycleCount == 0 && movementCount > 0))
        {
            throw InvalidOverlay(null);
        }
        // With requireClose false, an empty or valid history returns true. With requireClose true,
        // exactly one close is required.
        return !requireClose || lifecycleCount == 1;
    }

    /// <summary>
    /// Finds the single opening lifecycle, which must move the version from 0 to 1. Closing
    /// lifecycles are skipped here. A second opening throws instead of replacing the first.
    /// </summary>
    private static HybridEdgePosCashShiftLifecycleOverlayV2?
        ReadCashShiftOpenGuardOpening(
            int businessId,
            string nodeId,
            string shiftId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        HybridEdgePosCashShiftLifecycleOverlayV2? opening = null;
        foreach (var entry in entries)
        {
            if (entry.BusinessId != businessId ||
                entry.NodeId != nodeId ||
                entry.AggregateType != "cash-shift" ||
                entry.AggregateId != shiftId)
            {
                throw InvalidOverlay(null);
            }
            if (entry.PayloadKind != "pos-cash-shift-lifecycle-v1")
                continue;
            var lifecycle = ReadCashShiftOpenGuardLifecycle(entry);
            if (!lifecycle.Intent.IsOpen)
                continue;
            if (opening is not null ||
                lifecycle.PreviousVersion != 0 ||
                lifecycle.ResultingVersion != 1 ||
                lifecycle.Intent.CashShiftStableSyncId != shiftId ||
                !IsCanonicalGuid(lifecycle.Intent.RegisterStableSyncId) ||
                lifecycle.Intent.CurrencyCode != "TRY" ||
                lifecycle.Intent.ExpectedClosingAmount < 0m ||
                lifecycle.Intent.ExpectedClosingAmount >
                999_999_999.99m)
            {
                throw InvalidOverlay(null);
            }
            opening = lifecycle;
        }
        return opening;
    }

    /// <summary>
    /// Parses a lifecycle payload and requires it to match its journal row on operation id,
    /// versions and both hashes, so a payload cannot be attached to another command's row.
    /// </summary>
    private static HybridEdgePosCashShiftLifecycleOverlayV2
        ReadCashShiftOpenGuardLifecycle(
            HybridEdgeAggregateOverlayEntryV2 entry)
    {
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var lifecycle = HybridEdgePosCashShiftLifecycleOverlayV2.Parse(
                payload);
            if (entry.CommandType != "cash-shift.lifecycle" ||
                lifecycle.OperationId != entry.OperationId ||
                lifecycle.PreviousVersion !=
                entry.PreviousAggregateVersion ||
                lifecycle.ResultingVersion !=
                entry.ResultingAggregateVersion ||
                lifecycle.CommandSha256 != entry.CommandSha256 ||
                lifecycle.KernelResultSha256 != entry.ResultSha256)
            {
                throw InvalidOverlay(null);
            }
            return lifecycle;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Uses the projection as the seed when no local opening exists. CashShiftVersion equal to
    /// long.MaxValue is rejected so a later +1 cannot overflow.
    /// </summary>
    private static HybridEdgeCurrentCashShiftState?
        SeedCashShiftOpenGuardFromProjection(
        int businessId,
        string nodeId,
        string shiftId,
        HybridEdgeLocalCurrentCashProjectionV1? projection)
    {
        if (projection is null)
            return null;
        var balance = projection.Balance;
        if (balance.BusinessId != businessId ||
            balance.NodeId != nodeId ||
            balance.CashShiftStableSyncId != shiftId ||
            !IsCanonicalGuid(balance.RegisterStableSyncId) ||
            balance.RegisterEpoch <= 0 ||
            balance.CashShiftVersion <= 0 ||
            balance.CashShiftVersion == long.MaxValue ||
            balance.CurrencyCode != "TRY" ||
            balance.ExpectedClosingAmount < 0m ||
            balance.ExpectedClosingAmount > 999_999_999.99m)
        {
            throw InvalidOverlay(null);
        }
        // The parse is for validation only. A non-UTC or unparsable timestamp invalidates the
        // projection.
        ParseCashShiftOpenGuardTimestamp(balance.UpdatedAtUtc);
        return new HybridEdgeCurrentCashShiftState(
            shiftId,
            balance.RegisterStableSyncId,
            balance.RegisterEpoch,
            balance.CashShiftVersion,
            balance.CurrencyCode,
            balance.ExpectedClosingAmount,
            balance.IsOpen);
    }

    /// <summary>
    /// Latest occurrence time across the projection and all entries. It stays at default when there
    /// is neither, and that default later makes CanUseSignedAbsenceAfterAcknowledgedHistory return
    /// false.
    /// </summary>
    private static DateTimeOffset ReadLatestCashShiftOpenGuardFactUtc(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        HybridEdgeLocalCurrentCashProjectionV1? projection)
    {
        var latest = projection is null
            ? default
            : ParseCashShiftOpenGuardTimestamp(projection.Balance.UpdatedAtUtc);
        foreach (var entry in entries)
        {
            var payload = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                var occurredAt = entry.PayloadKind switch
                {
                    "pos-cash-shift-lifecycle-v1" =>
                        HybridEdgePosCashShiftLifecycleOverlayV2
                            .Parse(payload).Intent.OccurredAtUtc,
                    "pos-cash-movement-v1" =>
                        HybridEdgePosCashMovementOverlayV1
                            .Parse(payload).Intent.OccurredAtUtc,
                    _ => throw InvalidOverlay(null)
                };
                if (occurredAt > latest)
                    latest = occurredAt;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
        return latest;
    }

    private static DateTimeOffset ParseCashShiftOpenGuardTimestamp(
        string value)
    {
        // Accepts only a parsable, non-default value with a zero offset. Local-offset strings are
        // rejected even when they name the same instant.
        if (!DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed) ||
            parsed == default ||
            parsed.Offset != TimeSpan.Zero)
        {
            throw InvalidOverlay(null);
        }
        return parsed;
    }

    /// <summary>
    /// Query that returns 1 only when every operation touching the shift is acknowledged.
    /// Operations come from aggregate claims and, when requested, from live local movements.
    /// </summary>
    private static string BuildCashShiftOpenGuardAcknowledgementSql(
        bool includeMovements)
    {
        var movementUnion = includeMovements
            ? """
UNION
SELECT source_operation_id FROM hybrid_edge_local_current_cash_movements AS movement
WHERE business_id = $businessId AND node_id = $nodeId
  AND cash_shift_stable_sync_id = $shiftId
  AND
"""
            + " "
            + HybridEdgeLocalCurrentCashCompensationAnchorV1
                .LiveMovementPredicate("movement")
            : "";
        return $$"""
WITH cash_operations AS (
    SELECT operation_id FROM hybrid_edge_command_v2_aggregate_claims
    WHERE business_id = $businessId AND node_id = $nodeId
      AND aggregate_type = 'cash-shift' AND aggregate_id = $shiftId
    {{movementUnion}}
)
SELECT NOT EXISTS (
    SELECT 1 FROM cash_operations c
    LEFT JOIN hybrid_edge_command_v2_journal j ON j.operation_id = c.operation_id
      AND j.business_id = $businessId AND j.node_id = $nodeId
    WHERE j.operation_id IS NULL OR NOT COALESCE(
        j.transport_state = 'acked' AND j.acked_at_utc IS NOT NULL
        AND ($absenceCapturedAtUtc IS NULL OR
             julianday(j.acked_at_utc) < julianday($absenceCapturedAtUtc))
        AND length(j.response_sha256) = 64 AND j.last_error_code IS NULL
        AND j.next_attempt_at_utc IS NULL
        AND ((j.source_kind = 'signed-v2' AND j.cloud_receipt_id IS NOT NULL)
          OR (j.source_kind = 'local-current'
            AND j.command_type IN ('payment.cash-created', 'payment.reversed')
            AND j.engine_version = 'pos-payment-local-current-v1'
            AND typeof(j.source_ack_response_blob) = 'blob'
            AND length(j.source_ack_response_blob) BETWEEN 1 AND $maximumAckBytes)), 0)
);
""";
    }

    /// <summary>
    /// Validates and orders the bundle now, so a malformed bundle fails before any transaction
    /// starts.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect
        CreateCompositeTransactionalSideEffect(
            IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> writes)
    {
        var ordered = NormalizeBundle(writes);
        return new CompositeOverlayTransactionalSideEffect(this, ordered);
    }

    /// <summary>
    /// Applies every write of a bundle in one transaction, with the claims written first. The
    /// transaction must belong to the given connection, because otherwise the claims and overlays
    /// could commit separately.
    /// </summary>
    private async ValueTask ApplyCompositeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> writes,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The aggregate overlay transaction belongs to another connection.",
                nameof(transaction));
        }
        var orderedWrites = NormalizeBundle(writes);
        RequireCompositeContext(orderedWrites, context);
        // On an exact replay, the claims already exist. They are checked for an exact and complete
        // match rather than inserted again, which would break the unique constraints.
        if (context.IsExactDuplicate)
        {
            await RequireExactClaimsAsync(
                    connection,
                    transaction,
                    orderedWrites,
                    cancellationToken)
                .ConfigureAwait(false);
            await RequireCompleteClaimBundlesAsync(
                    connection,
                    transaction,
                    orderedWrites[0].BusinessId,
                    orderedWrites[0].NodeId,
                    orderedWrites[0].AggregateType,
                    orderedWrites[0].AggregateId,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            await InsertClaimsAsync(
                    connection,
                    transaction,
                    orderedWrites,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        foreach (var write in orderedWrites)
        {
            await ApplyAsync(
                    connection,
                    transaction,
                    write,
                    context,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sorts writes by aggregate type, then id, using ordinal comparison. This fixed order is what
    /// becomes claim_ordinal. The bundle must hold 1 to MaximumAggregateBundleSize writes.
    /// </summary>
    private static HybridEdgeAggregateOverlayWriteV2[] NormalizeBundle(
        IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> writes)
    {
        ArgumentNullException.ThrowIfNull(writes);
        if (writes.Count is < 1 or > MaximumAggregateBundleSize)
            throw InvalidOverlay(null);
        var ordered = writes
            .OrderBy(write => write.AggregateType, StringComparer.Ordinal)
            .ThenBy(write => write.AggregateId, StringComparer.Ordinal)
            .ToArray();
        foreach (var write in ordered)
            ValidateWrite(write);
        var first = ordered[0];
        for (var index = 0; index < ordered.Length; index++)
        {
            var write = ordered[index];
            // After sorting, duplicates sit next to each other, so comparing with the previous
            // write catches any repeated aggregate. Every write must also share the operation,
            // scope, command type and hashes of the first.
            if (index > 0 &&
                    (string.Equals(
                         write.AggregateType,
                         ordered[index - 1].AggregateType,
                         StringComparison.Ordinal) &&
                     string.Equals(
                         write.AggregateId,
                         ordered[index - 1].AggregateId,
                         StringComparison.Ordinal)) ||
                (!string.Equals(
                     write.OperationId,
                     first.OperationId,
                     StringComparison.Ordinal) ||
                 write.BusinessId != first.BusinessId ||
                 !string.Equals(
                     write.NodeId,
                     first.NodeId,
                     StringComparison.Ordinal) ||
                 !string.Equals(
                     write.CommandType,
                     first.CommandType,
                     StringComparison.Ordinal) ||
                 !FixedSha(write.CommandSha256, first.CommandSha256) ||
                 !FixedSha(write.ResultSha256, first.ResultSha256)))
            {
                throw InvalidOverlay(null);
            }
        }
        return ordered;
    }

    /// <summary>
    /// Each write must belong to the context's command, and exactly one must be the command's own
    /// aggregate at its expected version. Zero or two such writes fail.
    /// </summary>
    private static void RequireCompositeContext(
        IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> writes,
        HybridEdgeCommandJournalV2TransactionalWriteContext context)
    {
        var matchingWrites = 0;
        foreach (var write in writes)
        {
            if (!MatchesContext(write, context))
                throw InvalidOverlay(null);
            if (string.Equals(write.AggregateType, context.Command.AggregateType, StringComparison.Ordinal) &&
                string.Equals(write.AggregateId, context.Command.AggregateId, StringComparison.Ordinal) &&
                write.PreviousAggregateVersion ==
                    context.Command.ExpectedAggregateVersion)
            {
                matchingWrites++;
            }
        }
        if (matchingWrites != 1)
            throw InvalidOverlay(null);
    }

    private static bool MatchesContext(
        HybridEdgeAggregateOverlayWriteV2 write,
        HybridEdgeCommandJournalV2TransactionalWriteContext context)
    {
        return string.Equals(write.OperationId, context.Command.OperationId, StringComparison.Ordinal) &&
            write.BusinessId == context.Command.BusinessId &&
            !context.Command.BranchId.HasValue &&
            string.Equals(write.NodeId, context.Command.NodeId, StringComparison.Ordinal) &&
            string.Equals(
                write.CommandType,
                context.Command.CommandType,
                StringComparison.Ordinal) &&
            FixedSha(write.CommandSha256, context.Command.ComputeCanonicalSha256());
    }

    /// <summary>
    /// Inserts one active claim per write, with its sorted position and the bundle size. This lets
    /// a later duplicate check confirm the bundle is complete.
    /// </summary>
    private static async Task InsertClaimsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> writes,
        CancellationToken cancellationToken)
    {
        try
        {
            for (var index = 0; index < writes.Count; index++)
            {
                var write = writes[index];
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
INSERT INTO hybrid_edge_command_v2_aggregate_claims (
    operation_id, business_id, node_id, aggregate_type,
    aggregate_id, previous_aggregate_version,
    resulting_aggregate_version, claim_ordinal,
    bundle_size, claim_state, released_at_utc)
VALUES (
    $operationId, $businessId, $nodeId, $aggregateType,
    $aggregateId, $previousAggregateVersion,
    $resultingAggregateVersion, $claimOrdinal,
    $bundleSize, 'active', NULL);
""";
                AddParameter(command, "$operationId", write.OperationId);
                AddParameter(command, "$businessId", write.BusinessId);
                AddParameter(command, "$nodeId", write.NodeId);
                AddParameter(command, "$aggregateType", write.AggregateType);
                AddParameter(command, "$aggregateId", write.AggregateId);
                AddParameter(command, "$previousAggregateVersion", write.PreviousAggregateVersion);
                AddParameter(command, "$resultingAggregateVersion", write.ResultingAggregateVersion);
                AddParameter(command, "$claimOrdinal", index);
                AddParameter(command, "$bundleSize", writes.Count);
                if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    throw InvalidOverlay(null);
            }
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw InvalidOverlay(exception);
        }
    }
}
