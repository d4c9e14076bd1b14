/*
 * Builds one read-only operational order view from a signed base state, an overlay chain, discount
 * overlays and the node's own payment transitions. ComposeOrder takes the highest version seen
 * across all inputs and lets the current-order composer fold them into an order. It then chooses
 * notes and local provenance, composes discount and campaign histories and checks them against the
 * order's discount total. Customer financial state, terminal metadata, predecessor, item returns
 * and delivery state are attached only when they match the composed order's identity and version.
 * The helper methods are static and share no state. A section that cannot be proven is returned as
 * null, while identity or version conflicts throw InvalidOverlay.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Data;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalOperationalOrderReadService
{
    /// <summary>
    /// Composes the view in a fixed order: fold the order, select notes and provenance, then derive
    /// each optional section from that folded order. Several later checks compare against
    /// order.Order.Version, so the fold has to come first.
    /// </summary>
    private static HybridEdgeLocalOperationalOrderView ComposeOrder(
        int businessId,
        string nodeId,
        string aggregateId,
        int? canonicalOrderId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> chain,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discounts,
        bool allowCanonicalizedDiscountEntries,
        HybridEdgeCurrentOrderStateV1? signedBase,
        HybridEdgeExactProtectedLocalOrderCustomerBaseV1? localCustomerFinancialBase,
        HybridEdgeRetainedLocalOrderProvenanceV1? retainedLocalProvenance,
        bool allowSignedBaseWithoutLocalProvenance,
        IReadOnlyDictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1> reversalItemAllocationEvidence,
        ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion>? receiptInclusions = null,
        HybridEdgeLocalDiscountHistorySourceV1? discountHistorySource = null,
        HybridEdgeLocalOperationalCanonicalTerminalMetadataV1? canonicalTerminalMetadata = null,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>? retainedPrefixEntries = null,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2>? retainedDiscountPrefixEntries = null,
        IReadOnlyList<HybridEdgeOwnLocalCurrentPaymentTransitionV1>? ownPaymentTransitions = null)
    {
        // Defaulting to an empty array keeps the version Max and the composer call working on
        // plain sequences. Because the signed base always contributes a version (0 when it is
        // absent), Max never sees an empty sequence.
        ownPaymentTransitions ??= Array.Empty<HybridEdgeOwnLocalCurrentPaymentTransitionV1>();
        // Composition only resolves existing base/overlay versions. LocalOperations
        // stamps a new version when it actually performs an append or prune.
        var pendingVersion = new[] { signedBase?.Order.Version ?? 0L }
            .Concat(chain.Select(entry => entry.ResultingAggregateVersion)
                .Concat(discounts.Select(entry => entry.Payload.ResultingOrderVersion))
                .Concat(ownPaymentTransitions.Select(row => row.ResultingVersion)))
            .Max();
        // pendingVersion is the largest existing version among all inputs. For example, a base at
        // 5, chain entries at 6 and 7, a discount overlay at 8 and a payment transition at 7 give
        // 8.
        var order = HybridEdgeCurrentOrderComposerV1.Compose(
            signedBase,
            chain,
            discounts,
            businessId,
            nodeId,
            aggregateId,
            pendingVersion,
            allowCanonicalizedDiscountEntries,
            reversalItemAllocationEvidence,
            ownPaymentTransitions,
            false);
        // An order that was not created locally can only be composed on top of a signed base.
        // Overlays alone cannot stand in for it.
        if (!order.IsLocallyCreated && signedBase is null)
        {
            throw InvalidOverlay();
        }
        // Only the latest note entry counts, ordered by local sequence and then by ordinal
        // operation id, so entries with the same sequence still sort deterministically.
        var lastNoteEntry = chain
            .Where(entry => string.Equals(
                entry.PayloadKind,
                OrderNotePayloadKind,
                StringComparison.Ordinal))
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .LastOrDefault();
        // The latest chain note wins. Otherwise the signed base's canonical notes are used,
        // stamped with the base version. Without either one, notes are null.
        var notes = lastNoteEntry is not null
            ? ParseExactOrderNoteEntry(lastNoteEntry)
            : signedBase is not null && signedBase.HasCanonicalNotes
                ? new HybridEdgeLocalOperationalOrderNoteSnapshot(
                    signedBase.CanonicalNotes,
                    aggregateId,
                    signedBase.Order.Version)
                : null;
        // This takes the last chain entry of any payload kind, using the same sequence and
        // operation-id ordering as the notes.
        var localDiscountProvenanceEntry = chain
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .LastOrDefault();
        // This is the latest discount overlay, ordered by its own local sequence and then by the
        // payload operation id.
        var localDiscountProvenanceEvent = discounts
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.Payload.OperationId, StringComparer.Ordinal)
            .LastOrDefault();
        // The discount event supplies provenance only when its local sequence is strictly greater
        // than the last chain entry's; a tie goes to the chain entry. When both lists are empty,
        // the retained provenance passed in by the caller is used.
        var localProvenance = localDiscountProvenanceEvent is not null
            && (localDiscountProvenanceEntry is null
                || localDiscountProvenanceEvent.LocalSequence > localDiscountProvenanceEntry.LocalSequence)
            ? new HybridEdgeRetainedLocalOrderProvenanceV1(
                ToProvenance(localDiscountProvenanceEvent),
                localDiscountProvenanceEvent.Payload.ResultingOrderVersion)
            : localDiscountProvenanceEntry is not null
                ? new HybridEdgeRetainedLocalOrderProvenanceV1(
                    ToProvenance(localDiscountProvenanceEntry),
                    localDiscountProvenanceEntry.ResultingAggregateVersion)
                : retainedLocalProvenance;
        // Composing without any provenance is allowed only for a clean signed base. The flag must
        // be set, the base must exist and not be locally created, and there must be no chain
        // entries, no discount overlays and no receipt inclusions; a null or empty inclusion array
        // passes.
        if (localProvenance is null
            && (!allowSignedBaseWithoutLocalProvenance
                || signedBase is null
                || signedBase.IsLocallyCreated
                || chain.Count > 0
                || discounts.Count > 0
                || receiptInclusions is { Length: > 0 }))
        {
            throw InvalidOverlay();
        }
        // A local append remains pending while the signed CEF drains. Once the
        // signed aggregate version covers this provenance, the signed bundle is
        // authoritative and the local entries are historical overlay records.
        long? localVersion =
            localProvenance is not null && signedBase is not null && signedBase.Order.Version > localProvenance.ResultingAggregateVersion
                ? localProvenance.ResultingAggregateVersion
                : null;
        // Signed discount history is tried first. If it yields null, the history is rebuilt from
        // local genesis. Retained prefix lists replace chain and discounts whenever the caller
        // supplies them.
        var discountHistory = HybridEdgeLocalOperationalDiscountHistoryComposerV1.TryCompose(
            discountHistorySource,
            order.Order.Version,
            retainedPrefixEntries ?? chain)
            ?? TryComposeLocalGenesisDiscountHistory(
                businessId,
                nodeId,
                aggregateId,
                retainedPrefixEntries ?? chain,
                retainedDiscountPrefixEntries ?? discounts,
                allowCanonicalizedDiscountEntries,
                reversalItemAllocationEvidence,
                order.Order,
                ownPaymentTransitions);
        // Campaigns come from the signed discount ledger when it exactly matches the current
        // order. Otherwise they are derived from the latest repricing entry.
        var appliedCampaigns = TryComposeAppliedCampaigns(
                discountHistorySource?.SignedOrder,
                order.Order)
            ?? TryComposeRepricedCampaigns(
                retainedPrefixEntries ?? chain,
                order.Order);
        // The history is checked only when one exists and campaign amounts are known or not
        // needed. For example, unreversed manual entries of 3 plus unreversed campaign amounts of
        // 2 must equal DiscountAmount 5, or the history is dropped. If the order has campaign
        // history but no campaigns resolved, this check is skipped.
        if (discountHistory is not null
            && (!order.Order.HasCampaignHistory || appliedCampaigns is not null))
        {
            var manualDiscount = discountHistory.Entries
                .Where(entry => !entry.IsReversed)
                .Sum(entry => entry.Amount);
            var campaignDiscount = appliedCampaigns is null
                ? 0m
                : appliedCampaigns.Entries
                    .Where(entry => !entry.IsReversed)
                    .Sum(entry => entry.DiscountAmount);
            if (manualDiscount + campaignDiscount != order.Order.DiscountAmount)
            {
                discountHistory = null;
            }
        }
        // PersistOrderState is a single atomic aggregate-version boundary:
        // order, discount lines, and terminal metadata must describe the exact
        // same aggregate version or no metadata may be attached.
        var customerFinancial = ComposeCustomerFinancial(
            aggregateId,
            signedBase,
            localCustomerFinancialBase,
            chain,
            discounts,
            order.Order);
        // Terminal metadata is attached only when its canonical order id, aggregate version and
        // order sync id all equal this order's. A partial match yields null rather than metadata
        // from another version.
        var canonicalMetadata = canonicalTerminalMetadata is not null
            && canonicalTerminalMetadata.CanonicalOrderId == canonicalOrderId
            && canonicalTerminalMetadata.AggregateVersion == order.Order.Version
            && string.Equals(
                canonicalTerminalMetadata.OrderStableSyncId,
                aggregateId,
                StringComparison.Ordinal)
                ? canonicalTerminalMetadata
                : null;
        // The decoded predecessor is copied into the view type only when it is exact for the
        // composed order. Otherwise the view carries no predecessor.
        var predecessor = order.OperationalPredecessor is { } decodedPredecessor
            && decodedPredecessor.IsExactFor(order.Order)
                ? new HybridEdgeLocalOperationalOrderPredecessorV1(
                    decodedPredecessor.OperationId,
                    decodedPredecessor.ReceiptId,
                    decodedPredecessor.ResultSha256,
                    decodedPredecessor.AggregateId,
                    decodedPredecessor.ResultingAggregateVersion)
                : null;
        // Item returns follow the same rule and are kept only when exact for the composed order.
        var itemReturns = order.ItemReturns is { } returns && returns.IsExactFor(order.Order)
            ? returns
            : null;
        // The delivery state begins as the composer's result and may be replaced below by a newer
        // lifecycle entry.
        var deliverySnapshot = order.DeliveryState;
        // The latest delivery lifecycle entry is searched for no later than the composed version,
        // so entries beyond the order cannot describe its delivery state.
        var latestDeliveryEntry = (retainedPrefixEntries ?? chain)
            .Where(entry => string.Equals(
                entry.CommandType,
                "delivery.lifecycle",
                StringComparison.Ordinal)
                && entry.ResultingAggregateVersion <= order.Order.Version)
            .MaxBy(entry => entry.ResultingAggregateVersion);
        // The entry replaces the snapshot only when the snapshot is missing or the entry is
        // strictly newer. An entry at the same version keeps the composer's state.
        if (latestDeliveryEntry is not null
            && (deliverySnapshot is null
                || latestDeliveryEntry.ResultingAggregateVersion > deliverySnapshot.Version))
        {
            deliverySnapshot = HybridEdgeCurrentOrderComposerV1.ReadDeliveryState(latestDeliveryEntry);
        }
        // The canonical delivery hash is exposed only when its snapshot version equals the order
        // version. A hash from an older version becomes null.
        var result = new HybridEdgeLocalOperationalOrderView(
            aggregateId,
            canonicalOrderId,
            order.Order.Version,
            order.Order,
            notes,
            localProvenance?.LocalOperational,
            false,
            localVersion,
            receiptInclusions,
            discountHistory,
            customerFinancial,
            canonicalMetadata,
            predecessor,
            itemReturns,
            appliedCampaigns)
        {
            DeliveryState = deliverySnapshot,
            CanonicalDeliverySnapshotSha256 = order.CanonicalDeliverySnapshotVersion == order.Order.Version
                ? order.CanonicalDeliverySnapshotSha256
                : null,
            FloorDeliveryCourier = order.CanonicalDeliveryCourier,
            // Identity is the exact requested/resolved business ordinal. It
            // never comes from retained order/version/hash rows.
            DeliveryBusinessId = businessId,
        };
        return result;
    }

    /// <summary>
    /// Binds a current campaign total only when every campaign-specific
    /// delta row belongs to the exact signed terminal/base prefix and the
    /// canonical order metadata still has the same version/total/status.
    /// Manual-discount histories and every non-campaign current-order command
    /// therefore remain protected by their existing independent evidence.
    /// </summary>
    internal static HybridEdgeLocalOperationalAppliedCampaignsV1? TryComposeAppliedCampaigns(
        PosDiscountLedgerOrderV1? signedOrder,
        PosOpenOrderSnapshot currentOrder)
    {
        // Every listed total, status, currency, version and identity must match the current order
        // exactly. The combined manual and campaign discount must also equal the order's
        // DiscountAmount. A default array or more than 128 campaign rows rejects the ledger.
        if (signedOrder is null
            || signedOrder.CampaignDiscounts.IsDefault
            || signedOrder.CampaignDiscounts.Length > 128
            || !string.Equals(signedOrder.OrderStableSyncId, currentOrder.OrderStableSyncId, StringComparison.Ordinal)
            || signedOrder.Version != currentOrder.Version
            || !string.Equals(signedOrder.Status, currentOrder.Status, StringComparison.Ordinal)
            || !string.Equals(signedOrder.Currency, currentOrder.CurrencyCode, StringComparison.Ordinal)
            || signedOrder.TotalAmount != currentOrder.TotalAmount
            || signedOrder.ManualDiscountAmount + signedOrder.CampaignDiscountAmount
                != currentOrder.DiscountAmount
            || signedOrder.TaxAmount != currentOrder.TaxAmount
            || signedOrder.FinalAmount != currentOrder.FinalAmount
            || signedOrder.TenderPaidTotal != currentOrder.AmountPaid
            || signedOrder.AmountDue != currentOrder.AmountDue
            || signedOrder.ChangeAmount != currentOrder.ChangeAmount)
        {
            return null;
        }
        // The builder capacity equals the row count. MoveToImmutable requires count and capacity
        // to be equal, and an early return leaves the builder unused.
        var builder = ImmutableArray.CreateBuilder<HybridEdgeLocalOperationalAppliedCampaignEntryV1>(
            signedOrder.CampaignDiscounts.Length);
        foreach (var entry in signedOrder.CampaignDiscounts)
        {
            // One campaign row without a source operation id rejects the whole ledger rather than
            // producing a partial list.
            if (entry.SourceOperationId is null)
            {
                return null;
            }
            builder.Add(new HybridEdgeLocalOperationalAppliedCampaignEntryV1(
                entry.CampaignStableSyncId,
                entry.SourceOperationId,
                entry.Amount,
                entry.IsReversed));
        }
        return new HybridEdgeLocalOperationalAppliedCampaignsV1(
            currentOrder.Version,
            builder.MoveToImmutable());
    }

    /// <summary>
    /// Derives campaign amounts from the newest readable repricing entry within the current
    /// version. It returns null when a later campaign command exists or when the amounts do not add
    /// up.
    /// </summary>
    private static HybridEdgeLocalOperationalAppliedCampaignsV1? TryComposeRepricedCampaigns(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> chain,
        PosOpenOrderSnapshot currentOrder)
    {
        // Only repricing commands at or below the current version are considered, and they are
        // ordered newest first.
        var repricingEntries = chain
            .Where(entry => HybridEdgePosOrderItemQuantityCampaignEvidenceV2.IsRepricingCommandType(entry.CommandType)
                && entry.ResultingAggregateVersion <= currentOrder.Version)
            .OrderByDescending(entry => entry.ResultingAggregateVersion);
        foreach (var repricingEntry in repricingEntries)
        {
            var repricing = HybridEdgePosOrderItemQuantityCampaignEvidenceV2.ReadResult(repricingEntry);
            // An unreadable repricing result is skipped so that the next older repricing entry is
            // tried.
            if (repricing is null)
            {
                continue;
            }
            // The repricing must be the latest campaign mutation represented in
            // this aggregate. Later campaign commands claim no campaign exception.
            if (chain.Any(later => later.ResultingAggregateVersion > repricingEntry.ResultingAggregateVersion
                && later.CommandType is "order.campaign-applied" or "order.campaign-reversed"))
            {
                // A campaign apply or reverse that is newer than the chosen repricing ends the
                // search with null. Older repricings are not tried, because they would be older
                // still.
                return null;
            }
            // The repricing result is applied to the campaign list from the ledger that preceded
            // it.
            var campaigns = HybridEdgePosOrderItemQuantityCampaignEvidenceV2.ApplyResult(
                repricing,
                repricing.PreviousLedger.Campaigns);
            // Unreversed campaign amounts plus the repricing's manual amount (0 when absent) must
            // equal the order discount. For example, campaigns 4 and a reversed 1 plus manual 2
            // give 6.
            var computed = campaigns.Where(campaign => !campaign.IsReversed).Sum(campaign => campaign.DiscountAmount)
                + (repricing.ManualDiscountAmount ?? 0m);
            if (computed != currentOrder.DiscountAmount)
            {
                // A mismatch returns null for the newest readable repricing and does not fall back
                // to an older one.
                return null;
            }
            return new HybridEdgeLocalOperationalAppliedCampaignsV1(
                currentOrder.Version,
                campaigns.Select(campaign => new HybridEdgeLocalOperationalAppliedCampaignEntryV1(
                    campaign.CampaignStableSyncId,
                    campaign.SourceOperationId,
                    campaign.DiscountAmount,
                    campaign.IsReversed)).ToImmutableArray());
        }
        // Reached when no repricing entry could be read.
        return null;
    }

    /// <summary>
    /// Folds customer and settlement state from exactly one customer base. The base is either the
    /// signed base's or a local protected base, never both. Entries are replayed up to the current
    /// order version.
    /// </summary>
    private static HybridEdgeLocalOperationalOrderCustomerFinancialV1? ComposeCustomerFinancial(
        string orderStableSyncId,
        HybridEdgeCurrentOrderStateV1? signedBase,
        HybridEdgeExactProtectedLocalOrderCustomerBaseV1? localCustomerFinancialBase,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        PosOpenOrderSnapshot currentOrder)
    {
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        ArgumentNullException.ThrowIfNull(discountEntries);
        // This sealed customer/settlement fold is only meaningful for the
        // current canonical order aggregate. Retained prefixes are never
        // evidence for this view.
        ArgumentNullException.ThrowIfNull(currentOrder);
        // The current order must carry this aggregate's sync id and a positive version before any
        // base is examined.
        if (!string.Equals(
                currentOrder.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal)
            || currentOrder.Version <= 0)
        {
            throw InvalidOverlay();
        }
        // A signed base and a local customer base are mutually exclusive, and supplying both is an
        // invalid overlay.
        if (signedBase is not null && localCustomerFinancialBase is not null)
        {
            throw InvalidOverlay();
        }
        var customerBase = signedBase?.CustomerFinancialBase;
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> evaluatedAggregateEntries =
            aggregateEntries;
        // The local base is used only when there is no signed base. It must belong to this order,
        // its order version must equal its customer base version, and its source operation must be
        // the earliest chain entry.
        if (customerBase is null
            && signedBase is null
            && localCustomerFinancialBase is not null)
        {
            customerBase = localCustomerFinancialBase.CustomerFinancialBase;
            if (!string.Equals(
                    localCustomerFinancialBase.Order.OrderStableSyncId,
                    orderStableSyncId,
                    StringComparison.Ordinal)
                || localCustomerFinancialBase.Order.Version != customerBase.AggregateVersion
                || !string.Equals(
                    localCustomerFinancialBase.SourceOperationId,
                    aggregateEntries
                        .OrderBy(entry => entry.LocalSequence)
                        .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
                        .FirstOrDefault()?.OperationId,
                    StringComparison.Ordinal))
            {
                throw InvalidOverlay();
            }
            // The operation the local base came from is removed, so the fold replays only the
            // entries after it.
            evaluatedAggregateEntries = aggregateEntries
                .Where(entry => !string.Equals(
                    entry.OperationId,
                    localCustomerFinancialBase.SourceOperationId,
                    StringComparison.Ordinal))
                .ToArray();
        }
        // Without any customer base, the view has no customer financial section, which is not an
        // error.
        if (customerBase is null)
        {
            return null;
        }
        // The base version must lie between 1 and the current version. A signed base must also
        // match the customer base version and order sync id exactly.
        if (!string.Equals(
                customerBase.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal)
            || customerBase.AggregateVersion <= 0
            || customerBase.AggregateVersion > currentOrder.Version
            || (signedBase is not null
                && (customerBase.AggregateVersion != signedBase.Order.Version
                    || !string.Equals(
                        signedBase.Order.OrderStableSyncId,
                        orderStableSyncId,
                        StringComparison.Ordinal))))
        {
            throw InvalidOverlay();
        }
        // Identity is bound for every replay from this signed base. Purchase
        // and room-folio settlement data only appears after their explicit
        // verified posting commands, so no predecessor command is special.
        var state = HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
            .FoldCurrentOrderCustomerFinancialState(
                customerBase,
                evaluatedAggregateEntries,
                discountEntries,
                currentOrder.Version,
                null);
        // Local charge settlement is resolved against the current order after the fold.
        state = HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
            .ResolveLocalChargeSettlement(state, currentOrder);
        // The folded state has to land on the current order's identity and exact version, or the
        // overlay is invalid.
        if (!string.Equals(state.OrderStableSyncId, currentOrder.OrderStableSyncId, StringComparison.Ordinal)
            || state.AggregateVersion != currentOrder.Version)
        {
            throw InvalidOverlay();
        }
        // Settlement payment operation ids are sorted ordinally so that the view is deterministic.
        // A null list stays null instead of becoming empty.
        return new HybridEdgeLocalOperationalOrderCustomerFinancialV1(
            state.CustomerStableSyncId,
            state.CustomerDisplayName,
            state.HasActiveCustomerAccountCharge,
            state.CustomerAccountSettlementPaymentSourceOperationIds is null
                ? null
                : state.CustomerAccountSettlementPaymentSourceOperationIds
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToImmutableArray());
    }

    /// <summary>
    /// Accepts exactly 64 characters of lowercase hex. Uppercase digits, other lengths and null all
    /// fail.
    /// </summary>
    private static bool IsDiscountHistorySha256(string? value)
    {
        return value is not null
            && value.Length == 64
            && value.All(character => character is >= '0' and <= '9'
                or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Compares the value fields only, which are amount, type, percent and reason. Source ids,
    /// users and hashes are not compared.
    /// </summary>
    private static bool SameDiscountValue(
        PosDiscountManualEntryV1 entry,
        HybridEdgePosOrderDiscountOverlayLedgerV2 intent)
    {
        return entry.Amount == intent.Amount
            && string.Equals(entry.DiscountType, intent.DiscountType, StringComparison.Ordinal)
            && entry.PercentValue == intent.PercentValue
            && string.Equals(entry.Reason, intent.Reason, StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches a ledger entry to an overlay intent. The value must be equal, or, when
    /// allowRepricedApply is set, a percent "apply" may differ only in amount. After that, the
    /// action-specific provenance must match.
    /// </summary>
    private static bool SameExactDiscountIntent(
        PosDiscountManualEntryV1 entry,
        HybridEdgePosOrderDiscountOverlayLedgerV2 intent,
        bool allowRepricedApply = false)
    {
        if (!SameDiscountValue(entry, intent)
            && !(allowRepricedApply
                && intent.Action == "apply"
                && entry.DiscountType == "Percent"
                && intent.DiscountType == entry.DiscountType
                && entry.PercentValue == intent.PercentValue
                && entry.Reason == intent.Reason))
        {
            return false;
        }
        // An apply must match the source operation, user, timestamp and command hash. An override
        // or reverse requires a reversed entry with a matching reversal source and hash. Any other
        // action fails.
        return intent.Action switch
        {
            "apply" => string.Equals(
                    entry.SourceOperationId,
                    intent.DiscountSourceOperationId,
                    StringComparison.Ordinal)
                && string.Equals(entry.AppliedByUserId, intent.UserId, StringComparison.Ordinal)
                && entry.AppliedAtUtc == intent.OccurredAtUtc
                && string.Equals(entry.ApplyCommandSha256, intent.CommandSha256, StringComparison.Ordinal),
            "override" or "reverse" => entry.IsReversed
                && string.Equals(
                    entry.ReversalSourceOperationId,
                    intent.ReversalSourceOperationId,
                    StringComparison.Ordinal)
                && string.Equals(entry.ReversalCommandSha256, intent.CommandSha256, StringComparison.Ordinal),
            _ => false,
        };
    }

    /// <summary>
    /// Finds the single manual entry with this source operation id. Both zero matches and more than
    /// one match return false.
    /// </summary>
    private static bool TryFindManual(
        List<PosDiscountManualEntryV1> manuals,
        string sourceOperationId,
        out int index,
        out PosDiscountManualEntryV1? entry)
    {
        // Both out values start in a not-found state, so a list without any match returns -1 and
        // null.
        index = -1;
        entry = null;
        for (var candidate = 0; candidate < manuals.Count; candidate++)
        {
            if (!string.Equals(
                manuals[candidate].SourceOperationId,
                sourceOperationId,
                StringComparison.Ordinal))
            {
                continue;
            }
            // Never choose the first/last row. Duplicate exact evidence is a
            // reconciliation problem, not a license to guess which row is real.
            if (index >= 0)
            {
                // A second match returns false at once, and no row is chosen between the
                // duplicates.
                return false;
            }
            index = candidate;
            entry = manuals[candidate];
        }
        return index >= 0 && entry is not null;
    }
}
