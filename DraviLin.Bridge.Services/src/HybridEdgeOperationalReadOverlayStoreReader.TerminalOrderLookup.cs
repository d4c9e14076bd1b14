using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads clearly isolated durable Floor evidence from the canonical tenant/node store.
/// </summary>
internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    public async Task<string?> ReadExactTerminalOrderStableSyncIdByCanonicalIdAsync(
        int businessId,
        string nodeId,
        int canonicalOrderId,
        CancellationToken cancellationToken)
    {
        // A missing database or discount store, or a non-positive canonical id, yields no route
        // rather than an error.
        if (_database is null || _discounts is null || canonicalOrderId <= 0) return null;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // One deferred transaction holds every read in this method, so all bindings are checked
        // against the same store state. It is committed even though nothing is written.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var boundHeads = await _store.ReadRetainedCanonicalHeadAggregateIdsForCanonicalOrderIdsInTransactionAsync(
                    connection, transaction, businessId, nodeId, ImmutableHashSet.Create(canonicalOrderId),
                    cancellationToken).ConfigureAwait(false);
            if (boundHeads.Count > 0)
            {
                var attachedMatches = new HashSet<string>(StringComparer.Ordinal);
                foreach (var bound in boundHeads)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var chain = await _store.ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                            connection, transaction, businessId, nodeId, bound.Key, cancellationToken)
                        .ConfigureAwait(false);
                    if (chain is null)
                    {
                        continue;
                    }
                    // The bound canonical id alone is not proof that a retained head currently
                    // projects that evidence.  A heterogeneous order-derived or delivery-lifecycle
                    // predecessor could otherwise make an unrelated validated head appear
                    // authoritative here.  Accept a retained head only from the projection
                    // originally used to bind it:
                    //
                    // * order.created is the only identity that may be recovered from the current
                    //   local aggregate projection.  Its canonical id must still be present in the
                    //   exact projection whose value remains bound.
                    // * all other current heads must prove the same floor-protected cloud route for
                    //   exactly the bound canonical id.  This covers Bridge/local seed, prior attached
                    //   cloud floors, order.updated items/header, item.added, and payment.reversed
                    //   after disconnected local mutations while preserving without knowingly
                    //   inheriting a foreign/local create id.
                    int? currentCanonicalOrderId;
                    if (HasLocalOrderCreateHead(chain))
                    {
                        var currentCreate = await _store.ReadVerifiedOrderCreateCanonicalIdsInTransactionAsync(
                                connection, transaction, businessId, nodeId, chain, cancellationToken)
                            .ConfigureAwait(false);
                        if (currentCreate.TryGetValue(bound.Key, out var currentCreateCanonicalId))
                        {
                            // A retained head bound to one canonical id whose current create
                            // projection yields a different id is contradictory local state. It
                            // aborts the read rather than being treated as a non-match.
                            if (currentCreateCanonicalId != bound.Value)
                            {
                                throw InvalidCurrentLocalOverlay();
                            }
                            currentCanonicalOrderId = currentCreateCanonicalId;
                        }
                        else
                        {
                            // A create head that no longer yields this aggregate's id gives no
                            // route. The head is skipped, not failed.
                            currentCanonicalOrderId = null;
                        }
                    }
                    else
                    {
                        currentCanonicalOrderId = await ReadVerifiedExactCloudCanonicalOrderIdAsync(
                                connection, transaction, businessId, nodeId, bound.Key, chain, bound.Value,
                                cancellationToken).ConfigureAwait(false);
                    }
                    if (currentCanonicalOrderId == canonicalOrderId)
                    {
                        attachedMatches.Add(bound.Key);
                    }
                }
                // Canonical ids are unique authoritative order identities.  Multiple exact-version
                // local projections claiming the same id would make a client receipt route
                // ambiguous, so fail closed instead of selecting an arbitrary stable id.
                if (attachedMatches.Count > 1) throw new InvalidDataException("The numeric terminal receipt route is ambiguous.");
                // The attached-head pass returns only on a single match. With zero matches it
                // falls through to the retained-candidate scan inside the same transaction.
                if (attachedMatches.Count == 1)
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return attachedMatches.Single();
                }
            }

            var candidates = await _store.ReadRetainedOrderCreateCanonicalCandidatesInTransactionAsync(
                    connection, transaction, businessId, nodeId, cancellationToken, null, 1024)
                .ConfigureAwait(false);
            var rootsWithoutNumericRoute = new HashSet<string>(StringComparer.Ordinal);
            var canonicalOrderIds = await _store.ReadVerifiedOrderCreateCanonicalIdsInTransactionAsync(
                    connection, transaction, businessId, nodeId, candidates, cancellationToken,
                    rootsWithoutNumericRoute)
                .ConfigureAwait(false);
            // Every retained candidate must land in exactly one of the two outputs: a numeric id
            // or a root without a numeric route. A shortfall means some candidate was neither
            // bound nor explicitly excluded, so the read stops instead of silently skipping it.
            if (canonicalOrderIds.Count + rootsWithoutNumericRoute.Count != candidates.Count)
            {
                throw new InvalidDataException("The retained order-create candidate binding is incomplete.");
            }
            var matches = canonicalOrderIds
                .Where(binding => binding.Value == canonicalOrderId)
                .Select(binding => binding.Key)
                .ToHashSet(StringComparer.Ordinal);

            // A terminal acked delivery command response may be the only transport ownership
            // evidence after a cache rebuild.  It is admitted only after floor extraction,
            // transport FK/payload/head identity validation and an exact canonical-id match.
            if (matches.Count == 1)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return matches.Single();
            }

            var retainedAckedOrderAggregateIds = await _store.ReadRetainedAckedOrderAggregateIdsInTransactionAsync(
                    connection, transaction, businessId, nodeId, cancellationToken, 1024)
                .ConfigureAwait(false);
            var deliveryAggregateIds = await _store.ReadRetainedTerminalDeliveryAggregateIdsInTransactionAsync(
                    connection, transaction, businessId, nodeId, cancellationToken, 1024)
                .ConfigureAwait(false);
            // Aggregates already resolved through the create binding, including roots known to
            // have no numeric route, are excluded. This way one aggregate is never counted twice
            // through the delivery path.
            foreach (var aggregateId in deliveryAggregateIds.Where(h =>
                         !canonicalOrderIds.ContainsKey(h) && !rootsWithoutNumericRoute.Contains(h)))
            {
                var chain = await _store.ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                        connection, transaction, businessId, nodeId, aggregateId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The retained delivery route candidate is incomplete.");
                // A generic delivery assignment is only a delegation change.  A transport-terminal
                // operational.admitted delivery-order-created entry is the local receipt proof:
                // its canonical response supplies the id by which that delivery identity attached
                // to its parent order.  Parent order.created/placed mirrors are not sufficient and
                // are never accepted alone.
                foreach (var delivery in chain.Where(entry =>
                             entry.CommandType == "delivery.lifecycle" &&
                             entry.TransportState == "acked" &&
                             entry.PreviousAggregateVersion > 0 &&
                             entry.PreviousAggregateVersion < long.MaxValue &&
                             entry.ResultingAggregateVersion == entry.PreviousAggregateVersion + 1))
                {
                    // The entry filter above only admits acked delivery.lifecycle steps that
                    // advance the version by exactly one. It requires PreviousAggregateVersion
                    // below long.MaxValue, so the +1 comparison cannot overflow.
                    var acked = await _store.ReadExactCurrentTerminalAckedProtectedCommandInTransactionAsync(
                            connection, transaction, delivery, cancellationToken).ConfigureAwait(false);
                    if (HybridEdgeCommandResultStatusV1.HasCanonicalEffect(acked.Response) &&
                        RequireExactTerminalDeliveryCanonicalOrderId(
                            acked.Response, acked.Command, delivery, businessId, nodeId, aggregateId) ==
                        canonicalOrderId)
                    {
                        matches.Add(aggregateId);
                    }
                }
            }
            // Ordinary accepted order.updated/item/payment mutations are also retained acked
            // cancellation heads, but their response order id is a post-command result rather than
            // a creation receipt.  Bridge previously bootstrapped the stable id from the validated
            // pre-command order; seed only that exact numeric self-result after validating the
            // authoritative retained create and the exact pre-command order.version.  This does
            // not invent ownership when no retained create/update predecessor is present.
            var deliveryAggregateIdSet = deliveryAggregateIds.ToHashSet(StringComparer.Ordinal);
            // Delivery aggregates are excluded here as well, so each retained aggregate is tested
            // through at most one fallback path. Ordinal ordering keeps the probe order
            // independent of store enumeration order.
            foreach (var aggregateId in retainedAckedOrderAggregateIds.Where(s =>
                         !canonicalOrderIds.ContainsKey(s) && !rootsWithoutNumericRoute.Contains(s) && !deliveryAggregateIdSet.Contains(s)).OrderBy(y => y, StringComparer.Ordinal))
            {
                var chain = await _store.ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                        connection, transaction, businessId, nodeId, aggregateId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The retained numeric route candidate is incomplete.");
                // An ordinary mutable eleven-digit stable id is not, by itself, evidence of a
                // numeric Edge order id.  A current order.created/placed head is authoritative only
                // after its exact typed payload and transport owner establish the contiguous FK and
                // parse the same canonical self-result.  Delivery/campaign/customer created mirrors
                // also retain order-created state and must not be admitted.  Do not bootstrap from a
                // predecessor once that immutable root has advanced.
                if (!HasLocalOrderCreateHead(chain))
                {
                    var currentNumericRoute = await ReadVerifiedExactCloudCanonicalOrderIdAsync(
                            connection, transaction, businessId, nodeId, aggregateId, chain,
                            canonicalOrderId, cancellationToken)
                        .ConfigureAwait(false);
                    if (currentNumericRoute == canonicalOrderId)
                    {
                        matches.Add(aggregateId);
                    }
                }
            }
            // Matches from the create, delivery and acked-mutation paths are pooled. More than one
            // distinct stable id fails the read, and none returns null after commit.
            if (matches.Count > 1) throw new InvalidDataException("The numeric terminal receipt route is ambiguous.");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return matches.Count == 1 ? matches.Single() : null;
        }
        catch
        {
            // Rollback uses CancellationToken.None so it still runs when the failure was itself a
            // cancellation. The original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<HybridEdgeTrustedReceiptPrefixOverlayReadV1?> ReadExactReceiptPrintOrderOverlaySetAsync(
        int businessId, string nodeId, string orderStableSyncId, long targetAggregateVersion,
        CancellationToken cancellationToken)
    {
        if (_database is null || _discounts is null) return null;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        var committed = false;
        try
        {
            var aggregateEntries = await _store.ReadExactReceiptPrintLocalOrderPrefixInTransactionAsync(
                    connection, transaction, businessId, nodeId, orderStableSyncId,
                    targetAggregateVersion, cancellationToken)
                .ConfigureAwait(false);
            // No prefix at the requested version is a normal miss. It returns null without error.
            if (aggregateEntries is null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }

            // The prefix must hold exactly one create step of the snapshot payload kind going from
            // version 0 to 1. None or several stop the print.
            var createEntries = aggregateEntries.Where(IsExactReceiptPrintOrderCreated).ToArray();
            if (createEntries.Length != 1)
            {
                throw new InvalidDataException("The exact receipt prefix does not contain one local order create head.");
            }
            var orderCreated = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                    connection, transaction, createEntries[0], cancellationToken)
                .ConfigureAwait(false);
            var orderCreatedCommand = ToTrustedReceiptPrefixCommandBinding(orderCreated);
            var paymentCommandsBuilder = ImmutableDictionary
                .CreateBuilder<string, HybridEdgeTrustedReceiptPrefixCommandBindingV1>(StringComparer.Ordinal);
            foreach (var entry in aggregateEntries.Where(IsExactReceiptPrintPaymentTransition))
            {
                var command = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                        connection, transaction, entry, cancellationToken)
                    .ConfigureAwait(false);
                // Payment commands are keyed by operation id. A repeated id would make the payment
                // set ambiguous, so it fails instead of overwriting.
                if (paymentCommandsBuilder.ContainsKey(entry.OperationId))
                {
                    throw new InvalidDataException("The exact receipt prefix contains a duplicate payment source.");
                }
                paymentCommandsBuilder.Add(entry.OperationId, ToTrustedReceiptPrefixCommandBinding(command));
            }

            var discountEntries = await _discounts.ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
                    connection, transaction, businessId, nodeId, orderStableSyncId,
                    targetAggregateVersion, cancellationToken)
                .ConfigureAwait(false);
            var discountBindingsBuilder = ImmutableDictionary
                .CreateBuilder<string, HybridEdgeTrustedReceiptPrefixDiscountBindingV1>(StringComparer.Ordinal);
            if (discountEntries is not null)
            {
                foreach (var entry in discountEntries)
                {
                    var artifact = await _discounts.ReadExactReceiptPrintPriorArtifactInTransactionAsync(
                            connection, transaction, entry, cancellationToken)
                        .ConfigureAwait(false);
                    // Discount bindings follow the same rule: one binding per operation id, and a
                    // repeat fails the read.
                    if (discountBindingsBuilder.ContainsKey(entry.Payload.OperationId))
                    {
                        throw new InvalidDataException("The exact receipt prefix contains a duplicate discount source.");
                    }
                    discountBindingsBuilder.Add(entry.Payload.OperationId, ToTrustedReceiptPrefixDiscountBinding(artifact));
                }
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            committed = true;
            var overlays = new HybridEdgeOfflineReadOverlaySetV1(
                aggregateEntries,
                discountEntries,
                ImmutableDictionary<string, int>.Empty.WithComparers(StringComparer.Ordinal));
            // A null discount projection still commits, but returns no overlay. The receipt is
            // never printed from order and payment steps alone.
            return discountEntries is null
                ? null
                : new HybridEdgeTrustedReceiptPrefixOverlayReadV1(
                    overlays,
                    orderCreatedCommand,
                    paymentCommandsBuilder.ToImmutable(),
                    discountBindingsBuilder.ToImmutable());
        }
        catch when (!committed)
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Only the first step of an aggregate, from version 0 to 1, with the open-order snapshot
    /// payload, counts as the receipt's create head.
    /// </summary>
    private static bool IsExactReceiptPrintOrderCreated(HybridEdgeAggregateOverlayEntryV2 entry)
        => entry.CommandType == "order.created" &&
           entry.PayloadKind == "pos-open-order-snapshot-v1" &&
           entry.PreviousAggregateVersion == 0 &&
           entry.ResultingAggregateVersion == 1;

    private static HybridEdgeTrustedReceiptPrefixCommandBindingV1 ToTrustedReceiptPrefixCommandBinding(
        HybridEdgeTypedPosCommandV2 command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The binding carries the command's canonical SHA-256. A later check can then compare the
        // exact command content, not just its identifiers.
        return new HybridEdgeTrustedReceiptPrefixCommandBindingV1(
            command.OperationId,
            command.BusinessId,
            command.BranchId,
            command.NodeId,
            command.AggregateType,
            command.AggregateId,
            command.CommandType,
            command.ExpectedAggregateVersion,
            command.ComputeCanonicalSha256(),
            command.CreatedAtUtc);
    }

    private static HybridEdgeTrustedReceiptPrefixDiscountBindingV1 ToTrustedReceiptPrefixDiscountBinding(
        HybridEdgePosOrderDiscountPriorArtifactV2 artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        return new HybridEdgeTrustedReceiptPrefixDiscountBindingV1(
            artifact.Overlay.OperationId,
            artifact.ReceiptId,
            artifact.LocalSequence,
            artifact.TransportState,
            artifact.OverlayState,
            artifact.Command.BusinessId,
            artifact.Command.NodeId,
            artifact.Overlay.OrderStableSyncId,
            artifact.Command.CommandType,
            artifact.Overlay.PreviousOrderVersion,
            artifact.Overlay.ResultingOrderVersion,
            artifact.TransportCommandSha256,
            artifact.KernelResultSha256);
    }

    /// <summary>
    /// These are the only payment transitions bound for the receipt. Other step types in the prefix
    /// stay in the overlay but get no payment binding.
    /// </summary>
    private static bool IsExactReceiptPrintPaymentTransition(HybridEdgeAggregateOverlayEntryV2 entry)
        => entry.CommandType is "payment.manual-created" or "payment.cash-created" or "payment.reversed";

    internal async Task<(
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> AggregateEntries,
            IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> DiscountEntries)?>
        ReadOwnOrderStepsAboveAsync(int businessId, string nodeId, string orderStableSyncId,
            long aboveVersion, long targetVersion, CancellationToken cancellationToken)
    {
        // A null result covers an unavailable store and also an empty or inverted range.
        // aboveVersion must be at least 1 and below targetVersion.
        if (_database is null || _discounts is null || aboveVersion <= 0 || targetVersion <= aboveVersion) return null;
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var aggregatePrefix = await _store.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
                connection, transaction, businessId, nodeId, orderStableSyncId,
                targetVersion, aboveVersion, cancellationToken).ConfigureAwait(false);
            // A missing aggregate prefix or discount projection becomes an empty list. The caller
            // then receives an empty step set rather than null.
            var v2Chain = aggregatePrefix ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
            var v3Chain = await _discounts.ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
                connection, transaction, businessId, nodeId, orderStableSyncId, targetVersion, cancellationToken)
                .ConfigureAwait(false) ?? Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>();
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Both chains are cut to steps whose resulting version lies above aboveVersion. For
            // example, with aboveVersion 4 and target 7, the steps producing 5, 6 and 7 are
            // returned.
            return (v2Chain.Where(entry => entry.ResultingAggregateVersion > aboveVersion).ToArray(),
                    v3Chain.Where(entry => entry.Payload.ResultingOrderVersion > aboveVersion).ToArray());
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    // Floor's campaign/discount previous version is not a command-history predecessor.  Bridge
    // increments the same cloud order aggregate by one for an applied command and may later append
    // proven linear v2/v3 durable work.  Prove only a complete contiguous connector before skipping
    // the read-model version check; never infer a version delta from an artifact and never admit an
    // unrelated order, connector gap, request-only write or unsplit multi-step mutation.
    private static bool HasEarlierProtectedFinancialFloorPrefix(
        CurrentProtectedFloorSource source,
        long floorVersion,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries)
    {
        // Only campaign and discount sources qualify, and the floor must sit strictly below the
        // source's previous order version. An equal floor would leave no connector to prove, so it
        // returns false here rather than reading as an empty, trivially complete chain. Any entry
        // for another business, node, aggregate type or order rejects the whole prefix; such
        // entries are not filtered out.
        if (source.CommandType is not ("order.campaign-applied" or "order.campaign-reversed" or "order.discount-applied" or "order.discount-reversed") ||
            floorVersion <= 0 || floorVersion >= source.PreviousOrderVersion ||
            aggregateEntries.Any(entry => entry.BusinessId != source.Command.BusinessId ||
                entry.NodeId != source.Command.NodeId || entry.AggregateType != "order" ||
                entry.AggregateId != source.Command.AggregateId) ||
            discountEntries.Any(entry => entry.BusinessId != source.Command.BusinessId ||
                entry.NodeId != source.Command.NodeId ||
                entry.Payload.OrderStableSyncId != source.Command.AggregateId))
        {
            return false;
        }

        // v2 aggregate steps and v3 discount steps are merged into one history. Only steps landing
        // in (floorVersion, PreviousOrderVersion] count. They are ordered by local sequence, with
        // ties broken by ordinal operation id so the walk is deterministic.
        var steps = aggregateEntries.Select(entry => (
                entry.LocalSequence, entry.OperationId, entry.PreviousAggregateVersion, entry.ResultingAggregateVersion))
            .Concat(discountEntries.Select(entry => (
                LocalSequence: entry.LocalSequence, OperationId: entry.Payload.OperationId,
                PreviousAggregateVersion: entry.Payload.PreviousOrderVersion,
                ResultingAggregateVersion: entry.Payload.ResultingOrderVersion)))
            .Where(step => step.ResultingAggregateVersion > floorVersion &&
                step.ResultingAggregateVersion <= source.PreviousOrderVersion)
            .OrderBy(step => step.LocalSequence)
            .ThenBy(step => step.OperationId, StringComparer.Ordinal);
        var expectedVersion = floorVersion;
        // Starting at zero means a first step with a local sequence of zero or below fails the
        // strictly-increasing check.
        var expectedSequence = 0L;
        var seenOperationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var step in steps)
        {
            // Each step must advance the version by exactly one from the previous step. Its local
            // sequence must be strictly above the previous step and strictly below the source
            // command's. Its operation id must not repeat. Any gap, jump, reorder or duplicate
            // rejects the prefix.
            if (step.PreviousAggregateVersion != expectedVersion ||
                step.ResultingAggregateVersion != expectedVersion + 1 ||
                step.LocalSequence <= expectedSequence ||
                step.LocalSequence >= source.LocalSequence ||
                !seenOperationIds.Add(step.OperationId))
            {
                return false;
            }
            expectedVersion = step.ResultingAggregateVersion;
            expectedSequence = step.LocalSequence;
        }

        // The chain must end exactly at the source's previous version. For example, with floor 3
        // and previous version 6, only steps 3→4, 4→5 and 5→6 in rising sequence pass. A missing
        // 4→5 leaves expectedVersion at 4 and returns false.
        return expectedVersion == source.PreviousOrderVersion;
    }
}
