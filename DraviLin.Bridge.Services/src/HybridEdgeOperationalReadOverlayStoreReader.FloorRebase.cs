/*
 * Rebases a local order overlay candidate onto a newer verified floor state, and reads verified
 * floor and payment-predecessor data from signed cached bundles. RebaseOnCurrentVerifiedFloorAsync
 * does all of its database reads in one deferred transaction. It checks the candidate's canonical
 * order id and floor scope again, keeps only the entries above the floor version, and returns a
 * rebuilt candidate, or null when the candidate no longer fits.
 * ReadVerifiedCachedCloudOriginFloorBaseAsync checks a cached "pos-floor-v3" bundle and maps the
 * single matching order. It then calls ReadVerifiedCurrentPaymentPredecessorsAsync to attach an
 * exact payment predecessor. Both bundle readers zero the decoded payload and turn a listed set of
 * failures into null or an empty result.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Returns null when the floor can't take over as the base: missing stores, no floor scope or
    /// canonical id, a floor that is not newer, a mismatched aggregate, or verification that fails
    /// inside the transaction. Otherwise it returns a candidate whose base is currentFloorBase.
    /// </summary>
    private async Task<CurrentLocalOrderCandidate?> RebaseOnCurrentVerifiedFloorAsync(
        int businessId,
        string nodeId,
        CurrentLocalOrderCandidate candidate,
        HybridEdgeCurrentOrderStateV1 currentFloorBase,
        CancellationToken cancellationToken)
    {
        // The floor must be strictly newer than the candidate's target version. A floor at version
        // 7 with a target of 7 or 8 returns null here. The floor's order must also be the same
        // aggregate, compared ordinally.
        if (_database is null
            || _discounts is null
            || candidate.FloorScope is null
            || candidate.CanonicalOrderId is not { } candidateCanonicalOrderId
            || currentFloorBase.Order.Version <= candidate.TargetVersion
            || !string.Equals(currentFloorBase.Order.OrderStableSyncId, candidate.AggregateId, StringComparison.Ordinal))
        {
            return null;
        }

        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // Every read below uses this one transaction, so the order chain, discount chain and
        // evidence come from the same database state.
        await using var transaction = connection.BeginTransaction(deferred: true);
        // Tracks whether commit has run, so the catch block does not try to roll back a
        // transaction that is already committed.
        var committed = false;
        try
        {
            var exactEntries = await _store.ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    candidate.AggregateId,
                    cancellationToken)
                .ConfigureAwait(false);
            // With no current terminal order chain there is nothing to rebase. The read-only
            // transaction is committed and null is returned.
            if (exactEntries is null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return null;
            }

            // A missing discount chain is treated differently from a missing order chain: once the
            // order chain exists, it throws instead of returning null.
            var exactDiscountEntries = await _discounts.ReadExactCurrentTerminalProjectionEntriesInTransactionAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    candidate.AggregateId,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw InvalidCurrentLocalOverlay();
            int canonicalOrderId;
            CurrentFloorScope floorScope;
            // The canonical order id is confirmed in one of two ways: from a verified local
            // order-create head, or, when the candidate allows unmapped ids, from a verified
            // terminal delivery floor base.
            if (HasLocalOrderCreateHead(exactEntries))
            {
                var verifiedLocalOrderIds = await _store.ReadVerifiedOrderCreateCanonicalIdsInTransactionAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        exactEntries,
                        cancellationToken)
                    .ConfigureAwait(false);
                floorScope = await ReadCurrentFloorScopeAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        candidate.AggregateId,
                        exactEntries,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Exactly one verified id may come back, and it must belong to this aggregate and
                // equal the candidate's canonical id. Two ids, or one for a different aggregate,
                // return null.
                if (verifiedLocalOrderIds.Count != 1
                    || !verifiedLocalOrderIds.TryGetValue(
                        candidate.AggregateId,
                        out canonicalOrderId)
                    || canonicalOrderId != candidateCanonicalOrderId)
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    committed = true;
                    return null;
                }
            }
            else if (candidate.AllowsUnmappedCanonicalOrderId)
            {
                // The delivery base supplies both the canonical id and the floor scope, and its id
                // must equal the candidate's id.
                var verifiedDeliveryBase = await ReadVerifiedTerminalDeliveryFloorBaseAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        candidate.AggregateId,
                        exactEntries,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (verifiedDeliveryBase is null
                    || verifiedDeliveryBase.CanonicalOrderId != candidateCanonicalOrderId)
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    committed = true;
                    return null;
                }

                canonicalOrderId = verifiedDeliveryBase.CanonicalOrderId;
                floorScope = verifiedDeliveryBase.Scope;
            }
            else
            {
                // With no order-create head and no permission for an unmapped id, the canonical id
                // can't be verified, so the rebase is abandoned.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return null;
            }

            // The scope read now must match the scope the candidate was built with. A null scope
            // from the create-head path also ends here.
            if (floorScope is null || floorScope != candidate.FloorScope)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                committed = true;
                return null;
            }

            var floorVersion = currentFloorBase.Order.Version;
            // Receives the full, unfiltered chains and the floor version, so it sees the entries
            // the filter below drops. It returns no value; the rebase only goes on once it
            // completes.
            await RequireVerifiedAcknowledgedFloorPrefixAsync(
                    connection,
                    transaction,
                    exactEntries,
                    exactDiscountEntries,
                    floorVersion,
                    cancellationToken)
                .ConfigureAwait(false);
            // Only entries strictly above the floor stay readable. With floor 7 and entries at 6,
            // 7, 8 and 9, only 8 and 9 remain, because the floor snapshot already covers 7 and
            // below.
            var readableEntries = exactEntries
                .Where(entry => entry.ResultingAggregateVersion > floorVersion)
                .ToArray();
            var readableDiscountEntries = exactDiscountEntries
                .Where(entry => entry.Payload.ResultingOrderVersion > floorVersion)
                .ToArray();
            // Gets both the full chain and the readable subset, so the evidence can refer to
            // operations now folded into the floor.
            var paymentReversalItemAllocationEvidence = await ReadPaymentReversalItemAllocationEvidenceAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    candidate.AggregateId,
                    exactEntries,
                    readableEntries,
                    cancellationToken)
                .ConfigureAwait(false);
            // Seeding the sequence with the floor version keeps Max from running on an empty
            // sequence. With floor 7, order entries 8 and 9 and a discount at 10, the target is
            // 10. With nothing readable it stays 7.
            var targetVersion = new[] { floorVersion }
                .Concat(readableEntries.Select(static entry => entry.ResultingAggregateVersion))
                .Concat(readableDiscountEntries.Select(
                    static entry => entry.Payload.ResultingOrderVersion))
                .Max();
            // Built from the full chains, because the prefix it describes lies at or below the
            // floor version that the readable lists leave out.
            var retainedLocalProvenance = CreateRetainedAcknowledgedPrefixProvenance(
                exactEntries,
                exactDiscountEntries,
                floorVersion);
            // Also uses the full chains, so receipt inclusion covers entries now hidden under the
            // floor.
            var receiptInclusions = CreateReceiptInclusions(
                candidate.AggregateId,
                exactEntries,
                exactDiscountEntries);
            // Cast to IEnumerable so the Concat result below can be assigned back to the same
            // variable.
            var localOrderEntriesForWorkflow = (IEnumerable<HybridEdgeAggregateOverlayEntryV2>)readableEntries;
            if (retainedLocalProvenance is not null)
            {
                // Adds the full-chain entries that carry the retained provenance's operation id
                // and resulting version, so workflow evidence can cover that operation as well.
                localOrderEntriesForWorkflow = localOrderEntriesForWorkflow.Concat(
                    exactEntries.Where(entry =>
                        string.Equals(
                            entry.OperationId,
                            retainedLocalProvenance.LocalOperational.OperationId,
                            StringComparison.Ordinal)
                        && entry.ResultingAggregateVersion
                            == retainedLocalProvenance.ResultingAggregateVersion));
            }

            // GroupBy followed by SelectMany does not remove duplicates. It puts entries with the
            // same operation id next to each other, with the groups in order of first appearance.
            var workflowEntries = localOrderEntriesForWorkflow
                .GroupBy(static entry => entry.OperationId, StringComparer.Ordinal)
                .SelectMany(static group => group)
                .ToArray();
            var workflowEvidence = await ReadRetainedWorkflowEvidenceAsync(
                    connection,
                    transaction,
                    businessId,
                    nodeId,
                    candidate.AggregateId,
                    workflowEntries,
                    cancellationToken)
                .ConfigureAwait(false);
            // Committed before the result is built, so the returned candidate reflects only reads
            // that completed.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            // The customer financial base is cleared and currentFloorBase becomes the new base.
            // Exact aggregate entries, terminal metadata and head capture time are carried over
            // from the old candidate unchanged.
            return new CurrentLocalOrderCandidate(
                candidate.AggregateId,
                readableEntries,
                readableDiscountEntries,
                exactDiscountEntries,
                currentFloorBase,
                LocalCustomerFinancialBase: null,
                floorScope,
                canonicalOrderId,
                retainedLocalProvenance,
                paymentReversalItemAllocationEvidence,
                receiptInclusions,
                targetVersion,
                candidate.AllowsUnmappedCanonicalOrderId,
                candidate.ExactAggregateEntries,
                workflowEvidence,
                candidate.CanonicalTerminalMetadata,
                candidate.CanonicalHeadCapturedAtUtc);
        }
        catch
        {
            if (!committed)
            {
                // CancellationToken.None is used so that a cancelled caller token can't stop the
                // rollback itself.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }

            throw;
        }
    }

    /// <summary>
    /// Builds a current order state from the cached, signed floor bundle for this principal scope.
    /// It returns null when the stores are missing, when the bundle or its key doesn't match, when
    /// verification fails, or when the order can't be found without ambiguity.
    /// </summary>
    private async Task<HybridEdgeCurrentOrderStateV1?>
        ReadVerifiedCachedCloudOriginFloorBaseAsync(
            int businessId,
            string orderStableSyncId,
            HybridEdgeOperationalReadPrincipalCacheScopeV1 scope,
            CancellationToken cancellationToken)
    {
        using var timing = new HybridEdgeLocalOperationTiming(
            "orders.cloud-origin-floor");
        // Runs before the store checks, so a null scope throws even when no cache is configured.
        ArgumentNullException.ThrowIfNull(scope);

        if (_cacheStore is null || _bundleVerifier is null)
        {
            return null;
        }

        try
        {
            // The lookup key is not tied to a branch. It uses the caller's user scope hash, role
            // version and device id.
            var artifact = await _cacheStore.TryGetForCanonicalReconciliationAsync(
                new LocalNodeEdgeBundleCacheKey(
                    "pos-floor-v3",
                    businessId,
                    branchId: null,
                    userScopeSha256: scope.UserScopeSha256,
                    roleVersion: scope.RoleVersion,
                    deviceId: scope.DeviceId),
                cancellationToken).ConfigureAwait(false);
            timing.Mark("load");
            // The stored artifact's key must repeat the requested bundle type, business, scope
            // hash and role version, and must have no branch. The device id is only required to be
            // present.
            if (artifact?.ContractVersion != 1
                || !string.Equals(
                    artifact.Key.BundleType,
                    "pos-floor-v3",
                    StringComparison.Ordinal)
                || artifact.Key.BusinessId != businessId
                || artifact.Key.BranchId.HasValue
                || !string.Equals(
                    artifact.Key.UserScopeSha256,
                    scope.UserScopeSha256,
                    StringComparison.Ordinal)
                || artifact.Key.RoleVersion != scope.RoleVersion
                || artifact.Key.DeviceId is null)
            {
                return null;
            }

            // The bundle counts as fresh for 60 seconds and may be used stale for up to 24 hours.
            var verification = _bundleVerifier.Verify(
                artifact.ResponseBody,
                new HybridEdgeBundleVerificationContext(
                    "pos-floor-v3",
                    businessId,
                    BranchId: null,
                    UserScopeSha256: scope.UserScopeSha256,
                    RoleVersion: scope.RoleVersion,
                    MaximumFreshLifetime: TimeSpan.FromSeconds(60),
                    MaximumStaleLifetime: TimeSpan.FromHours(24)));
            timing.Mark("verify");
            // Besides a valid signature, the envelope's snapshot version and payload hash must
            // equal the ones stored with the artifact.
            if (!verification.IsValid
                || verification.Envelope is not { } envelope
                || envelope.Manifest.ContractVersion != 1
                || !string.Equals(
                    envelope.Manifest.SnapshotVersion,
                    artifact.SnapshotVersion,
                    StringComparison.Ordinal)
                || !FixedSha(envelope.PayloadSha256, artifact.PayloadSha256))
            {
                return null;
            }

            // Starts as an empty array, so the finally block can zero it safely even when decoding
            // throws.
            var payloadBytes = Array.Empty<byte>();
            try
            {
                payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
                var payload = PosFloorPayloadV3Validator.ParseAndValidate(
                    payloadBytes,
                    businessId,
                    scope.UserScopeSha256,
                    scope.RoleVersion);
                // Only an order-details section in the Available state that carries data is
                // usable. Any other state returns null.
                if (payload.OrderDetails is not
                    {
                        State: PosBundleSectionStateV1.Available,
                        Data: { } orderDetails
                    })
                {
                    return null;
                }

                // Two matches are enough to detect a duplicate, so no more are read.
                var localOrders = orderDetails.OpenOrders
                    .Where(candidate => string.Equals(
                        candidate.SyncId,
                        orderStableSyncId,
                        StringComparison.Ordinal))
                    .Take(2)
                    .ToArray();
                var targetedOrder = orderDetails.TargetedOrder;
                var cloudOrder = targetedOrder is not null
                    && string.Equals(
                        targetedOrder.SyncId,
                        orderStableSyncId,
                        StringComparison.Ordinal)
                    ? targetedOrder
                    : null;
                // Ambiguous results give no base. Two open orders with the same sync id, or one
                // open order plus a matching targeted order, both return null.
                if (localOrders.Length > 1
                    || (localOrders.Length > 0 && cloudOrder is not null))
                {
                    return null;
                }

                // An open order is preferred; otherwise the targeted order is used, which may be
                // null.
                var order = localOrders.Length == 1
                    ? localOrders[0]
                    : cloudOrder;
                var targetedOrderRead = orderDetails.TargetedOrderRead;
                // The targeted read must name this order, have a positive expected version, and
                // expect at least the order's version. With order version 5, an expected version
                // of 4 fails.
                var targetedOrderReadMatches = targetedOrderRead is not null
                    && string.Equals(
                        targetedOrderRead.OrderStableSyncId,
                        orderStableSyncId,
                        StringComparison.Ordinal)
                    && targetedOrderRead.ExpectedOrderVersion > 0
                    && order is not null
                    && targetedOrderRead.ExpectedOrderVersion >= order.Version;
                // The targeted-read check applies only when the order came from the targeted slot.
                // Open orders skip it.
                if (order is null
                    || (cloudOrder is not null && !targetedOrderReadMatches)
                    || order.Version <= 0)
                {
                    return null;
                }

                PosOpenOrderSnapshot snapshot;
                try
                {
                    // A mapping failure means there is no base, not an error, so that exception
                    // becomes null.
                    snapshot = PosFloorOpenOrderSnapshotMapper.MapTrustedOrder(
                        order,
                        envelope.PayloadSha256);
                }
                catch (PosFloorOpenOrderSnapshotMappingException)
                {
                    return null;
                }

                // The mapped snapshot must still carry the requested sync id and the same version
                // as the source order.
                if (!string.Equals(
                        snapshot.OrderStableSyncId,
                        orderStableSyncId,
                        StringComparison.Ordinal)
                    || snapshot.Version != order.Version)
                {
                    return null;
                }

                var customerFinancialBase =
                    TryCreateVerifiedCurrentOrderCustomerFinancialBase(
                        snapshot,
                        order,
                        payload.CustomerContacts);
                // A predecessor is attached only if one was verified for this order and IsExactFor
                // accepts this snapshot; otherwise it is null.
                var predecessor = (await ReadVerifiedCurrentPaymentPredecessorsAsync(
                        businessId,
                        scope.UserScopeSha256,
                        scope.RoleVersion,
                        scope.DeviceId,
                        [orderStableSyncId],
                        cancellationToken)
                    .ConfigureAwait(false))
                    .TryGetValue(
                        orderStableSyncId,
                        out var verifiedPredecessor)
                    && verifiedPredecessor.IsExactFor(snapshot)
                        ? verifiedPredecessor
                        : null;

                // Marks the order as a courier collection only for the Delivery type with a
                // positive amount due, so a delivery with AmountDue 0 is not one. Refund history
                // counts as unsupported payment history.
                return new HybridEdgeCurrentOrderStateV1(
                    snapshot,
                    RevenueCenterStableSyncId: null,
                    HasCustomerOrOpenAccountLedgerHistory: false,
                    IsCourierCollection: string.Equals(
                            snapshot.OrderType,
                            "Delivery",
                            StringComparison.Ordinal)
                        && snapshot.AmountDue > 0m,
                    HasUnsupportedPaymentHistory: snapshot.HasRefundHistory,
                    IsLocallyCreated: false,
                    HasActiveLocalOverlay: false,
                    CanonicalNotes: order.Notes,
                    HasCanonicalNotes: true,
                    CustomerFinancialBase: customerFinancialBase,
                    ItemReturns: HybridEdgeCurrentOrderItemReturnsV1.TryCreateVerifiedFloor(
                        snapshot,
                        order),
                    HasQualifiedItemReturnCollection: false,
                    HasItemReturnCollectionDisqualifier: false,
                    OperationalPredecessor: predecessor);
            }
            finally
            {
                // Clears the decoded payload on every path, including returns and exceptions.
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or InvalidDataException
                or JsonException
                or IOException
                or CryptographicException
                or SqliteException
                or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps requested order sync ids to verified payment predecessors read from the cached
    /// "pos-payment-open-orders-v1" bundle. Ids with no exact predecessor are simply absent from
    /// the result.
    /// </summary>
    private async Task<ImmutableDictionary<
        string,
        HybridEdgeCurrentOrderOperationalPredecessorV1>>
        ReadVerifiedCurrentPaymentPredecessorsAsync(
            int businessId,
            string? userScopeSha256,
            int roleVersion,
            string deviceId,
            IEnumerable<string> orderStableSyncIds,
            CancellationToken cancellationToken)
    {
        using var timing = new HybridEdgeLocalOperationTiming(
            "orders.payment-predecessors");
        ArgumentNullException.ThrowIfNull(orderStableSyncIds);
        // An empty ordinal-keyed dictionary is returned on every early exit and on caught
        // failures.
        var empty = ImmutableDictionary<
            string,
            HybridEdgeCurrentOrderOperationalPredecessorV1>.Empty
            .WithComparers(StringComparer.Ordinal);
        // A non-positive business or role version, or a blank scope hash or device id, gives no
        // predecessors instead of an error.
        if (_cacheStore is null
            || _bundleVerifier is null
            || businessId <= 0
            || roleVersion <= 0
            || string.IsNullOrWhiteSpace(userScopeSha256)
            || string.IsNullOrWhiteSpace(deviceId))
        {
            return empty;
        }

        // Blank ids are dropped and duplicates collapse, so ["a", "a", " "] becomes {"a"}.
        var requestedOrderIds = orderStableSyncIds
            .Where(static orderStableSyncId => !string.IsNullOrWhiteSpace(
                orderStableSyncId))
            .Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        if (requestedOrderIds.Count == 0)
        {
            return empty;
        }

        try
        {
            // Same key shape as the floor lookup, but for the payment open-orders bundle type.
            var artifact = await _cacheStore.TryGetForCanonicalReconciliationAsync(
                new LocalNodeEdgeBundleCacheKey(
                    "pos-payment-open-orders-v1",
                    businessId,
                    branchId: null,
                    userScopeSha256: userScopeSha256!,
                    roleVersion: roleVersion,
                    deviceId: deviceId),
                cancellationToken).ConfigureAwait(false);
            timing.Mark("load");
            // Applies the same key and contract checks as the floor reader, with the payment
            // bundle type.
            if (artifact?.ContractVersion != 1
                || !string.Equals(
                    artifact.Key.BundleType,
                    "pos-payment-open-orders-v1",
                    StringComparison.Ordinal)
                || artifact.Key.BusinessId != businessId
                || artifact.Key.BranchId.HasValue
                || !string.Equals(
                    artifact.Key.UserScopeSha256,
                    userScopeSha256,
                    StringComparison.Ordinal)
                || artifact.Key.RoleVersion != roleVersion
                || artifact.Key.DeviceId is null)
            {
                return empty;
            }

            // Same 60-second fresh and 24-hour stale limits as the floor bundle.
            var verification = _bundleVerifier.Verify(
                artifact.ResponseBody,
                new HybridEdgeBundleVerificationContext(
                    "pos-payment-open-orders-v1",
                    businessId,
                    BranchId: null,
                    UserScopeSha256: userScopeSha256!,
                    RoleVersion: roleVersion,
                    MaximumFreshLifetime: TimeSpan.FromSeconds(60),
                    MaximumStaleLifetime: TimeSpan.FromHours(24)));
            timing.Mark("verify");
            // The envelope must match the artifact's snapshot version and payload hash.
            if (!verification.IsValid
                || verification.Envelope is not { } envelope
                || envelope.Manifest.ContractVersion != 1
                || !string.Equals(
                    envelope.Manifest.SnapshotVersion,
                    artifact.SnapshotVersion,
                    StringComparison.Ordinal)
                || !FixedSha(envelope.PayloadSha256, artifact.PayloadSha256))
            {
                return empty;
            }

            var payloadBytes = Array.Empty<byte>();
            try
            {
                payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
                var payload = PosPaymentOpenOrdersPayloadV1Validator.ParseAndValidate(
                    payloadBytes,
                    businessId,
                    userScopeSha256!,
                    roleVersion);
                var predecessors = ImmutableDictionary.CreateBuilder<
                    string,
                    HybridEdgeCurrentOrderOperationalPredecessorV1>(StringComparer.Ordinal);
                // Only requested ids are grouped, so unrequested orders are never checked.
                foreach (var group in payload.OpenOrders
                    .Where(order => requestedOrderIds.Contains(order.SyncId))
                    .GroupBy(order => order.SyncId, StringComparer.Ordinal))
                {
                    // A sync id that appears more than once is skipped, so one ambiguous order
                    // can't yield a predecessor.
                    var orders = group.Take(2).ToArray();
                    if (orders.Length != 1)
                    {
                        continue;
                    }

                    var order = orders[0];
                    var receipt = order.PredecessorReceipt;
                    // The receipt must point at this order at its current version. Order version 5
                    // with a receipt resulting in version 4 is skipped.
                    if (!string.Equals(receipt.AggregateId, order.SyncId, StringComparison.Ordinal)
                        || receipt.ResultingAggregateVersion != order.Version)
                    {
                        continue;
                    }

                    var predecessor = new HybridEdgeCurrentOrderOperationalPredecessorV1(
                        receipt.OperationId,
                        receipt.ReceiptId,
                        receipt.ResultSha256,
                        receipt.AggregateId,
                        receipt.ResultingAggregateVersion);
                    // Grouping has already made each sync id unique, and TryAdd keeps the first
                    // entry if a key repeats.
                    if (predecessor.IsExactFor(order.SyncId, order.Version))
                    {
                        predecessors.TryAdd(order.SyncId, predecessor);
                    }
                }

                return predecessors.ToImmutable();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or InvalidDataException
                or JsonException
                or IOException
                or CryptographicException
                or SqliteException
                or InvalidOperationException)
        {
            return empty;
        }
    }
}
