/*
 * Folds a signed base order state with this node's own bounded local rows (aggregate overlay
 * entries, discount overlays and own local payment transitions) into one validated current order
 * state at an exact target version. Compose merges the rows, sorts them by local sequence and then
 * by operation id, checks their identity and version chain, and applies them in order through
 * per-payload Apply methods. After each step it re-derives item-return tracking and rechecks the
 * state's invariants. Every Apply method binds its payload to the entry and returns a new record
 * through `with`. Any mismatch raises InvalidDataException.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Deterministically folds the immutable trusted snapshot with this disposable
/// edge node's own bounded local transition facts, without mutating either side.
/// </summary>
internal static class HybridEdgeCurrentOrderComposerV1
{
    /// <summary>
    /// Upper bound shared by three checks: the combined count of aggregate, discount and
    /// own-payment rows in Compose, the number of reversal allocation evidence entries, and the
    /// number of items an order may hold in ValidateState.
    /// </summary>
    private const int MaximumEvents = 4096;

    /// <summary>
    /// Recomputes the normalized order digest that results from replaying only payment and refund
    /// rows over the signed root, returning false instead of throwing when the rows cannot be
    /// folded. No discounts, own payments or reversal allocation evidence take part, so a
    /// payment.reversed row rolls back aggregate amounts only.
    /// </summary>
    internal static bool TryVerifyFloorOmissionFinancialContinuity(
        HybridEdgeCurrentOrderStateV1? signedRoot,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        out string normalizedOrderSha256)
    {
        // Cleared first so that every false return leaves the out value empty, whichever check
        // rejects the input.
        normalizedOrderSha256 = string.Empty;
        // One row that is not one of the five financial command and payload pairs rejects the
        // whole set before any folding. An empty list passes this check, and Compose then succeeds
        // only if the signed root is already at targetVersion; for example root 5 and target 5
        // yields the root's own digest.
        if (signedRoot is null
            || aggregateEntries is null
            || aggregateEntries.Any(entry => !IsFloorOmissionFinancialEntry(entry)))
        {
            return false;
        }

        try
        {
            // Discount rows are passed as an empty array, and the optional parameters keep their
            // defaults: no own payments, and an empty ordinal evidence dictionary.
            HybridEdgeCurrentOrderStateV1 composed = Compose(
                signedRoot,
                aggregateEntries,
                Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>(),
                businessId,
                nodeId,
                orderStableSyncId,
                targetVersion);
            // The digest is taken from the composed order, not from its stored SnapshotHash, so
            // rows that leave that hash unchanged still affect the result.
            normalizedOrderSha256 = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(composed.Order);
            return true;
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException is turned into false; other exception types raised while
            // composing propagate to the caller.
            normalizedOrderSha256 = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Builds the current order state for one order and one node by replaying its rows on top of
    /// signedBase and requires the result to land exactly on targetVersion. A null base is allowed
    /// only when the first applied row is the order.created genesis snapshot. Own payments are
    /// applied only when crossCheckedAgainstHead permits or when no unconfirmed row sits at or
    /// below the base version (see SelectOwnPaymentEvents).
    /// </summary>
    internal static HybridEdgeCurrentOrderStateV1 Compose(
        HybridEdgeCurrentOrderStateV1? signedBase,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetVersion,
        bool allowCanonicalizedDiscountEntries = false,
        IReadOnlyDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1>?
            reversalItemAllocationEvidence = null,
        IReadOnlyList<HybridEdgeOwnLocalCurrentPaymentTransitionV1>? ownPayments = null,
        bool ownPaymentsCrossCheckedAgainstHead = false)
    {
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        ArgumentNullException.ThrowIfNull(discountEntries);
        // A null list of own payments is treated as empty, so the count check and the merge below
        // never see null.
        ownPayments ??= Array.Empty<HybridEdgeOwnLocalCurrentPaymentTransitionV1>();
        // Input preconditions. The id must be a canonical lowercase GUID, the node id must be 1 to
        // 128 trimmed characters without control characters, and both numbers must be positive.
        // The limit is checked on the combined count: 4000 aggregate rows plus 90 discount rows
        // plus 7 own payments gives 4097, which exceeds 4096 and throws.
        if (businessId <= 0
            || !CanonicalId(orderStableSyncId)
            || !Bounded(nodeId, 128)
            || targetVersion <= 0
            || aggregateEntries.Count + discountEntries.Count + ownPayments.Count > MaximumEvents)
        {
            throw Invalid();
        }

        // Missing evidence becomes an empty ordinal dictionary, so lookups in ApplyPaymentReversal
        // need no null handling.
        reversalItemAllocationEvidence ??= ImmutableDictionary.Create<string, HybridEdgePaymentReversalItemAllocationEvidenceV1>(StringComparer.Ordinal);
        if (reversalItemAllocationEvidence.Count > MaximumEvents)
        {
            throw Invalid();
        }

        // Own payments are filtered against the base version before the merge. Whether they come
        // first or later depends only on LocalSequence, and ordinal operation id breaks ties.
        // ValidateEvents then rejects any repeated LocalSequence, so the tie-break only makes the
        // order deterministic before that rejection.
        FoldEvent[] events = aggregateEntries.Select(FoldEvent.ForAggregate)
            .Concat(discountEntries.Select(FoldEvent.ForDiscount))
            .Concat(SelectOwnPaymentEvents(
                ownPayments,
                signedBase?.Order.Version ?? 0,
                ownPaymentsCrossCheckedAgainstHead))
            .OrderBy(value => value.LocalSequence)
            .ThenBy(value => value.OperationId, StringComparer.Ordinal)
            .ToArray();
        ValidateEvents(events, businessId, nodeId, orderStableSyncId);
        // Collects the operation ids of the payment.reversed rows in this batch, so that every
        // allocation evidence entry can be tied to a reversal that will actually be folded.
        HashSet<string> reversalOperationIds = events
            .Where(value => value.AggregateEntry is {CommandType: "payment.reversed"})
            .Select(value => value.OperationId)
            .ToHashSet(StringComparer.Ordinal);
        // Each evidence entry must be non-null and keyed by its own ReversalOperationId. It must
        // name this order and refer to a payment.reversed row present in the batch. A single stray
        // entry fails the whole composition, even though ApplyPaymentReversal checks the matched
        // entries again.
        if (reversalItemAllocationEvidence.Any(binding =>
                binding.Value is null
                || !string.Equals(
                    binding.Key,
                    binding.Value.ReversalOperationId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    binding.Value.OrderStableSyncId,
                    orderStableSyncId,
                    StringComparison.Ordinal)
                || !reversalOperationIds.Contains(binding.Key)))
        {
            throw Invalid();
        }

        // The base is normalized through ValidateState first. That also drops any predecessor or
        // item-return data that does not exactly describe the base order version.
        HybridEdgeCurrentOrderStateV1? current = signedBase is null
            ? null
            : ValidateState(signedBase, orderStableSyncId);
        foreach (FoldEvent value in events)
        {
            HybridEdgeOwnLocalCurrentPaymentTransitionV1? payment = value.OwnPayment;
            // Own local payments have a path of their own. They never use terminal ACK skipping or
            // acked-row skipping, and they always require an existing state.
            if (payment is not null)
            {
                // An own payment can never be the first state-creating row and can never restate a
                // version already held. For example, with current version 7, a row 6→7 throws
                // here.
                if (current is null || value.ResultingVersion <= current.Order.Version)
                {
                    throw Invalid();
                }

                // The row must chain exactly from the current version and stay within the target.
                // With current 7 and target 9, a row 7→8 passes, while 8→9 is reported as a
                // version gap.
                if (value.ResultingVersion > targetVersion
                    || value.PreviousVersion != current.Order.Version)
                {
                    throw new InvalidDataException(
                        $"The protected current-order composition has a version gap. " +
                        $"Order={orderStableSyncId}, Base={signedBase?.Order.Version}, " +
                        $"Current={current.Order.Version}, Target={targetVersion}, " +
                        $"Next={value.PreviousVersion}>{value.ResultingVersion}, " +
                        "Kind=own-payment, State=" + value.TransportState + ".");
                }

                // The state from before the payment is kept so that AdvanceItemReturns can carry
                // item-return data from the old order to the new one.
                HybridEdgeCurrentOrderStateV1 beforeOwnPayment = current;
                current = ApplyOwnLocalCurrentPayment(current, payment);
                current = AdvanceItemReturns(beforeOwnPayment, current, value);
                current = ValidateState(current, orderStableSyncId);
                continue;
            }

            // Rows that carry a terminal ACK version are judged against the current version before
            // the ordinary duplicate and gap rules.
            if (current is not null
                && value.TerminalAckResultingVersion is {} ackVersion)
            {
                // When the acknowledged version is already reached, the row may only be skipped or
                // used as the order.created rebind below; it never advances the version.
                if (current.Order.Version >= ackVersion)
                {
                    // When the ACK lands exactly on the current version, HasExactTerminalAckState
                    // must confirm that the signed order matches the acknowledged result.
                    // Otherwise the fold fails rather than silently skipping the row.
                    if (current.Order.Version == ackVersion
                        && !HasExactTerminalAckState(value, current.Order))
                    {
                        throw Invalid();
                    }

                    // If the ACK is behind the current version, the acknowledged result has
                    // already been superseded, so the row is skipped without further checks.
                    if (current.Order.Version != ackVersion)
                    {
                        continue;
                    }

                    // Only an acknowledged order.created row rebinds state; other rows
                    // acknowledged at exactly this version, such as note updates, are skipped
                    // here.
                    if (value.AggregateEntry is not {CommandType: "order.created"} acknowledgedEntry)
                    {
                        continue;
                    }

                    // The originating node's terminal ACK may legitimately arrive
                    // after this disposable node's order-create snapshot. The ACK
                    // proves that the already signed create result was processed;
                    // it is not evidence for a new/mutated order state. Keep the
                    // signed root intact and bind its already independently
                    // accepted trusted-origin metadata only to this same order.
                    HybridEdgeCurrentOrderStateV1 terminalAckBase = current;
                    // The genesis path of ApplyAggregate rebuilds the state from the acknowledged
                    // create snapshot. The listed fields are then copied back from the current
                    // state, and the courier flag is kept if either side sets it. Fields that are
                    // not listed, such as the delivery genesis snapshot, come from the rebuild.
                    // This state is only rechecked by the final ValidateState call.
                    HybridEdgeCurrentOrderStateV1 applied = ApplyAggregate(
                        state: null,
                        acknowledgedEntry,
                        reversalItemAllocationEvidence);
                    current = applied with
                    {
                        RevenueCenterStableSyncId = terminalAckBase.RevenueCenterStableSyncId,
                        HasCustomerOrOpenAccountLedgerHistory = terminalAckBase.HasCustomerOrOpenAccountLedgerHistory,
                        IsCourierCollection = applied.IsCourierCollection
                            || terminalAckBase.IsCourierCollection,
                        HasUnsupportedPaymentHistory = terminalAckBase.HasUnsupportedPaymentHistory,
                        HasQualifiedItemReturnCollection = terminalAckBase.HasQualifiedItemReturnCollection,
                        HasItemReturnCollectionDisqualifier = terminalAckBase.HasItemReturnCollectionDisqualifier,
                        CanonicalNotes = terminalAckBase.CanonicalNotes,
                        ItemReturns = terminalAckBase.ItemReturns
                    };
                    continue;
                }

                // The ACK is ahead of the current version, so this row must start exactly at the
                // current version and then falls through to the ordinary path. With current 3 and
                // ACK 6, a row 3→4 continues, while a row 4→5 throws.
                if (current.Order.Version != value.PreviousVersion)
                {
                    throw Invalid();
                }
            }

            // A row already contained in the signed snapshot must never be
            // applied twice. Only an acknowledged row may be skipped here; a
            // mismatched repeat remains fail-closed.
            if (current is not null && value.ResultingVersion <= current.Order.Version)
            {
                // Only an acked row may fall inside the versions the current state already covers;
                // a pending or uncertain row there fails.
                if (!string.Equals(value.TransportState, "acked", StringComparison.Ordinal))
                {
                    throw Invalid();
                }

                continue;
            }

            // A row past the target, or one that does not start at the current version, is a gap.
            // With no state yet, any starting version passes this check, because ApplyAggregate's
            // genesis rule then demands order.created 0→1.
            if (value.ResultingVersion > targetVersion
                || (current is not null && value.PreviousVersion != current.Order.Version))
            {
                throw new InvalidDataException(
                    $"The protected current-order composition has a version gap. " +
                    $"Order={orderStableSyncId}, Base={signedBase?.Order.Version}, " +
                    $"Current={current?.Order.Version}, Target={targetVersion}, " +
                    $"Next={value.PreviousVersion}>{value.ResultingVersion}, " +
                    $"Ack={value.TerminalAckResultingVersion}, State={value.TransportState}.");
            }

            // The state from before the command is kept for AdvanceItemReturns, which treats a
            // null previous state as genesis.
            HybridEdgeCurrentOrderStateV1? beforeCommand = current;
            // Each remaining row carries either an aggregate entry or a discount entry, because
            // own payments were handled above. A discount row throws if no state exists yet.
            current = value.AggregateEntry is not null
                ? ApplyAggregate(
                    current,
                    value.AggregateEntry,
                    reversalItemAllocationEvidence)
                : ApplyDiscount(
                    current ?? throw Invalid(),
                    value.DiscountEntry ?? throw Invalid(),
                    allowCanonicalizedDiscountEntries);
            // Item-return tracking and its two flags are recomputed after every applied row, then
            // the full state invariants are checked again.
            current = AdvanceItemReturns(beforeCommand, current, value);
            current = ValidateState(current, orderStableSyncId);
        }

        // The fold must end exactly on targetVersion, and no row, even a skipped one, may claim a
        // version past it. For example, base 10 with target 8 fails here even when every row was
        // skipped as acked.
        if (current is null || current.Order.Version != targetVersion
            || events.Any(value => value.ResultingVersion > targetVersion))
        {
            throw new InvalidDataException(
                $"The protected current-order composition cannot reach its target. " +
                $"Order={orderStableSyncId}, Base={signedBase?.Order.Version}, " +
                $"Current={current?.Order.Version}, Target={targetVersion}, " +
                "Tail=" + string.Join(
                    ';',
                    events.TakeLast(4).Select(value =>
                        $"{value.PreviousVersion}>{value.ResultingVersion}/" +
                        $"ack={value.TerminalAckResultingVersion}/{value.TransportState}")) + ".");
        }

        // The returned state has passed ValidateState once more, which also covers the
        // terminal-ACK rebind path that skipped the per-row check.
        return ValidateState(current, orderStableSyncId);
    }

    /// <summary>
    /// Applies one aggregate overlay entry. Full open-order snapshots either create the state
    /// (genesis) or replace a same-order state; every other payload kind is routed by name to its
    /// Apply method and requires an existing state.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyAggregate(
        HybridEdgeCurrentOrderStateV1? state,
        HybridEdgeAggregateOverlayEntryV2 entry,
        IReadOnlyDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1> reversalItemAllocationEvidence)
    {
        // The snapshot payload kind is parsed by the read service, which returns the order
        // snapshot from the entry.
        if (entry.PayloadKind == "pos-open-order-snapshot-v1")
        {
            PosOpenOrderSnapshot nextOrder = HybridEdgeLocalOperationalOrderReadService
                .ParseExactOrderSnapshotEntry(entry);
            // Genesis path: with no state yet, the snapshot must be an order.created row going
            // from version 0 to 1, otherwise it throws.
            if (state is null)
            {
                // Current CREATE-V2 ACK now carries the complete open-order
                // snapshot.  Accept it only as the immutable genesis witness:
                // version 1, exact OrderCreated command result, and no later
                // mutation authority.
                if (!string.Equals(entry.CommandType, "order.created", StringComparison.Ordinal)
                    || entry.PreviousAggregateVersion != 0
                    || entry.ResultingAggregateVersion != 1)
                {
                    throw Invalid();
                }

                // The new state starts with HasUnsupportedPaymentHistory set to true and every
                // other history flag false. Only the courier flag is derived from the snapshot: it
                // is set for a Delivery order that still has an amount due.
                PosOpenOrderSnapshot genesisOrder = nextOrder;
                const bool hasPaymentHistory = false;
                bool isCourierCollection = IsCourier(nextOrder);
                const bool hasCustomerOrOpenAccountLedgerHistory = false;
                const bool hasUnsupportedPaymentHistory = true;
                const bool hasQualifiedItemReturnCollection = false;
                const bool hasItemReturnCollectionDisqualifier = false;
                const bool hasCanonicalNotes = false;
                const bool hasOperationalPredecessor = false;
                // Item-return tracking may start as null when the helper declines the snapshot;
                // AdvanceItemReturns keeps whatever value this produces for an order.created
                // genesis.
                HybridEdgeCurrentOrderItemReturnsV1? itemReturns =
                    HybridEdgeCurrentOrderItemReturnsV1.TryCreateProtectedLocalGenesis(nextOrder);
                // Only Delivery orders get a locally built delivery snapshot; other order types
                // leave the delivery state null.
                PosDeliveryOrderSnapshot? localDeliveryGenesis = nextOrder.OrderType == "Delivery"
                    ? CreateLocalDeliveryGenesis(nextOrder, entry.BusinessId)
                    : null;
                // The arguments are positional and follow the record's constructor order; the null
                // and default slots leave the remaining tracking fields empty.
                return new HybridEdgeCurrentOrderStateV1(
                    genesisOrder,
                    null,
                    hasPaymentHistory,
                    isCourierCollection,
                    hasCustomerOrOpenAccountLedgerHistory,
                    hasUnsupportedPaymentHistory,
                    hasQualifiedItemReturnCollection,
                    null,
                    hasItemReturnCollectionDisqualifier,
                    null,
                    itemReturns,
                    hasCanonicalNotes,
                    hasOperationalPredecessor,
                    null,
                    default,
                    localDeliveryGenesis);
            }

            // Existing exact-order snapshots can only be same-order bindings.
            RequireImmutableOrderBinding(state.Order, nextOrder);
            // For campaign rows the current item list is kept. The evidence check compares the
            // snapshot rebuilt with those items against the incoming snapshot before the items are
            // replaced.
            if (entry.CommandType is "order.campaign-applied" or "order.campaign-reversed")
            {
                HybridEdgePosOrderItemQuantityCampaignEvidenceV2.RequireSameOrder(
                    nextOrder with { Items = state.Order.Items },
                    nextOrder);
                nextOrder = nextOrder with { Items = state.Order.Items };
            }

            // The whole order is replaced by the snapshot. The courier flag is sticky: once set, a
            // later snapshot cannot clear it.
            return state with
            {
                Order = nextOrder,
                IsCourierCollection = state.IsCourierCollection || IsCourier(nextOrder)
            };
        }

        // Every non-snapshot payload kind needs a state to change; without one the row throws.
        HybridEdgeCurrentOrderStateV1 stateResult = state ?? throw Invalid();
        // An unrecognized payload kind throws, so new payload kinds must be added here before they
        // can be folded.
        return entry.PayloadKind switch
        {
            "pos-order-note-snapshot-v1" => ApplyNote(stateResult, entry),
            "pos-order-item-cancel-aggregate-transition-v2" => ApplyCancellation(stateResult, entry),
            "pos-order-payment-state-v1" => ApplyPayment(stateResult, entry, reversalItemAllocationEvidence),
            "pos-kitchen-item-workflow-v1" => ApplyKitchen(stateResult, entry),
            "pos-delivery-lifecycle-v1" => ApplyDelivery(stateResult, entry),
            "pos-order-table-move-order-v2" => ApplyTableMove(stateResult, entry),
            "pos-order-table-merge-order-v2" => ApplyTableMerge(stateResult, entry),
            "pos-order-customer-binding-overlay-v1" => ApplyOrderCustomerBinding(stateResult, entry),
            "pos-order-customer-account-transfer-overlay-v1" => ApplyOrderCustomerAccountTransfer(stateResult, entry),
            "pos-order-customer-account-transfer-reversal-overlay-v1" =>
                ApplyOrderCustomerAccountTransferReversal(stateResult, entry),
            "pos-order-refund-v1" => ApplyOrderRefund(stateResult, entry),
            "pos-payment-refund-v1" => ApplyPaymentRefund(stateResult, entry),
            _ => throw Invalid()
        };
    }

    /// <summary>
    /// Customer binding changes nothing in the order except its version. The command type comes
    /// from the payload and only has to equal the entry's, and the order hash is recomputed over
    /// the new version.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyOrderCustomerBinding(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // The verified payload bytes belong to this method and are zeroed in the finally block
        // whether parsing succeeds or throws.
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgeOrderCustomerBindingOverlayPayloadV1 payload =
                HybridEdgeOrderCustomerBindingOverlayPayloadV1.Parse(payloadBytes);
            if (!string.Equals(entry.CommandType, payload.CommandType, StringComparison.Ordinal)
                || !ExactEntry(
                    entry,
                    payload.OperationId,
                    payload.OrderStableSyncId,
                    payload.PreviousOrderVersion,
                    payload.ResultingOrderVersion,
                    payload.CommandSha256,
                    payload.ResultSha256))
            {
                throw Invalid();
            }

            return state with
            {
                Order = RehashPaymentOrder(state.Order with
                {
                    Version = payload.ResultingOrderVersion
                })
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Account transfer requires the payload's AmountDue to equal the order's current amount due.
    /// The order amounts themselves stay as they are; only the version moves, the hash is
    /// recomputed and the customer or open-account ledger flag is set.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyOrderCustomerAccountTransfer(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1 payload =
                HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1.Parse(payloadBytes);
            if (!string.Equals(entry.CommandType, "order.customer-account-transferred", StringComparison.Ordinal)
                || !ExactEntry(
                    entry,
                    payload.OperationId,
                    payload.OrderStableSyncId,
                    payload.PreviousOrderVersion,
                    payload.ResultingOrderVersion,
                    payload.CommandSha256,
                    payload.ResultSha256)
                || payload.AmountDue != state.Order.AmountDue)
            {
                throw Invalid();
            }

            return state with
            {
                Order = RehashPaymentOrder(state.Order with
                {
                    Version = payload.ResultingOrderVersion
                }),
                HasCustomerOrOpenAccountLedgerHistory = true
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Transfer reversal mirrors the transfer: the reversed amount must equal the current amount
    /// due, only the version and hash change, and the ledger-history flag is set.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyOrderCustomerAccountTransferReversal(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1 payload =
                HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1.Parse(payloadBytes);
            if (!string.Equals(
                    entry.CommandType,
                    "order.customer-account-transfer-reversed",
                    StringComparison.Ordinal)
                || !ExactEntry(
                    entry,
                    payload.OperationId,
                    payload.OrderStableSyncId,
                    payload.PreviousOrderVersion,
                    payload.ResultingOrderVersion,
                    payload.CommandSha256,
                    payload.ResultSha256)
                || payload.Amount != state.Order.AmountDue)
            {
                throw Invalid();
            }

            return state with
            {
                Order = RehashPaymentOrder(state.Order with
                {
                    Version = payload.ResultingOrderVersion
                }),
                HasCustomerOrOpenAccountLedgerHistory = true
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Note updates read the dedicated note snapshot through the read service rather than
    /// RequirePayload. Apart from the command type, only the note version and order id are checked
    /// here.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyNote(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        if (!string.Equals(entry.CommandType, "order.note-updated", StringComparison.Ordinal))
        {
            throw Invalid();
        }

        HybridEdgeLocalOperationalOrderNoteSnapshot note =
            HybridEdgeLocalOperationalOrderReadService.ParseExactOrderNoteEntry(entry);
        // The note's version must equal the entry's resulting version, and the note must belong to
        // the state's order.
        if (note.Version != entry.ResultingAggregateVersion
            || !string.Equals(note.OrderStableSyncId, state.Order.OrderStableSyncId, StringComparison.Ordinal))
        {
            throw Invalid();
        }

        // Notes are carried by the dedicated bounded order-note object; they are
        // not embedded in the legacy open-order payload. Keep the proven
        // same-order status/item snapshot but bind the exact monotonic note
        // version and text.
        return state with
        {
            Order = RehashPaymentOrder(state.Order with { Version = note.Version }),
            CanonicalNotes = note.Notes,
            HasCanonicalNotes = true
        };
    }

    /// <summary>
    /// Applies an item cancellation whose lines each target one existing order item. The
    /// order-level totals and status are then taken wholesale from the transition.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyCancellation(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgePosOrderItemCancelAggregateTransitionV2 transition =
                HybridEdgePosOrderItemCancelAggregateTransitionV2.Parse(payloadBytes);
            if (!string.Equals(entry.CommandType, "order.item-cancelled", StringComparison.Ordinal)
                || !ExactEntry(
                    entry,
                    transition.OperationId,
                    transition.AggregateId,
                    transition.PreviousAggregateVersion,
                    transition.ResultingAggregateVersion,
                    transition.CommandSha256,
                    transition.KernelResultSha256)
                || !string.Equals(transition.CurrencyCode, state.Order.CurrencyCode, StringComparison.Ordinal))
            {
                // The transition's currency must equal the order's; its operation, order id,
                // versions and both digests must match the entry.
                throw Invalid();
            }

            // Lines are keyed by ordinal item id. ToDictionary throws on a repeated id, and the
            // count comparison rejects a transition whose id list does not map one-to-one.
            Dictionary<string, HybridEdgePosOrderItemCancelOverlayLineV2> lines = transition.Lines
                .ToDictionary(value => value.OrderItemStableSyncId, StringComparer.Ordinal);
            if (lines.Count != transition.Lines.Length)
            {
                throw Invalid();
            }

            HashSet<string> witnessed = new(StringComparer.Ordinal);
            ImmutableArray<PosOpenOrderItemSnapshot> items = state.Order.Items.Select(item =>
            {
                if (!lines.TryGetValue(item.OrderItemStableSyncId, out HybridEdgePosOrderItemCancelOverlayLineV2? line))
                {
                    return item;
                }

                // Each cancelled line must cancel a positive quantity and leave exactly the old
                // quantity minus that amount, never below zero. For example, with quantity 3 and 1
                // cancelled, the remaining quantity must be 2.
                if (!witnessed.Add(item.OrderItemStableSyncId)
                    || line.CancelledQuantity <= 0m
                    || line.RemainingQuantity != item.Quantity - line.CancelledQuantity
                    || line.RemainingQuantity < 0m
                    || line.RemainingTotalPrice < 0m)
                {
                    throw Invalid();
                }

                // The paid quantity is reset to zero on every cancelled line, regardless of what
                // was paid before.
                return item with
                {
                    Quantity = line.RemainingQuantity,
                    QuantityPaid = 0m,
                    TotalPrice = line.RemainingTotalPrice,
                    Status = line.Status
                };
            }).ToImmutableArray();
            // Every cancellation line must match an item in the order; a line for an unknown item
            // fails here.
            if (witnessed.Count != lines.Count)
            {
                throw Invalid();
            }

            return state with
            {
                Order = state.Order with
                {
                    Version = transition.ResultingAggregateVersion,
                    Status = transition.ResultingStatus,
                    TotalAmount = transition.TotalAmount,
                    DiscountAmount = transition.DiscountAmount,
                    TaxAmount = transition.TaxAmount,
                    FinalAmount = transition.FinalAmount,
                    AmountPaid = transition.AmountPaid,
                    AmountDue = transition.AmountDue,
                    ChangeAmount = transition.ChangeAmount,
                    Items = items
                }
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Decides whether a terminal ACK that lands exactly on the signed order's version agrees with
    /// that order. Only creation, note and item-note commands can pass; any other command returns
    /// false, which makes Compose throw.
    /// </summary>
    private static bool HasExactTerminalAckState(
        FoldEvent value,
        PosOpenOrderSnapshot signedOrder)
    {
        HybridEdgeAggregateOverlayEntryV2? entry = value.AggregateEntry;
        HybridEdgeAggregateOverlayTerminalAckV2? ack = entry?.TerminalAck;
        if (entry is null || ack is null || ack.ResultingAggregateVersion != signedOrder.Version)
        {
            return false;
        }

        // Order notes pass on the version match alone, item notes are checked by the ACK's own
        // item-note comparison, and creation compares full normalized digests.
        return entry.CommandType switch
        {
            "order.created" => HasExactOrderCreatedState(entry, signedOrder),
            "order.note-updated" => true,
            "order.item-note-updated" => ack.HasExactItemNotes(signedOrder),
            _ => false
        };
    }

    /// <summary>
    /// The create snapshot must be version 0→1 and match the signed order's id and normalized
    /// digest. A parse failure counts as a mismatch instead of an error.
    /// </summary>
    private static bool HasExactOrderCreatedState(
        HybridEdgeAggregateOverlayEntryV2 entry,
        PosOpenOrderSnapshot signedOrder)
    {
        if (entry.PreviousAggregateVersion != 0
            || entry.ResultingAggregateVersion != 1
            || signedOrder.Version != entry.ResultingAggregateVersion)
        {
            return false;
        }

        try
        {
            PosOpenOrderSnapshot acknowledged =
                HybridEdgeLocalOperationalOrderReadService.ParseExactOrderSnapshotEntry(entry);
            return string.Equals(
                    acknowledged.OrderStableSyncId,
                    signedOrder.OrderStableSyncId,
                    StringComparison.Ordinal)
                && FixedSha(
                    PosPaymentCreateKernel.ComputeNormalizedOrderSha256(acknowledged),
                    PosPaymentCreateKernel.ComputeNormalizedOrderSha256(signedOrder));
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Applies a manual or cash payment, or hands off to the reversal path. The amount arithmetic
    /// is recomputed from the current order and must agree field by field with the kernel
    /// transition before any item or order value changes.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyPayment(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry,
        IReadOnlyDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1> reversalItemAllocationEvidence)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgePosPaymentAggregateTransitionV1 transition =
                HybridEdgePosPaymentAggregateTransitionV1.Parse(payloadBytes);
            // Passing null as the command digest makes ExactEntry skip that comparison for
            // payments. Only the result digest is bound, together with the currency and the
            // order's final amount.
            if (entry.CommandType is not ("payment.manual-created"
                    or "payment.cash-created"
                    or "payment.reversed")
                || !ExactEntry(
                    entry,
                    transition.OperationId,
                    transition.AggregateId,
                    transition.PreviousAggregateVersion,
                    transition.ResultingAggregateVersion,
                    null,
                    transition.KernelResultSha256)
                || !string.Equals(transition.CurrencyCode, state.Order.CurrencyCode, StringComparison.Ordinal)
                || FromMinor(transition.OrderFinalAmountMinor) != state.Order.FinalAmount)
            {
                throw Invalid();
            }

            if (entry.CommandType == "payment.reversed")
            {
                // Only the exact previously witnessed source may be rolled
                // back.
                return ApplyPaymentReversal(
                    state,
                    entry,
                    transition,
                    reversalItemAllocationEvidence);
            }

            // A created manual-external-record payment must carry a cash movement exactly when its
            // command is payment.cash-created, and must carry none otherwise.
            if (transition.Payment.Status != "created"
                || transition.Payment.CollectionMode != "manual-external-record"
                || (entry.CommandType == "payment.cash-created") == (transition.CashMovement is null))
            {
                throw Invalid();
            }

            // Worked example: due 30.00, payment 50.00 and reported change 20.00 give 30.00
            // applied to the order, 20.00 change, due 0 and paid increased by 30. The payment
            // minus its reported change must equal the applied amount and be positive.
            decimal appliedOrder = FromMinor(transition.Payment.AmountMinor);
            decimal orderChange = FromMinor(transition.OrderChangeAmountMinor);
            decimal recordedChange = appliedOrder - orderChange;
            decimal orderApplied = Math.Min(appliedOrder, state.Order.AmountDue);
            decimal orderChangeAfter = appliedOrder - orderApplied;
            decimal nextDue = state.Order.AmountDue - orderApplied;
            decimal nextPaid = state.Order.AmountPaid + orderApplied;
            // A settled order becomes Completed only when every active item's preparation status
            // is Delivered; otherwise it becomes Paid, and any remaining due gives PartiallyPaid.
            string nextStatus = nextDue == 0m
                ? IsOperationallyComplete(state.Order) ? "Completed" : "Paid"
                : "PartiallyPaid";
            if (recordedChange <= 0m
                || recordedChange != orderApplied
                || orderChange != orderChangeAfter
                || FromMinor(transition.OrderPaidAmountMinor) != nextPaid
                || FromMinor(transition.OrderDueAmountMinor) != nextDue
                || !string.Equals(transition.OrderStatus, nextStatus, StringComparison.Ordinal))
            {
                throw Invalid();
            }

            Dictionary<string, HybridEdgePosPaymentOrderItemStateV1> resultingItems =
                transition.ResultingItems.ToDictionary(
                    item => item.OrderItemStableSyncId,
                    StringComparer.Ordinal);
            // Items missing from the kernel result are allowed only when the order has no refund
            // history and each missing item is a zero-quantity, zero-price, unpaid Cancelled line.
            // Such lines are dropped from the resulting item list.
            PosOpenOrderItemSnapshot[] missing = state.Order.Items
                .Where(item => !resultingItems.ContainsKey(item.OrderItemStableSyncId))
                .ToArray();
            if (missing.Length > 0
                && (state.Order.HasRefundHistory
                    || missing.Any(item => item.Quantity != 0m
                        || item.QuantityPaid != 0m
                        || item.TotalPrice != 0m
                        || !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal))))
            {
                throw Invalid();
            }

            if (resultingItems.Count != state.Order.Items.Length - missing.Length
                || resultingItems.Count != transition.ResultingItems.Length)
            {
                throw Invalid();
            }

            // Every kept item must keep its version, quantity and preparation fields, and its paid
            // quantity may only rise up to its quantity. The status must become Paid exactly when
            // this payment completes the item; for example, quantity 2 with paid going from 1 to 2
            // requires Paid.
            ImmutableArray<PosOpenOrderItemSnapshot> paidItems =
                state.Order.Items.Where(item => resultingItems.ContainsKey(item.OrderItemStableSyncId))
                    .Select(item =>
                    {
                        if (!resultingItems.TryGetValue(
                                item.OrderItemStableSyncId,
                                out HybridEdgePosPaymentOrderItemStateV1? resultingItem)
                            || resultingItem.Version != item.Version
                            || resultingItem.Quantity != item.Quantity
                            || resultingItem.QuantityPaid < item.QuantityPaid
                            || resultingItem.QuantityPaid > item.Quantity
                            || resultingItem.PreparationStatus != item.PreparationStatus
                            || resultingItem.IsPreparationWorkflowBypassed != item.IsPreparationWorkflowBypassed
                            || resultingItem.Status != (resultingItem.QuantityPaid > item.QuantityPaid
                                && resultingItem.QuantityPaid == item.Quantity
                                    ? "Paid"
                                    : item.Status))
                        {
                            throw Invalid();
                        }

                        // Payment only establishes paid quantity. Reuse the
                        // kernel-proven resulting item, but keep the other
                        // item lifecycle fields untouched.
                        return item with
                        {
                            QuantityPaid = resultingItem.QuantityPaid,
                            Status = resultingItem.Status
                        };
                    }).ToImmutableArray();

            // The hash is cleared before digesting, so the previous SnapshotHash never feeds into
            // the new digest.
            PosOpenOrderSnapshot updatedOrder = state.Order with
            {
                SnapshotHash = string.Empty,
                Version = transition.ResultingAggregateVersion,
                Status = transition.OrderStatus,
                FinalAmount = FromMinor(transition.OrderFinalAmountMinor),
                AmountPaid = FromMinor(transition.OrderPaidAmountMinor),
                AmountDue = FromMinor(transition.OrderDueAmountMinor),
                ChangeAmount = FromMinor(transition.OrderChangeAmountMinor),
                HasPaymentHistory = true,
                Items = paidItems
            };

            // Serialize only with this node's deterministic encoder.
            string normalizedOrderSha256 = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(updatedOrder);
            // When state.IsLocallyCreated is false, the node's own digest of the updated order
            // must equal the transition's ResultStateSha256. When it is true, the locally computed
            // digest is stored without that comparison.
            if (!state.IsLocallyCreated && !FixedSha(normalizedOrderSha256, transition.ResultStateSha256))
            {
                throw Invalid();
            }

            return state with
            {
                Order = updatedOrder with { SnapshotHash = normalizedOrderSha256 }
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Chooses which own local payment rows become fold events, sorted by local sequence and then
    /// operation id. Rejected or dependency-rejected rows with a +1 version step are skipped
    /// outright. Any row at or below the base version is skipped, but if such a row is still
    /// unconfirmed and the caller has not cross-checked against the head, the method returns an
    /// empty list and no own payments are folded at all.
    /// </summary>
    private static List<FoldEvent> SelectOwnPaymentEvents(
        IReadOnlyList<HybridEdgeOwnLocalCurrentPaymentTransitionV1> rows,
        long baseVersion,
        bool crossCheckedAgainstHead)
    {
        List<FoldEvent> result = new();
        foreach (HybridEdgeOwnLocalCurrentPaymentTransitionV1 payment in rows
                     .OrderBy(value => value.LocalSequence)
                     .ThenBy(value => value.OperationId, StringComparer.Ordinal))
        {
            // A null row or a step other than +1 always throws. Otherwise this branch is entered
            // only for states other than the two rejected ones.
            if (payment is null
                || payment.ResultingVersion != payment.PreviousVersion + 1
                || payment.TransportState is not ("rejected" or "dependency_rejected"))
            {
                if (payment is null || payment.ResultingVersion != payment.PreviousVersion + 1)
                {
                    throw Invalid();
                }

                if (payment.ResultingVersion <= baseVersion)
                {
                    // Returning here discards rows already collected as well, so a single
                    // unconfirmed row at or below the base disables every own payment.
                    if (!crossCheckedAgainstHead
                        && payment.TransportState is "pending" or "dispatching" or "ack_uncertain")
                    {
                        return new List<FoldEvent>();
                    }

                    continue;
                }

                // A Stop row above the base cannot be folded; its stop reason is included in the
                // exception message.
                if (payment.Kind == HybridEdgeOwnLocalCurrentPaymentKindV1.Stop)
                {
                    throw new InvalidDataException(
                        "The protected current-order composition cannot fold an own payment. Stop=" +
                        payment.StopReason + ".");
                }

                result.Add(FoldEvent.ForOwnPayment(payment));
            }
        }

        return result;
    }

    /// <summary>
    /// Applies one own local Create payment. The recorded tendered, captured and final amounts must
    /// all be present, and the recorded version must match the row. Any other kind or missing
    /// evidence reaches the throw at the end.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyOwnLocalCurrentPayment(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeOwnLocalCurrentPaymentTransitionV1 row)
    {
        HybridEdgeLocalCurrentPaymentResultEvidenceV1? evidence;
        decimal tendered;
        decimal captured;
        decimal resultedFinal;
        // The `is var _` patterns only copy each non-null amount into the locals declared above
        // while the condition is still being evaluated.
        if (row.Kind == HybridEdgeOwnLocalCurrentPaymentKindV1.Create
            && (evidence = row.Create) is not null
            && evidence.TenderedAmount is { } tenderedValue
            && (tendered = tenderedValue) is var _
            && evidence.CapturedAmount is { } capturedValue
            && (captured = capturedValue) is var _
            && evidence.FinalAmount is { } finalValue
            && (resultedFinal = finalValue) is var _
            && evidence.ResultingOrderVersion == row.ResultingVersion
            && !evidence.ResultingItems.IsDefault)
        {
            // The recorded local payment result must agree with the amounts
            // recomputed from the trusted order before it can be changed.
            PosOpenOrderSnapshot pre = state.Order;
            // Worked example: due 40.00 and tendered 25.00 give 25.00 captured, 0 change, due
            // 15.00 and PartiallyPaid. Because both the recorded and the current change must be
            // zero, the tendered amount can never exceed the amount due; 50.00 against 40.00 would
            // give 10.00 change and throw.
            decimal captureApplied = Math.Min(tendered, pre.AmountDue);
            decimal captureChange = tendered - captureApplied;
            decimal paid = pre.AmountPaid + captureApplied;
            decimal due = pre.AmountDue - captureApplied;
            string status = due == 0m
                ? IsOperationallyComplete(pre) ? "Completed" : "Paid"
                : "PartiallyPaid";
            if (resultedFinal != pre.FinalAmount
                || captureApplied <= 0m
                || captured != captureApplied
                || evidence.ChangeAmount != captureChange
                || evidence.ChangeAmount != 0m
                || pre.ChangeAmount != 0m
                || evidence.AmountPaid != paid
                || evidence.AmountDue != due
                || !string.Equals(evidence.Status, status, StringComparison.Ordinal))
            {
                throw Invalid();
            }

            // Evidence items are keyed by ordinal id, and a null item or a repeated id fails.
            Dictionary<string, HybridEdgeLocalCurrentPaymentResultingItemV1> resulting = new(StringComparer.Ordinal);
            foreach (HybridEdgeLocalCurrentPaymentResultingItemV1? item in evidence.ResultingItems)
            {
                if (item is null || !resulting.TryAdd(item.OrderItemStableSyncId, item))
                {
                    throw Invalid();
                }
            }

            HashSet<string> preIds = pre.Items.Select(item => item.OrderItemStableSyncId)
                .ToHashSet(StringComparer.Ordinal);
            // Evidence may list ids that are not in the order only as unpaid Cancelled items.
            // Those entries are ignored and never added to the order.
            if (resulting.Values.Any(item => !preIds.Contains(item.OrderItemStableSyncId)
                    && (item.QuantityPaid != 0m
                        || !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal))))
            {
                throw Invalid();
            }

            // Order items absent from the evidence must be empty, unpaid Cancelled lines on an
            // order without refund history. Unlike ApplyPayment, they stay in the item list
            // unchanged.
            ImmutableArray<PosOpenOrderItemSnapshot> updatedItems = pre.Items.Select(item =>
            {
                if (!resulting.TryGetValue(item.OrderItemStableSyncId, out HybridEdgeLocalCurrentPaymentResultingItemV1? result))
                {
                    if (pre.HasRefundHistory
                        || item.Quantity != 0m
                        || item.QuantityPaid != 0m
                        || item.TotalPrice != 0m
                        || !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal))
                    {
                        throw Invalid();
                    }

                    return item;
                }

                // Same per-item rule as ApplyPayment: same version, paid quantity non-decreasing
                // and within the item quantity, and Paid status exactly when this payment
                // completes the item.
                if (result.Version != item.Version
                    || result.QuantityPaid < item.QuantityPaid
                    || result.QuantityPaid > item.Quantity
                    || !string.Equals(
                        result.Status,
                        result.QuantityPaid > item.QuantityPaid
                            && result.QuantityPaid == item.Quantity
                                ? "Paid"
                                : item.Status,
                        StringComparison.Ordinal))
                {
                    throw Invalid();
                }

                return item with
                {
                    QuantityPaid = result.QuantityPaid,
                    Status = result.Status
                };
            }).ToImmutableArray();

            // The order is rebuilt from the recomputed values, not copied from the evidence, and
            // its digest is taken with the hash field cleared.
            PosOpenOrderSnapshot next = pre with
            {
                SnapshotHash = string.Empty,
                Version = row.ResultingVersion,
                Status = status,
                AmountPaid = paid,
                AmountDue = due,
                ChangeAmount = 0m,
                HasPaymentHistory = true,
                Items = updatedItems
            };
            return state with
            {
                Order = next with
                {
                    SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(next)
                }
            };
        }

        throw Invalid();
    }

    /// <summary>
    /// Rolls back one manual payment against the order. The new paid, due and status values are
    /// derived from the current order and must match the transition exactly.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyPaymentReversal(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        IReadOnlyDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1> reversalItemAllocationEvidence)
    {
        // Bind only the pre-reversal order, exact source identity, mode,
        // currency and the same kernel-proven projection rollback.
        decimal amount = FromMinor(transition.Payment.AmountMinor);
        // Worked example: final 100.00 and paid 60.00 with a 20.00 reversal give paid 40.00, due
        // 60.00 and PartiallyPaid. Reversing 60.00 gives paid 0 and Pending, and if the paid
        // amount still reaches the final amount, the status stays unchanged.
        decimal paid = state.Order.AmountPaid - amount;
        decimal due = state.Order.FinalAmount - paid;
        string status = paid == 0m
            ? "Pending"
            : paid < state.Order.FinalAmount ? "PartiallyPaid" : state.Order.Status;
        // The payment must be reversed, carry a reversal time but no creation time, and point back
        // to this entry's operation through SourceOperationId while its source identity differs
        // from it. It must report no change and no resulting items. A cash movement, if present,
        // must be an Outflow of exactly the reversed amount.
        if (transition.Payment.Status != "reversed"
            || transition.Payment.CreatedAtUtc is not null
            || transition.Payment.ReversedAtUtc is null
            || transition.Payment.CollectionMode != "manual-external-record"
            || transition.Payment.SourceOperationId != entry.OperationId
            || transition.Payment.PaymentSourceStableIdentity == entry.OperationId
            || transition.OrderChangeAmountMinor != 0L
            || !transition.ResultingItems.IsEmpty
            || amount <= 0m
            || paid < 0m
            || FromMinor(transition.OrderPaidAmountMinor) != paid
            || FromMinor(transition.OrderDueAmountMinor) != due
            || !string.Equals(transition.OrderStatus, status, StringComparison.Ordinal)
            || transition.CashMovement is {} cash
            && (!string.Equals(cash.Direction, "Outflow", StringComparison.Ordinal)
                || FromMinor(cash.AmountMinor) != amount))
        {
            throw Invalid();
        }

        // Allocation evidence is optional and looked up by this reversal's operation id; Compose
        // has already ensured that each entry refers to a reversal in the batch.
        bool hasReversalItemAllocations = reversalItemAllocationEvidence
            .TryGetValue(entry.OperationId, out HybridEdgePaymentReversalItemAllocationEvidenceV1? allocationEvidence);
        ImmutableArray<PosOpenOrderItemSnapshot> resultingItems = state.Order.Items;
        // Without item-allocation evidence only the aggregate amounts are
        // rolled back; with it, the paid quantities of the listed items are
        // reduced as well.
        if (hasReversalItemAllocations)
        {
            // The evidence must name this order and this reversal, and its source payment must be
            // the transition's payment source identity.
            if (allocationEvidence is null
                || !string.Equals(
                    allocationEvidence.OrderStableSyncId,
                    state.Order.OrderStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    allocationEvidence.ReversalOperationId,
                    entry.OperationId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    allocationEvidence.SourcePaymentOperationId,
                    transition.Payment.PaymentSourceStableIdentity,
                    StringComparison.Ordinal))
            {
                throw Invalid();
            }

            resultingItems = ApplyPaymentReversalItemAllocations(state.Order, allocationEvidence);
        }

        PosOpenOrderSnapshot nextOrder = state.Order with
        {
            // With item allocations the order is re-encoded below instead of
            // reusing the transition's result digest.
            SnapshotHash = hasReversalItemAllocations ? string.Empty : transition.ResultStateSha256,
            Version = transition.ResultingAggregateVersion,
            Status = transition.OrderStatus,
            AmountPaid = paid,
            AmountDue = due,
            HasPaymentHistory = true,
            Items = resultingItems
        };
        // Re-encoding happens after the items change, so the digest covers the reduced paid
        // quantities.
        if (hasReversalItemAllocations)
        {
            nextOrder = nextOrder with
            {
                SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(nextOrder)
            };
        }

        // After a reversal the state is marked as carrying unsupported payment history and can no
        // longer qualify for item-return collection.
        return state with
        {
            Order = nextOrder,
            HasUnsupportedPaymentHistory = true,
            HasQualifiedItemReturnCollection = false,
            HasItemReturnCollectionDisqualifier = true
        };
    }

    /// <summary>
    /// Reduces paid quantities for the items named in the reversal evidence. There must be 1 to 128
    /// allocations, each with a positive quantity and a positive expected item version.
    /// </summary>
    private static ImmutableArray<PosOpenOrderItemSnapshot> ApplyPaymentReversalItemAllocations(
        PosOpenOrderSnapshot order,
        HybridEdgePaymentReversalItemAllocationEvidenceV1 evidence)
    {
        if (evidence.PaidItems.IsDefaultOrEmpty || evidence.PaidItems.Length > 128)
        {
            throw Invalid();
        }

        // GUID uppercase/lowercase spelling is significant here, so the
        // allocations are keyed ordinally.
        Dictionary<string, PosPaymentItemAllocation> allocations = evidence.PaidItems
            .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // The count comparison catches ids that ToDictionary would otherwise merge; ToDictionary
        // itself throws on exact duplicates.
        if (allocations.Count != evidence.PaidItems.Length
            || allocations.Values.Any(item => item.ExpectedItemVersion <= 0 || item.Quantity <= 0m))
        {
            throw Invalid();
        }

        HashSet<string> matched = new(StringComparer.Ordinal);
        ImmutableArray<PosOpenOrderItemSnapshot> updated = order.Items.Select(item =>
        {
            if (!allocations.TryGetValue(item.OrderItemStableSyncId, out PosPaymentItemAllocation? value))
            {
                return item;
            }

            // Each item may match once, and an allocation cannot remove more than the item's paid
            // quantity.
            if (!matched.Add(item.OrderItemStableSyncId) || value.Quantity > item.QuantityPaid)
            {
                throw Invalid();
            }

            decimal nextPaid = item.QuantityPaid - value.Quantity;
            if (nextPaid < 0m || nextPaid > item.Quantity)
            {
                throw Invalid();
            }

            // Worked example: quantity 3, paid 3 and 1 reversed give paid 2 with status Pending.
            // Only an item left fully paid keeps its previous status.
            return item with
            {
                QuantityPaid = nextPaid,
                Status = nextPaid < item.Quantity ? "Pending" : item.Status
            };
        }).ToImmutableArray();
        // Every allocation must have matched an order item, and the item ids of the order must
        // stay unique.
        if (matched.Count != allocations.Count
            || updated.Select(item => item.OrderItemStableSyncId)
                .Distinct(StringComparer.Ordinal)
                .Count() != updated.Length)
        {
            throw Invalid();
        }

        return updated;
    }

    /// <summary>
    /// Applies kitchen item workflow. Each listed line must match an item at its previous item
    /// version, then takes over the preparation fields, while the order takes over status and
    /// delivery flags. Money fields and quantities stay unchanged.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyKitchen(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgePosKitchenItemWorkflowOverlayV2 workflow =
                HybridEdgePosKitchenItemWorkflowOverlayV2.Parse(payloadBytes);
            if (!string.Equals(entry.CommandType, "kitchen.item-workflow", StringComparison.Ordinal)
                || !ExactEntry(
                    entry,
                    workflow.OperationId,
                    workflow.OrderStableSyncId,
                    workflow.PreviousVersion,
                    workflow.ResultingVersion,
                    workflow.CommandSha256,
                    workflow.KernelResultSha256))
            {
                throw Invalid();
            }

            Dictionary<string, HybridEdgePosKitchenItemWorkflowOverlayLineV2> lines = workflow.Items
                .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
            HashSet<string> witnessed = new(StringComparer.Ordinal);
            ImmutableArray<PosOpenOrderItemSnapshot> items = state.Order.Items.Select(item =>
            {
                if (!lines.TryGetValue(item.OrderItemStableSyncId, out HybridEdgePosKitchenItemWorkflowOverlayLineV2? line))
                {
                    return item;
                }

                // A line whose PreviousItemVersion differs from the item's current version fails,
                // so workflow rows must follow the item's version chain exactly.
                if (!witnessed.Add(item.OrderItemStableSyncId) || line.PreviousItemVersion != item.Version)
                {
                    throw Invalid();
                }

                return item with
                {
                    Version = line.ResultingItemVersion,
                    PreparationStatus = line.ResultingPreparationStatus,
                    IsPreparationWorkflowBypassed = line.ResultingPreparationWorkflowBypassed
                };
            }).ToImmutableArray();
            // A workflow line naming an item that is not in the order leaves the witnessed count
            // short and fails.
            if (witnessed.Count != lines.Count)
            {
                throw Invalid();
            }

            // The kitchen workflow is a separate local operational projection;
            // it deliberately preserves the payment/cancellation financial
            // core from the preceding cancellation or payment row.
            return state with
            {
                Order = state.Order with
                {
                    Version = workflow.ResultingVersion,
                    Status = workflow.ResultingStatus,
                    DeliveryStatus = workflow.ResultingDeliveryStatus,
                    IsDeliveryWorkflowBypassed = workflow.ResultingDeliveryWorkflowBypassed,
                    IsActuallyDelivered = workflow.ResultingActuallyDelivered,
                    Items = items
                }
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Applies a delivery lifecycle result. The resulting order must have the same order id, table,
    /// type and currency, and exactly the same item ids with unchanged quantity and paid quantity.
    /// Only lifecycle fields, status and the delivery hash are taken from it.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyDelivery(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgePosDeliveryLifecycleOverlayV2 overlay =
                HybridEdgePosDeliveryLifecycleOverlayV2.Parse(payloadBytes);
            PosDeliveryOrderSnapshot resulting = overlay.ResultingOrder;
            if (!string.Equals(entry.CommandType, "delivery.lifecycle", StringComparison.Ordinal)
                || !ExactEntry(
                    entry,
                    overlay.OperationId,
                    resulting.OrderStableSyncId,
                    overlay.PreviousVersion,
                    overlay.ResultingVersion,
                    overlay.CommandSha256,
                    overlay.KernelResultSha256)
                || !string.Equals(resulting.OrderStableSyncId, state.Order.OrderStableSyncId, StringComparison.Ordinal)
                || !string.Equals(resulting.TableStableSyncId, state.Order.TableStableSyncId, StringComparison.Ordinal)
                || !string.Equals(resulting.OrderType, state.Order.OrderType, StringComparison.Ordinal)
                || !string.Equals(resulting.CurrencyCode, state.Order.CurrencyCode, StringComparison.Ordinal))
            {
                throw Invalid();
            }

            Dictionary<string, PosDeliveryOrderItemSnapshot> byId = resulting.Items
                .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
            // The delivery result must list each order item exactly once, with no extra items.
            if (byId.Count != state.Order.Items.Length || byId.Count != resulting.Items.Length)
            {
                throw Invalid();
            }

            ImmutableArray<PosOpenOrderItemSnapshot> items = state.Order.Items.Select(item =>
            {
                if (!byId.TryGetValue(item.OrderItemStableSyncId, out PosDeliveryOrderItemSnapshot? delivery)
                    || delivery.Quantity != item.Quantity
                    || delivery.QuantityPaid != item.QuantityPaid)
                {
                    throw Invalid();
                }

                return item with
                {
                    Version = delivery.Version,
                    Status = delivery.Status,
                    PreparationStatus = delivery.PreparationStatus,
                    IsPreparationWorkflowBypassed = delivery.IsPreparationWorkflowBypassed
                };
            }).ToImmutableArray();

            // The snapshot hash is replaced by the delivery evaluator's canonical hash of the
            // resulting delivery order, not by the payment kernel's normalized digest.
            PosOpenOrderSnapshot nextOrder = state.Order with
            {
                SnapshotHash = HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2
                    .ComputeCanonicalOrderSnapshotHash(resulting),
                Version = resulting.Version,
                Status = resulting.Status,
                DeliveryStatus = resulting.DeliveryStatus,
                IsDeliveryWorkflowBypassed = resulting.IsDeliveryWorkflowBypassed,
                IsActuallyDelivered = resulting.IsActuallyDelivered,
                Items = items
            };
            // The full delivery snapshot is stored for later rows, and the courier flag is sticky.
            return state with
            {
                Order = nextOrder,
                DeliveryState = resulting,
                IsCourierCollection = state.IsCourierCollection || IsCourier(nextOrder)
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Builds the initial delivery snapshot from a genesis open order. Items are ordered by their
    /// parsed GUID values rather than by string order, and the settled flag comes from the
    /// settlement helper applied to final, paid and due amounts.
    /// </summary>
    private static PosDeliveryOrderSnapshot CreateLocalDeliveryGenesis(
        PosOpenOrderSnapshot order,
        int businessId)
    {
        return new PosDeliveryOrderSnapshot(
            HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2
                .ComputeCanonicalOrderSnapshotHash(order, businessId),
            businessId,
            order.OrderStableSyncId,
            order.Version,
            order.TableStableSyncId,
            order.OrderType,
            order.Status,
            order.CurrencyCode,
            PosOrderSettlement.IsFinanciallySettled(order.FinalAmount, order.AmountPaid, order.AmountDue),
            order.DeliveryStatus,
            order.IsDeliveryWorkflowBypassed,
            order.IsActuallyDelivered,
            null,
            null,
            null,
            order.Items.OrderBy(item => Guid.ParseExact(item.OrderItemStableSyncId, "D")).Select(item =>
                new PosDeliveryOrderItemSnapshot(
                    item.OrderItemStableSyncId,
                    item.Version,
                    item.Quantity,
                    item.QuantityPaid,
                    item.Status,
                    item.PreparationStatus,
                    item.IsPreparationWorkflowBypassed)).ToImmutableArray());
    }

    /// <summary>
    /// Reads and returns the delivery result of a delivery.lifecycle entry after the same payload
    /// and entry binding that ApplyDelivery uses, without comparing it with any order state. The
    /// payload bytes are zeroed, but the parsed result is returned.
    /// </summary>
    internal static PosDeliveryOrderSnapshot ReadDeliveryState(
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgePosDeliveryLifecycleOverlayV2 overlay =
                HybridEdgePosDeliveryLifecycleOverlayV2.Parse(payloadBytes);
            if (!string.Equals(entry.CommandType, "delivery.lifecycle", StringComparison.Ordinal)
                || !ExactEntry(
                    entry,
                    overlay.OperationId,
                    overlay.ResultingOrder.OrderStableSyncId,
                    overlay.PreviousVersion,
                    overlay.ResultingVersion,
                    overlay.CommandSha256,
                    overlay.KernelResultSha256))
            {
                throw Invalid();
            }

            return overlay.ResultingOrder;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Applies a table move: the order must currently sit at the overlay's source table. Only the
    /// version and the table id change.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyTableMove(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgePosOrderTableMoveOverlayPayloadV2 overlay =
                HybridEdgePosOrderTableMoveOverlayPayloadV2.Parse(payloadBytes);
            if (!string.Equals(entry.CommandType, "order.table-move-requested", StringComparison.Ordinal)
                || overlay.AggregateType != "order"
                || !ExactEntry(
                    entry,
                    overlay.OperationId,
                    overlay.AggregateId,
                    overlay.PreviousAggregateVersion,
                    overlay.ResultingAggregateVersion,
                    overlay.CommandSha256,
                    overlay.KernelResultSha256)
                || !string.Equals(
                    state.Order.TableStableSyncId,
                    overlay.SourceTableStableSyncId,
                    StringComparison.Ordinal))
            {
                throw Invalid();
            }

            // No monetary or item field changes in a move. Replacing the single
            // current-table identity preserves every paid/refund/customer fact.
            return state with
            {
                Order = state.Order with
                {
                    Version = overlay.ResultingOrderVersion,
                    TableStableSyncId = overlay.TargetTableStableSyncId
                }
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Applies a table merge by replacing the whole order with the overlay's resulting order. Only
    /// the order id and currency are required to match the current one, and the courier flag stays
    /// sticky.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyTableMerge(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgePosOrderTableMergeOverlayPayloadV2 overlay =
                HybridEdgePosOrderTableMergeOverlayPayloadV2.Parse(payloadBytes);
            // A merge overlay without a resulting order state is rejected before the entry checks
            // run.
            PosOpenOrderSnapshot order = overlay.ResultingOrderState?.Order
                ?? throw Invalid();
            if (!string.Equals(entry.CommandType, "order.table-merge-requested", StringComparison.Ordinal)
                || overlay.AggregateType != "order"
                || !ExactEntry(
                    entry,
                    overlay.OperationId,
                    overlay.AggregateId,
                    overlay.PreviousAggregateVersion,
                    overlay.ResultingAggregateVersion,
                    overlay.CommandSha256,
                    overlay.KernelResultSha256)
                || !string.Equals(order.OrderStableSyncId, state.Order.OrderStableSyncId, StringComparison.Ordinal)
                || !string.Equals(order.CurrencyCode, state.Order.CurrencyCode, StringComparison.Ordinal))
            {
                throw Invalid();
            }

            return state with
            {
                Order = order,
                IsCourierCollection = state.IsCourierCollection || IsCourier(order)
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Applies an order refund. Version, status, due and change come from the refund, paid stays as
    /// it is, and refund history is set. Item-return tracking is advanced from the refund's item
    /// returns.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyOrderRefund(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgePosOrderRefundOverlayV2 refund =
                HybridEdgePosOrderRefundOverlayV2.Parse(payloadBytes);
            if (!string.Equals(entry.CommandType, "order.refunded", StringComparison.Ordinal)
                || !ExactEntry(
                    entry,
                    refund.OperationId,
                    refund.OrderStableSyncId,
                    refund.PreviousVersion,
                    refund.ResultingVersion,
                    refund.CommandSha256,
                    refund.KernelResultSha256)
                || refund.CurrencyCode != state.Order.CurrencyCode)
            {
                throw Invalid();
            }

            PosOpenOrderSnapshot refundedOrder = state.Order with
            {
                Version = refund.ResultingVersion,
                Status = refund.ResultingOrderStatus,
                AmountDue = refund.ResultingAmountDue,
                ChangeAmount = refund.ResultingChangeAmount,
                HasRefundHistory = true
            };
            HybridEdgeCurrentOrderItemReturnsV1? itemReturns =
                HybridEdgeCurrentOrderItemReturnsV1.TryApplyRefund(state.ItemReturns, state.Order, refundedOrder, refund.ItemReturns);
            // The refund counts as qualified item-return collection only for an items selection
            // with no earlier disqualifier and a passing proof. Otherwise both the
            // unsupported-payment and disqualifier flags are set, and once set they are never
            // cleared.
            bool qualifiedItemReturnCollection = refund.SelectionKind == "items"
                && !state.HasItemReturnCollectionDisqualifier
                && HybridEdgeCurrentOrderItemReturnsV1.HasQualifiedItemReturnCollectionProof(
                    state.Order, refundedOrder, state.ItemReturns, itemReturns, refund.ItemReturns);
            return state with
            {
                Order = refundedOrder,
                HasUnsupportedPaymentHistory = state.HasUnsupportedPaymentHistory || !qualifiedItemReturnCollection,
                ItemReturns = itemReturns,
                HasQualifiedItemReturnCollection = qualifiedItemReturnCollection,
                HasItemReturnCollectionDisqualifier = state.HasItemReturnCollectionDisqualifier || !qualifiedItemReturnCollection
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Applies a payment refund. It always marks unsupported payment history and disqualifies
    /// item-return collection.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyPaymentRefund(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = RequirePayload(entry);
        try
        {
            HybridEdgePosPaymentRefundOverlayV1 refund =
                HybridEdgePosPaymentRefundOverlayV1.Parse(payloadBytes);
            // When the refund carries an open-order transition, that transition must match the
            // order's current status, final amount and due. Otherwise it is not checked.
            if (refund.OpenOrderTransition is not null
                && !refund.OpenOrderTransition.MatchesPrevious(
                    state.Order.Status,
                    state.Order.FinalAmount,
                    state.Order.AmountDue))
            {
                throw Invalid();
            }

            if (!string.Equals(entry.CommandType, "payment.refunded", StringComparison.Ordinal)
                || !ExactEntry(
                    entry,
                    refund.OperationId,
                    refund.OrderStableSyncId,
                    refund.PreviousVersion,
                    refund.ResultingVersion,
                    refund.CommandSha256,
                    refund.KernelResultSha256)
                || refund.CurrencyCode != state.Order.CurrencyCode)
            {
                throw Invalid();
            }

            // Reuse the open-order transition amounts when present; otherwise
            // keep the current amounts. Either way the state is marked as
            // carrying unsupported payment history.
            HybridEdgeCurrentOrderStateV1 current = state with
            {
                Order = state.Order with
                {
                    Version = refund.ResultingVersion,
                    Status = refund.ResultingOrderStatus,
                    AmountPaid = refund.OpenOrderTransition?.AmountPaid ?? state.Order.AmountPaid,
                    AmountDue = refund.OpenOrderTransition?.AmountDue ?? state.Order.AmountDue,
                    HasRefundHistory = true
                },
                HasUnsupportedPaymentHistory = true,
                HasQualifiedItemReturnCollection = false,
                HasItemReturnCollectionDisqualifier = true
            };
            return current;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }


    /// <summary>
    /// Applies one discount overlay, which must advance the order by exactly one version. Status
    /// and all amount fields except TotalAmount are copied from the payload; items are not touched.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ApplyDiscount(
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgePosOrderDiscountStoredOverlayV2 entry,
        bool allowCanonicalizedDiscountEntries)
    {
        HybridEdgePosOrderDiscountOverlayPayloadV2 discount = entry.Payload;
        // An Active entry may be pending, dispatching, uncertain or acked. A Canonicalized entry
        // is accepted only when the caller allows it and only in the acked state. The command must
        // be an apply or a reversal, both digests must be well formed and the ledger must be
        // non-empty.
        if ((entry.State != HybridEdgePosOrderDiscountOverlayStateV2.Active
                && (!allowCanonicalizedDiscountEntries
                    || entry.State != HybridEdgePosOrderDiscountOverlayStateV2.Canonicalized))
            || (entry.State == HybridEdgePosOrderDiscountOverlayStateV2.Canonicalized
                && entry.TransportState != "acked")
            || (entry.State == HybridEdgePosOrderDiscountOverlayStateV2.Active
                && entry.TransportState is not ("pending" or "dispatching" or "ack_uncertain" or "acked"))
            || !string.Equals(discount.CommandType, "order.discount-applied", StringComparison.Ordinal)
                && !string.Equals(discount.CommandType, "order.discount-reversed", StringComparison.Ordinal)
            || discount.PreviousOrderVersion != state.Order.Version
            || discount.ResultingOrderVersion != checked(state.Order.Version + 1)
            || !string.Equals(discount.OrderStableSyncId, state.Order.OrderStableSyncId, StringComparison.Ordinal)
            || !Sha(discount.CommandSha256) || !Sha(discount.ResultSha256) || discount.Ledger.IsDefaultOrEmpty)
        {
            throw Invalid();
        }

        return state with
        {
            Order = state.Order with
            {
                Version = discount.ResultingOrderVersion,
                Status = discount.Status,
                DiscountAmount = discount.TotalDiscountAmount,
                TaxAmount = discount.TaxAmount,
                FinalAmount = discount.FinalAmount,
                AmountPaid = discount.TenderPaidTotal,
                AmountDue = discount.AmountDue,
                ChangeAmount = discount.ChangeAmount
            }
        };
    }

    /// <summary>
    /// Recomputes item-return tracking after one applied row. A genesis row keeps what creation
    /// produced, and an order refund keeps what ApplyOrderRefund produced. Rows listed in
    /// IsKnownNonReturningItemTransition carry the previous tracking forward onto the new order,
    /// and any other row resets it to null.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 AdvanceItemReturns(
        HybridEdgeCurrentOrderStateV1? previous,
        HybridEdgeCurrentOrderStateV1 current,
        FoldEvent value)
    {
        HybridEdgeCurrentOrderItemReturnsV1? itemReturns = previous is null
            ? value.AggregateEntry is { CommandType: "order.created" } creation
                && creation.PayloadKind == "pos-open-order-snapshot-v1"
                ? current.ItemReturns
                : null
            : value.AggregateEntry is { CommandType: "order.refunded",
                  PayloadKind: "pos-order-refund-v1" }
                ? current.ItemReturns
                : IsKnownNonReturningItemTransition(value)
                    ? HybridEdgeCurrentOrderItemReturnsV1.TryCarryForward(previous.ItemReturns, previous.Order, current.Order)
                    : null;
        // An unknown or order-scoped predecessor deliberately resets an
        // existing counter to null; the next qualified partial refund starts a
        // fresh bounded disclosure coverage proof for the verified current order.
        bool unknownTransition = previous is not null
            && value.AggregateEntry?.CommandType != "order.refunded"
            && !IsKnownNonReturningItemTransition(value);
        bool dependencyOmitted = current.HasQualifiedItemReturnCollection
            && itemReturns is null;
        // A row that is neither a refund nor a known non-returning transition sets the
        // disqualifier, and so does losing the tracking while still qualified. Either case clears
        // the qualified flag. For example, a kitchen row whose carry-forward yields null after a
        // qualified refund ends with qualified false and disqualifier true.
        var disqualifiedCollection =
            current.HasItemReturnCollectionDisqualifier
            || unknownTransition
            || dependencyOmitted;
        bool qualifiedCollection = current.HasQualifiedItemReturnCollection
            && !unknownTransition
            && !dependencyOmitted;
        // The same instance is returned when nothing changed, which avoids allocating a new record
        // for every row.
        return object.Equals(current.ItemReturns, itemReturns)
            && current.HasQualifiedItemReturnCollection == qualifiedCollection
            && current.HasItemReturnCollectionDisqualifier == disqualifiedCollection
                ? current
                : current with
                {
                    ItemReturns = itemReturns,
                    HasQualifiedItemReturnCollection = qualifiedCollection,
                    HasItemReturnCollectionDisqualifier = disqualifiedCollection
                };
    }

    /// <summary>
    /// Lists the rows that may carry item-return tracking forward: every discount, every own
    /// payment, and the named aggregate commands. Cancellations, table merges and snapshot rows are
    /// not included, so AdvanceItemReturns treats them as unknown.
    /// </summary>
    private static bool IsKnownNonReturningItemTransition(FoldEvent value)
    {
        return value.DiscountEntry is not null || value.OwnPayment is not null ||
            value.AggregateEntry?.CommandType is "payment.manual-created" or "payment.cash-created" or
                "payment.reversed" or "payment.refunded" or "kitchen.item-workflow" or
                "delivery.lifecycle" or "order.table-move-requested" or "order.customer-rebound" or
                "order.customer-bound" or "order.note-updated" or
                "order.customer-account-transferred" or "order.customer-account-transfer-reversed";
    }

    /// <summary>
    /// Accepts exactly five pairs of command type and payload kind on the order aggregate, matching
    /// the payloads ApplyPayment, ApplyPaymentRefund and ApplyOrderRefund read.
    /// </summary>
    private static bool IsFloorOmissionFinancialEntry(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        return entry is not null && entry.AggregateType == "order" && (
            (entry.CommandType == "payment.manual-created" &&
             entry.PayloadKind == "pos-order-payment-state-v1") ||
            (entry.CommandType == "payment.cash-created" &&
             entry.PayloadKind == "pos-order-payment-state-v1") ||
            (entry.CommandType == "payment.reversed" &&
             entry.PayloadKind == "pos-order-payment-state-v1") ||
            (entry.CommandType == "payment.refunded" &&
             entry.PayloadKind == "pos-payment-refund-v1") ||
            (entry.CommandType == "order.refunded" &&
             entry.PayloadKind == "pos-order-refund-v1"));
    }

    /// <summary>
    /// Checks every merged row before anything is applied. Each row must carry the caller's
    /// business, node and order, have a canonical operation id and a bounded receipt id, take a +1
    /// version step and be in one of four transport states. Operation ids, receipt ids and local
    /// sequences must all be unique.
    /// </summary>
    private static void ValidateEvents(
        IReadOnlyList<FoldEvent> events,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        HashSet<string> operationIds = new(StringComparer.Ordinal);
        HashSet<string> receiptIds = new(StringComparer.Ordinal);
        HashSet<long> localSequences = new();
        FoldEvent? previous = null;
        foreach (FoldEvent value in events)
        {
            // A terminal ACK version is allowed only on an acked aggregate row with an attached
            // ACK, and never below that row's own resulting version.
            if (value.BusinessId != businessId
                || !string.Equals(value.NodeId, nodeId, StringComparison.Ordinal)
                || !string.Equals(value.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal)
                || !CanonicalId(value.OperationId)
                || !Bounded(value.ReceiptId, 128)
                || value.LocalSequence <= 0
                || value.PreviousVersion < 0
                || value.PreviousVersion == long.MaxValue
                || value.ResultingVersion != value.PreviousVersion + 1
                || value.TransportState is not ("pending" or "dispatching" or "ack_uncertain" or "acked")
                || value.TerminalAckResultingVersion is { } terminalAckVersion
                    && (value.AggregateEntry?.TerminalAck is null
                        || value.TransportState != "acked"
                        || terminalAckVersion < value.ResultingVersion)
                || !operationIds.Add(value.OperationId)
                || !receiptIds.Add(value.ReceiptId)
                || !localSequences.Add(value.LocalSequence)
                || previous is not null && (value.LocalSequence <= previous.LocalSequence ||
                    value.PreviousVersion < previous.ResultingVersion))
            {
                // Gaps between rows pass here, but overlaps do not. For example, 2→3 followed by
                // 5→6 passes and is left to Compose's gap check, while 2→3 followed by 2→3 fails.
                throw Invalid();
            }

            previous = value;
        }
    }

    /// <summary>
    /// Enforces the state invariants after every step. The order id is canonical and matches, the
    /// version lies in 1 to long.MaxValue - 1, and the hash is a lowercase hex SHA-256. The
    /// currency is three uppercase letters, the money and quantity fields are bounded, and item ids
    /// are unique.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 ValidateState(
        HybridEdgeCurrentOrderStateV1 state,
        string orderStableSyncId)
    {
        PosOpenOrderSnapshot order = state.Order ?? throw Invalid();
        if (!string.Equals(order.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal)
            || !CanonicalId(order.OrderStableSyncId) || order.Version <= 0
            || order.Version == long.MaxValue
            || !Sha(order.SnapshotHash) || order.CurrencyCode is null or { Length: not 3 }
            || order.CurrencyCode.Any(character => character is < 'A' or > 'Z')
            || !Money(order.TotalAmount) || !Money(order.DiscountAmount)
            || !Money(order.TaxAmount) || !Money(order.FinalAmount)
            || !Money(order.AmountPaid) || !Money(order.AmountDue) || !Money(order.ChangeAmount)
            || !HasConsistentPaidState(order)
            || order.Items.IsDefault || order.Items.Length > MaximumEvents
            || order.Items.Any(item => item is null
                || !CanonicalId(item.OrderItemStableSyncId)
                || item.Version <= 0
                || item.Version == long.MaxValue
                || !Quantity(item.Quantity) || !Quantity(item.QuantityPaid)
                || item.QuantityPaid > item.Quantity || !Money(item.TotalPrice)
                || item.SelectedOptions.IsDefault)
            || order.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() !=
                order.Items.Length
            || state.RevenueCenterStableSyncId is not null
                && !CanonicalId(state.RevenueCenterStableSyncId))
        {
            throw Invalid();
        }

        // The predecessor and item-return data survive only when they exactly describe the current
        // order. An ambiguity version that is not the current version is cleared.
        HybridEdgeCurrentOrderOperationalPredecessorV1? predecessor =
            state.OperationalPredecessor is { } candidate && candidate.IsExactFor(order) ? candidate : null;
        HybridEdgeCurrentOrderItemReturnsV1? returns =
            state.ItemReturns is { } returnState && returnState.IsExactFor(order) ? returnState : null;
        // An ambiguity recorded for exactly this order version keeps the
        // predecessor from being reused for a later count.
        long? invalidatedPredecessorVersion = state.OperationalPredecessorAmbiguityVersion is { } ambiguityVersion
            && ambiguityVersion == order.Version
                ? ambiguityVersion
                : null;
        if (invalidatedPredecessorVersion.HasValue)
        {
            predecessor = null;
        }

        // The original instance is returned when normalization changed nothing, so repeated
        // validation does not allocate.
        return Object.Equals(state.OperationalPredecessor, predecessor)
            && Object.Equals(state.ItemReturns, returns)
            && state.OperationalPredecessorAmbiguityVersion == invalidatedPredecessorVersion
            ? state
            : state with
            {
                OperationalPredecessor = predecessor,
                ItemReturns = returns,
                OperationalPredecessorAmbiguityVersion = invalidatedPredecessorVersion
            };
    }

    /// <summary>
    /// Accepts three balance forms. For example, final 100.00, paid 60.00 and due 40.00 satisfies
    /// the first; final 100.00, paid 120.00, due 0 and change 20.00 satisfies the second; paid
    /// above final with zero due and zero change satisfies the third.
    /// </summary>
    private static bool HasConsistentPaidState(PosOpenOrderSnapshot order)
    {
        return order.FinalAmount == order.AmountPaid + order.AmountDue ||
            order.AmountPaid + order.AmountDue == order.FinalAmount + order.ChangeAmount ||
            (order.AmountDue == 0m && order.ChangeAmount == 0m && order.AmountPaid > order.FinalAmount);
    }

    /// <summary>
    /// A replacing snapshot may change anything except the order id, order type and currency.
    /// </summary>
    private static void RequireImmutableOrderBinding(
        PosOpenOrderSnapshot current,
        PosOpenOrderSnapshot next)
    {
        if (!string.Equals(current.OrderStableSyncId, next.OrderStableSyncId, StringComparison.Ordinal)
            || !string.Equals(current.OrderType, next.OrderType, StringComparison.Ordinal)
            || !string.Equals(current.CurrencyCode, next.CurrencyCode, StringComparison.Ordinal))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// The digest is computed with the hash field cleared, so the stored hash always covers the
    /// rest of the order and never its own previous value.
    /// </summary>
    private static PosOpenOrderSnapshot RehashPaymentOrder(PosOpenOrderSnapshot value)
    {
        PosOpenOrderSnapshot withoutHash = value with { SnapshotHash = string.Empty };
        return withoutHash with
        {
            SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(withoutHash)
        };
    }

    /// <summary>
    /// Binds a parsed payload to its overlay entry: same operation and order id, aggregate type
    /// "order", the same two versions and the same result digest. A null expected command digest
    /// skips only the command digest comparison.
    /// </summary>
    private static bool ExactEntry(
        HybridEdgeAggregateOverlayEntryV2 entry,
        string operationId,
        string aggregateId,
        long previousVersion,
        long resultingVersion,
        string? expectedCommandSha256,
        string resultSha256)
    {
        return string.Equals(entry.OperationId, operationId, StringComparison.Ordinal)
            && entry.AggregateType == "order"
            && string.Equals(entry.AggregateId, aggregateId, StringComparison.Ordinal)
            && entry.PreviousAggregateVersion == previousVersion
            && entry.ResultingAggregateVersion == resultingVersion
            && (expectedCommandSha256 is null || FixedSha(entry.CommandSha256, expectedCommandSha256))
            && FixedSha(entry.ResultSha256, resultSha256);
    }

    /// <summary>
    /// Returns the entry's payload bytes only if they are 1 byte to 1 MiB long, hash to the entry's
    /// PayloadSha256, and are already byte-identical to their canonical JSON form. The caller owns
    /// the returned array and must zero it.
    /// </summary>
    private static byte[] RequirePayload(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payloadBytes = entry.GetCanonicalPayloadJsonUtf8();
        byte[] canonical = Array.Empty<byte>();
        try
        {
            if (payloadBytes.Length is 0 or > 1_048_576
                || !FixedSha(CanonicalJsonV1.ComputeSha256Hex(payloadBytes), entry.PayloadSha256))
            {
                throw Invalid();
            }

            canonical = CanonicalJsonV1.CanonicalizeToUtf8(payloadBytes);
            if (!CryptographicOperations.FixedTimeEquals(payloadBytes, canonical))
            {
                throw Invalid();
            }

            return payloadBytes;
        }
        catch
        {
            // On any failure the payload is zeroed before rethrowing; the canonical copy is always
            // zeroed in the finally block.
            CryptographicOperations.ZeroMemory(payloadBytes);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// A courier collection is a Delivery order that still has money due; the callers OR this into
    /// a sticky flag.
    /// </summary>
    private static bool IsCourier(PosOpenOrderSnapshot order) =>
        string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal) && order.AmountDue > 0m;

    /// <summary>
    /// Active items are those with a positive quantity that are not Cancelled. An order with no
    /// active items counts as complete; otherwise every active item must be Delivered.
    /// </summary>
    private static bool IsOperationallyComplete(PosOpenOrderSnapshot order)
    {
        PosOpenOrderItemSnapshot[] active = order.Items.Where(item =>
                item.Quantity > 0m && !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal))
            .ToArray();
        return active.Length == 0 || active.All(item =>
            string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal));
    }

    /// <summary>
    /// Converts minor units to a two-decimal amount, for example 12345 to 123.45. The range 0 to
    /// 99,999,999,999 matches the 999,999,999.99 ceiling in Money.
    /// </summary>
    private static decimal FromMinor(long value)
    {
        if (value is < 0 or > 99_999_999_999)
        {
            throw Invalid();
        }

        return value / 100m;
    }

    /// <summary>
    /// Money is non-negative, at most 999,999,999.99, and has no more than two decimal places.
    /// </summary>
    private static bool Money(decimal value)
    {
        return value >= 0 && value <= 999_999_999.99m &&
               decimal.Round(value, 2, MidpointRounding.AwayFromZero) == value;
    }

    /// <summary>
    /// Quantities are non-negative, at most 999,999, and have at most four decimal places, since
    /// the value must equal itself truncated to four places.
    /// </summary>
    private static bool Quantity(decimal value)
    {
        return value >= 0 && value <= 999_999m &&
               decimal.Round(value, 4, MidpointRounding.ToZero) == value;
    }

    /// <summary>
    /// Accepts only a non-empty GUID in hyphenated "D" form whose text equals its own lowercase
    /// rendering, so an uppercase spelling of a valid GUID is rejected.
    /// </summary>
    private static bool CanonicalId(string? value)
    {
        if (!Guid.TryParseExact(value, "D", out Guid parsed) || parsed == Guid.Empty)
        {
            return false;
        }

        return string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Non-empty, within the maximum length, with no leading or trailing whitespace and no control
    /// characters.
    /// </summary>
    private static bool Bounded(string? value, int maximum)
    {
        return value is { Length: > 0 } && value.Length <= maximum &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               !value.Any(char.IsControl);
    }

    /// <summary>
    /// Exactly 64 lowercase hexadecimal characters; uppercase digests fail.
    /// </summary>
    private static bool Sha(string? value)
    {
        return value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Both digests must be well formed before they are decoded and compared with FixedTimeEquals.
    /// The decoded buffers are zeroed afterwards, and a malformed side returns false instead of
    /// throwing.
    /// </summary>
    private static bool FixedSha(string? left, string right)
    {
        if (!Sha(left) || !Sha(right))
        {
            return false;
        }

        byte[] leftBytes = Convert.FromHexString(left!);
        byte[] rightBytes = Convert.FromHexString(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Every structural rejection uses this one message; only the version-gap and target failures
    /// carry order and version details.
    /// </summary>
    private static InvalidDataException Invalid()
    {
        return new InvalidDataException("The protected current-order composition is invalid.");
    }

    /// <summary>
    /// Common shape for the three row kinds, so that sorting, validation and the version chain
    /// treat them alike. Exactly one of AggregateEntry, DiscountEntry or OwnPayment is set, and
    /// only aggregate rows can carry a terminal ACK version.
    /// </summary>
    private sealed record FoldEvent(
        long LocalSequence,
        string OperationId,
        string ReceiptId,
        int BusinessId,
        string NodeId,
        string OrderStableSyncId,
        long PreviousVersion,
        long ResultingVersion,
        long? TerminalAckResultingVersion,
        string TransportState,
        HybridEdgeAggregateOverlayEntryV2? AggregateEntry,
        HybridEdgePosOrderDiscountStoredOverlayV2? DiscountEntry,
        HybridEdgeOwnLocalCurrentPaymentTransitionV1? OwnPayment = null)
    {
        internal static FoldEvent ForOwnPayment(
            HybridEdgeOwnLocalCurrentPaymentTransitionV1 value)
        {
            return new FoldEvent(
                value.LocalSequence,
                value.OperationId,
                value.ReceiptId,
                value.BusinessId,
                value.NodeId,
                value.OrderStableSyncId,
                value.PreviousVersion,
                value.ResultingVersion,
                null,
                value.TransportState,
                null,
                null,
                value);
        }

        /// <summary>
        /// For aggregate rows the aggregate id serves as the order id, which ValidateEvents
        /// compares with the requested order, and the ACK version is taken from the attached
        /// terminal ACK.
        /// </summary>
        internal static FoldEvent ForAggregate(HybridEdgeAggregateOverlayEntryV2 value)
        {
            return new FoldEvent(
                value.LocalSequence,
                value.OperationId,
                value.ReceiptId,
                value.BusinessId,
                value.NodeId,
                value.AggregateId,
                value.PreviousAggregateVersion,
                value.ResultingAggregateVersion,
                value.TerminalAck?.ResultingAggregateVersion,
                value.TransportState,
                value,
                null,
                null);
        }

        /// <summary>
        /// Discount rows take their operation id, order id and versions from the payload, while the
        /// sequence, receipt, business, node and transport state come from the stored overlay.
        /// </summary>
        internal static FoldEvent ForDiscount(HybridEdgePosOrderDiscountStoredOverlayV2 value)
        {
            return new FoldEvent(
                value.LocalSequence,
                value.Payload.OperationId,
                value.ReceiptId,
                value.BusinessId,
                value.NodeId,
                value.Payload.OrderStableSyncId,
                value.Payload.PreviousOrderVersion,
                value.Payload.ResultingOrderVersion,
                null,
                value.TransportState,
                null,
                value,
                null);
        }
    }
}
