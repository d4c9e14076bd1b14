/*
 * Stores, checks and reads back protected per-aggregate overlay rows and their claims in a local
 * SQLite database, and rebuilds cash-shift state from them. Writes enter through journal side
 * effects. The composite effect sorts and validates a bundle, inserts one claim per aggregate,
 * then protects and inserts each overlay row. The cash-shift guard refuses a new shift while
 * another shift still folds to open and is not covered by a later signed absence with acknowledged
 * history. Reads run on the caller's connection and transaction, or on an owned deferred
 * transaction committed after the read, so the queries of one call share one snapshot. Every
 * failed check raises the same InvalidDataException, and payload byte arrays are zeroed after use.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Data.Common;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Accepts a non-empty string of at most maximumLength characters, with no leading or trailing
    /// whitespace and no control characters. For example, with a limit of 128, "node-1" passes,
    /// while " node-1", an empty string or a string holding a tab all fail.
    /// </summary>
    private static bool IsBounded(string? value, int maximumLength) => value is { Length: > 0 } && value.Length <= maximumLength && value == value.Trim() && !value.Any(char.IsControl);
    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters, the form that Sha produces. An
    /// uppercase digest of the right length is rejected, so digests must be stored and compared in
    /// lowercase.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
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
        // Only captures the arguments. No query runs until the journal calls ApplyAsync on the
        // returned object with its own connection, transaction and command context, and that call
        // checks that the command's operation, business and node match the captured values.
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
            // Microsoft.Data.Sqlite requires each command on a connection with a pending
            // transaction to have that transaction attached. Attaching it also makes this read
            // part of the guard's snapshot.
            command.Transaction = transaction;
            // Both active and canonicalized overlay rows name candidate shifts, so a shift whose
            // rows were already canonicalized is still inspected by the guard. Rows in other
            // states are not read.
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
            // Adds every shift that has a durable local balance row for this business and node.
            // The set drops any id already found in the overlay table.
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

        // Copies the set into an array in ordinal order, so the guard visits shifts in the same
        // order on every run.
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
        // Reads the shift's history on the guard's own connection and transaction, with no
        // committed-version exclusion, so it sees the same snapshot as the id read. The history
        // read first requires every claim bundle of the shift to be complete, so a torn bundle
        // makes the guard throw.
        var history = await ReadCashShiftHistoryAsync(
                businessId,
                nodeId,
                shiftId,
                cancellationToken,
                connection,
                transaction)
            .ConfigureAwait(false);
        // Item1 holds the overlay entries and Item2 the local projection. Folding throws on a
        // malformed or inconsistent history, so a damaged shift stops the new open instead of
        // being skipped.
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
        // Latest occurrence time over the projection and every entry. It stays default when there
        // is neither, and that makes the absence check below fail.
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
        // Reached only when the absence is strictly later than the last local fact. The negation
        // turns "every operation acknowledged before the absence" into "does not block", so any
        // unacknowledged operation keeps the shift blocking.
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
        // The default DateTimeOffset carries a zero offset, so it must be excluded separately from
        // the offset test. A true hasUnresolvedHistory overrides every timestamp and gives false.
        if (hasUnresolvedHistory ||
            absenceCapturedAtUtc is not { } absenceUtc ||
            absenceUtc == default ||
            absenceUtc.Offset != TimeSpan.Zero ||
            latestLocalFactAtUtc == default ||
            latestLocalFactAtUtc.Offset != TimeSpan.Zero)
        {
            return false;
        }
        // Both offsets are zero at this point, so this is a plain ordering of UTC instants.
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
        // Scope is validated before any entry is read. A non-positive business id, a bad node id
        // or a bad shift id throws even when there are no entries.
        ValidateScope(businessId, nodeId, "cash-shift", shiftId);
        // Throws on a second opening or a malformed one, and returns null when no entry opens the
        // shift locally.
        var opening = ReadCashShiftOpenGuardOpening(
            businessId,
            nodeId,
            shiftId,
            entries);
        // With a local opening the seed is open at version 1, and it takes the register epoch from
        // the projection when there is one, or 1 otherwise. Without one, the projection alone
        // decides and may seed a closed state. For example, a local open with no projection seeds
        // register epoch 1, version 1 and IsOpen true.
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
            // Null means no state could be folded, and HasOpenCashShiftForGuardAsync treats that
            // as not open.
            return null;
        }
        // The resolver applies the entries over the seed, with the projection passed along. Its
        // result is the state that callers test for IsOpen and for the register.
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
        // Checked before folding, so a malformed or empty-GUID register id throws even for a shift
        // with no history.
        if (!IsCanonicalGuid(registerStableSyncId))
            throw InvalidOverlay(null);
        var state = FoldExistingCashShiftOpen(
            businessId,
            nodeId,
            shiftId,
            entries,
            projection);
        // A folded state answers directly: the shift must be closed and on the same register. For
        // example, a shift closed on register A gives false, without throwing, when asked about
        // register B.
        if (state is not null)
            return !state.IsOpen && state.RegisterStableSyncId == registerStableSyncId;
        // With no folded state, the close-only validation answers and enforces the register
        // itself. An empty history returns false, one close on the given register returns true,
        // and a movement or close on another register throws instead of returning false.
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
        // lifecycleCount counts the close entries and movementCount the movement entries accepted
        // so far. previousVersion holds the resulting version of the last accepted entry and is
        // null before the first.
        var lifecycleCount = 0;
        var movementCount = 0;
        long? previousVersion = null;
        // The first entry may start at any positive version because the opening is not held
        // locally. The chain rule applies only from the second entry onward.
        foreach (var entry in entries.OrderBy(
                     value => value.ResultingAggregateVersion))
        {
            // Every entry must carry exactly this shift's business, node, aggregate type and id.
            // One foreign entry fails the whole history.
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
                // Parsing also binds the payload to its row through operation id, versions and
                // both hashes. It rejects a lifecycle payload whose command type is not the
                // lifecycle type.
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
                // The close becomes the chain link, and the counter makes any later entry fail. A
                // second lifecycle hits the check above, and a later movement hits the check
                // below.
                previousVersion = lifecycle.ResultingVersion;
                lifecycleCount++;
                continue;
            }
            // Only the four listed command types with the movement payload kind get past this
            // point, and lifecycleCount != 0 rejects any movement ordered after the close. Any
            // other pairing of command type and payload kind also throws here.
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
            // These payload bytes are zeroed in the finally block below once the movement has been
            // parsed and checked.
            var movementBytes = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                var movement = HybridEdgePosCashMovementOverlayV1.Parse(
                    movementBytes);
                // The same chain rules apply as for the close: positive previous version,
                // resulting version one higher with overflow checked, row and payload versions
                // equal, and a link to the previous entry. The movement must also be on this
                // shift, on a canonical register (the given one when set) and in currency "TRY".
                // For example, after 2→3 only a movement 3→4 passes.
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
                // Advances the chain link. movementCount later shows whether movements exist
                // without a close.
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
        // Entries are scanned in the given order, not by version, because an opening must be 0→1
        // wherever it sits in the list.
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
            // Movement payloads are skipped, because only lifecycle payloads can open a shift.
            if (entry.PayloadKind != "pos-cash-shift-lifecycle-v1")
                continue;
            // Parsing checks the row binding, so a malformed lifecycle row throws here even when
            // it is a close that the next line would skip.
            var lifecycle = ReadCashShiftOpenGuardLifecycle(entry);
            if (!lifecycle.Intent.IsOpen)
                continue;
            // A non-null opening rejects a second opening. The opening itself must be 0→1 on this
            // shift, with a canonical register, currency "TRY" and an expected closing amount in 0
            // to 999,999,999.99.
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
            // The opening is kept, but the scan continues so that a later second opening or a
            // malformed lifecycle row is still caught.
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
        // These payload bytes are zeroed in the finally block whether parsing succeeds, parsing
        // throws or the binding check throws.
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            var lifecycle = HybridEdgePosCashShiftLifecycleOverlayV2.Parse(
                payload);
            // The command type must be the lifecycle type. The payload's operation id, previous
            // and resulting versions, command hash and kernel result hash must equal those on the
            // row. For example, a lifecycle payload placed on a row whose ResultSha256 differs is
            // rejected.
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
        // No projection means no seed, and FoldExistingCashShiftOpen then takes the close-only
        // path.
        if (projection is null)
            return null;
        var balance = projection.Balance;
        // The balance must belong to this business, node and shift and name a canonical register.
        // It also needs a positive epoch and version, currency "TRY", and an expected closing
        // amount in 0 to 999,999,999.99.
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
        // Unlike a local opening, the projection supplies its own register epoch, version and open
        // flag, so a closed projection gives a closed seed.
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
        // Starts from the projection's update time, parsed strictly, when a projection exists.
        // Otherwise it starts from default, which any real timestamp exceeds.
        var latest = projection is null
            ? default
            : ParseCashShiftOpenGuardTimestamp(projection.Balance.UpdatedAtUtc);
        foreach (var entry in entries)
        {
            var payload = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                // Only the two cash payload kinds are understood, and any other kind fails the
                // whole read instead of being skipped. These payloads are parsed without the
                // row-binding checks done elsewhere.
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
                // DateTimeOffset compares instants, so an entry at 10:00Z replaces a projection
                // time of 09:59Z.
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

    /// <summary>
    /// Parses the projection's stored text timestamp strictly. It serves both as validation and as
    /// the starting point of the latest-fact time.
    /// </summary>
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
        // The returned value always has a zero offset, so it compares directly with other UTC
        // instants.
        return parsed;
    }

    /// <summary>
    /// Query that returns 1 only when every operation touching the shift is acknowledged.
    /// Operations come from aggregate claims and, when requested, from live local movements.
    /// </summary>
    private static string BuildCashShiftOpenGuardAcknowledgementSql(
        bool includeMovements)
    {
        // When movements are included, the union adds the source operation of each local cash
        // movement of this shift that meets the live-movement predicate. Operations seen only in
        // the local movement table must then be acknowledged too.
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
        // The double-dollar raw string keeps SQL's $ parameters literal and interpolates only
        // {{movementUnion}}. The left join makes an operation with no journal row count as
        // unacknowledged, and COALESCE(..., 0) does the same for any NULL comparison. A null
        // $absenceCapturedAtUtc drops the time bound. An operation counts as acked only with a
        // 64-character response hash, no error and no retry scheduled. It also needs either a
        // signed-v2 cloud receipt, or a local-current cash payment or reversal whose ack blob
        // holds 1 to $maximumAckBytes bytes. The query yields 1 only when no operation fails.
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
        // Throws InvalidDataException for an empty, oversized, inconsistent or duplicated bundle
        // before the journal is asked to write anything.
        var ordered = NormalizeBundle(writes);
        // The side effect keeps the sorted array and passes it back to ApplyCompositeAsync when
        // the journal applies it.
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
        // This is reference equality: the transaction must be the one opened on this exact
        // connection object.
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The aggregate overlay transaction belongs to another connection.",
                nameof(transaction));
        }
        // Sorting an already ordered bundle keeps its order, so normalizing again repeats the
        // validation without changing claim ordinals.
        var orderedWrites = NormalizeBundle(writes);
        // Throws unless every write belongs to the context's command and exactly one write is the
        // command's own aggregate.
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
            // Checks every operation's bundle that claims the first write's aggregate, because no
            // version or operation filter is passed.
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
            // Claims are inserted before any overlay row, so a constraint violation on a claim
            // throws before any payload is protected or stored.
            await InsertClaimsAsync(
                    connection,
                    transaction,
                    orderedWrites,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // Overlay rows are applied in the same sorted order as the claims. On an exact duplicate,
        // each call compares the stored row instead of inserting one.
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
        // Allowed sizes are 1 to 32 inclusive, so a bundle of 0 or 33 writes throws.
        if (writes.Count is < 1 or > MaximumAggregateBundleSize)
            throw InvalidOverlay(null);
        // Ordinal sorting keeps the order independent of culture, so the same bundle always gives
        // the same claim ordinals. For example, ("inventory-item", "a") sorts before ("order",
        // "b").
        var ordered = writes
            .OrderBy(write => write.AggregateType, StringComparer.Ordinal)
            .ThenBy(write => write.AggregateId, StringComparer.Ordinal)
            .ToArray();
        // Each write is checked on its own before the cross-write checks, so version, hash and
        // scope errors throw first.
        foreach (var write in ordered)
            ValidateWrite(write);
        // Every other write is compared against the first sorted write. At index 0 the first write
        // is compared with itself and always matches.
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
        // Counts the writes that target the command's own aggregate at the command's expected
        // previous version.
        var matchingWrites = 0;
        foreach (var write in writes)
        {
            if (!MatchesContext(write, context))
                throw InvalidOverlay(null);
            // Example: a command on order X that expects version 4 has writes order X 4→5 and
            // inventory-item Y 2→3. That gives one match, which passes. A second write for order X
            // would already have failed in NormalizeBundle.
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
        // A command with a branch id never matches. The write's command hash is compared in fixed
        // time with a hash recomputed from the context's command, so a write carrying another
        // command's hash is rejected.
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
            // The loop index becomes claim_ordinal, so ordinals run from 0 to Count-1 in sorted
            // order, which RequireCompleteClaimBundlesAsync later checks.
            for (var index = 0; index < writes.Count; index++)
            {
                var write = writes[index];
                // A new command is created for each write and disposed at the end of its
                // iteration.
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
                // Each claim must insert exactly one row.
                if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    throw InvalidOverlay(null);
            }
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw InvalidOverlay(exception);
        }
    }

    // One bound serves key ids, node ids, receipt ids, aggregate ids and command types (the
    // schema caps them all at 128), and it sizes the operation-id chunks bound into one statement.
    private const int MaximumActiveInventoryCanonicalizationOperations = 128;
    /// <summary>
    /// Upper bound on the writes in one bundle, and on the bundle_size values accepted when claims
    /// are read back.
    /// </summary>
    private const int MaximumAggregateBundleSize = 32;
    /// <summary>
    /// Capacity of the shared digest cache used by ValidateCanonicalPayload. Once it is exceeded,
    /// the oldest digest is evicted first.
    /// </summary>
    private const int MaximumRememberedCanonicalPayloadDigests = 4096;

    /// <summary>
    /// Opens connections for the read methods that run their own deferred transaction.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Protects overlay payloads on insert and supplies the key id stored beside each protected
    /// blob.
    /// </summary>
    private readonly IHybridEdgeAggregateOverlayProtectorV2 _protector;
    /// <summary>
    /// Passed to the terminal acknowledgement reader when order-create acknowledgements are
    /// verified.
    /// </summary>
    private readonly IHybridEdgeCommandJournalV2Protector _journalProtector;
    private readonly IHybridEdgeAggregateOverlayAuthorityProofProtectorV2 _authorityProofProtector;
    /// <summary>
    /// Source of the created and updated timestamps written with new overlay rows.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly LocalNodeEventBroadcastService? _events;

    /// <summary>
    /// Null becomes DBNull, so the optional filters written as "$x IS NULL OR ..." treat an absent
    /// value as no filter.
    /// </summary>
    private static void AddParameter(SqliteCommand command, string name, object? value) =>
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);

    /// <summary>
    /// Every validation failure uses this one InvalidDataException message. The inner exception,
    /// when given, keeps the SQLite, JSON or protection cause.
    /// </summary>
    private static InvalidDataException InvalidOverlay(Exception? inner = null) =>
        new("The Hybrid Edge aggregate overlay is invalid.", inner);

    /// <summary>
    /// Accepts only the lowercase hyphenated form of a non-empty GUID. The round-trip comparison
    /// rejects uppercase text, which TryParseExact with "D" would otherwise accept.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Both sides must be well-formed lowercase digests before the fixed-time comparison. Each is
    /// then 64 ASCII bytes, so the lengths always match.
    /// </summary>
    private static bool FixedSha(string? left, string? right) =>
        IsSha256(left) && IsSha256(right) &&
        CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(left!),
            System.Text.Encoding.ASCII.GetBytes(right!));

    /// <summary>
    /// Lowercase hex of the SHA-256 of the bytes, the same form that IsSha256 accepts.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value) =>
        Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// Uses the journal fingerprint's timestamp format. It serves for overlay created and updated
    /// times and for the inventory read base bound into queries.
    /// </summary>
    private static string FormatNow(DateTimeOffset value) =>
        HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(value);

    /// <summary>
    /// Transport states in which an operation's active rows still count for local reads. The
    /// rejected states are left out.
    /// </summary>
    private static bool IsVisibleTransportState(string transportState) =>
        transportState is "pending" or "dispatching" or "ack_uncertain" or "acked";

    private static bool IsTerminalTransportState(string transportState) =>
        transportState is "acked" or "rejected" or "dependency_rejected";

    /// <summary>
    /// Matches SQLite's generic error code 1 only when the message names this table as missing. Any
    /// other error, including a different missing table, still propagates.
    /// </summary>
    private static bool IsMissingLocalCurrentCashTable(SqliteException exception, string tableName) =>
        exception.SqliteErrorCode == 1 &&
        exception.Message.Contains("no such table: " + tableName, StringComparison.Ordinal);

    private static void ValidateScope(int businessId, string nodeId, string aggregateType,
        string aggregateId)
    {
        // Node and aggregate ids may be up to 128 characters and the aggregate type up to 64. All
        // must be non-empty, trimmed and free of control characters.
        if (businessId <= 0 ||
            !IsBounded(nodeId, MaximumActiveInventoryCanonicalizationOperations) ||
            !IsBounded(aggregateType, 64) ||
            !IsBounded(aggregateId, MaximumActiveInventoryCanonicalizationOperations))
        {
            throw InvalidOverlay();
        }
    }

    private static void ValidateWrite(HybridEdgeAggregateOverlayWriteV2 write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // The previous version must lie in 0 to long.MaxValue - 1, so adding 1 cannot overflow,
        // and the resulting version must be exactly one higher: 0→1 and 7→8 pass, 7→9 fails. All
        // three digests must be lowercase SHA-256 hex, and the operation id must be a canonical
        // GUID.
        if (!IsCanonicalGuid(write.OperationId) ||
            write.PreviousAggregateVersion < 0 ||
            write.PreviousAggregateVersion >= long.MaxValue ||
            write.ResultingAggregateVersion != write.PreviousAggregateVersion + 1L ||
            !IsBounded(write.CommandType, MaximumActiveInventoryCanonicalizationOperations) ||
            !IsSha256(write.CommandSha256) ||
            !IsSha256(write.ResultSha256) ||
            !IsBounded(write.PayloadKind, MaximumActiveInventoryCanonicalizationOperations) ||
            !IsSha256(write.PayloadSha256))
        {
            throw InvalidOverlay();
        }
        // Scope is checked last, after the write's own fields.
        ValidateScope(write.BusinessId, write.NodeId, write.AggregateType, write.AggregateId);
    }

    /// <summary>
    /// The payload must already be in canonical JSON form byte for byte. Digests that passed are
    /// remembered (bounded), so a payload read again is not parsed again.
    /// </summary>
    private static void ValidateCanonicalPayload(byte[] payload, string payloadSha256)
    {
        // Size and digest are checked on every call, before the cache lookup, so a cached digest
        // is trusted only for bytes that hash to it.
        if (payload.Length is 0 or > HybridEdgeAggregateOverlayProtectorV2.MaximumPayloadBytes ||
            !FixedSha(Sha(payload), payloadSha256))
        {
            throw InvalidOverlay();
        }
        // The lock guards the shared digest set and its order queue, which concurrent writers may
        // touch.
        lock (CanonicalPayloadDigests)
        {
            if (CanonicalPayloadDigests.Contains(payloadSha256))
                return;
        }
        byte[] canonical;
        try
        {
            // Re-encodes the payload as canonical JSON. Argument, JSON or format failures become
            // an invalid overlay with the cause kept as the inner exception.
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(payload);
        }
        catch (Exception exception) when (
            exception is ArgumentException or System.Text.Json.JsonException or FormatException)
        {
            throw InvalidOverlay(exception);
        }
        try
        {
            // The payload passes only if it is already byte-identical to its canonical encoding.
            // Any byte difference fails, even one that leaves the JSON meaning unchanged.
            if (!CryptographicOperations.FixedTimeEquals(canonical, payload))
                throw InvalidOverlay();
        }
        finally
        {
            // The canonical copy is zeroed whether or not the comparison passed.
            CryptographicOperations.ZeroMemory(canonical);
        }
        lock (CanonicalPayloadDigests)
        {
            // Add returns false when another thread stored the same digest in the meantime, so the
            // digest is not queued twice.
            if (!CanonicalPayloadDigests.Add(payloadSha256))
                return;
            // The queue records insertion order, so eviction removes the oldest digest first. For
            // example, the 4,097th distinct digest evicts the first, and that payload is
            // canonicalized again if seen later.
            CanonicalPayloadDigestOrder.Enqueue(payloadSha256);
            while (CanonicalPayloadDigestOrder.Count > MaximumRememberedCanonicalPayloadDigests)
                CanonicalPayloadDigests.Remove(CanonicalPayloadDigestOrder.Dequeue());
        }
    }

    /// <summary>
    /// Writes one protected overlay row for a write whose claim is already in place. On an exact
    /// replay the stored row must match the write instead.
    /// </summary>
    private async ValueTask ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayWriteV2 write,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(context);
        // Both paths, replay or insert, require the write, its match to the command, a bounded
        // receipt id and a positive local sequence.
        ValidateWrite(write);
        if (!MatchesContext(write, context) ||
            !IsBounded(context.ReceiptId, MaximumActiveInventoryCanonicalizationOperations) ||
            context.LocalSequence <= 0)
        {
            throw InvalidOverlay(null);
        }
        // An exact replay must find the stored row unchanged. No new row is written and nothing is
        // protected.
        if (context.IsExactDuplicate)
        {
            await RequireExactStoredOverlayAsync(connection, transaction, write, context,
                cancellationToken).ConfigureAwait(false);
            return;
        }
        // Every identity field of the row is passed to the protector together with the payload.
        var protection = new HybridEdgeAggregateOverlayProtectionContextV2(
            write.OperationId, context.ReceiptId, context.LocalSequence, write.BusinessId,
            write.NodeId, write.AggregateType, write.AggregateId, write.CommandType,
            write.PreviousAggregateVersion, write.ResultingAggregateVersion,
            write.CommandSha256, write.ResultSha256, write.PayloadKind, write.PayloadSha256);
        var payload = write.GetCanonicalPayloadJsonUtf8();
        // Starts as an empty array so that the finally block can zero it even when Protect throws.
        byte[] protectedPayload = [];
        try
        {
            // The plaintext is checked for size, digest and canonical form before it is protected.
            ValidateCanonicalPayload(payload, write.PayloadSha256);
            protectedPayload = _protector.Protect(payload, protection);
            // One timestamp serves as both created_at_utc and updated_at_utc of the new row.
            var now = FormatNow(_timeProvider.GetUtcNow());
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO hybrid_edge_aggregate_overlays (
    operation_id, receipt_id, local_sequence, business_id, node_id,
    aggregate_type, aggregate_id, command_type, previous_aggregate_version,
    resulting_aggregate_version, command_sha256, result_sha256, payload_kind,
    payload_sha256, protection_key_id, protected_payload_sha256,
    protected_payload_blob, state, created_at_utc, updated_at_utc)
VALUES (
    $operationId, $receiptId, $localSequence, $businessId, $nodeId,
    $aggregateType, $aggregateId, $commandType, $previousAggregateVersion,
    $resultingAggregateVersion, $commandSha256, $resultSha256, $payloadKind,
    $payloadSha256, $protectionKeyId, $protectedPayloadSha256,
    $protectedPayloadBlob, 'active', $now, $now);
""";
            AddParameter(command, "$operationId", write.OperationId);
            AddParameter(command, "$receiptId", context.ReceiptId);
            AddParameter(command, "$localSequence", context.LocalSequence);
            AddParameter(command, "$businessId", write.BusinessId);
            AddParameter(command, "$nodeId", write.NodeId);
            AddParameter(command, "$aggregateType", write.AggregateType);
            AddParameter(command, "$aggregateId", write.AggregateId);
            AddParameter(command, "$commandType", write.CommandType);
            AddParameter(command, "$previousAggregateVersion", write.PreviousAggregateVersion);
            AddParameter(command, "$resultingAggregateVersion", write.ResultingAggregateVersion);
            AddParameter(command, "$commandSha256", write.CommandSha256);
            AddParameter(command, "$resultSha256", write.ResultSha256);
            AddParameter(command, "$payloadKind", write.PayloadKind);
            AddParameter(command, "$payloadSha256", write.PayloadSha256);
            AddParameter(command, "$protectionKeyId", _protector.KeyId);
            // protected_payload_sha256 holds the digest of the protected bytes, not of the
            // plaintext.
            AddParameter(command, "$protectedPayloadSha256", Sha(protectedPayload));
            // Bound with an explicit Blob type rather than through AddParameter, so the byte array
            // is stored as a BLOB.
            command.Parameters.Add("$protectedPayloadBlob", SqliteType.Blob).Value = protectedPayload;
            AddParameter(command, "$now", now);
            try
            {
                if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    throw InvalidOverlay(null);
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
            {
                throw InvalidOverlay(exception);
            }
        }
        catch (HybridEdgeAggregateOverlayProtectionExceptionV2 exception)
        {
            throw InvalidOverlay(exception);
        }
        finally
        {
            // The plaintext and the protected bytes are both zeroed on every path, including a
            // failed insert.
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(protectedPayload);
        }
    }

    /// <summary>
    /// Confirms an exact replay. The row for the same operation, aggregate type and id must exist
    /// and match the context's receipt id and local sequence, plus every identity, version and hash
    /// field of the write. A missing row or any difference throws.
    /// </summary>
    private static async Task RequireExactStoredOverlayAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayWriteV2 write,
        HybridEdgeCommandJournalV2TransactionalWriteContext context,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT receipt_id, local_sequence, business_id, node_id, command_type,
       previous_aggregate_version, resulting_aggregate_version, command_sha256,
       result_sha256, payload_kind, payload_sha256
FROM hybrid_edge_aggregate_overlays
WHERE operation_id = $operationId AND aggregate_type = $aggregateType
  AND aggregate_id = $aggregateId;
""";
        AddParameter(command, "$operationId", write.OperationId);
        AddParameter(command, "$aggregateType", write.AggregateType);
        AddParameter(command, "$aggregateId", write.AggregateId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // Digests are compared in fixed time, and text and numbers by ordinal or plain equality.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ||
            !string.Equals(reader.GetString(0), context.ReceiptId, StringComparison.Ordinal) ||
            reader.GetInt64(1) != context.LocalSequence ||
            reader.GetInt32(2) != write.BusinessId ||
            !string.Equals(reader.GetString(3), write.NodeId, StringComparison.Ordinal) ||
            !string.Equals(reader.GetString(4), write.CommandType, StringComparison.Ordinal) ||
            reader.GetInt64(5) != write.PreviousAggregateVersion ||
            reader.GetInt64(6) != write.ResultingAggregateVersion ||
            !FixedSha(reader.GetString(7), write.CommandSha256) ||
            !FixedSha(reader.GetString(8), write.ResultSha256) ||
            !string.Equals(reader.GetString(9), write.PayloadKind, StringComparison.Ordinal) ||
            !FixedSha(reader.GetString(10), write.PayloadSha256))
        {
            throw InvalidOverlay(null);
        }
    }

    /// <summary>
    /// Every claim of the scope must belong to a complete bundle: bundle_size rows with ordinals
    /// 0 to size-1, one shared size and scope, and an overlay row behind each claim.
    /// </summary>
    private static async Task RequireCompleteClaimBundlesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string aggregateType,
        string aggregateId,
        CancellationToken cancellationToken,
        long? maximumResultingAggregateVersion = null,
        string? exactOperationId = null)
    {
        // maximumResultingAggregateVersion limits the scope claims to those at or below a version,
        // and exactOperationId limits them to one operation. A null value disables its filter.
        ValidateScope(businessId, nodeId, aggregateType, aggregateId);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // For each operation claiming this aggregate, the self-join brings in every claim of that
        // operation, including claims on other aggregates. Per operation it counts the claims, the
        // lowest, highest and distinct ordinals, the claims whose bundle size, business or node
        // differ from the scope claim, and the claims with no overlay row of the same operation,
        // type and id.
        command.CommandText = """
SELECT scope.operation_id, scope.bundle_size,
       COUNT(bundle.operation_id),
       MIN(bundle.claim_ordinal), MAX(bundle.claim_ordinal),
       COUNT(DISTINCT bundle.claim_ordinal),
       SUM(CASE WHEN bundle.bundle_size = scope.bundle_size
                 AND bundle.business_id = scope.business_id
                 AND bundle.node_id = scope.node_id THEN 0 ELSE 1 END),
       SUM(CASE WHEN overlay.operation_id IS NULL THEN 1 ELSE 0 END)
FROM hybrid_edge_command_v2_aggregate_claims AS scope
INNER JOIN hybrid_edge_command_v2_aggregate_claims AS bundle
  ON bundle.operation_id = scope.operation_id
LEFT JOIN hybrid_edge_aggregate_overlays AS overlay
  ON overlay.operation_id = bundle.operation_id
 AND overlay.aggregate_type = bundle.aggregate_type
 AND overlay.aggregate_id = bundle.aggregate_id
WHERE scope.business_id = $businessId
  AND scope.node_id = $nodeId
  AND scope.aggregate_type = $aggregateType
  AND scope.aggregate_id = $aggregateId
  AND ($maximumResultingAggregateVersion IS NULL OR
       scope.resulting_aggregate_version <= $maximumResultingAggregateVersion)
  AND ($exactOperationId IS NULL OR scope.operation_id = $exactOperationId)
GROUP BY scope.operation_id, scope.bundle_size;
""";
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$aggregateType", aggregateType);
        AddParameter(command, "$aggregateId", aggregateId);
        AddParameter(command, "$maximumResultingAggregateVersion", maximumResultingAggregateVersion);
        AddParameter(command, "$exactOperationId", exactOperationId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // An aggregate with no claims returns no rows and passes.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var bundleSize = reader.GetInt32(1);
            // Example: bundle_size 3 passes only with 3 claims, ordinals 0, 1 and 2, no mismatches
            // and no missing overlay. Ordinals 0, 2 and 3 give a maximum of 3 and throw, and so
            // does a claim with no overlay row.
            if (bundleSize is < 1 or > MaximumAggregateBundleSize ||
                reader.GetInt32(2) != bundleSize ||
                reader.GetInt32(3) != 0 ||
                reader.GetInt32(4) != bundleSize - 1 ||
                reader.GetInt32(5) != bundleSize ||
                reader.GetInt64(6) != 0 ||
                reader.GetInt64(7) != 0)
            {
                throw InvalidOverlay();
            }
        }
    }

    /// <summary>
    /// One scope's chain must run in strictly rising local sequence, and no entry may start below
    /// the version the entry before it started from.
    /// </summary>
    private static void RequireOrderedNonOverlapping(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        // Example: sequences 4 then 7 with previous versions 2 then 3 pass. Sequence 7 after 7, or
        // previous version 1 after 2, throws. Equal previous versions are allowed, and an empty or
        // single-entry list passes.
        for (var index = 1; index < entries.Count; index++)
        {
            var previous = entries[index - 1];
            var current = entries[index];
            if (current.LocalSequence <= previous.LocalSequence ||
                current.PreviousAggregateVersion < previous.PreviousAggregateVersion)
            {
                throw InvalidOverlay();
            }
        }
    }

    /// <summary>
    /// Adapts ApplyCompositeAsync to the journal's side-effect interface. It applies the captured
    /// bundle with the connection, transaction and context that the journal supplies.
    /// </summary>
    private sealed class CompositeOverlayTransactionalSideEffect(
        HybridEdgeAggregateOverlayStoreV2 store,
        IReadOnlyList<HybridEdgeAggregateOverlayWriteV2> writes)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken) =>
            store.ApplyCompositeAsync(connection, transaction, writes, context, cancellationToken);
    }

    /// <summary>
    /// Refuses the journal write while any other shift of this business and node still counts
    /// as open.
    /// </summary>
    private sealed class CashShiftOpenGuardSideEffect(
        HybridEdgeAggregateOverlayStoreV2 store,
        int businessId,
        string nodeId,
        string operationId,
        string cashShiftStableSyncId,
        DateTimeOffset? verifiedBusinessWideAbsentAtUtc)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(context);
            // The captured scope is validated on each apply rather than when the object is built.
            ValidateScope(businessId, nodeId, "cash-shift", cashShiftStableSyncId);
            // The guard runs only on a transaction of this connection and only for the command it
            // was built for. A mismatched operation, business or node throws before any read.
            if (!ReferenceEquals(transaction.Connection, connection) ||
                !string.Equals(context.Command.OperationId, operationId, StringComparison.Ordinal) ||
                context.Command.BusinessId != businessId ||
                !string.Equals(context.Command.NodeId, nodeId, StringComparison.Ordinal))
            {
                throw InvalidOverlay(null);
            }
            // Ids come from both overlay rows and local balances, in ordinal order.
            var shiftIds = await ReadCashShiftOpenGuardIdsAsync(connection, transaction,
                businessId, nodeId, cancellationToken).ConfigureAwait(false);
            foreach (var shiftId in shiftIds)
            {
                // The shift being opened never blocks itself, so its own earlier rows do not
                // refuse its open.
                if (string.Equals(shiftId, cashShiftStableSyncId, StringComparison.Ordinal))
                    continue;
                // Stops at the first other shift that still counts as open and throws an
                // InvalidDataException with its own message instead of the generic overlay one.
                if (await store.HasOpenCashShiftForGuardAsync(connection, transaction, businessId,
                        nodeId, shiftId, verifiedBusinessWideAbsentAtUtc, cancellationToken)
                    .ConfigureAwait(false))
                {
                    throw new InvalidDataException("Another cash shift is still open on this node.");
                }
            }
        }
    }

    /// <summary>
    /// Reads the balances of every shift of the node. A missing balance table surfaces as a
    /// SqliteException for the caller to handle.
    /// </summary>
    internal static Task<IReadOnlyList<HybridEdgeLocalCurrentCashProjectionV1>>
        ReadLocalCurrentCashProjectionsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            CancellationToken cancellationToken) =>
        ReadLocalCurrentCashProjectionsCoreAsync(
            connection, transaction, businessId, nodeId, null, cancellationToken);

    /// <summary>
    /// Null when the shift has no durable local balance, or the balance table does not exist yet.
    /// </summary>
    internal static async Task<HybridEdgeLocalCurrentCashProjectionV1?>
        TryReadLocalCurrentCashProjectionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string cashShiftStableSyncId,
            CancellationToken cancellationToken)
    {
        // The shift id is validated as part of the scope before the query runs.
        ValidateScope(businessId, nodeId, "cash-shift", cashShiftStableSyncId);
        try
        {
            var projections = await ReadLocalCurrentCashProjectionsCoreAsync(connection,
                transaction, businessId, nodeId, cashShiftStableSyncId, cancellationToken)
                .ConfigureAwait(false);
            // The balance query filters by shift id, so more than one row for a single shift is
            // treated as invalid and throws.
            return projections.Count switch
            {
                0 => null,
                1 => projections[0],
                _ => throw InvalidOverlay(),
            };
        }
        catch (SqliteException exception)
            when (IsMissingLocalCurrentCashTable(exception, "hybrid_edge_local_current_cash_balances"))
        {
            return null;
        }
    }

    internal async Task<HybridEdgeLocalCurrentCashProjectionV1?>
        TryReadLocalCurrentCashProjectionAsync(
            int businessId,
            string nodeId,
            string cashShiftStableSyncId,
            CancellationToken cancellationToken)
    {
        // Opens its own connection and a deferred transaction so the balance and movement queries
        // read one snapshot. The commit only ends the read.
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var projection = await TryReadLocalCurrentCashProjectionAsync(connection, transaction,
            businessId, nodeId, cashShiftStableSyncId, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return projection;
    }

    /// <summary>
    /// Reads the durable local cash balances of the node (or of one shift) with their movements
    /// in version order. A node without the movement table yet has balances only.
    /// </summary>
    private static async Task<IReadOnlyList<HybridEdgeLocalCurrentCashProjectionV1>>
        ReadLocalCurrentCashProjectionsCoreAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string? cashShiftStableSyncId,
            CancellationToken cancellationToken)
    {
        var balances = new List<HybridEdgeLocalCurrentCashBalanceProjectionV1>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // A null $cashShiftStableSyncId reads every shift of the node, and ordering by shift
            // id gives a stable output order.
            command.CommandText = """
SELECT business_id, node_id, cash_shift_stable_sync_id, register_stable_sync_id,
       register_epoch, cash_shift_version, expected_closing_amount, currency_code, is_open,
       last_operation_id, last_payment_stable_sync_id, last_order_stable_sync_id,
       last_receipt_id, last_local_sequence, last_result_sha256, updated_at_utc
FROM hybrid_edge_local_current_cash_balances
WHERE business_id = $businessId AND node_id = $nodeId
  AND ($cashShiftStableSyncId IS NULL OR cash_shift_stable_sync_id = $cashShiftStableSyncId)
ORDER BY cash_shift_stable_sync_id;
""";
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$cashShiftStableSyncId", cashShiftStableSyncId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Amounts are stored as text and parsed with the invariant culture. is_open is
                // true for any non-zero value. The last_* columns may be NULL, while
                // updated_at_utc must be text.
                balances.Add(new HybridEdgeLocalCurrentCashBalanceProjectionV1(
                    reader.GetInt32(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt64(4),
                    reader.GetInt64(5),
                    ParseCashAmount(reader.GetString(6)),
                    reader.GetString(7),
                    reader.GetInt64(8) != 0,
                    reader.IsDBNull(9) ? null : reader.GetString(9),
                    reader.IsDBNull(10) ? null : reader.GetString(10),
                    reader.IsDBNull(11) ? null : reader.GetString(11),
                    reader.IsDBNull(12) ? null : reader.GetString(12),
                    reader.IsDBNull(13) ? null : reader.GetInt64(13),
                    reader.IsDBNull(14) ? null : reader.GetString(14),
                    reader.GetString(15)));
            }
        }
        // With no balances, the movement table is never queried, so its absence cannot fail this
        // call.
        if (balances.Count == 0)
            return Array.Empty<HybridEdgeLocalCurrentCashProjectionV1>();
        var movements = new Dictionary<string, List<HybridEdgeLocalCurrentCashMovementProjectionV1>>(
            StringComparer.Ordinal);
        try
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Movements are ordered by shift, then resulting version, then source operation, so
            // each shift's list comes out in version order.
            command.CommandText = """
SELECT business_id, node_id, cash_shift_stable_sync_id, source_operation_id,
       payment_stable_sync_id, order_stable_sync_id, register_stable_sync_id, register_epoch,
       previous_cash_shift_version, resulting_cash_shift_version,
       previous_expected_closing_amount, resulting_expected_closing_amount, movement_amount,
       captured_amount, refund_amount, currency_code, direction, idempotency_key,
       result_sha256, receipt_id, local_sequence, occurred_at_utc
FROM hybrid_edge_local_current_cash_movements
WHERE business_id = $businessId AND node_id = $nodeId
  AND ($cashShiftStableSyncId IS NULL OR cash_shift_stable_sync_id = $cashShiftStableSyncId)
ORDER BY cash_shift_stable_sync_id, resulting_cash_shift_version, source_operation_id;
""";
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$cashShiftStableSyncId", cashShiftStableSyncId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var movement = new HybridEdgeLocalCurrentCashMovementProjectionV1(
                    reader.GetInt32(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6),
                    reader.GetInt64(7),
                    reader.GetInt64(8),
                    reader.GetInt64(9),
                    ParseCashAmount(reader.GetString(10)),
                    ParseCashAmount(reader.GetString(11)),
                    ParseCashAmount(reader.GetString(12)),
                    ParseCashAmount(reader.GetString(13)),
                    reader.IsDBNull(14) ? null : ParseCashAmount(reader.GetString(14)),
                    reader.GetString(15),
                    reader.GetString(16),
                    reader.GetString(17),
                    reader.GetString(18),
                    reader.GetString(19),
                    reader.GetInt64(20),
                    reader.GetString(21));
                // Groups movements by shift, creating the list the first time a shift appears.
                if (!movements.TryGetValue(movement.CashShiftStableSyncId, out var list))
                    movements.Add(movement.CashShiftStableSyncId, list = []);
                list.Add(movement);
            }
        }
        catch (SqliteException exception)
            when (IsMissingLocalCurrentCashTable(exception, "hybrid_edge_local_current_cash_movements"))
        {
        }
        // Movements whose shift has no balance row are dropped, and a balance with no movements
        // gets an empty array.
        return balances
            .Select(balance => new HybridEdgeLocalCurrentCashProjectionV1(
                balance,
                movements.TryGetValue(balance.CashShiftStableSyncId, out var list)
                    ? list.AsReadOnly()
                    : Array.Empty<HybridEdgeLocalCurrentCashMovementProjectionV1>()))
            .ToArray();
    }

    private static decimal ParseCashAmount(string value)
    {
        // NumberStyles.Number with the invariant culture allows a sign, thousands separators and a
        // decimal point, so "1,234.50" gives 1234.50. Unparsable text throws an invalid overlay.
        if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture,
                out var amount))
        {
            throw InvalidOverlay();
        }
        return amount;
    }

    /// <summary>
    /// The overlay chain of one cash shift (canonicalized rows included, except those the
    /// committed signed version already covers) with its durable local cash projection.
    /// </summary>
    internal async Task<(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> Entries,
        HybridEdgeLocalCurrentCashProjectionV1? LocalCurrent)> ReadCashShiftHistoryAsync(
        int businessId,
        string nodeId,
        string cashShiftStableSyncId,
        CancellationToken cancellationToken,
        SqliteConnection? connection = null,
        SqliteTransaction? transaction = null,
        long? committedCashVersion = null)
    {
        // The scope is validated before any connection is opened.
        ValidateScope(businessId, nodeId, "cash-shift", cashShiftStableSyncId);
        // Half a connection/transaction pair would read outside the caller's snapshot.
        if ((connection is null) != (transaction is null))
            throw InvalidOverlay();
        // With both supplied, the read joins the caller's transaction and nothing is committed
        // here.
        if (connection is not null && transaction is not null)
        {
            return await ReadCashShiftHistoryCoreAsync(connection, transaction, businessId,
                nodeId, cashShiftStableSyncId, committedCashVersion, cancellationToken)
                .ConfigureAwait(false);
        }
        // Otherwise the read owns a connection and a deferred transaction, committed once both
        // parts have been read.
        await using var owned = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var ownedTransaction = owned.BeginTransaction(deferred: true);
        var history = await ReadCashShiftHistoryCoreAsync(owned, ownedTransaction, businessId,
            nodeId, cashShiftStableSyncId, committedCashVersion, cancellationToken)
            .ConfigureAwait(false);
        await ownedTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return history;
    }

    private async Task<(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> Entries,
        HybridEdgeLocalCurrentCashProjectionV1? LocalCurrent)> ReadCashShiftHistoryCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string cashShiftStableSyncId,
        long? committedCashVersion,
        CancellationToken cancellationToken)
    {
        // Claim bundles are checked before any entry is read, so a shift with an incomplete bundle
        // fails instead of returning a partial chain.
        await RequireCompleteClaimBundlesAsync(connection, transaction, businessId, nodeId,
            "cash-shift", cashShiftStableSyncId, cancellationToken).ConfigureAwait(false);
        // Canonicalized rows are included except those whose resulting version is at or below
        // committedCashVersion. With a null version, that rule excludes none.
        var entries = await ReadProjectionScopeAsync(connection, transaction, businessId, nodeId,
            "cash-shift", cashShiftStableSyncId, cancellationToken,
            includeCanonicalized: true,
            excludeCanonicalizedResultingAggregateVersionAtOrBelow: committedCashVersion)
            .ConfigureAwait(false);
        // Reads the shift's durable local balance with its movements, or null when there is none
        // or the balance table is missing.
        var projection = await TryReadLocalCurrentCashProjectionAsync(connection, transaction,
            businessId, nodeId, cashShiftStableSyncId, cancellationToken).ConfigureAwait(false);
        return (entries.AsReadOnly(), projection);
    }

    /// <summary>
    /// Only reorders the arguments for the lock-time acknowledgement reader, which takes the
    /// absence time before the cancellation token.
    /// </summary>
    private static Task<bool> IsCashShiftHistoryAcknowledgedForOpenAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string cashShiftStableSyncId,
        CancellationToken cancellationToken,
        DateTimeOffset? verifiedAbsenceUtc) =>
        ReadCashShiftOpenGuardAcknowledgementForLockAsync(connection, transaction, businessId,
            nodeId, cashShiftStableSyncId, verifiedAbsenceUtc, cancellationToken);

    /// <summary>Operations that claim the order projection being read.</summary>
    private const string OrderProjectionOperationsSql = """
        SELECT projection_claim.operation_id
        FROM hybrid_edge_command_v2_aggregate_claims AS projection_claim
        WHERE projection_claim.business_id = $businessId
          AND projection_claim.node_id = $nodeId
          AND projection_claim.aggregate_type = 'order'
          AND projection_claim.aggregate_id = $orderProjectionId
        """;

    /// <summary>
    /// Canonicalized customer operations the signed customer read base does not cover yet.
    /// </summary>
    private const string CanonicalizedCustomerReadOperationsSql = """
        SELECT customer_row.operation_id
        FROM hybrid_edge_aggregate_overlays AS customer_row
        INNER JOIN json_each($canonicalizedCustomerReadBaseJson) AS customer_base
          ON json_extract(customer_base.value, '$.AppClientId') = customer_row.aggregate_id
        WHERE customer_row.business_id = $businessId
          AND customer_row.node_id = $nodeId
          AND customer_row.aggregate_type = 'customer'
          AND customer_row.state = 'canonicalized'
          AND customer_row.resulting_aggregate_version >
              json_extract(customer_base.value, '$.BaseVersion')
        """;

    /// <summary>
    /// Canonicalized cash-shift operations the signed cash read base does not cover yet.
    /// </summary>
    private const string CanonicalizedCashReadOperationsSql = """
        SELECT cash_row.operation_id
        FROM hybrid_edge_aggregate_overlays AS cash_row
        INNER JOIN json_each($canonicalizedCashReadBaseJson) AS cash_base
          ON json_extract(cash_base.value, '$.ShiftId') = cash_row.aggregate_id
        WHERE cash_row.business_id = $businessId
          AND cash_row.node_id = $nodeId
          AND cash_row.aggregate_type = 'cash-shift'
          AND cash_row.state = 'canonicalized'
          AND cash_row.resulting_aggregate_version >
              json_extract(cash_base.value, '$.BaseVersion')
        """;

    /// <summary>
    /// Canonicalized inventory history behind a still-active line, and every canonicalization
    /// proved by an authority issued after the inventory read base.
    /// </summary>
    private const string CanonicalizedInventoryReadOperationsSql = """
        SELECT DISTINCT history.operation_id
        FROM hybrid_edge_aggregate_overlays AS active_item
        INNER JOIN hybrid_edge_aggregate_overlays AS history
          ON history.business_id = active_item.business_id
         AND history.node_id = active_item.node_id
         AND history.aggregate_type = active_item.aggregate_type
         AND history.aggregate_id = active_item.aggregate_id
         AND history.state = 'canonicalized'
        WHERE active_item.business_id = $businessId
          AND active_item.node_id = $nodeId
          AND active_item.aggregate_type = 'order-item-inventory'
          AND active_item.state = 'active'
        UNION
        SELECT canonical.operation_id
        FROM hybrid_edge_aggregate_overlay_canonicalizations AS canonical
        INNER JOIN hybrid_edge_aggregate_overlay_authority_proofs AS proof
          ON proof.generation_id = canonical.authority_generation_id
        WHERE canonical.business_id = $businessId
          AND canonical.node_id = $nodeId
          AND $canonicalInventoryReadBaseUtc IS NOT NULL
          AND proof.authority_issued_at_utc > $canonicalInventoryReadBaseUtc
        """;

    /// <summary>
    /// json_each turns each element of the bound JSON array into a row, so this query yields the
    /// prepared canonical inventory operation ids.
    /// </summary>
    private const string PreparedInventoryReadOperationsSql =
        "SELECT value FROM json_each($canonicalInventoryOperationIdsJson)";

    /// <summary>
    /// The same as above, for the prepared table replay ids that
    /// ReadCanonicalTableReplayOperationIdsAsync returns.
    /// </summary>
    private const string PreparedTableReadOperationsSql =
        "SELECT value FROM json_each($canonicalTableOperationIdsJson)";

    /// <summary>
    /// The three stock aggregate types as an SQL list, interpolated into several queries so they
    /// all agree on which types count as stock.
    /// </summary>
    private const string StockAggregateTypesSql =
        "('order-item-inventory', 'inventory-item', 'purchase-document')";

    /// <summary>
    /// Acked, never canonicalized stock operations acknowledged before the cut, newest first
    /// below the cursor, that carry no retired marker for their current response yet.
    /// </summary>
    private const string StockRetirementCandidatesSql = $"""
        SELECT j.operation_id, j.local_sequence, j.command_type, j.response_sha256,
               j.acked_at_utc
        FROM hybrid_edge_command_v2_journal AS j
        WHERE j.business_id = $businessId
          AND j.node_id = $nodeId
          AND j.transport_state = 'acked'
          AND j.acked_at_utc IS NOT NULL
          AND length(j.response_sha256) = 64
          AND julianday(j.acked_at_utc) < julianday($ackedBeforeUtc)
          AND ($belowSequence IS NULL OR j.local_sequence < $belowSequence)
          AND EXISTS (SELECT 1 FROM hybrid_edge_aggregate_overlays AS o
                      WHERE o.operation_id = j.operation_id
                        AND o.aggregate_type IN {StockAggregateTypesSql}
                        AND o.state = 'active')
          AND NOT EXISTS (SELECT 1 FROM hybrid_edge_aggregate_overlays AS o
                          WHERE o.operation_id = j.operation_id
                            AND o.aggregate_type IN {StockAggregateTypesSql}
                            AND o.state <> 'active')
          AND NOT EXISTS (SELECT 1 FROM hybrid_edge_aggregate_overlay_canonicalizations AS canon
                          WHERE canon.operation_id = j.operation_id)
          AND NOT EXISTS (SELECT 1 FROM local_node_metadata AS marker
                          WHERE marker.key = $prefix || j.operation_id
                            AND json_valid(marker.value)
                            AND json_extract(marker.value, '$.responseSha256') =
                                j.response_sha256)
        ORDER BY j.local_sequence DESC
        LIMIT $limit;
        """;

    /// <summary>
    /// A later operation of this node, still unsent or unacknowledged, that claims one of the
    /// aggregates the given operation claims.
    /// </summary>
    private const string UnsentClaimAfterSql = """
        SELECT 1
        FROM hybrid_edge_command_v2_aggregate_claims AS mine
        INNER JOIN hybrid_edge_command_v2_aggregate_claims AS later
          ON later.business_id = mine.business_id
         AND later.node_id = mine.node_id
         AND later.aggregate_type = mine.aggregate_type
         AND later.aggregate_id = mine.aggregate_id
         AND later.operation_id <> mine.operation_id
        INNER JOIN hybrid_edge_command_v2_journal AS later_journal
          ON later_journal.operation_id = later.operation_id
        WHERE mine.operation_id = $operationId
          AND mine.business_id = $businessId
          AND mine.node_id = $nodeId
          AND later_journal.local_sequence > $localSequence
          AND later_journal.transport_state IN ('pending', 'dispatching', 'ack_uncertain')
        LIMIT 1;
        """;

    /// <summary>
    /// The canonicalized inventory read operations less the verified settled ones created
    /// before the settled window's cut.
    /// </summary>
    private static string? BuildCanonicalizedInventoryReadOperationsSettledSql() =>
        CanonicalizedInventoryReadOperationsSql + """

        EXCEPT
        SELECT settled_journal.operation_id
        FROM json_each($settledIdsJson) AS settled
        INNER JOIN hybrid_edge_command_v2_journal AS settled_journal
          ON settled_journal.operation_id = settled.value
        WHERE $commandCreatedBeforeUtc IS NULL
           OR settled_journal.created_at_utc < $commandCreatedBeforeUtc
        """;

    /// <summary>Drops retired stock operations from an operation-id query.</summary>
    private static string AddRetiredInventoryHistoryFilter(string operationIdsSql) => $"""
        SELECT retired_filter.operation_id
        FROM ({operationIdsSql}) AS retired_filter
        WHERE $retiredStockIdsJson IS NULL
           OR retired_filter.operation_id NOT IN (
               SELECT value FROM json_each($retiredStockIdsJson))
        """;

    /// <summary>
    /// True when the settled-and-retired variant of the inventory read query is not null.
    /// </summary>
    private static bool HasRetiredInventoryHistoryQuery =>
        CanonicalizedInventoryReadOperationsSettledRetiredSql.Value is not null;

    /// <summary>
    /// JSON list of the canonicalized inventory operations a stock read must replay, or null
    /// when none qualify.
    /// </summary>
    private static async Task<string?> ReadCanonicalInventoryOperationIdsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        DateTimeOffset? canonicalInventoryReadBaseUtc,
        CancellationToken cancellationToken,
        string? settledIdsJson = null,
        string? commandCreatedBeforeUtc = null,
        string? retiredStockIdsJson = null)
    {
        // Picks the query variant from which optional lists were given: neither, retired only,
        // settled only, or both.
        var sql = settledIdsJson is null
            ? retiredStockIdsJson is null
                ? CanonicalizedInventoryReadOperationsSql
                : CanonicalizedInventoryReadOperationsRetiredSql.Value
            : retiredStockIdsJson is null
                ? CanonicalizedInventoryReadOperationsSettledSql.Value
                : CanonicalizedInventoryReadOperationsSettledRetiredSql.Value;
        // A variant that is null throws rather than running without its filter.
        if (sql is null)
            throw InvalidOverlay();
        var operationIds = new SortedSet<string>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The query constants end without a semicolon, so one is added here.
        command.CommandText = sql + ";";
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        // A null read base disables the second union branch of the base query, which requires
        // $canonicalInventoryReadBaseUtc to be non-null.
        AddParameter(command, "$canonicalInventoryReadBaseUtc",
            canonicalInventoryReadBaseUtc.HasValue
                ? FormatNow(canonicalInventoryReadBaseUtc.Value)
                : null);
        // Settled and retired parameters are bound only when they are given, which is also when
        // the selected variant references them.
        if (settledIdsJson is not null)
        {
            AddParameter(command, "$settledIdsJson", settledIdsJson);
            AddParameter(command, "$commandCreatedBeforeUtc", commandCreatedBeforeUtc);
        }
        if (retiredStockIdsJson is not null)
            AddParameter(command, "$retiredStockIdsJson", retiredStockIdsJson);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var operationId = reader.GetString(0);
            // Every returned id must be a canonical GUID, or the read fails.
            if (!IsCanonicalGuid(operationId))
                throw InvalidOverlay();
            operationIds.Add(operationId);
        }
        // Returns a JSON array in ordinal order, or null when no operation qualifies.
        return operationIds.Count == 0 ? null : JsonSerializer.Serialize(operationIds);
    }

    /// <summary>
    /// Canonicalized table operations newer than the signed table base (and than any version the
    /// caller already knows), collected into replayedOperationIds and returned as a JSON list.
    /// </summary>
    private static async Task<string> ReadCanonicalTableReplayOperationIdsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string tableReadBaseJson,
        ICollection<string>? replayedOperationIds,
        IReadOnlyDictionary<string, long>? tableKnownVersions,
        CancellationToken cancellationToken)
    {
        var operationIds = new SortedSet<string>(StringComparer.Ordinal);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Only canonicalized table rows that are newer than their table's base version in the
            // JSON read base, and that have a canonicalization record, are candidates for replay.
            command.CommandText = """
                SELECT table_row.operation_id, table_row.aggregate_id,
                       table_row.resulting_aggregate_version
                FROM hybrid_edge_aggregate_overlays AS table_row
                INNER JOIN json_each($tableReadBaseJson) AS table_base
                  ON json_extract(table_base.value, '$.AppTableId') = table_row.aggregate_id
                INNER JOIN hybrid_edge_aggregate_overlay_canonicalizations AS canon
                  ON canon.operation_id = table_row.operation_id
                WHERE table_row.business_id = $businessId
                  AND table_row.node_id = $nodeId
                  AND table_row.aggregate_type = 'table'
                  AND table_row.state = 'canonicalized'
                  AND table_row.resulting_aggregate_version >
                      json_extract(table_base.value, '$.BaseVersion')
                ORDER BY table_row.local_sequence, table_row.operation_id;
                """;
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$tableReadBaseJson", tableReadBaseJson);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var operationId = reader.GetString(0);
                if (!IsCanonicalGuid(operationId))
                    throw InvalidOverlay();
                // A version the caller already folded needs no replay.
                if (tableKnownVersions is not null &&
                    tableKnownVersions.TryGetValue(reader.GetString(1), out var known) &&
                    reader.GetInt64(2) <= known)
                {
                    continue;
                }
                // Example: with a base version of 3 and a known version of 5, rows at versions 4
                // and 5 are skipped and version 6 is kept.
                operationIds.Add(operationId);
            }
        }
        // Each replayed id is also added to the caller's collection, in ordinal order.
        if (replayedOperationIds is not null)
        {
            foreach (var operationId in operationIds)
                replayedOperationIds.Add(operationId);
        }
        // Always serialized, so an empty result is "[]" rather than null.
        return JsonSerializer.Serialize(operationIds);
    }

    /// <summary>
    /// The settled registry's operations that this node's journal still holds as acked with the
    /// same response, created before the window's cut.
    /// </summary>
    private static async Task<IReadOnlySet<string>> ReadVerifiedSettledOperationIdsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeSettledExclusionV1 settledExclusion,
        CancellationToken cancellationToken)
    {
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        // A null or empty settled list gives an empty set without running a query.
        if (string.IsNullOrEmpty(settledExclusion.SettledJson))
            return operationIds;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A settled entry counts only if this node's journal holds its operation as acked with
        // exactly the listed response hash. When a cut is given, the operation must also have been
        // created before it.
        command.CommandText = """
            SELECT j.operation_id
            FROM json_each($settledJson) AS settled
            INNER JOIN hybrid_edge_command_v2_journal AS j
              ON j.operation_id = json_extract(settled.value, '$.OperationId')
            WHERE j.business_id = $businessId
              AND j.node_id = $nodeId
              AND j.transport_state = 'acked'
              AND j.response_sha256 = json_extract(settled.value, '$.ResponseSha256')
              AND ($commandCreatedBeforeUtc IS NULL OR
                   j.created_at_utc < $commandCreatedBeforeUtc);
            """;
        AddParameter(command, "$settledJson", settledExclusion.SettledJson);
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        AddParameter(command, "$commandCreatedBeforeUtc", settledExclusion.CommandCreatedBeforeUtc);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var operationId = reader.GetString(0);
            if (!IsCanonicalGuid(operationId))
                throw InvalidOverlay();
            operationIds.Add(operationId);
        }
        return operationIds;
    }

    /// <summary>
    /// Highest local sequence among the active stock rows of the settled operations, or 0 when
    /// there are none.
    /// </summary>
    private static async Task<long> ReadSettledInventoryMaximumLocalSequenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string settledIdsJson,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT COALESCE(MAX(o.local_sequence), 0)
            FROM json_each($settledIdsJson) AS settled
            INNER JOIN hybrid_edge_aggregate_overlays AS o ON o.operation_id = settled.value
            WHERE o.business_id = $businessId AND o.node_id = $nodeId AND o.state = 'active'
              AND o.aggregate_type IN {StockAggregateTypesSql};
            """;
        AddParameter(command, "$settledIdsJson", settledIdsJson);
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        // COALESCE means the scalar is never NULL, so the conversion always receives a number.
        return Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lists every active row of the settled operations on this node, across all aggregate types,
    /// ordered by local sequence, then operation, type and id.
    /// </summary>
    private static async Task<IReadOnlyList<HybridEdgeSettledMembershipV1>> ReadSettledMembershipAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string settledIdsJson,
        CancellationToken cancellationToken)
    {
        var membership = new List<HybridEdgeSettledMembershipV1>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT o.business_id, o.node_id, o.operation_id, o.aggregate_type, o.aggregate_id,
                   o.command_type, o.payload_kind, o.previous_aggregate_version,
                   o.resulting_aggregate_version
            FROM json_each($settledIdsJson) AS settled
            INNER JOIN hybrid_edge_aggregate_overlays AS o ON o.operation_id = settled.value
            WHERE o.business_id = $businessId AND o.node_id = $nodeId AND o.state = 'active'
            ORDER BY o.local_sequence, o.operation_id, o.aggregate_type, o.aggregate_id;
            """;
        AddParameter(command, "$settledIdsJson", settledIdsJson);
        AddParameter(command, "$businessId", businessId);
        AddParameter(command, "$nodeId", nodeId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            membership.Add(new HybridEdgeSettledMembershipV1(
                reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.GetString(4), reader.GetString(5),
                reader.GetString(6), reader.GetInt64(7), reader.GetInt64(8)));
        }
        return membership;
    }

    /// <summary>
    /// The aggregate scopes a projection read must walk. Active rows count when their journal is
    /// still visible; canonicalized rows only where a read base asks for replay.
    /// </summary>
    private static string BuildProjectionScopesSql(
        bool inventoryEvidenceOnly,
        bool includeInventoryStock,
        bool includeCanonicalInventoryPredecessors,
        bool includeCanonicalCashMovements,
        bool hasCustomerReadBase,
        bool hasOrderProjection,
        bool hasCashReadBase,
        bool hasTableReplay,
        SettledScopeExclusion settledExclusion,
        bool hasRetiredScopes)
    {
        // With stock included, the inventory filter also admits inventory-item rows. Otherwise it
        // admits only order-item inventory and purchase documents.
        var inventoryTypes = includeInventoryStock
            ? StockAggregateTypesSql
            : "('order-item-inventory', 'purchase-document')";
        // Each condition added here admits canonicalized rows for one kind of replay, and the
        // conditions are joined with OR.
        var canonicalReplay = new List<string>();
        if (includeCanonicalInventoryPredecessors)
        {
            canonicalReplay.Add(
                "o.operation_id IN (SELECT value FROM json_each($canonicalInventoryOperationIdsJson))");
        }
        // Cash replay needs both the request and a cash read base, because its query binds the
        // base JSON.
        if (includeCanonicalCashMovements && hasCashReadBase)
            canonicalReplay.Add($"o.operation_id IN ({CanonicalizedCashReadOperationsSql})");
        if (hasCustomerReadBase)
            canonicalReplay.Add($"o.operation_id IN ({CanonicalizedCustomerReadOperationsSql})");
        if (hasTableReplay)
            canonicalReplay.Add($"o.operation_id IN ({PreparedTableReadOperationsSql})");
        // "0" is false in SQLite, so with no replay requested, canonicalized rows never match. For
        // example, a customer read base alone gives o.state = 'canonicalized' AND (o.operation_id
        // IN (customer query)).
        var canonicalClause = canonicalReplay.Count == 0
            ? "0"
            : "o.state = 'canonicalized' AND (" + string.Join(" OR ", canonicalReplay) + ")";
        // WholeOperations drops every row of a settled operation. InventoryLines drops only its
        // stock rows and keeps its other aggregates.
        var settledClause = settledExclusion switch
        {
            SettledScopeExclusion.None => "",
            SettledScopeExclusion.WholeOperations =>
                "AND o.operation_id NOT IN (SELECT value FROM json_each($settledIdsJson))",
            SettledScopeExclusion.InventoryLines =>
                $"AND (o.aggregate_type NOT IN {StockAggregateTypesSql} OR " +
                "o.operation_id NOT IN (SELECT value FROM json_each($settledIdsJson)))",
            _ => throw new ArgumentOutOfRangeException(nameof(settledExclusion)),
        };
        // Excludes retired scopes by type, with each type bound as its own JSON list of aggregate
        // ids.
        var retiredClause = hasRetiredScopes
            ? """
              AND NOT (o.aggregate_type = 'order-item-inventory' AND
                       o.aggregate_id IN (SELECT value FROM json_each($retiredLineScopesJson)))
              AND NOT (o.aggregate_type = 'inventory-item' AND
                       o.aggregate_id IN (SELECT value FROM json_each($retiredItemScopesJson)))
              AND NOT (o.aggregate_type = 'purchase-document' AND
                       o.aggregate_id IN (SELECT value FROM json_each($retiredPurchaseScopesJson)))
              """
            : "";
        // Limits rows to operations that also claim the order being projected.
        var orderClause = hasOrderProjection
            ? $"AND o.operation_id IN ({OrderProjectionOperationsSql})"
            : "";
        // Active rows count only while their journal entry is pending, dispatching, ack-uncertain
        // or acked, and canonicalized rows count only through the replay clause. The result is
        // each distinct aggregate scope, in type and id order.
        return $"""
            SELECT DISTINCT o.aggregate_type, o.aggregate_id
            FROM hybrid_edge_aggregate_overlays AS o
            INNER JOIN hybrid_edge_command_v2_journal AS j ON j.operation_id = o.operation_id
            WHERE o.business_id = $businessId
              AND o.node_id = $nodeId
              AND ($inventoryEvidenceOnly = 0 OR o.aggregate_type IN {inventoryTypes})
              AND ((o.state = 'active' AND
                    j.transport_state IN ('pending', 'dispatching', 'ack_uncertain', 'acked'))
                   OR ({canonicalClause}))
              {orderClause}
              {settledClause}
              {retiredClause}
            ORDER BY o.aggregate_type, o.aggregate_id;
            """;
    }

    /// <summary>
    /// A canonical order id is looked up only for an acked 0→1 order creation with the open-order
    /// snapshot payload and canonical GUID ids.
    /// </summary>
    private static bool IsCanonicalOrderIdCandidate(HybridEdgeAggregateOverlayEntryV2 entry) =>
        entry.AggregateType == "order" &&
        entry.CommandType == "order.created" &&
        entry.PreviousAggregateVersion == 0 &&
        entry.ResultingAggregateVersion == 1 &&
        entry.PayloadKind == "pos-open-order-snapshot-v1" &&
        entry.TransportState == "acked" &&
        IsCanonicalGuid(entry.AggregateId) &&
        IsCanonicalGuid(entry.OperationId);

    private static void RequireExactOrderCreateCommand(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeTypedPosCommandV2 command)
    {
        // The protected command must be the order-create that this row records: same operation,
        // business, node and aggregate, no branch, expected version 0. Its canonical hash must
        // also equal the row's command hash in fixed time.
        if (!IsCanonicalOrderIdCandidate(entry) ||
            command.CommandType != "order.created" ||
            command.OperationId != entry.OperationId ||
            command.BusinessId != entry.BusinessId ||
            command.BranchId is not null ||
            command.NodeId != entry.NodeId ||
            command.AggregateType != entry.AggregateType ||
            command.AggregateId != entry.AggregateId ||
            command.ExpectedAggregateVersion != 0 ||
            !FixedSha(command.ComputeCanonicalSha256(), entry.CommandSha256))
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>
    /// The canonical order id the cloud assigned in a verified order-create acknowledgement, or
    /// null when the acknowledgement carries no exact order-create result.
    /// </summary>
    private static int? TryReadCanonicalOrderId(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeVerifiedCommandDispatchResponseV2 ack)
    {
        // Only an applied or replayed acknowledgement of the same operation, at the entry's
        // resulting version, with a non-empty result can carry an order id. Anything else gives
        // null, not an error.
        if (!string.Equals(ack.OperationId, entry.OperationId, StringComparison.Ordinal) ||
            ack.Disposition is not (HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                HybridEdgeCommandDispatchResponseDispositionV2.Replayed) ||
            ack.ResultingAggregateVersion != entry.ResultingAggregateVersion ||
            ack.CanonicalResultJson is not { Length: > 0 } resultJson)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(resultJson);
            var root = document.RootElement;
            // The result must be an object whose property names, sorted ordinally, equal the
            // expected set exactly. orderId must fit in a positive int, and version must equal the
            // entry's version. For example, orderId 0, or version 2 on an entry at version 1,
            // gives null.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.EnumerateObject().Select(property => property.Name)
                    .Order(StringComparer.Ordinal)
                    .SequenceEqual(CanonicalOrderCreateResultProperties.Order(StringComparer.Ordinal)) ||
                !root.GetProperty("orderId").TryGetInt32(out var orderId) ||
                orderId <= 0 ||
                !root.GetProperty("version").TryGetInt64(out var version) ||
                version != entry.ResultingAggregateVersion)
            {
                return null;
            }
            return orderId;
        }
        catch (JsonException)
        {
            // Unparsable JSON also gives null.
            return null;
        }
    }

    /// <summary>
    /// The strict form: a missing or malformed id throws instead of giving null.
    /// </summary>
    private static int RequireExactCanonicalOrderId(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeVerifiedCommandDispatchResponseV2 ack) =>
        TryReadCanonicalOrderId(entry, ack) ?? throw InvalidOverlay();

    /// <summary>
    /// Maps each acked local order-create in entries to the canonical order id its verified
    /// acknowledgement assigned. Creates not yet acknowledged have no entry.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, int>>
        ReadVerifiedOrderCreateCanonicalIdsInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
            CancellationToken cancellationToken,
            ISet<string>? rootsWithoutNumericRoute = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(entries);
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only order-create candidates are considered, and every other entry is ignored.
        foreach (var entry in entries.Where(IsCanonicalOrderIdCandidate))
        {
            // A candidate from another business or node fails the whole read.
            if (entry.BusinessId != businessId ||
                !string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal))
            {
                throw InvalidOverlay();
            }
            // Reads the protected command behind the entry and requires it to be the exact
            // order-create the entry records before its acknowledgement is used.
            var command = await ReadExactProtectedCommandAsync(connection, transaction, entry,
                cancellationToken).ConfigureAwait(false);
            RequireExactOrderCreateCommand(entry, command);
            // A null result counts as no acknowledgement. The create is then reported or skipped,
            // and never fails the read.
            var ack = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
                    connection, transaction, entry.OperationId,
                    _database.TerminalAckResponseVerifierV2, _journalProtector, cancellationToken)
                .ConfigureAwait(false);
            // An acknowledged create without a numeric id is reported to a caller that collects
            // such roots; without a collector a malformed result still fails the read.
            var canonicalOrderId = ack is null ? null : TryReadCanonicalOrderId(entry, ack);
            if (canonicalOrderId is null)
            {
                if (rootsWithoutNumericRoute is not null)
                    rootsWithoutNumericRoute.Add(entry.AggregateId);
                else if (ack is not null)
                    throw InvalidOverlay();
                continue;
            }
            // One order may not be bound to two canonical ids.
            if (result.TryGetValue(entry.AggregateId, out var existing) && existing != canonicalOrderId)
                throw InvalidOverlay();
            // A repeated entry with the same id leaves the map unchanged.
            result[entry.AggregateId] = canonicalOrderId.Value;
        }
        return result;
    }

    /// <summary>
    /// A corrected cash-shift lifecycle row is kept only while its protected command is the
    /// exact lifecycle command the row records.
    /// </summary>
    private async Task RequireCorrectedCashLifecycleSourceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeAggregateOverlayEntryV2 entry,
        CancellationToken cancellationToken)
    {
        // The protected command is read first, and the checks then tie it to the row's aggregate,
        // lifecycle payload kind and expected version.
        var command = await ReadExactProtectedCommandAsync(connection, transaction, entry,
            cancellationToken).ConfigureAwait(false);
        // For example, a row 3→4 is accepted only if the command expects version 3 on the same
        // shift.
        if (entry.AggregateType != "cash-shift" ||
            entry.PayloadKind != "pos-cash-shift-lifecycle-v1" ||
            command.CommandType != "cash-shift.lifecycle" ||
            command.AggregateId != entry.AggregateId ||
            command.ExpectedAggregateVersion != entry.PreviousAggregateVersion)
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>Every active chain of one aggregate type for this node, in replay order.</summary>
    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>> ReadActiveChainsByTypeAsync(
        int businessId,
        string nodeId,
        string aggregateType,
        CancellationToken cancellationToken)
    {
        // Owns a connection and a deferred transaction, and the commit only ends the read.
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var entries = await ReadActiveChainsByTypeInTransactionAsync(connection, transaction,
            businessId, nodeId, aggregateType, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return entries;
    }

    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>>
        ReadActiveChainsByTypeInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string aggregateType,
            CancellationToken cancellationToken)
    {
        // Same bounds as ValidateScope, without an aggregate id, because every id of the type is
        // read.
        if (businessId <= 0 ||
            !IsBounded(nodeId, MaximumActiveInventoryCanonicalizationOperations) ||
            !IsBounded(aggregateType, 64))
        {
            throw InvalidOverlay();
        }
        var aggregateIds = new List<string>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Only ids with at least one active row are walked, so aggregates with only
            // canonicalized rows are skipped.
            command.CommandText = """
                SELECT DISTINCT aggregate_id
                FROM hybrid_edge_aggregate_overlays
                WHERE business_id = $businessId AND node_id = $nodeId
                  AND aggregate_type = $aggregateType AND state = 'active'
                ORDER BY aggregate_id;
                """;
            AddParameter(command, "$businessId", businessId);
            AddParameter(command, "$nodeId", nodeId);
            AddParameter(command, "$aggregateType", aggregateType);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                aggregateIds.Add(reader.GetString(0));
        }
        var entries = new List<HybridEdgeAggregateOverlayEntryV2>();
        // Each aggregate's claim bundles are checked before its chain is read, so one incomplete
        // bundle fails the whole call.
        foreach (var aggregateId in aggregateIds)
        {
            await RequireCompleteClaimBundlesAsync(connection, transaction, businessId, nodeId,
                aggregateType, aggregateId, cancellationToken).ConfigureAwait(false);
            entries.AddRange(await ReadProjectionScopeAsync(connection, transaction, businessId,
                nodeId, aggregateType, aggregateId, cancellationToken).ConfigureAwait(false));
        }
        // Chains from all aggregates are merged into one replay order.
        return OrderForReplay(entries);
    }

    /// <summary>
    /// Sorts by local sequence first. The rows of one bundle share it, so operation id, then
    /// aggregate type and id, break the tie. For example, two rows of one operation at sequence 7
    /// put inventory-item before order.
    /// </summary>
    private static HybridEdgeAggregateOverlayEntryV2[] OrderForReplay(
        IEnumerable<HybridEdgeAggregateOverlayEntryV2> entries) =>
        entries
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .ThenBy(entry => entry.AggregateType, StringComparer.Ordinal)
            .ThenBy(entry => entry.AggregateId, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// The verified rows one operation left in the given state, one per aggregate it claims.
    /// </summary>
    private async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>> ReadOperationEntriesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        string state,
        CancellationToken cancellationToken)
    {
        // Only a canonical operation id and the states active or canonicalized are accepted, and
        // the state is then bound into the query.
        if (!IsCanonicalGuid(operationId) || state is not ("active" or "canonicalized"))
            throw InvalidOverlay();
        var scopes = new List<(int BusinessId, string NodeId, string AggregateType, string AggregateId)>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Finds the scopes where the operation has a row in that state. Each scope is then
            // read again through ReadProjectionScopeAsync.
            command.CommandText = """
                SELECT business_id, node_id, aggregate_type, aggregate_id
                FROM hybrid_edge_aggregate_overlays
                WHERE operation_id = $operationId AND state = $state
                ORDER BY aggregate_type, aggregate_id;
                """;
            AddParameter(command, "$operationId", operationId);
            AddParameter(command, "$state", state);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                scopes.Add((reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                    reader.GetString(3)));
            }
        }
        var entries = new List<HybridEdgeAggregateOverlayEntryV2>();
        foreach (var scope in scopes)
        {
            // includeCanonicalized follows the requested state, and exactOperationId narrows the
            // scope read to this operation's row.
            var rows = await ReadProjectionScopeAsync(connection, transaction, scope.BusinessId,
                scope.NodeId, scope.AggregateType, scope.AggregateId, cancellationToken,
                includeCanonicalized: state == "canonicalized",
                exactOperationId: operationId).ConfigureAwait(false);
            // Exactly one row per scope is expected, and zero or several throw.
            if (rows.Count != 1)
                throw InvalidOverlay();
            entries.Add(rows[0]);
        }
        return entries;
    }

    /// <summary>
    /// The order-item inventory effects one operation carries, keyed by order item.
    /// </summary>
    internal async Task<ImmutableDictionary<string, HybridEdgeInventoryInclusionEffectV1>>
        ReadInventoryInclusionEffectsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string operationId,
            string expectedState,
            CancellationToken cancellationToken)
    {
        var effects = ImmutableDictionary.CreateBuilder<string, HybridEdgeInventoryInclusionEffectV1>(
            StringComparer.Ordinal);
        var entries = await ReadOperationEntriesAsync(connection, transaction, operationId,
            expectedState, cancellationToken).ConfigureAwait(false);
        // Only order-item inventory rows carry inclusion effects, so the operation's other rows
        // are ignored.
        foreach (var entry in entries.Where(static value => value.AggregateType == "order-item-inventory"))
        {
            // Every such row must carry the order lifecycle payload kind.
            if (entry.PayloadKind != HybridEdgePosInventoryOrderLifecycleOverlayV2.ProjectionKind)
                throw InvalidOverlay();
            var payload = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                var overlay = HybridEdgePosInventoryOrderLifecycleOverlayV2.Parse(payload);
                // The payload must name the row's order item and both of its versions.
                if (overlay.OrderItemStableSyncId != entry.AggregateId ||
                    overlay.PreviousLifecycleVersion != entry.PreviousAggregateVersion ||
                    overlay.ResultingLifecycleVersion != entry.ResultingAggregateVersion)
                {
                    throw InvalidOverlay();
                }
                // Keyed by order item id. The builder's Add throws on a duplicate key. The last
                // argument is true when the payload has no component deltas.
                effects.Add(entry.AggregateId, new HybridEdgeInventoryInclusionEffectV1(
                    overlay.OrderStableSyncId,
                    overlay.OrderItemStableSyncId,
                    overlay.OperationStableSyncId,
                    overlay.Action,
                    overlay.PreviousLifecycleVersion,
                    overlay.ResultingLifecycleVersion,
                    entry.PayloadSha256,
                    overlay.ComponentDeltas.IsDefaultOrEmpty));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
        return effects.ToImmutable();
    }

    /// <summary>
    /// Active stock mutations of the catalog's node, each with whether a verified terminal ack
    /// pins its exact resulting version.
    /// </summary>
    private async Task<IReadOnlyList<HybridEdgeInventoryStockReadEvidenceV1>>
        ReadInventoryStockEvidenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
            CancellationToken cancellationToken)
    {
        // Reads every active inventory-item chain of the catalog's business and node, with claim
        // bundle checks.
        var entries = await ReadActiveChainsByTypeInTransactionAsync(connection, transaction,
            catalog.Scope.BusinessId, catalog.Scope.NodeId, "inventory-item", cancellationToken)
            .ConfigureAwait(false);
        var evidence = new List<HybridEdgeInventoryStockReadEvidenceV1>();
        // Only stock mutation payloads produce evidence, and other inventory-item rows are
        // skipped.
        foreach (var entry in entries.Where(static value =>
                     value.PayloadKind == HybridEdgePosInventoryStockMutationOverlayV2.ProjectionKind))
        {
            // Payload bytes are zeroed right after parsing, before the checks run.
            var payload = entry.GetCanonicalPayloadJsonUtf8();
            HybridEdgePosInventoryStockMutationOverlayV2 overlay;
            try
            {
                overlay = HybridEdgePosInventoryStockMutationOverlayV2.Parse(payload);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
            // The payload must agree with its row on operation, item and both versions.
            if (overlay.OperationId != entry.OperationId ||
                overlay.ItemStableSyncId != entry.AggregateId ||
                overlay.PreviousVersion != entry.PreviousAggregateVersion ||
                overlay.ResultingVersion != entry.ResultingAggregateVersion)
            {
                throw InvalidOverlay();
            }
            // The acknowledgement lookup runs only for acked rows. Other states record false
            // without a query.
            var hasExactAck = entry.TransportState == "acked" &&
                await HasVerifiedTerminalAckResultAsync(connection, transaction, entry,
                    cancellationToken, requireExactVersion: true).ConfigureAwait(false);
            evidence.Add(new HybridEdgeInventoryStockReadEvidenceV1(entry, overlay, hasExactAck));
        }
        return evidence;
    }

    /// <summary>
    /// Hash of the claim vector of one canonicalization, in the form Cloud's inclusion contract
    /// uses: claims sorted by type then id, each as aggregateId, aggregateType,
    /// canonicalAckSha256, kernelResultSha256 and resultingAggregateVersion, as canonical JSON.
    /// </summary>
    internal static string ComputeClaimVectorSha256(
        IReadOnlyList<HybridEdgeAggregateOverlayCanonicalizationClaimV2> claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // Claims are sorted before serialization, so their input order does not change the digest.
        // The serialized array is canonicalized, and those canonical bytes are hashed.
        var json = JsonSerializer.SerializeToUtf8Bytes(claims
            .OrderBy(static claim => claim.AggregateType, StringComparer.Ordinal)
            .ThenBy(static claim => claim.AggregateId, StringComparer.Ordinal)
            .Select(static claim => new
            {
                aggregateId = claim.AggregateId,
                aggregateType = claim.AggregateType,
                canonicalAckSha256 = claim.CanonicalAckSha256,
                kernelResultSha256 = claim.KernelResultSha256,
                resultingAggregateVersion = claim.ResultingAggregateVersion,
            }).ToArray());
        return Sha(DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(json));
    }

    /// <summary>
    /// The stock view of one node inside the caller's transaction: stock and inventory rows,
    /// canonicalized inventory history past the capture, and verified lifecycle evidence.
    /// </summary>
    internal async Task<HybridEdgeOfflineReadOverlaySetV1> ReadStockOverlaySetInTransactionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        DateTimeOffset capturedAtUtc,
        HybridEdgeCommandDispatchResponseVerifierV2 verifier,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(verifier);
        // The exclusion is built for the capture time and passed to the read. Its two operation-id
        // sets are copied into the result afterwards.
        var retired = HybridEdgeRetiredStockExclusionV1.ForStockWalk(capturedAtUtc);
        // Stock rows are included, and canonicalized inventory history is replayed with the
        // capture time as the read base.
        var entries = await ReadActiveProjectionEntriesInTransactionAsync(connection, transaction,
            businessId, nodeId, cancellationToken,
            includeInventoryStock: true,
            canonicalInventoryReadBaseUtc: capturedAtUtc,
            includeCanonicalInventoryPredecessors: true,
            retiredStockExclusion: retired).ConfigureAwait(false);
        // Lifecycle evidence is derived from the entries just read, in the same transaction.
        var lifecycle = await ReadActiveInventoryLifecycleEvidenceAsync(connection, transaction,
            businessId, nodeId, verifier, cancellationToken, entries).ConfigureAwait(false);
        // A stock view carries no discount overlays, so an empty list is passed.
        return new HybridEdgeOfflineReadOverlaySetV1(
            entries,
            Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>(),
            inventoryLifecycleEvidence: lifecycle)
        {
            RetiredStockPresentOperationIds = retired.PresentButRetiredOperationIds
                .ToImmutableHashSet(StringComparer.Ordinal),
            RetiredStockRowsDroppedOperationIds = retired.ExcludedOperationIds
                .ToImmutableHashSet(StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Adds the canonicalized payment history of each order the signed payment base does not
    /// cover yet, so a payment read replays it over the signed base.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>>
        CompleteCanonicalPaymentProjectionOperationsAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
            IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1> paymentReadBaseVersions,
            DateTimeOffset capturedAtUtc,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(paymentReadBaseVersions);
        // The capture time must be a non-default instant with a zero offset, or the call throws
        // before reading.
        if (capturedAtUtc == default || capturedAtUtc.Offset != TimeSpan.Zero)
            throw InvalidOverlay();
        var result = entries.ToList();
        // Tracks the (operation, type, id) triples already present, so replayed rows are not added
        // twice.
        var known = entries
            .Select(static entry => (entry.OperationId, entry.AggregateType, entry.AggregateId))
            .ToHashSet();
        // Only order bases are walked, in ordinal id order, so repeated calls read in the same
        // order.
        foreach (var baseVersion in paymentReadBaseVersions
                     .Where(static value => value.AggregateType == "order")
                     .OrderBy(static value => value.AggregateId, StringComparer.Ordinal))
        {
            await RequireCompleteClaimBundlesAsync(connection, transaction, businessId, nodeId,
                "order", baseVersion.AggregateId, cancellationToken).ConfigureAwait(false);
            // Canonicalized rows at or below the signed base version are excluded, and the rest of
            // the order's history is read.
            var history = await ReadProjectionScopeAsync(connection, transaction, businessId,
                nodeId, "order", baseVersion.AggregateId, cancellationToken,
                includeCanonicalized: true,
                excludeCanonicalizedResultingAggregateVersionAtOrBelow: baseVersion.Version)
                .ConfigureAwait(false);
            // Only payment commands are added from that history.
            foreach (var entry in history.Where(static value =>
                         value.CommandType.StartsWith("payment.", StringComparison.Ordinal)))
            {
                if (known.Add((entry.OperationId, entry.AggregateType, entry.AggregateId)))
                    result.Add(entry);
            }
        }
        // The merged list is returned in the common replay order.
        return OrderForReplay(result);
    }
}
