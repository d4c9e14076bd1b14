/*
 * Reads local order overlay chains, head bindings and acked protected commands from SQLite inside
 * a transaction the caller supplies. Public entry points check their arguments and then hand off:
 * chain readers go through ReadExactMixedLocalOrderChainInTransactionAsync, which requires
 * complete claim bundles before it reads the projection scope, and command readers go through
 * ReadExactProtectedCommandAsync. Every method requires the transaction to belong to the given
 * open connection. Any broken bound, malformed row or conflicting binding throws the
 * InvalidOverlay exception. The head-binding query maps order stable sync ids to canonical order
 * ids and enforces a one-to-one pairing between them.
 */
using System.Buffers;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;
internal sealed partial class HybridEdgeAggregateOverlayStoreV2
{
    /// <summary>
    /// Maps order stable sync id to canonical order id for head attachments whose operation is
    /// journaled as an acked "order" command with the same command type as its canonicalization
    /// row. When source coverage is supplied, a head for a covered order must also be newer in some
    /// way: its authority proof was issued after the minimum, its order version exceeds the order's
    /// minimum version, or a retained overlay tail goes past that version. Requested ids with no
    /// qualifying head are left out, so the result can be empty.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, int>>
        ReadRetainedCanonicalHeadAggregateIdsForCanonicalOrderIdsInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            IReadOnlySet<int> canonicalOrderIds,
            CancellationToken cancellationToken,
            DateTimeOffset? minimumAuthorityIssuedAtUtc = null,
            IReadOnlySet<int>? sourceCanonicalOrderIds = null,
            IReadOnlyDictionary<int, long>? sourceCanonicalOrderMinimumVersions = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(canonicalOrderIds);
        // The authority minimum and the source id set must be given together or both left out. The
        // minimum must be non-default and have a zero offset. Every minimum-version key must also
        // be a source id, and every key and value must be positive. Each collection holds at most
        // 1,024 items.
        if (businessId <= 0 || !IsBounded(nodeId, MaximumActiveInventoryCanonicalizationOperations) ||
            canonicalOrderIds.Count is 0 or > 1_024 ||
            canonicalOrderIds.Any(value => value <= 0) ||
            minimumAuthorityIssuedAtUtc.HasValue !=
                (sourceCanonicalOrderIds is not null) ||
            minimumAuthorityIssuedAtUtc is { } authorityMinimum &&
                (authorityMinimum == default ||
                 authorityMinimum.Offset != TimeSpan.Zero) ||
            sourceCanonicalOrderIds is { Count: > 1_024 } ||
            sourceCanonicalOrderIds?.Any(value => value <= 0) == true ||
            sourceCanonicalOrderMinimumVersions is { Count: > 1_024 } ||
            sourceCanonicalOrderMinimumVersions?.Any(pair =>
                pair.Key <= 0 || pair.Value <= 0 ||
                sourceCanonicalOrderIds?.Contains(pair.Key) != true) == true ||
            !ReferenceEquals(transaction.Connection, connection) ||
            connection.State != System.Data.ConnectionState.Open)
            throw InvalidOverlay();

        // Builds a JSON array sorted by id whose property names match the json_extract paths in
        // the query. For example, ids {7,3} with versions {3:5} give
        // [{"canonicalOrderId":3,"minimumOrderVersion":5},{"canonicalOrderId":7,"minimumOrderVersion":null}].
        // A null version takes the "no minimum version" branch of the filter.
        var sourceCoverageJson = sourceCanonicalOrderIds is null
            ? null
            : JsonSerializer.Serialize(sourceCanonicalOrderIds
                .OrderBy(value => value)
                .Select(value =>
                    new
                    {
                        canonicalOrderId = value,
                        minimumOrderVersion =
                            sourceCanonicalOrderMinimumVersions is not null &&
                                sourceCanonicalOrderMinimumVersions.TryGetValue(
                                    value, out var minimumVersion)
                                ? (long?)minimumVersion
                                : null
                    }));

