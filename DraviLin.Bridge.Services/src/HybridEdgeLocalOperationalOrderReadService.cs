/*
 * Reads one node's local operational orders for a validated device lease, composing each order
 * from its local overlay chain and, when asked, reconciling it with the durable current-order row.
 * Callers start from a lease, which TryResolveExactScope turns into a business and node id that
 * must match the configuration. They then read overlays or stored rows and check the configured
 * scope again before returning, so a scope change during the read discards the result. Compose
 * groups overlay entries by order. ReconcileDurableLocalCurrentHead decides whether a durable row
 * mirrors, advises or replaces the composed head, and carries discount history forward only when
 * the discount basis provably holds. Receipt-print reads also rebuild terminal receipt,
 * order-created and payment transitions, and the only shared mutable state is a bounded set of
 * already-logged campaign warnings.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalOperationalOrderReadService
{
    /// <summary>
    /// True only for a non-empty string of at most maximumLength characters with no leading or
    /// trailing whitespace and no control characters, so " node" fails because Trim changes it, and
    /// "a\tb" fails on the tab.
    /// </summary>
    private static bool IsBounded(string? value, int maximumLength) => value is { Length: > 0 } && value.Length <= maximumLength && value == value.Trim() && !value.Any(char.IsControl);
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits, so an uppercase digest of the same bytes is
    /// rejected rather than normalized.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Logs a campaign-sidecar failure at most once per order and version, using
    /// _campaignSidecarWarned as the record of keys already logged.
    /// </summary>
    private void WarnCampaignSidecarOnce(string orderStableSyncId, long version, Exception exception)
    {
        // The set is cleared wholesale once it grows past 4096 keys instead of evicting single
        // keys; memory stays bounded, but keys logged before the clear can log again.
        if (_campaignSidecarWarned.Count > MaximumEntries)
        {
            _campaignSidecarWarned.Clear();
        }

        // The key joins order id and invariant-formatted version, for example "…:7"; TryAdd
        // returning false means this pair was already logged, so nothing more is written.
        if (!_campaignSidecarWarned.TryAdd(
                orderStableSyncId + ":" + version.ToString(CultureInfo.InvariantCulture), 0))
        {
            return;
        }

        // Cap the reason so a long exception message cannot flood the log.
        var reason = exception.Message.Length > 160 ? exception.Message[..160] : exception.Message;
        // The logger is optional, so without one the key is still recorded but no warning appears.
        _logger?.LogWarning(
            "Current local campaign sidecar could not be composed at order version {Version}; " +
            "the order shows without its campaign list until Cloud's copy arrives. Reason={Reason}",
            version,
            reason);
    }

    /// <summary>
    /// Reconciles one composed order with its durable local row. A missing row is seeded
    /// from the composed order first; a reconciled successor that keeps the discount basis
    /// and is proven by a local payment suffix carries the discount history along.
    /// </summary>
    private async Task<HybridEdgeLocalOperationalOrderView> ReconcileDurableLocalCurrentHeadAsync(
        HybridEdgeLocalOperationalOrderView composed,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken,
        HybridEdgeCurrentLocalOrderOverlayReadV1? localOverlayRead = null)
    {
        // Without a durable store there is nothing to reconcile against, so the composed view
        // passes through untouched.
        if (_localCurrentOrders is null)
        {
            return composed;
        }

        var current = await _localCurrentOrders.ReadAsync(
            businessId, nodeId, orderStableSyncId, null, cancellationToken).ConfigureAwait(false);
        // Seeding is tried only when no row exists, and the row is read again only if seeding
        // reports success, so reconciliation below sees the seeded row; a failed seed leaves the
        // missing read result in place.
        if (current.IsMissing &&
            await _localCurrentOrders.SeedVerifiedUnpaidOperationalOrderAsync(
                businessId,
                nodeId,
                composed,
                cancellationToken).ConfigureAwait(false))
        {
            current = await _localCurrentOrders.ReadAsync(
                businessId, nodeId, orderStableSyncId, null, cancellationToken).ConfigureAwait(false);
        }

        // The first pass never carries discount history; a newer durable head therefore comes back
        // with DiscountHistory null unless the checks below justify a second pass.
        var reconciled = ReconcileDurableLocalCurrentHead(composed, current);
        // A second pass with carry is taken only when the row really replaced the head (a new
        // instance at a higher version), history was dropped, the composed totals, discount and
        // items still match the new head, and the store proves the local payment steps after the
        // composed version kept the discount.
        if (!ReferenceEquals(reconciled, composed) &&
            reconciled.AggregateVersion > composed.AggregateVersion &&
            reconciled.DiscountHistory is null &&
            PreservesDiscountBasis(composed, reconciled.Snapshot) &&
            await _localCurrentOrders.ProvesDiscountPreservingLocalPaymentSuffixAsync(
                current,
                composed.AggregateVersion,
                cancellationToken).ConfigureAwait(false))
        {
            // This call re-checks PreservesDiscountBasis itself before restamping history and
            // campaigns to the head version.
            return ReconcileDurableLocalCurrentHead(
                composed,
                current,
                carryDiscountHistory: true);
        }

        // Otherwise the local chain tip gets one more chance to supply the history; when that does
        // not apply, the reconciled view is returned as is.
        return await CarryLocalChainTipDiscountHistoryAsync(
            reconciled, businessId, nodeId, localOverlayRead, current,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when the composed order's discount history and applied campaigns are complete
    /// at its own version and the later head keeps the same totals, discount and items, so
    /// the discount basis still holds for that head.
    /// </summary>
    internal static bool PreservesDiscountBasis(
        HybridEdgeLocalOperationalOrderView composed,
        PosOpenOrderSnapshot head,
        bool allowEqualVersion = false)
    {
        // The basis is usable only when history exists at exactly the composed version with
        // initialized entries, nothing is unprojected, the snapshot is at that version, and any
        // applied-campaign list is also current and initialized.
        var discountHistory = composed.DiscountHistory;
        var appliedCampaigns = composed.AppliedCampaigns;
        if (discountHistory is null ||
            discountHistory.Version != composed.AggregateVersion ||
            discountHistory.Entries.IsDefault ||
            composed.HasUnprojectedDeltas ||
            composed.Snapshot.Version != composed.AggregateVersion ||
            (appliedCampaigns is not null &&
             (appliedCampaigns.Version != composed.AggregateVersion || appliedCampaigns.Entries.IsDefault)))
        {
            return false;
        }

        var basis = composed.Snapshot;
        // Only non-reversed entries count; for example, history entries 2.00 and a reversed 1.00
        // plus a campaign 0.50 give 2.50, which the head's DiscountAmount must equal.
        var historyDiscount = discountHistory.Entries
            .Where(entry => !entry.IsReversed)
            .Sum(entry => entry.Amount);
        var campaignDiscount = appliedCampaigns is null
            ? 0m
            : appliedCampaigns.Entries
                .Where(entry => !entry.IsReversed)
                .Sum(entry => entry.DiscountAmount);
        // By default the head must be strictly later than the basis, while allowEqualVersion also
        // admits the same version; currency, total, discount, tax and item count must all be
        // unchanged.
        if (head.OrderStableSyncId != basis.OrderStableSyncId ||
            (allowEqualVersion ? head.Version < basis.Version : head.Version <= basis.Version) ||
            head.CurrencyCode != basis.CurrencyCode ||
            head.TotalAmount != basis.TotalAmount ||
            head.DiscountAmount != basis.DiscountAmount ||
            head.TaxAmount != basis.TaxAmount ||
            head.DiscountAmount != historyDiscount + campaignDiscount ||
            head.Items.Length != basis.Items.Length)
        {
            return false;
        }

        // Items are matched by stable id with ordinal comparison; duplicate ids in the basis make
        // ToDictionary throw ArgumentException.
        var basisItems = basis.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // Each head item must find its basis item and keep the same quantity and total price;
        // other item fields may differ without breaking the basis.
        return basisItems.Count == head.Items.Length &&
               head.Items.All(
                   item => basisItems.TryGetValue(item.OrderItemStableSyncId, out var basisItem) &&
                           item.Quantity == basisItem.Quantity &&
                           item.TotalPrice == basisItem.TotalPrice);
    }

    /// <summary>
    /// A durable row yields one of three outcomes: <b>mirror</b> (the composed view is
    /// returned unchanged when the row cannot be projected or is older); <b>advisory</b>
    /// at the same version the row never outranks the composed payment head unless it is
    /// the same head or a refund-settled form of it; or <b>reconcile</b> a newer row
    /// becomes the head while the composed display identity is kept.
    /// </summary>
    internal static HybridEdgeLocalOperationalOrderView ReconcileDurableLocalCurrentHead(
        HybridEdgeLocalOperationalOrderView composed,
        LocalCurrentOrderReadResult current,
        bool carryDiscountHistory = false)
    {
        // Mirror case: if the row cannot be projected, names another order, or is older than the
        // composed version, the composed view is returned unchanged.
        var orderStableSyncId = composed.OrderStableSyncId;
        if (!LocalCurrentOrderStore.TryCreateOperationalReadProjection(current, out var head) ||
            head is null ||
            !StringComparer.Ordinal.Equals(head.OrderStableSyncId, orderStableSyncId) ||
            head.Version < composed.AggregateVersion)
        {
            return composed;
        }

        // The display identity (order number, creation time, daily number, platform) is
        // handed over from the durable row when it has one, never recomputed.
        var localOrderNumber = current.LocalOrderNumber ?? current.DisplayIdentity?.OrderNumber ?? composed.OrderNumber;
        var displayCreatedAtUtc = current.DisplayIdentity?.CreatedAtUtc ?? composed.CreatedAtUtc ?? composed.CanonicalTerminalMetadata?.CreatedAtUtc;
        var localDaily = current.Daily ?? composed.Daily;
        var localPlatform = current.DisplayIdentity?.Platform ?? composed.Platform;
        // A new record is built with `with` only when some display field differs, so an unchanged
        // view keeps its reference identity.
        if (localOrderNumber != composed.OrderNumber ||
            displayCreatedAtUtc != composed.CreatedAtUtc ||
            localDaily != composed.Daily ||
            localPlatform != composed.Platform)
        {
            composed = composed with
            {
                OrderNumber = localOrderNumber,
                CreatedAtUtc = displayCreatedAtUtc,
                Daily = localDaily,
                Platform = localPlatform,
            };
        }

        // The composed canonical order id wins and the row's id only fills a gap; two different
        // non-null ids throw InvalidDataException.
        var canonicalOrderId = composed.CanonicalOrderId ?? current.DisplayIdentity?.CanonicalOrderId;
        if (composed.CanonicalOrderId.HasValue && current.DisplayIdentity?.CanonicalOrderId is { } currentDisplayCanonicalOrderId &&
            composed.CanonicalOrderId.Value != currentDisplayCanonicalOrderId)
        {
            throw InvalidOverlay();
        }

        // Advisory case: at equal versions the row can only confirm the composed head or supply
        // its refund-settled amounts; the composed version is kept either way.
        if (head.Version == composed.AggregateVersion)
        {
            // Compares status, every money field and each item's version, quantity, quantity paid,
            // total price and status.
            var sameHead = HasSameCurrentPaymentHead(head, composed.Snapshot);

            // A refunded row at the same version: the composed head shows the amounts
            // before the refund, the row's payment projection the settled ones.
            var refundSettledHead = !sameHead &&
                                    !current.RefundLedger.IsDefaultOrEmpty &&
                                    LocalCurrentOrderStore.TryCreatePaymentProjection(current, out var paymentProjection, out _) &&
                                    paymentProjection is not null &&
                                    paymentProjection.SnapshotHash == head.SnapshotHash &&
                                    composed.Snapshot.FinalAmount == head.TotalAmount - head.DiscountAmount &&
                                    composed.Snapshot.AmountPaid == current.PaymentLedger.Sum(payment => payment.Captured.Value) &&
                                    HasSameCurrentPaymentHead(
                                        head,
                                        composed.Snapshot with { FinalAmount = head.FinalAmount, AmountPaid = head.AmountPaid });
            // A refund-settled head needs a non-empty refund ledger and a payment projection whose
            // hash equals the head's. The composed FinalAmount must equal head total minus
            // discount (20.00 − 2.00 = 18.00), and composed AmountPaid must equal the captured
            // payments (10.00 + 8.00 = 18.00). With the head's final and paid amounts swapped in,
            // the composed snapshot must then match the head.
            if (!sameHead && !refundSettledHead)
            {
                return composed;
            }

            // For a refund-settled head, the snapshot takes the head's final and paid amounts, and
            // its hash is recomputed so SnapshotHash matches the changed amounts.
            var snapshot = composed.Snapshot;
            if (refundSettledHead)
            {
                var settled = snapshot with { FinalAmount = head.FinalAmount, AmountPaid = head.AmountPaid };
                snapshot = settled with { SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(settled) };
            }

            // The same signed head: keep the composed snapshot while adopting the
            // durable row's predecessor and item returns.
            var operationalPredecessor = composed.OperationalPredecessor ?? current.OperationalPredecessor;
            // Item returns come from the durable row when TryCreateDurableCurrent yields them;
            // otherwise the composed ones stay.
            var itemReturns = HybridEdgeCurrentOrderItemReturnsV1.TryCreateDurableCurrent(head, current) ?? composed.ItemReturns;
            // Returning the same instance when nothing changed is what lets the caller's
            // ReferenceEquals test treat this as no reconciliation.
            if (sameHead &&
                composed.CanonicalOrderId == canonicalOrderId &&
                operationalPredecessor == composed.OperationalPredecessor &&
                itemReturns == composed.ItemReturns)
            {
                return composed;
            }

            // The rebuilt view keeps the composed version, discount history, campaigns, customer
            // financial data and delivery fields; only the canonical id, snapshot, predecessor and
            // item returns can differ.
            return new HybridEdgeLocalOperationalOrderView(
                orderStableSyncId,
                canonicalOrderId,
                composed.AggregateVersion,
                snapshot,
                composed.OrderNoteDelta,
                composed.LocalOperational,
                composed.HasUnprojectedDeltas,
                composed.LocalReceiptAggregateVersion,
                composed.LocalReceiptInclusions,
                composed.DiscountHistory,
                composed.CustomerFinancial,
                composed.CanonicalTerminalMetadata,
                operationalPredecessor,
                itemReturns,
                composed.AppliedCampaigns)
            {
                OrderNumber = composed.OrderNumber,
                CreatedAtUtc = composed.CreatedAtUtc,
                Platform = composed.Platform,
                DeliveryState = composed.DeliveryState,
                CanonicalDeliverySnapshotSha256 = composed.CanonicalDeliverySnapshotSha256,
                FloorDeliveryCourier = composed.FloorDeliveryCourier,
                CloudDeliveryFacts = composed.CloudDeliveryFacts,
                DeliveryBusinessId = composed.DeliveryBusinessId,
            };
        }

        // Reconcile case: the durable head is newer, and history moves along only when the caller
        // asked and the composed basis still holds at that head.
        var safeCarry = carryDiscountHistory &&
                        PreservesDiscountBasis(composed, head);
        // The view takes the head's version and snapshot and marks no unprojected deltas. It drops
        // customer financial data and canonical terminal metadata. When there is a local
        // operational part, the receipt aggregate version falls back to the composed version.
        // Discount history and campaigns are restamped to the head version when carried; otherwise
        // they become null.
        return new HybridEdgeLocalOperationalOrderView(
            orderStableSyncId,
            canonicalOrderId,
            head.Version,
            head,
            composed.OrderNoteDelta,
            composed.LocalOperational,
            false,
            composed.LocalOperational is not null
                ? composed.LocalReceiptAggregateVersion ?? composed.AggregateVersion
                : composed.LocalReceiptAggregateVersion,
            composed.LocalReceiptInclusions,
            safeCarry && composed.DiscountHistory is not null
                ? composed.DiscountHistory with { Version = head.Version }
                : null,
            customerFinancial: null,
            canonicalTerminalMetadata: null,
            current.OperationalPredecessor,
            HybridEdgeCurrentOrderItemReturnsV1.TryCreateDurableCurrent(head, current),
            appliedCampaigns: safeCarry && composed.AppliedCampaigns is not null
                ? composed.AppliedCampaigns with { Version = head.Version }
                : null)
        {
            // Unlike the equal-version path, CanonicalDeliverySnapshotSha256 and
            // CloudDeliveryFacts are not copied here, so they keep their defaults on the new view.
            OrderNumber = composed.OrderNumber,
            CreatedAtUtc = composed.CreatedAtUtc,
            Platform = composed.Platform,
            DeliveryState = composed.DeliveryState,
            FloorDeliveryCourier = composed.FloorDeliveryCourier,
            DeliveryBusinessId = composed.DeliveryBusinessId,
        };
    }

    /// <summary>
    /// Decides whether two snapshots are the same payment head: identity, version, status, every
    /// money amount and each item's payment-relevant fields must be equal.
    /// </summary>
    private static bool HasSameCurrentPaymentHead(
        PosOpenOrderSnapshot current,
        PosOpenOrderSnapshot composed)
    {
        if (current.OrderStableSyncId != composed.OrderStableSyncId ||
            current.Version != composed.Version ||
            current.Status != composed.Status ||
            current.CurrencyCode != composed.CurrencyCode ||
            current.TotalAmount != composed.TotalAmount ||
            current.DiscountAmount != composed.DiscountAmount ||
            current.TaxAmount != composed.TaxAmount ||
            current.FinalAmount != composed.FinalAmount ||
            current.AmountPaid != composed.AmountPaid ||
            current.AmountDue != composed.AmountDue ||
            current.ChangeAmount != composed.ChangeAmount ||
            current.Items.Length != composed.Items.Length)
        {
            return false;
        }

        // Duplicate item ids in the current snapshot make ToDictionary throw ArgumentException.
        var currentItems = current.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // The composed snapshot's distinct item ids must number exactly as many as the current
        // items, and each composed item must match its counterpart's version, quantity, quantity
        // paid, total price and status.
        if (composed.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != currentItems.Count ||
            composed.Items.Any(
                item => !currentItems.TryGetValue(item.OrderItemStableSyncId, out var currentItem) ||
                        item.Version != currentItem.Version ||
                        item.Quantity != currentItem.Quantity ||
                        item.QuantityPaid != currentItem.QuantityPaid ||
                        item.TotalPrice != currentItem.TotalPrice ||
                        item.Status != currentItem.Status))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads the exact receipt-print overlay set of one order at the target version and
    /// builds its terminal receipt transitions, order creation and payment transitions.
    /// Returns null when the scope is not the configured one, the overlay set is missing,
    /// empty or too large, or the composed order is not at the target version.
    /// </summary>
    private async Task<HybridEdgeLocalOperationalTerminalReceiptRead?> ReadExactReceiptPrintOrderCoreAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetAggregateVersion,
        CancellationToken cancellationToken)
    {
        // Invalid business id, node id or order id, or a scope that is no longer the configured
        // one, yields null before any store read.
        cancellationToken.ThrowIfCancellationRequested();
        if (businessId <= 0 ||
            !IsBounded(nodeId, 128) ||
            !IsCanonicalGuid(orderStableSyncId) ||
            !HasExactConfiguredScope(businessId, nodeId))
        {
            return null;
        }

        var receiptProjection = await _reader.ReadExactReceiptPrintOrderOverlaySetAsync(
            businessId,
            nodeId,
            orderStableSyncId,
            targetAggregateVersion,
            cancellationToken).ConfigureAwait(false);
        // Null is returned for a missing overlay set, one with more than 4096 aggregate plus
        // discount entries, or one without aggregate entries.
        if (receiptProjection is null ||
            receiptProjection.Overlays.AggregateEntries.Length + receiptProjection.Overlays.DiscountEntries.Length >
                MaximumEntries ||
            receiptProjection.Overlays.AggregateEntries.Length == 0)
        {
            return null;
        }

        var overlaySet = receiptProjection.Overlays;
        // Compose receives no external projections, and the active-window flag is discarded inside
        // it.
        var composedList = Compose(
            businessId,
            nodeId,
            overlaySet,
            Array.Empty<HybridEdgeExternalOrderProjectionReadOverlayV1>(),
            includeLocalCurrentActiveWindow: true);
        // An exact overlay set must compose to this single order; anything else throws
        // InvalidDataException, which ReadTerminalReceiptOrderAsync turns into null.
        if (composedList.Orders.Length != 1 ||
            !StringComparer.Ordinal.Equals(
                composedList.Orders[0].OrderStableSyncId,
                orderStableSyncId))
        {
            throw InvalidOverlay();
        }

        var composed = composedList.Orders[0];
        // If the chain ends at another version than the target, the read is not exact and yields
        // null instead of a different version.
        if (composed.AggregateVersion != targetAggregateVersion)
        {
            return null;
        }

        var discountBindingsByChainTip = receiptProjection.DiscountBindings;
        // Receipt transitions are built first, because the order-created and payment transitions
        // each look up their own entry among them.
        var terminalReceiptTransitions = CreateTerminalReceiptTransitions(
            overlaySet,
            discountBindingsByChainTip);
        var terminalReceiptOrderCreated = CreateTerminalReceiptOrderCreated(
            overlaySet.AggregateEntries,
            receiptProjection.OrderCreatedCommand,
            terminalReceiptTransitions);
        var terminalReceiptPaymentTransitions = CreateTerminalReceiptPaymentTransitions(
            overlaySet.AggregateEntries,
            receiptProjection.PaymentCommands,
            terminalReceiptTransitions);
        return new HybridEdgeLocalOperationalTerminalReceiptRead(
            composed,
            terminalReceiptTransitions,
            terminalReceiptOrderCreated,
            terminalReceiptPaymentTransitions);
    }

    /// <summary>
    /// Each money read resolves scope from the lease, reads the store, and checks the configured
    /// scope again, returning null if the configuration changed during the await.
    /// </summary>
    internal async Task<LocalCurrentExactPaymentHistory?> ReadExactPaymentHistoryAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        if (_localCurrentOrders is null || !TryResolveExactScope(lease, out var businessId, out var nodeId))
        {
            return null;
        }

        var history = await _localCurrentOrders.ReadExactPaymentHistoryForScreenAsync(
            businessId, nodeId, orderStableSyncId, cancellationToken).ConfigureAwait(false);
        return HasExactConfiguredScope(businessId, nodeId) ? history : null;
    }

    /// <summary>
    /// Same scope-before-and-after pattern; cursor and page size go to the store unchanged.
    /// </summary>
    internal async Task<LocalPaymentHistoryPage?> ReadPaymentPageAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        DateTimeOffset from,
        DateTimeOffset to,
        string? cursor,
        int pageSize,
        CancellationToken ct)
    {
        if (_localCurrentOrders is null || !TryResolveExactScope(lease, out var businessId, out var nodeId))
        {
            return null;
        }

        var page = await _localCurrentOrders.ReadPaymentPageAsync(
            businessId, nodeId, from, to, cursor, pageSize, ct).ConfigureAwait(false);
        return HasExactConfiguredScope(businessId, nodeId) ? page : null;
    }

    /// <summary>
    /// Same pattern for one business date's payment summary.
    /// </summary>
    internal async Task<LocalDayPaymentSummary?> ReadDayPaymentSummaryAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        DateOnly businessDate,
        CancellationToken ct)
    {
        if (_localCurrentOrders is null || !TryResolveExactScope(lease, out var businessId, out var nodeId))
        {
            return null;
        }

        var summary = await _localCurrentOrders.ReadDayPaymentSummaryAsync(
            businessId, nodeId, businessDate, ct).ConfigureAwait(false);
        return HasExactConfiguredScope(businessId, nodeId) ? summary : null;
    }

    /// <summary>
    /// The node's closed orders created in [createdFromUtc, createdBeforeUtc), each shown from its
    /// stored current row; orders the node cannot show are counted as unverified.
    /// </summary>
    internal async Task<HybridEdgeLocalClosedOrdersReadResult> ReadClosedAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        DateTimeOffset createdFromUtc,
        DateTimeOffset createdBeforeUtc,
        CancellationToken cancellationToken)
    {
        // A missing store reports Unavailable, while a lease that does not resolve to the
        // configured scope reports Forbidden.
        if (_localCurrentOrders is null)
        {
            return HybridEdgeLocalClosedOrdersReadResult.Of(HybridEdgeLocalClosedOrdersReadKind.Unavailable);
        }

        if (!TryResolveExactScope(lease, out var businessId, out var nodeId))
        {
            return HybridEdgeLocalClosedOrdersReadResult.Of(HybridEdgeLocalClosedOrdersReadKind.Forbidden);
        }

        var keys = await _localCurrentOrders.ReadClosedOrderKeysAsync(
            businessId, nodeId, createdFromUtc, createdBeforeUtc, cancellationToken).ConfigureAwait(false);
        if (keys is null)
        {
            return HybridEdgeLocalClosedOrdersReadResult.Of(HybridEdgeLocalClosedOrdersReadKind.Unavailable);
        }

        // A truncated key list, or more than 512 orders, is reported as TooMany rather than as a
        // partial list.
        if (keys.IsTruncated || keys.OrderStableSyncIds.Count > MaximumOrders)
        {
            return HybridEdgeLocalClosedOrdersReadResult.Of(HybridEdgeLocalClosedOrdersReadKind.TooMany);
        }

        // Closed orders have no open chain: each is shown from its stored current row.
        var rows = await _localCurrentOrders.ReadManyAsync(businessId, nodeId, keys.OrderStableSyncIds, cancellationToken)
            .ConfigureAwait(false);
        var orders = ImmutableArray.CreateBuilder<HybridEdgeLocalOperationalOrderView>(rows.Count);
        // The store's unverified count is the starting point, and each row that cannot be
        // projected adds one, so for example 2 from the store plus 1 failed row gives 3.
        var unverified = keys.UnverifiedCount;
        foreach (var row in rows)
        {
            if (LocalCurrentOrderStore.TryCreateOperationalReadProjection(row, out var projection) && projection is not null)
            {
                // A canonical order id is attached only when it is positive; zero or negative ids
                // become null.
                orders.Add(RetainedRowView(row, projection, row.DisplayIdentity?.CanonicalOrderId is > 0 ? row.DisplayIdentity.CanonicalOrderId : null));
            }
            else
            {
                unverified++;
            }
        }

        // The scope is checked after the reads; if the configuration changed meanwhile, the whole
        // list is withheld as Forbidden.
        return HasExactConfiguredScope(businessId, nodeId)
            ? new HybridEdgeLocalClosedOrdersReadResult(
                HybridEdgeLocalClosedOrdersReadKind.Available,
                new HybridEdgeLocalOperationalOrderList(businessId, nodeId, orders.ToImmutable()),
                unverified)
            : HybridEdgeLocalClosedOrdersReadResult.Of(HybridEdgeLocalClosedOrdersReadKind.Forbidden);
    }

    /// <summary>
    /// The receipt read of one order at its current local head, named by its stable sync id or
    /// by the cloud's canonical order id; null when the node cannot show it exactly.
    /// </summary>
    internal async Task<HybridEdgeLocalOperationalTerminalReceiptRead?> ReadTerminalReceiptOrderAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        string? orderStableSyncId,
        int? canonicalOrderId,
        CancellationToken cancellationToken)
    {
        if (!TryResolveExactScope(lease, out var businessId, out var nodeId))
        {
            return null;
        }

        // A given stable sync id takes precedence, and the canonical id is looked up only when the
        // stable id is null; neither present, or no match, yields null.
        orderStableSyncId ??= canonicalOrderId is { } canonicalId
            ? await _reader.ReadExactTerminalOrderStableSyncIdByCanonicalIdAsync(
                businessId, nodeId, canonicalId, cancellationToken).ConfigureAwait(false)
            : null;
        if (orderStableSyncId is null)
        {
            return null;
        }

        // The head is read without the durable commit, so its version is the local chain's own
        // head version.
        var current = await ReadCurrentByStableIdAsync(lease, includeDurableCommit: false, orderStableSyncId, cancellationToken)
            .ConfigureAwait(false);
        if (current.Kind != HybridEdgeLocalOperationalOrderReadKind.Available)
        {
            return null;
        }

        try
        {
            // The receipt read targets that head version; if the chain moved in between, the core
            // read returns null, and invalid overlays are caught below.
            return await ReadExactReceiptPrintOrderCoreAsync(
                businessId, nodeId, orderStableSyncId, current.View.Orders[0].AggregateVersion, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the order holds money facts its accepted cloud base does not yet carry; null when
    /// the store cannot prove either.
    /// </summary>
    internal async Task<bool?> ReadHasUnsyncedMoneyWorkAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        string orderStableSyncId,
        CancellationToken ct)
    {
        // Null means either the scope did not resolve or the store could not decide; both are
        // reported the same way.
        if (_localCurrentOrders is null || !TryResolveExactScope(lease, out var businessId, out var nodeId))
        {
            return null;
        }

        var hasUnsyncedMoneyWork = await _localCurrentOrders.ReadHasUnsyncedMoneyWorkAsync(
            businessId, nodeId, orderStableSyncId, ct).ConfigureAwait(false);
        return HasExactConfiguredScope(businessId, nodeId) ? hasUnsyncedMoneyWork : null;
    }

    /// <summary>
    /// Turns a lease into an exact scope: the lease must be valid, name a positive business, carry
    /// no deny reason, expire after the current time and have a bounded node id; on failure the
    /// outputs stay 0 and empty.
    /// </summary>
    private bool TryResolveExactScope(
        LocalNodeDeviceLeaseValidationResult? lease,
        out int businessId,
        out string nodeId)
    {
        businessId = 0;
        nodeId = string.Empty;
        if (lease is not { IsValid: true } ||
            lease.BusinessId is not > 0 ||
            lease.PrincipalLeaseDenyReason is not null ||
            lease.LeaseExpiresAtUtc is not { } expiresAtUtc ||
            expiresAtUtc <= _timeProvider.GetUtcNow() ||
            !IsBounded(lease.NodeId, maximumLength: 128))
        {
            return false;
        }

        // The configuration is fetched on every call, so a change takes effect on the next check;
        // a null configuration denies the scope.
        var configuration = _configurationProvider();
        if (configuration is null ||
            configuration.BusinessId != lease.BusinessId ||
            !string.Equals(configuration.NodeId, lease.NodeId, StringComparison.Ordinal))
        {
            return false;
        }

        businessId = lease.BusinessId.Value;
        nodeId = lease.NodeId;
        return true;
    }

    /// <summary>
    /// Builds a cache scope for the principal only from a lease whose user id is a non-empty GUID
    /// in lowercase "D" form, whose device id is already in normalized form, and whose role version
    /// is positive; otherwise null.
    /// </summary>
    private static HybridEdgeOperationalReadPrincipalCacheScopeV1? CreateVerifiedPrincipalCacheScope(
        LocalNodeDeviceLeaseValidationResult? lease)
    {
        if (lease is not { IsValid: true } ||
            lease.UserId is not { } userIdText ||
            lease.DeviceId is not { } deviceId ||
            lease.RoleVersion is not > 0 ||
            !Guid.TryParseExact(userIdText, "D", out var userId) ||
            userId == Guid.Empty ||
            !StringComparer.Ordinal.Equals(userIdText, userId.ToString("D")) ||
            !HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(deviceId, out var normalizedDeviceId) ||
            !StringComparer.Ordinal.Equals(deviceId, normalizedDeviceId))
        {
            return null;
        }

        // The scope carries a SHA-256-based id derived from the user GUID rather than the user id
        // text.
        var scopeId = EdgeUserScopeV1.ComputeSha256(userId);
        return new HybridEdgeOperationalReadPrincipalCacheScopeV1(
            scopeId,
            lease.RoleVersion.Value,
            normalizedDeviceId);
    }

    /// <summary>
    /// Re-checks that the configured business and node still equal the given pair, comparing the
    /// node id ordinally.
    /// </summary>
    private bool HasExactConfiguredScope(int businessId, string nodeId)
    {
        var configuration = _configurationProvider();
        return configuration is not null &&
               configuration.BusinessId == businessId &&
               StringComparer.Ordinal.Equals(configuration.NodeId, nodeId);
    }

    /// <summary>
    /// Bounds one overlay set's aggregate plus discount entries, and also the size of the warning
    /// set before it is cleared.
    /// </summary>
    private const int MaximumEntries = 4096;
    /// <summary>
    /// Bounds the orders composed from one read and the closed orders listed in one result.
    /// </summary>
    private const int MaximumOrders = 512;
    private const string OrderNotePayloadKind = HybridEdgePosOrderNoteSnapshotOverlayV1.CurrentPayloadKind;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // Exact property sets of the stored order payloads; the parsers reject any other shape.
    private static readonly string[] RootWithSnapshotProperties =
    [
        "aggregateId", "aggregateType", "businessId", "commandSha256", "nodeId", "operationId",
        "previousAggregateVersion", "projectionKind", "resultSha256", "resultingAggregateVersion",
        "snapshot",
    ];

    /// <summary>
    /// Used, like the other name lists below, with RequireExactObject, where list order does not
    /// matter and names are compared ordinally.
    /// </summary>
    private static readonly string[] OrderSnapshotProperties =
    [
        "amountDue", "amountPaid", "changeAmount", "currencyCode", "deliveryStatus",
        "discountAmount", "finalAmount", "hasCampaignHistory", "hasPaymentHistory",
        "hasRefundHistory", "isActuallyDelivered", "isDeliveryWorkflowBypassed", "isPrePaid",
        "items", "orderStableSyncId", "orderType", "snapshotHash", "status", "tableStableSyncId",
        "taxAmount", "totalAmount", "version",
    ];

    private static readonly string[] OrderItemProperties =
    [
        "createdAtUtc", "extraChargePerUnit", "isPreparationWorkflowBypassed",
        "menuChoiceGroupName", "menuInstance", "menuItemInstanceIndex", "menuItemSelectionType",
        "menuItemSyncId", "menuStableSyncId", "notes", "optionsExtraPerUnit",
        "orderItemStableSyncId", "preparationStatus", "productName", "productStableSyncId",
        "quantity", "quantityPaid", "selectedOptions", "status", "totalPrice", "unitPrice",
        "variantName", "variantStableSyncId", "version",
    ];

    private static readonly string[] ComplimentaryProperties =
        ["extraChargePerUnit", "selectedOptions", "totalPrice", "unitPrice"];

    private static readonly string[] SelectedOptionProperties =
        ["optionGroupName", "optionGroupStableSyncId", "optionName", "optionStableSyncId", "priceDelta"];

    private static readonly string[] OrderNoteProperties = ["notes", "orderStableSyncId", "version"];

    /// <summary>
    /// Optional durable store; without it, durable reconciliation is skipped, money reads return
    /// null and closed reads report Unavailable.
    /// </summary>
    private readonly ILocalCurrentOrderStore? _localCurrentOrders;
    private readonly HybridEdgeOperationalReadOverlayStoreReader _reader;
    private readonly Func<HybridEdgeLocalOperationalOrderConfiguration?> _configurationProvider;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HybridEdgeLocalOperationalOrderReadService>? _logger;
    /// <summary>
    /// Keys are "orderId:version" strings, and the byte value carries no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _campaignSidecarWarned = new(StringComparer.Ordinal);

    /// <summary>
    /// Reader and configuration provider are required; the time provider defaults to the system
    /// clock, which TryResolveExactScope uses for lease expiry.
    /// </summary>
    internal HybridEdgeLocalOperationalOrderReadService(
        HybridEdgeOperationalReadOverlayStoreReader reader,
        Func<HybridEdgeLocalOperationalOrderConfiguration?> configurationProvider,
        ILocalCurrentOrderStore? localCurrentOrders = null,
        TimeProvider? timeProvider = null,
        ILogger<HybridEdgeLocalOperationalOrderReadService>? logger = null)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _configurationProvider = configurationProvider
            ?? throw new ArgumentNullException(nameof(configurationProvider));
        _localCurrentOrders = localCurrentOrders;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>
    /// Every structural failure throws this InvalidDataException, which the public reads catch and
    /// map to Unavailable or null.
    /// </summary>
    private static InvalidDataException InvalidOverlay() =>
        new("The local operational order overlay is invalid.");

    /// <summary>
    /// Accepts only the lowercase hyphenated "D" form of a non-empty GUID, so braces, uppercase or
    /// the all-zero GUID are rejected.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Both digests must be valid lowercase SHA-256 hex before a fixed-time byte comparison of
    /// their ASCII bytes; the null-forgiving operators rely on IsSha256 having already rejected
    /// null.
    /// </summary>
    private static bool FixedSha(string? left, string? right) =>
        IsSha256(left) && IsSha256(right) &&
        CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(left!),
            System.Text.Encoding.ASCII.GetBytes(right!));

    /// <summary>
    /// The property must be a JSON number that fits Int32; 3.5 or 3000000000 throws instead of
    /// being rounded or clamped.
    /// </summary>
    private static int RequiredInt32(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var parsed)
            ? parsed
            : throw InvalidOverlay();

    /// <summary>
    /// Same rule for Int64.
    /// </summary>
    private static long RequiredInt64(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out var parsed)
            ? parsed
            : throw InvalidOverlay();

    /// <summary>
    /// True only for a string property equal to expected under ordinal comparison; a missing
    /// property or a non-string value gives false, not an exception.
    /// </summary>
    private static bool Matches(JsonElement root, string name, string expected) =>
        root.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        string.Equals(value.GetString(), expected, StringComparison.Ordinal);

    /// <summary>The element must be an object holding exactly these property names, once each.</summary>
    private static void RequireExactObject(JsonElement element, IReadOnlyCollection<string> propertyNames)
    {
        // Non-objects throw before the names are read.
        if (element.ValueKind != JsonValueKind.Object)
            throw InvalidOverlay();
        var names = element.EnumerateObject().Select(property => property.Name).ToArray();
        // Equal count, no repeated name (JSON text may repeat one), and every name known together
        // make the object carry exactly the listed set.
        if (names.Length != propertyNames.Count ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
            names.Any(name => !propertyNames.Contains(name, StringComparer.Ordinal)))
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>
    /// Parses one verified order snapshot or order note entry, after checking its payload hash and
    /// that the envelope repeats the entry's own binding.
    /// </summary>
    private static ParsedPayload ParsePayload(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // Checks the payload hash, parses the JSON, verifies the envelope binding, then parses by
        // payload kind; any failure surfaces as InvalidDataException.
        ArgumentNullException.ThrowIfNull(entry);
        var payload = entry.GetCanonicalPayloadJsonUtf8();
        try
        {
            // The hash is taken over the canonical UTF-8 payload and formatted as lowercase hex to
            // match the declared PayloadSha256.
            if (!FixedSha(Convert.ToHexStringLower(SHA256.HashData(payload)), entry.PayloadSha256))
                throw InvalidOverlay();
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            RequireRootBinding(root, entry);
            // Only the part matching the kind is filled; the other slot holds null, and an unknown
            // kind throws.
            return entry.PayloadKind switch
            {
                "pos-open-order-snapshot-v1" => new ParsedPayload(ParseOrderSnapshot(root, entry), null!),
                OrderNotePayloadKind => new ParsedPayload(null!, ParseOrderNote(root, entry)),
                _ => throw InvalidOverlay(),
            };
        }
        catch (JsonException exception)
        {
            // JSON parse errors are rewrapped as InvalidDataException, so callers that catch only
            // that type handle them as well.
            throw new InvalidDataException("The local operational order overlay is invalid.", exception);
        }
        finally
        {
            // The payload buffer returned for this entry is zeroed on every path, including
            // failures.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Composes the orders one overlay set describes (order entries grouped by order, with their
    /// discount events), each from the local chain alone.
    /// </summary>
    private static HybridEdgeLocalOperationalOrderList Compose(
        int businessId,
        string nodeId,
        HybridEdgeOfflineReadOverlaySetV1 overlays,
        IReadOnlyList<HybridEdgeExternalOrderProjectionReadOverlayV1> externalProjections,
        bool includeLocalCurrentActiveWindow)
    {
        // External projections are only null-checked and the flag is discarded; the overlays are
        // wrapped into a read with no signed bases, so only local chains and discount events
        // produce orders.
        ArgumentNullException.ThrowIfNull(overlays);
        ArgumentNullException.ThrowIfNull(externalProjections);
        // An external projection names an order this node did not compose; it never widens the
        // local list.
        _ = includeLocalCurrentActiveWindow;
        return Compose(businessId, nodeId, new HybridEdgeCurrentLocalOrderOverlayReadV1(
            overlays,
            ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty));
    }

    private static HybridEdgeLocalOperationalOrderList Compose(
        int businessId,
        string nodeId,
        HybridEdgeCurrentLocalOrderOverlayReadV1 read)
    {
        ArgumentNullException.ThrowIfNull(read);
        var overlays = read.Overlays;
        // The entry limit is enforced here too, so every composition path rejects oversized sets,
        // not only the receipt path.
        if (overlays.AggregateEntries.Length + overlays.DiscountEntries.Length > MaximumEntries)
            throw InvalidOverlay();
        // Only "order" aggregate entries form chains; each chain is ordered by local sequence,
        // with the ordinal operation id breaking ties so equal sequences still order
        // deterministically.
        var chains = overlays.AggregateEntries
            .Where(static entry => entry.AggregateType == "order")
            .GroupBy(static entry => entry.AggregateId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group
                .OrderBy(static entry => entry.LocalSequence)
                .ThenBy(static entry => entry.OperationId, StringComparer.Ordinal)
                .ToArray(), StringComparer.Ordinal);
        // Discount events are grouped by the order id inside their payload and ordered by local
        // sequence.
        var discounts = overlays.DiscountEntries
            .GroupBy(static entry => entry.Payload.OrderStableSyncId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group
                .OrderBy(static entry => entry.LocalSequence)
                .ToArray(), StringComparer.Ordinal);
        // An order is composed if it has a chain, discount events or a signed base, so an order
        // known only from a signed base still appears; ids are deduplicated and sorted ordinally.
        var orderIds = chains.Keys
            .Concat(discounts.Keys)
            .Concat(read.SignedBases.Keys)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        // More than 512 distinct orders makes the whole set invalid rather than truncated.
        if (orderIds.Length > MaximumOrders)
            throw InvalidOverlay();
        var orders = ImmutableArray.CreateBuilder<HybridEdgeLocalOperationalOrderView>(orderIds.Length);
        foreach (var orderId in orderIds)
        {
            var chain = chains.TryGetValue(orderId, out var entries)
                ? entries
                : Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
            var orderDiscounts = discounts.TryGetValue(orderId, out var discountEntries)
                ? discountEntries
                : Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>();
            // Each order gets only its own slices of the read; missing chains or discounts become
            // empty arrays and missing optional parts become null or default.
            orders.Add(ComposeOrder(
                businessId,
                nodeId,
                orderId,
                overlays.CanonicalOrderIds.TryGetValue(orderId, out var canonicalOrderId)
                    ? canonicalOrderId
                    : null,
                chain,
                orderDiscounts,
                allowCanonicalizedDiscountEntries: false,
                read.SignedBases.GetValueOrDefault(orderId),
                read.LocalCustomerFinancialBases.GetValueOrDefault(orderId),
                read.RetainedLocalProvenances.GetValueOrDefault(orderId),
                read.ExactCloudOriginSignedBaseIds.Contains(orderId),
                read.PaymentReversalItemAllocationEvidence,
                read.ReceiptInclusions.TryGetValue(orderId, out var inclusions) ? inclusions : null,
                read.DiscountHistorySources.GetValueOrDefault(orderId),
                read.CanonicalTerminalMetadata.GetValueOrDefault(orderId),
                read.RetainedPrefixEntries.TryGetValue(orderId, out var prefix) ? prefix : null,
                read.RetainedDiscountPrefixEntries.TryGetValue(orderId, out var discountPrefix)
                    ? discountPrefix
                    : null,
                read.OwnLocalCurrentPaymentTransitions
                    .Where(row => string.Equals(row.OrderStableSyncId, orderId, StringComparison.Ordinal))
                    .ToArray()));
        }
        // MoveToImmutable needs the builder full to its capacity, which holds because exactly one
        // view is added per order id.
        return new HybridEdgeLocalOperationalOrderList(businessId, nodeId, orders.MoveToImmutable());
    }

    /// <summary>
    /// The current view of one order for a verified device lease: composed from its exact local
    /// chain and, when asked, reconciled with the durable local row.
    /// </summary>
    internal async Task<HybridEdgeLocalOperationalOrderReadResult> ReadCurrentByStableIdAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        bool includeDurableCommit,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        // An unresolved lease is Forbidden, while a malformed order id is NotFound without any
        // store read.
        if (!TryResolveExactScope(lease, out var businessId, out var nodeId))
            return HybridEdgeLocalOperationalOrderReadResult.Forbidden();
        if (!IsCanonicalGuid(orderStableSyncId))
            return HybridEdgeLocalOperationalOrderReadResult.NotFound();
        try
        {
            // The principal cache scope may be null when the lease lacks a usable user or device.
            var read = await _reader.ReadCurrentLocalOrderOverlaySetForStableIdAsync(
                businessId,
                nodeId,
                orderStableSyncId,
                CreateVerifiedPrincipalCacheScope(lease),
                cancellationToken).ConfigureAwait(false);
            // Compose yields at most one view per order id, so SingleOrDefault finds the order or
            // null.
            var composed = Compose(businessId, nodeId, read).Orders
                .SingleOrDefault(order => string.Equals(order.OrderStableSyncId, orderStableSyncId,
                    StringComparison.Ordinal));
            HybridEdgeLocalOperationalOrderList list;
            if (composed is null)
            {
                // Without a local chain only a durable current row can still show the order.
                if (!includeDurableCommit)
                    return HybridEdgeLocalOperationalOrderReadResult.NotFound();
                // The durable overlay starts from an empty list, so any order it returns comes
                // only from the durable store.
                var durable = await OverlayClaimScopedCurrentOrdersAsync(businessId, nodeId,
                    new HybridEdgeLocalOperationalOrderList(businessId, nodeId,
                        ImmutableArray<HybridEdgeLocalOperationalOrderView>.Empty),
                    cancellationToken).ConfigureAwait(false);
                var row = durable.Orders.SingleOrDefault(order =>
                    string.Equals(order.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal));
                if (row is null)
                    return HybridEdgeLocalOperationalOrderReadResult.NotFound();
                list = new HybridEdgeLocalOperationalOrderList(businessId, nodeId, [row]);
            }
            else
            {
                // Reconciliation happens only when the durable commit is requested; the composed
                // read is also handed over so the chain tip can supply discount history.
                var order = includeDurableCommit
                    ? await ReconcileDurableLocalCurrentHeadAsync(composed, businessId, nodeId,
                        orderStableSyncId, cancellationToken, read).ConfigureAwait(false)
                    : composed;
                list = new HybridEdgeLocalOperationalOrderList(businessId, nodeId, [order]);
            }
            // The configured scope is checked again after the reads, so a scope change during
            // the read discards its result.
            return HasExactConfiguredScope(businessId, nodeId)
                ? HybridEdgeLocalOperationalOrderReadResult.Available(list)
                : HybridEdgeLocalOperationalOrderReadResult.Forbidden();
        }
        catch (InvalidDataException)
        {
            // Invalid overlays map to Unavailable, while other exceptions propagate to the caller.
            return HybridEdgeLocalOperationalOrderReadResult.Unavailable();
        }
    }

    /// <summary>
    /// The exact receipt-print read of one order at one version, for a scope the caller already
    /// trusts (a verified bundle acquisition binding).
    /// </summary>
    internal Task<HybridEdgeLocalOperationalTerminalReceiptRead?> ReadExactReceiptPrintOrderForTrustedScopeAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetAggregateVersion,
        CancellationToken cancellationToken) =>
        targetAggregateVersion <= 0
            ? Task.FromResult<HybridEdgeLocalOperationalTerminalReceiptRead?>(null)
            : ReadExactReceiptPrintOrderCoreAsync(businessId, nodeId, orderStableSyncId,
                targetAggregateVersion, cancellationToken);

    /// <summary>
    /// A durable row that moved past the composed head drops the discount history; it is carried
    /// over only when the local chain's tip still ends at the durable head with a discount-neutral
    /// step.
    /// </summary>
    private async Task<HybridEdgeLocalOperationalOrderView> CarryLocalChainTipDiscountHistoryAsync(
        HybridEdgeLocalOperationalOrderView reconciled,
        int businessId,
        string nodeId,
        HybridEdgeCurrentLocalOrderOverlayReadV1? localOverlayRead,
        LocalCurrentOrderReadResult current,
        CancellationToken cancellationToken)
    {
        // Nothing to do when history is already present, no local read was supplied, or there is
        // no store.
        if (reconciled.DiscountHistory is not null || localOverlayRead is null ||
            _localCurrentOrders is null)
        {
            return reconciled;
        }
        // Recomposes the local read to get the chain tip, that is the order as the local chain
        // alone ends.
        var tip = Compose(businessId, nodeId, localOverlayRead).Orders
            .SingleOrDefault(order => string.Equals(order.OrderStableSyncId,
                reconciled.OrderStableSyncId, StringComparison.Ordinal));
        // The tip must carry history, stop before the reconciled head, keep its discount basis at
        // that head, and have the store prove the payment steps after the tip left the discount
        // untouched.
        if (tip is null || tip.DiscountHistory is null ||
            tip.AggregateVersion >= reconciled.AggregateVersion ||
            !PreservesDiscountBasis(tip, reconciled.Snapshot) ||
            !await _localCurrentOrders.ProvesDiscountPreservingLocalPaymentSuffixAsync(
                current, tip.AggregateVersion, cancellationToken).ConfigureAwait(false))
        {
            return reconciled;
        }
        // The durable head is re-read through the tip, so its history moves to the head only
        // when the discount basis still holds there.
        var carried = ReconcileDurableLocalCurrentHead(tip, current, carryDiscountHistory: true);
        // The carried view is used only if it reached the same version and kept history; for
        // example, a tip at version 5 with history and a head at 7 yield a version-7 view with
        // history restamped to 7.
        return carried.AggregateVersion == reconciled.AggregateVersion &&
            carried.DiscountHistory is not null
                ? carried
                : reconciled;
    }

    private static ImmutableArray<HybridEdgeLocalOperationalTerminalReceiptPaymentTransition>
        CreateTerminalReceiptPaymentTransitions(
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
            ImmutableDictionary<string, HybridEdgeTrustedReceiptPrefixCommandBindingV1> paymentCommands,
            ImmutableArray<HybridEdgeLocalOperationalTerminalReceiptTransition> transitions)
    {
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        ArgumentNullException.ThrowIfNull(paymentCommands);
        // Payment transitions are picked and ordered by local sequence; their count must equal the
        // trusted command count, so no command is left unused.
        var payments = aggregateEntries.Where(IsReceiptPrintPaymentTransition)
            .OrderBy(static entry => entry.LocalSequence)
            .ToArray();
        // Every payment transition needs exactly its own trusted command, and no command may be
        // left over.
        if (payments.Length != paymentCommands.Count)
            throw InvalidOverlay();
        var result = ImmutableArray.CreateBuilder<HybridEdgeLocalOperationalTerminalReceiptPaymentTransition>(payments.Length);
        foreach (var entry in payments)
        {
            // Each payment must find its command by operation id and match it exactly; otherwise
            // the whole set is invalid.
            if (!paymentCommands.TryGetValue(entry.OperationId, out var command) ||
                !MatchesExactTrustedCommand(command, entry))
            {
                throw InvalidOverlay();
            }
            var payload = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                // The payload hash is verified before the payload text is kept, so a transition
                // never carries unverified JSON.
                if (!FixedSha(Convert.ToHexStringLower(SHA256.HashData(payload)), entry.PayloadSha256))
                    throw InvalidOverlay();
                // The payload is decoded to a UTF-8 string before the finally block zeroes the
                // byte buffer.
                result.Add(new HybridEdgeLocalOperationalTerminalReceiptPaymentTransition(
                    RequireTerminalReceiptTransition(transitions, entry),
                    entry.PayloadSha256,
                    System.Text.Encoding.UTF8.GetString(payload)));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
        return result.MoveToImmutable();
    }

    internal static partial class HybridEdgeLocalOperationalDiscountHistoryComposerV1
    {
        /// <summary>
        /// History at orderVersion from a signed (or stored) ledger order plus the local discount
        /// events after it. Null when there is no source or the events do not replay exactly.
        /// </summary>
        internal static HybridEdgeLocalOperationalDiscountHistoryV1? TryCompose(
            HybridEdgeLocalDiscountHistorySourceV1? source,
            long orderVersion,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> chain)
        {
            // No source means no history, so the caller gets null.
            if (source is null)
                return null;
            var signed = source.SignedOrder;
            // Default ImmutableArrays cannot be enumerated, so uninitialized manual or discount
            // lists are replaced with empty ones.
            return TryCompose(signed.OrderStableSyncId, signed.Version,
                signed.ManualDiscounts.IsDefault ? [] : signed.ManualDiscounts,
                source.ExactDiscountEntries.IsDefault ? [] : source.ExactDiscountEntries,
                orderVersion, chain);
        }

        /// <summary>
        /// Replays, from the base manual entries at baseVersion, every local discount intent and
        /// quantity repricing of this order up to orderVersion, in version order.
        /// </summary>
        internal static HybridEdgeLocalOperationalDiscountHistoryV1? TryCompose(
            string aggregateId,
            long baseVersion,
            IReadOnlyList<PosDiscountManualEntryV1> baseManuals,
            IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discounts,
            long orderVersion,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> chain)
        {
            ArgumentNullException.ThrowIfNull(baseManuals);
            ArgumentNullException.ThrowIfNull(discounts);
            ArgumentNullException.ThrowIfNull(chain);
            // A negative base, or a target version before the base, cannot be replayed and yields
            // null.
            if (baseVersion < 0 || orderVersion < baseVersion)
                return null;
            try
            {
                // Repricings of this aggregate in the half-open range (base, orderVersion] are
                // sorted by resulting version with a cursor at zero, and replay starts from a new
                // list copied from the base manuals.
                var state = new RepricingReplayState
                {
                    repricings = chain
                        .Where(entry =>
                            string.Equals(entry.AggregateId, aggregateId, StringComparison.Ordinal) &&
                            HybridEdgePosOrderItemQuantityCampaignEvidenceV2.IsRepricingCommandType(entry.CommandType) &&
                            entry.ResultingAggregateVersion > baseVersion &&
                            entry.ResultingAggregateVersion <= orderVersion)
                        .OrderBy(static entry => entry.ResultingAggregateVersion)
                        .ToArray(),
                    nextRepricing = 0,
                    manuals = baseManuals.ToList(),
                };
                // Discount events in the same range are applied in resulting-version order; for
                // example, with base 3, target 8 and one event at 5 whose previous version is 4,
                // repricings are replayed through 4 before its intents, then through 8 at the end.
                foreach (var discount in discounts
                             .Where(entry =>
                                 string.Equals(entry.Payload.OrderStableSyncId, aggregateId, StringComparison.Ordinal) &&
                                 entry.Payload.ResultingOrderVersion > baseVersion &&
                                 entry.Payload.ResultingOrderVersion <= orderVersion)
                             .OrderBy(static entry => entry.Payload.ResultingOrderVersion))
                {
                    // State is passed by reference so the callee's advance of the repricing cursor
                    // stays in effect for later calls.
                    ReplayQuantityRepricingsThrough(discount.Payload.PreviousOrderVersion, ref state);
                    foreach (var intent in discount.Payload.Ledger)
                        ApplyDiscountHistoryIntent(state.manuals, discount.Payload, intent);
                }
                // Repricings after the last discount event are replayed up to the target version.
                ReplayQuantityRepricingsThrough(orderVersion, ref state);
                // The history is stamped with orderVersion, and each manual entry keeps its
                // reversal and its apply and reversal command hashes.
                return new HybridEdgeLocalOperationalDiscountHistoryV1(
                    orderVersion,
                    state.manuals.Select(static manual =>
                        new HybridEdgeLocalOperationalDiscountHistoryEntryV1(
                            manual.SourceOperationId,
                            manual.Amount,
                            manual.DiscountType,
                            manual.PercentValue,
                            manual.Reason,
                            manual.AppliedByUserId,
                            manual.AppliedAtUtc,
                            manual.IsReversed,
                            manual.ReversalSourceOperationId)
                        {
                            ReversalCommandSha256 = manual.ReversalCommandSha256,
                            ApplyCommandSha256 = manual.ApplyCommandSha256,
                        }).ToImmutableArray());
            }
            catch (Exception exception) when (
                exception is InvalidDataException or ArgumentException or InvalidOperationException)
            {
                // Replay failures of these three exception types mean the events do not replay
                // exactly and yield null; other exceptions propagate.
                return null;
            }
        }
    }
}
