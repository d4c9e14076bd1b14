/*
 * Reads retained and current local order overlays and turns them into records limited to lifecycle
 * evidence. Each public reader first checks its inputs: canonical order IDs are positive and
 * capped at 1024, and stable IDs are canonical GUID strings. It then delegates to
 * ReadCurrentLocalOrderOverlaySetCoreAsync, and the retained-order readers pass that result to
 * CreateRetainedCurrentOperationalOrders. Kitchen workflow evidence is rebuilt from overlay
 * entries inside the caller's SQLite transaction, checked by hash and version against the
 * protected command, and the payload buffers are zeroed afterwards. A static helper adds local
 * customer contacts to the signed read base versions.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bridge-owned BusinessDb reader for verified kernel outbox transport rows.
///
/// <para>This type is the only Bridge reader allowed to use the Edge SDK read-only
/// aggregate overlay API. The returned value is kernel transport evidence, not a
/// complete operational order document.</para>
/// </summary>
internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader
    : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Adds a base version of 1 for each local customer contact whose stable ID has no customer
    /// entry yet. Other entries keep their order and come first. For example, signed [customer A
    /// v3] and locals A and B give [customer A v3, customer B v1].
    /// </summary>
    private static IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? MergeCustomerReadBaseVersions(
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? signedBaseVersions,
        IReadOnlyList<HybridEdgeLocalCustomerContactV1> localCustomerContacts)
    {
        // A missing signed list stays null even when local contacts exist, so no base version list
        // is built from local data alone.
        if (signedBaseVersions is null)
            return null;
        // With no local contacts, the caller's own list instance is returned rather than a copy.
        if (localCustomerContacts.Count == 0)
            return signedBaseVersions;
        var merged = signedBaseVersions.ToList();
        // IDs are compared ordinally, and only entries of aggregate type "customer" count as
        // already represented.
        var represented = signedBaseVersions
            .Where(value => value.AggregateType == "customer")
            .Select(value => value.AggregateId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var local in localCustomerContacts)
        {
            // HashSet.Add returns false for an ID that is already signed or was added by an
            // earlier local contact, so duplicate locals yield one entry.
            if (!represented.Add(local.Contact.CustomerStableSyncId))
                continue;
            merged.Add(new HybridEdgeOfflineReadBaseVersionV1(
                "customer",
                local.Contact.CustomerStableSyncId,
                1L));
        }
        return merged;
    }

    /// <summary>Read exact local transport evidence for every printable order currently represented by the PHD source markers.</summary>
    public Task<HybridEdgeCurrentLocalOrderOverlayReadV1> ReadCurrentLocalOrderOverlaySetAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
        => ReadCurrentLocalOrderOverlaySetCoreAsync(
            businessId, nodeId, requiredOrderStableSyncId: null, verifiedPrincipalCacheScope: null, cancellationToken, null);

    /// <summary>
    /// Read every accepted local source which could invalidate a floor eligibility canonical ID that
    /// has no durable order, printable order, or cloud exclusion marker in the current source.
    /// A terminal source is only an indeterminate edge; runtime validation may refute it by stable ID.
    /// </summary>
    public async Task<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>
        ReadRetainedCurrentOperationalOrdersForCanonicalIdsAsync(
            int businessId,
            string nodeId,
            IReadOnlySet<int> canonicalOrderIds,
            CancellationToken cancellationToken)
        => await ReadRetainedCurrentOperationalOrdersForCanonicalIdsAsync(
            businessId, nodeId, canonicalOrderIds, ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal),
            cancellationToken).ConfigureAwait(false);

    /// <summary>Returns exact, no-widening active references plus every exact terminal history root.</summary>
    public async Task<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>
        ReadRetainedCurrentOperationalOrdersForCanonicalIdsAsync(
            int businessId,
            string nodeId,
            IReadOnlySet<int> canonicalOrderIds,
            IReadOnlySet<string> activeOperationIds,
            CancellationToken cancellationToken)
    {
        // Null sets throw before any read; an empty canonical set returns an empty array without
        // touching the store.
        ArgumentNullException.ThrowIfNull(canonicalOrderIds);
        ArgumentNullException.ThrowIfNull(activeOperationIds);
        if (canonicalOrderIds.Count == 0)
            return Array.Empty<HybridEdgeRetainedCurrentOperationalOrderV1>();
        // More than 1024 IDs, or any zero or negative ID, rejects the whole request instead of
        // trimming it.
        if (canonicalOrderIds.Count > 1024
            || canonicalOrderIds.Any(value => value <= 0))
            throw InvalidCurrentLocalOverlay();
        // This aggregate-scan product must never mint payload authority; its record deliberately
        // stops at lifecycle evidence so a non-whitelisted caller cannot inspect carried bytes.
        var overlay = await ReadCurrentLocalOrderOverlaySetCoreAsync(
            businessId,
            nodeId,
            requiredOrderStableSyncId: null,
            verifiedPrincipalCacheScope: null,
            cancellationToken,
            canonicalOrderIds).ConfigureAwait(false);
        // Passes null for the source set, the capture time and the unreadable-ID sink, so no
        // floor-source context applies to these records.
        return CreateRetainedCurrentOperationalOrders(
            overlay,
            canonicalOrderIds,
            businessId,
            nodeId,
            activeOperationIds,
            null,
            null,
            null);
    }

    /// <summary>
    /// Delegates with an empty minimum-version map, so no canonical ID carries a version floor.
    /// </summary>
    public Task<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>
        ReadRetainedCurrentOperationalOrdersForFloorSourceAsync(
            int businessId,
            string nodeId,
            IReadOnlySet<int> sourceCanonicalOrderIds,
            DateTimeOffset sourceCapturedAtUtc,
            IReadOnlySet<string> activeOperationIds,
            CancellationToken cancellationToken)
        => ReadRetainedCurrentOperationalOrdersForFloorSourceAsync(
            businessId, nodeId, sourceCanonicalOrderIds, ImmutableDictionary<int, long>.Empty,
            sourceCapturedAtUtc, activeOperationIds, cancellationToken);

    public async Task<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>
        ReadRetainedCurrentOperationalOrdersForFloorSourceAsync(
            int businessId,
            string nodeId,
            IReadOnlySet<int> sourceCanonicalOrderIds,
            IReadOnlyDictionary<int, long> sourceCanonicalOrderMinimumVersions,
            DateTimeOffset sourceCapturedAtUtc,
            IReadOnlySet<string> activeOperationIds,
            CancellationToken cancellationToken,
            Func<IReadOnlyList<string>, Task<IReadOnlySet<string>>>? resolveCurrentOrderIds = null,
            IReadOnlySet<string>? selectedOrderStableIds = null,
            ISet<string>? unreadableOrderStableSyncIds = null)
    {
        ArgumentNullException.ThrowIfNull(sourceCanonicalOrderIds);
        ArgumentNullException.ThrowIfNull(sourceCanonicalOrderMinimumVersions);
        ArgumentNullException.ThrowIfNull(activeOperationIds);
        // Every minimum-version key must also be a source ID with both key and version positive,
        // and the capture time must be set and in UTC. For example, a map entry {7: 2} with 7
        // absent from the source set throws.
        if (sourceCanonicalOrderIds.Count > 1024
            || sourceCanonicalOrderIds.Any(value => value <= 0)
            || sourceCanonicalOrderMinimumVersions.Count > sourceCanonicalOrderIds.Count
            || sourceCanonicalOrderMinimumVersions.Any(pair => pair.Key <= 0 || pair.Value <= 0
                || !sourceCanonicalOrderIds.Contains(pair.Key))
            || sourceCapturedAtUtc == default
            || sourceCapturedAtUtc.Offset != TimeSpan.Zero)
            throw InvalidCurrentLocalOverlay();
        // When explicit stable IDs are given, each order is read on its own, and the aggregate
        // floor-source scan below does not run.
        if (selectedOrderStableIds is not null)
        {
            // The round trip through ToString("D") accepts only the lowercase hyphenated form.
            // Uppercase hex, which TryParseExact still parses, fails the comparison and throws.
            if (selectedOrderStableIds.Count > 1024
                || selectedOrderStableIds.Any(id => !Guid.TryParseExact(id, "D", out var parsed)
                    || parsed == Guid.Empty || parsed.ToString("D") != id))
                throw InvalidCurrentLocalOverlay();
            // Sorting ordinally makes the resolver input and the order of the returned records
            // deterministic.
            var selectedIds = selectedOrderStableIds.Order(StringComparer.Ordinal).ToArray();
            // Without a resolver nothing is skipped, and every selected ID is read exactly.
            var resolved = resolveCurrentOrderIds is null
                ? ImmutableHashSet<string>.Empty
                : await resolveCurrentOrderIds(selectedIds).ConfigureAwait(false);
            var selected = new List<HybridEdgeRetainedCurrentOperationalOrderV1>();
            foreach (var orderStableSyncId in selectedIds)
            {
                // IDs the resolver reports as current are left out of the result entirely.
                if (resolved.Contains(orderStableSyncId))
                    continue;
                // Each remaining ID goes through the stable-ID reader, so it is validated again
                // and read without a principal cache scope.
                var exact = await ReadCurrentLocalOrderOverlaySetForStableIdAsync(
                    businessId, nodeId, orderStableSyncId, cancellationToken).ConfigureAwait(false);
                // The canonical ID set comes from this order's own overlay, while the caller's
                // source set and capture time are still passed for the record checks.
                selected.AddRange(CreateRetainedCurrentOperationalOrders(
                    exact,
                    exact.Overlays.CanonicalOrderIds.Values.ToImmutableHashSet(),
                    businessId,
                    nodeId,
                    activeOperationIds,
                    sourceCanonicalOrderIds,
                    sourceCapturedAtUtc,
                    unreadableOrderStableSyncIds));
            }
            return selected;
        }
        // Source membership uses the durable canonical marker only. An advisory event or cached
        // print must never confer source authority or manufacture exact payload authority.
        var outer = await ReadCurrentLocalOrderOverlaySetCoreAsync(
            businessId,
            nodeId,
            requiredOrderStableSyncId: null,
            verifiedPrincipalCacheScope: null,
            cancellationToken,
            sourceCanonicalOrderIds,
            includeRetainedOrderCreateCandidates: true,
            retainedOrderCreateMinimumHeadCapturedAtUtc: sourceCapturedAtUtc,
            retainedOrderCreateSourceCanonicalOrderMinimumVersions: sourceCanonicalOrderMinimumVersions,
            resolveCurrentOrderIds: resolveCurrentOrderIds).ConfigureAwait(false);
        // Canonical IDs come from what the read returned, not from sourceCanonicalOrderIds, so
        // record creation covers exactly the overlays the core read produced.
        var outerCanonicalIds = outer.Overlays.CanonicalOrderIds.Values.ToImmutableHashSet();
        return CreateRetainedCurrentOperationalOrders(
            outer, outerCanonicalIds, businessId, nodeId, activeOperationIds, sourceCanonicalOrderIds,
            sourceCapturedAtUtc, unreadableOrderStableSyncIds);
    }

    /// <summary>Verify the active local-head transport evidence for one exact printable order.</summary>
    public Task<HybridEdgeCurrentLocalOrderOverlayReadV1> ReadCurrentLocalOrderOverlaySetForStableIdAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken)
        => ReadCurrentLocalOrderOverlaySetForStableIdAsync(
            businessId, nodeId, orderStableSyncId, null, cancellationToken);

    /// <summary>
    /// The same canonical GUID check as the selected-ID path applies before any store access.
    /// </summary>
    public Task<HybridEdgeCurrentLocalOrderOverlayReadV1> ReadCurrentLocalOrderOverlaySetForStableIdAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        HybridEdgeOperationalReadPrincipalCacheScopeV1? verifiedPrincipalCacheScope,
        CancellationToken cancellationToken)
    {
        if (!Guid.TryParseExact(orderStableSyncId, "D", out var parsed) || parsed == Guid.Empty
            || !string.Equals(orderStableSyncId, parsed.ToString("D"), StringComparison.Ordinal))
            throw InvalidCurrentLocalOverlay();
        return ReadCurrentLocalOrderOverlaySetCoreAsync(
            businessId, nodeId, orderStableSyncId, verifiedPrincipalCacheScope, cancellationToken, null);
    }

    /// <summary>Verify the same exact order but retain payload custody for atomic read export construction.</summary>
    public Task<HybridEdgeCurrentLocalOrderOverlayReadV1> ReadCurrentLocalOrderOverlaySetForExactReadAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        HybridEdgeOperationalReadPrincipalCacheScopeV1? verifiedPrincipalCacheScope,
        CancellationToken cancellationToken)
    {
        if (!Guid.TryParseExact(orderStableSyncId, "D", out var parsed) || parsed == Guid.Empty
            || !string.Equals(orderStableSyncId, parsed.ToString("D"), StringComparison.Ordinal))
            throw InvalidCurrentLocalOverlay();
        // Compared with the stable-ID reader, this passes false, three nulls and a final true as
        // extra positional arguments to the core read; the summary ties that final flag to keeping
        // payload custody.
        return ReadCurrentLocalOrderOverlaySetCoreAsync(
            businessId, nodeId, orderStableSyncId, verifiedPrincipalCacheScope, cancellationToken, null,
            false,
            null, null, null, true);
    }

    /// <summary>
    /// Read only workflow evidence referenced by the current empty order head. This deliberately
    /// makes no-overlay item protected comparison unavailable, preventing a protection-only edit
    /// from being suppressed before the later uncapped exact-order protected proof is produced.
    /// </summary>
    private async Task<ImmutableArray<HybridEdgeRetainedWorkflowEvidenceV1>> ReadRetainedWorkflowEvidenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId, string nodeId,
        string orderStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> exactEntries,
        CancellationToken cancellationToken)
    {
        // An order head with no exact entries yields empty evidence without reading any protected
        // command.
        if (exactEntries.Count == 0)
            return ImmutableArray<HybridEdgeRetainedWorkflowEvidenceV1>.Empty;
        var evidence = ImmutableArray.CreateBuilder<HybridEdgeRetainedWorkflowEvidenceV1>();
        // Only kitchen item workflow entries count. Ordering by local sequence, then ordinal
        // operation ID, fixes the evidence order even when two entries share a sequence.
        foreach (var entry in exactEntries.Where(entry => entry.CommandType == "kitchen.item-workflow")
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A workflow entry with any other payload kind fails the whole read rather than being
            // skipped.
            if (entry.PayloadKind != "pos-kitchen-item-workflow-v1")
                throw InvalidCurrentLocalOverlay();
            // The protected command is read on the same connection and transaction as the entries,
            // so both come from one snapshot.
            var protectedCommand = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection, transaction, entry, cancellationToken).ConfigureAwait(false);
            // Its result supplies the dispatch payload hash recorded in the evidence, and it is
            // obtained before any payload bytes are taken.
            var dispatch = RequireExactKitchenFloorSource(
                protectedCommand, entry, businessId, nodeId, orderStableSyncId);
            // Both buffers start empty so the finally block can zero them safely even if parsing
            // fails before either is assigned.
            var protectedBytes = Array.Empty<byte>();
            var entryBytes = Array.Empty<byte>();
            try
            {
                protectedBytes = protectedCommand.GetCanonicalPayloadJsonUtf8();
                var protectedCommandPayload = HybridEdgePosKitchenItemWorkflowPayloadV1.Parse(protectedBytes);
                entryBytes = entry.GetCanonicalPayloadJsonUtf8();
                // The entry's canonical payload must hash to its stored PayloadSha256 before it is
                // parsed as an overlay.
                if (!FixedSha(CanonicalJsonV1.ComputeSha256Hex(entryBytes), entry.PayloadSha256))
                    throw InvalidCurrentLocalOverlay();
                var overlay = HybridEdgePosKitchenItemWorkflowOverlayV2.Parse(entryBytes);
                // Ties the protected command and the overlay to this entry. For example, an entry
                // moving version 4 to 5 needs a command expecting version 4, an overlay showing 4
                // to 5, the same order and operation IDs, and matching command and result hashes;
                // any mismatch throws.
                if (!string.Equals(protectedCommandPayload.OrderSyncId, orderStableSyncId, StringComparison.Ordinal)
                    || protectedCommandPayload.ExpectedOrderVersion != entry.PreviousAggregateVersion
                    || !string.Equals(overlay.OperationId, entry.OperationId, StringComparison.Ordinal)
                    || !string.Equals(overlay.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal)
                    || overlay.PreviousVersion != entry.PreviousAggregateVersion
                    || overlay.ResultingVersion != entry.ResultingAggregateVersion
                    || !FixedSha(overlay.CommandSha256, entry.CommandSha256)
                    || !FixedSha(overlay.KernelResultSha256, entry.ResultSha256))
                    throw InvalidCurrentLocalOverlay();
                // Each record keeps the resulting versions, statuses and snapshot hash per item,
                // plus the dispatch hash, and none of the payload bytes.
                evidence.Add(new HybridEdgeRetainedWorkflowEvidenceV1(
                    entry.OperationId,
                    overlay.ResultingVersion,
                    dispatch.PayloadSha256,
                    overlay.ResultingDeliverySnapshotSha256,
                    overlay.Items.Select(line => new HybridEdgeRetainedWorkflowItemEvidenceV1(
                        line.OrderItemStableSyncId,
                        line.ResultingItemVersion,
                        line.ResultingPreparationStatus,
                        line.ResultingPreparationWorkflowBypassed)).ToImmutableArray()));
            }
            finally
            {
                // Zeroing runs whether verification succeeds or throws, so no copied payload bytes
                // stay in these arrays.
                CryptographicOperations.ZeroMemory(protectedBytes);
                CryptographicOperations.ZeroMemory(entryBytes);
            }
        }
        return evidence.ToImmutable();
    }
}