        // Two maps catch conflicts in both directions: one aggregate bound to two canonical ids,
        // or one canonical id bound to two aggregates.
        var bindings = new Dictionary<string, int>(StringComparer.Ordinal);
        var canonicalBindings = new Dictionary<int, string>();
        await using var query = connection.CreateCommand();
        query.Transaction = transaction;
        // A NULL coverage JSON turns the freshness filter off entirely, and orders missing from
        // the coverage pass unchecked. The proof join is a LEFT JOIN, so a head without a matching
        // inclusion proof compares against NULL there and must pass through one of the other
        // branches.
        query.CommandText = """
WITH source_coverage AS MATERIALIZED (
    SELECT CAST(json_extract(value, '$.canonicalOrderId') AS INTEGER)
               AS canonical_order_id,
           CAST(json_extract(value, '$.minimumOrderVersion') AS INTEGER)
               AS minimum_order_version
    FROM json_each($sourceCanonicalOrderCoverageJson)
)
SELECT DISTINCT h.order_stable_sync_id, h.canonical_order_id
FROM hybrid_edge_canonical_order_head_attachments AS h
INNER JOIN hybrid_edge_aggregate_overlay_canonicalizations AS c
  ON c.operation_id = h.operation_id
 AND c.business_id = h.business_id
 AND c.node_id = h.node_id
INNER JOIN hybrid_edge_command_v2_journal AS j
  ON j.operation_id = h.operation_id
 AND j.business_id = h.business_id
 AND j.node_id = h.node_id
LEFT JOIN hybrid_edge_aggregate_overlay_authority_proofs AS p
  ON p.generation_id = h.authority_generation_id
 AND p.business_id = h.business_id
 AND p.node_id = h.node_id
 AND p.bundle_type = $canonicalInclusionBundleType
LEFT JOIN source_coverage AS source_order
  ON source_order.canonical_order_id = h.canonical_order_id
WHERE h.business_id = $businessId
  AND h.node_id = $nodeId
  AND h.canonical_order_id IN (
      SELECT value FROM json_each($canonicalOrderIdsJson))
  AND j.aggregate_type = $aggregateType
  AND j.aggregate_id = h.order_stable_sync_id
  AND j.transport_state = 'acked'
  AND c.command_type = j.command_type
  AND (
      $sourceCanonicalOrderCoverageJson IS NULL OR
      source_order.canonical_order_id IS NULL OR
      p.authority_issued_at_utc > $minimumAuthorityIssuedAtUtc OR
      source_order.minimum_order_version IS NULL OR
      h.order_version > source_order.minimum_order_version OR
      EXISTS (
          SELECT 1
          FROM hybrid_edge_aggregate_overlays AS tail
          INNER JOIN hybrid_edge_command_v2_journal AS tail_journal
            ON tail_journal.operation_id = tail.operation_id
           AND tail_journal.business_id = tail.business_id
           AND tail_journal.node_id = tail.node_id
           AND tail_journal.aggregate_type = tail.aggregate_type
           AND tail_journal.aggregate_id = tail.aggregate_id
          WHERE tail.business_id = h.business_id
            AND tail.node_id = h.node_id
            AND tail.aggregate_type = $aggregateType
            AND tail.aggregate_id = h.order_stable_sync_id
            AND tail.state IN ('active', 'canonicalized')
            AND tail_journal.transport_state IN (
                'pending', 'dispatching', 'ack_uncertain', 'acked')
            -- The signed head may predate a retained delivery/undo
            -- tail. The caller still verifies the entire chain.
            AND tail.resulting_aggregate_version >
                source_order.minimum_order_version))
ORDER BY h.canonical_order_id, h.order_stable_sync_id;
""";
        AddParameter(query, "$businessId", businessId);
        AddParameter(query, "$nodeId", nodeId);
        // The ids are sorted and sent as a JSON array, which json_each expands for the IN filter.
        AddParameter(
            query,
            "$canonicalOrderIdsJson",
            JsonSerializer.Serialize(canonicalOrderIds.Order()));
        AddParameter(
            query,
            "$canonicalInclusionBundleType",
            "pos-aggregate-overlay-canonical-inclusion-v1");
        // Null when no source set was given. The CTE is then empty and the IS NULL branch admits
        // every head.
        AddParameter(query, "$sourceCanonicalOrderCoverageJson",
            sourceCoverageJson);
        // Formatted with FormatNow so the value is in the same form the query compares against
        // authority_issued_at_utc.
        AddParameter(
            query,
            "$minimumAuthorityIssuedAtUtc",
            minimumAuthorityIssuedAtUtc is { } minimumAuthorityDateTime
                ? FormatNow(minimumAuthorityDateTime)
                : null);
        AddParameter(query, "$aggregateType", "order");
        await using var reader = await query.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var aggregateId = reader.GetString(0);
            var canonicalOrderId = reader.GetInt32(1);
            // SELECT DISTINCT has already dropped identical rows, so a failed TryAdd here means a
            // real conflicting binding and not a repeated row.
            if (!IsCanonicalGuid(aggregateId) || canonicalOrderId <= 0 ||
                !canonicalOrderIds.Contains(canonicalOrderId) ||
                !bindings.TryAdd(aggregateId, canonicalOrderId) ||
                !canonicalBindings.TryAdd(canonicalOrderId, aggregateId))
                throw InvalidOverlay();
        }
        return bindings;
    }

    /// <summary>
    /// Returns distinct order aggregate ids that have an active or canonicalized overlay with an
    /// acked journal entry, optionally filtered by command type. That overlay must step the version
    /// by exactly one from a positive previous version. Without a window the ids come back in id
    /// order with a hard cap of 1,024. With a window, the newest ones by their largest
    /// local_sequence are taken and then re-sorted.
    /// </summary>
    private async Task<IReadOnlyList<string>>
        ReadRetainedAckedOrderAggregateIdsCoreAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string? commandType,
            CancellationToken cancellationToken,
            int? newestWindow = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // A window of 0 is allowed and yields LIMIT 0, which returns an empty list.
        if (businessId <= 0 || !IsBounded(nodeId,
                MaximumActiveInventoryCanonicalizationOperations) ||
            newestWindow is < 0 or > 1_024 ||
            !ReferenceEquals(transaction.Connection, connection) ||
            connection.State != System.Data.ConnectionState.Open)
            throw InvalidOverlay();
        var aggregateIds = new List<string>();
        await using var query = connection.CreateCommand();
        query.Transaction = transaction;
        query.CommandText = """
SELECT o.aggregate_id
FROM hybrid_edge_aggregate_overlays AS o
INNER JOIN hybrid_edge_command_v2_journal AS j
  ON j.operation_id = o.operation_id
WHERE o.business_id = $businessId
  AND o.node_id = $nodeId
  AND o.aggregate_type = $aggregateType
  AND ($commandType IS NULL OR
       o.command_type = $commandType)
  AND o.previous_aggregate_version > 0
  AND o.resulting_aggregate_version =
      o.previous_aggregate_version + 1
  AND o.state IN ('active', 'canonicalized')
  AND j.transport_state = 'acked'
GROUP BY o.aggregate_id
""" + (newestWindow is null
            ? " ORDER BY o.aggregate_id LIMIT $limit;"
            : " ORDER BY MAX(o.local_sequence) DESC, o.aggregate_id LIMIT $limit;");
        AddParameter(query, "$businessId", businessId);
        AddParameter(query, "$nodeId", nodeId);
        AddParameter(query, "$aggregateType", "order");
        AddParameter(query, "$commandType", commandType);
        // Without a window the limit is one past the cap, so 1,025 rows show up as overflow and
        // throw below instead of being cut off quietly.
        AddParameter(query, "$limit", newestWindow ?? checked(1_024 + 1));
        await using var reader = await query.ExecuteReaderAsync(
            cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var aggregateId = reader.GetString(0);
            if (!IsCanonicalGuid(aggregateId)) throw InvalidOverlay();
            aggregateIds.Add(aggregateId);
            if (aggregateIds.Count > 1_024) throw InvalidOverlay();
        }
        // Windowed rows arrive ordered by recency; an ordinal sort puts them in id order before
        // they are returned.
        if (newestWindow is not null)
            aggregateIds.Sort(StringComparer.Ordinal);
        return aggregateIds.AsReadOnly();
    }

    /// <summary>
    /// Reads the whole current chain with no version cap and leaves out reconciled money
    /// operations. Returns null when no entries remain.
    /// </summary>
    internal Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>?>
        ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
            SqliteConnection connection, SqliteTransaction transaction,
            int businessId, string nodeId, string orderStableSyncId,
            CancellationToken cancellationToken) =>
        ReadExactMixedLocalOrderChainInTransactionAsync(
            connection, transaction, businessId, nodeId, orderStableSyncId, null,
            cancellationToken, excludeReconciledMoneyOperations: true);

    /// <summary>
    /// Requires the terminal ack to report exactly the entry's resulting version, because no
    /// rebased coverage is passed.
    /// </summary>
    internal Task<HybridEdgeExactTerminalAckedProtectedCommandV1>
        ReadExactCurrentTerminalAckedProtectedCommandInTransactionAsync(
            SqliteConnection connection, SqliteTransaction transaction,
            HybridEdgeAggregateOverlayEntryV2 entry,
            CancellationToken cancellationToken) =>
        ReadExactCurrentTerminalAckedProtectedCommandCoreAsync(
            connection, transaction, entry, null, cancellationToken);

    /// <summary>
    /// Also accepts a rebased response whose version lies within the signed head version instead of
    /// matching the entry.
    /// </summary>
    internal Task<HybridEdgeExactTerminalAckedProtectedCommandV1>
        ReadExactCurrentTerminalAckedOrHeadCoveredRebasedCommandInTransactionAsync(
            SqliteConnection connection, SqliteTransaction transaction,
            HybridEdgeAggregateOverlayEntryV2 entry,
            long signedHeadVersion,
            CancellationToken cancellationToken) =>
        ReadExactCurrentTerminalAckedProtectedCommandCoreAsync(
            connection, transaction, entry, signedHeadVersion, cancellationToken);

    /// <summary>
    /// Loads the protected command, then the verified terminal ack response for the same operation.
    /// The entry must be acked, and the response must be Applied or Replayed, carry the same
    /// operation id and have a resulting version. That version must equal the entry's version
    /// unless it is a rebased result in the range 1 to coveredThrough. For example, with
    /// coveredThrough 12 and entry version 14, a rebased response at 11 passes but one at 13
    /// throws.
    /// </summary>
    private async Task<HybridEdgeExactTerminalAckedProtectedCommandV1>
        ReadExactCurrentTerminalAckedProtectedCommandCoreAsync(
            SqliteConnection connection, SqliteTransaction transaction,
            HybridEdgeAggregateOverlayEntryV2 entry,
            long? rebasedCoveredThroughVersion,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var command = await ReadExactProtectedCommandAsync(
            connection, transaction, entry, cancellationToken).ConfigureAwait(false);
        var response = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader
            .ReadExactAsync(
                connection,
                transaction,
                entry.OperationId,
                _database.TerminalAckResponseVerifierV2,
                _journalProtector,
                cancellationToken)
            .ConfigureAwait(false);
        if (entry.TransportState != "acked" || response is null ||
            response.Disposition is not
                HybridEdgeCommandDispatchResponseDispositionV2.Applied
                and not HybridEdgeCommandDispatchResponseDispositionV2.Replayed ||
            !string.Equals(response.OperationId, entry.OperationId, StringComparison.Ordinal) ||
            response.ResultingAggregateVersion is not { } responseVersion ||
            (responseVersion != entry.ResultingAggregateVersion &&
             !(rebasedCoveredThroughVersion is { } coveredThrough &&
               responseVersion > 0 &&
               responseVersion <= coveredThrough &&
               HybridEdgeCommandResultStatusV1
                   .IsRebased(response))))
            throw InvalidOverlay();
        return new HybridEdgeExactTerminalAckedProtectedCommandV1(
            command,
            response);
    }

    internal Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>?>
        ReadExactReceiptPrintLocalOrderPrefixInTransactionAsync(
            SqliteConnection connection, SqliteTransaction transaction,
            int businessId, string nodeId, string orderStableSyncId,
            long targetAggregateVersion, CancellationToken cancellationToken)
    {
        // long.MaxValue is rejected here as well as in the chain reader, so the failure happens
        // before any query runs.
        if (targetAggregateVersion <= 0 || targetAggregateVersion == long.MaxValue)
            throw InvalidOverlay();
        return ReadExactMixedLocalOrderChainInTransactionAsync(
            connection, transaction, businessId, nodeId, orderStableSyncId,
            targetAggregateVersion, cancellationToken);
    }

    internal Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>?>
        ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            long targetAggregateVersion,
            long? verifiedSignedOrderVersion = null,
            CancellationToken cancellationToken = default)
    {
        // The signed version, when given, must be positive and no higher than the target. It is
        // passed as both exclusion cursors. For example, target 9 with signed 6 reads entries up
        // to version 9 but drops canonicalized and verified active acked entries at version 6 or
        // below.
        if (targetAggregateVersion <= 0 || targetAggregateVersion == long.MaxValue ||
            verifiedSignedOrderVersion is <= 0 ||
            verifiedSignedOrderVersion > targetAggregateVersion)
            throw InvalidOverlay();
        return ReadExactMixedLocalOrderChainInTransactionAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            orderStableSyncId,
            targetAggregateVersion,
            cancellationToken,
            verifiedSignedOrderVersion,
            verifiedSignedOrderVersion);
    }

    /// <summary>
    /// Receipt printing reads the command through the same admitted path, with no terminal-ack
    /// check.
    /// </summary>
    internal Task<HybridEdgeTypedPosCommandV2>
        ReadExactReceiptPrintProtectedCommandInTransactionAsync(
            SqliteConnection connection, SqliteTransaction transaction,
            HybridEdgeAggregateOverlayEntryV2 entry,
            CancellationToken cancellationToken) =>
        ReadExactAdmittedProtectedCommandInTransactionAsync(
            connection,
            transaction,
            entry,
            cancellationToken);

    internal Task<HybridEdgeTypedPosCommandV2>
        ReadExactAdmittedProtectedCommandInTransactionAsync(
            SqliteConnection connection, SqliteTransaction transaction,
            HybridEdgeAggregateOverlayEntryV2 entry,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return ReadExactProtectedCommandAsync(
            connection, transaction, entry, cancellationToken);
    }

    /// <summary>
    /// Every local order chain read ends here. Claim bundles are checked first, then the projection
    /// scope for the order is read, capped at the maximum version with the optional exclusions
    /// applied.
    /// </summary>
    private async Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>?>
        ReadExactMixedLocalOrderChainInTransactionAsync(
            SqliteConnection connection, SqliteTransaction transaction,
            int businessId, string nodeId, string orderStableSyncId,
            long? maximumResultingAggregateVersion,
            CancellationToken cancellationToken,
            long? excludeCanonicalizedResultingAggregateVersionAtOrBelow = null,
            long? excludeVerifiedActiveAckedResultingAggregateVersionAtOrBelow = null,
            bool excludeReconciledMoneyOperations = false)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ValidateScope(businessId, nodeId, "order",
            orderStableSyncId);
        // Each cursor that is present must be positive. The maximum must also be below
        // long.MaxValue. Neither exclusion cursor may go above the maximum when both are set.
        if (!ReferenceEquals(transaction.Connection, connection) ||
            connection.State != System.Data.ConnectionState.Open ||
            maximumResultingAggregateVersion is
                <= 0 or >= long.MaxValue ||
            excludeCanonicalizedResultingAggregateVersionAtOrBelow is
                <= 0 ||
            (excludeCanonicalizedResultingAggregateVersionAtOrBelow is {
                 } excludedVersionCursor &&
                maximumResultingAggregateVersion is {
                } maximumVersionCursor &&
                excludedVersionCursor > maximumVersionCursor) ||
            excludeVerifiedActiveAckedResultingAggregateVersionAtOrBelow is
                { } ackedExclusionCursor &&
            (ackedExclusionCursor <= 0 ||
             (maximumResultingAggregateVersion is
                  { } ackedMaximumCursor &&
              ackedExclusionCursor > ackedMaximumCursor)))
            throw InvalidOverlay();
        // Claim bundles up to the same maximum version must be complete before any entry is read.
        // When they are not complete, the call fails before the projection read.
        await RequireCompleteClaimBundlesAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            "order",
            orderStableSyncId,
            cancellationToken,
            maximumResultingAggregateVersion,
            null).ConfigureAwait(false);
        // The arguments are positional. Only the maximum version, the two exclusion cursors and
        // the money-operation flag vary between callers; the rest are fixed for local order
        // chains.
        var entries = await ReadProjectionScopeAsync(
            connection,
            transaction,
            businessId,
            nodeId,
            "order",
            orderStableSyncId,
            cancellationToken,
            true,
            maximumResultingAggregateVersion,
            excludeCanonicalizedResultingAggregateVersionAtOrBelow,
            null,
            excludeVerifiedActiveAckedResultingAggregateVersionAtOrBelow,
            false,
            null,
            true,
            false,
            null,
            false,
            (DateTimeOffset?)null,
            null,
            null,
            true,
            false,
            null,
            excludeReconciledMoneyOperations,
            null,
            null)
            .ConfigureAwait(false);
        // An empty result becomes null so callers can tell "no chain" apart from a chain with
        // entries.
        return entries.Count == 0 ? null : entries.AsReadOnly();
    }
}
