using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalOperationalOrderReadService
{
    private static bool IsBounded(string? value, int maximumLength) => value is { Length: > 0 } && value.Length <= maximumLength && value == value.Trim() && !value.Any(char.IsControl);
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    private void WarnCampaignSidecarOnce(string orderStableSyncId, long version, Exception exception)
    {
        // The warn-once set is cleared wholesale past its cap, so after a reset the same order and
        // version may be logged again; this keeps memory bounded.
        if (_campaignSidecarWarned.Count > MaximumEntries)
        {
            _campaignSidecarWarned.Clear();
        }

        // The key pairs order id and version, so each new version of the same order warns once on
        // its own.
        if (!_campaignSidecarWarned.TryAdd(
                orderStableSyncId + ":" + version.ToString(CultureInfo.InvariantCulture), 0))
        {
            return;
        }

        // Cap the reason so a long exception message cannot flood the log.
        var reason = exception.Message.Length > 160 ? exception.Message[..160] : exception.Message;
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
        if (_localCurrentOrders is null)
        {
            return composed;
        }

        var current = await _localCurrentOrders.ReadAsync(
            businessId, nodeId, orderStableSyncId, null, cancellationToken).ConfigureAwait(false);
        // Only a missing row is seeded; the re-read picks up what the seed wrote, and a seed that
        // returns false leaves the missing result in place.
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

        var reconciled = ReconcileDurableLocalCurrentHead(composed, current);
        // Carrying discount history needs all of: a strictly newer row, no history already on it,
        // the same totals and items as the composed basis, and a local payment suffix proven from
        // the composed version onward. Any one failing falls through to the chain-tip carry below.
        if (!ReferenceEquals(reconciled, composed) &&
            reconciled.AggregateVersion > composed.AggregateVersion &&
            reconciled.DiscountHistory is null &&
            PreservesDiscountBasis(composed, reconciled.Snapshot) &&
            await _localCurrentOrders.ProvesDiscountPreservingLocalPaymentSuffixAsync(
                current,
                composed.AggregateVersion,
                cancellationToken).ConfigureAwait(false))
        {
            return ReconcileDurableLocalCurrentHead(
                composed,
                current,
                carryDiscountHistory: true);
        }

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
        var historyDiscount = discountHistory.Entries
            .Where(entry => !entry.IsReversed)
            .Sum(entry => entry.Amount);
        var campaignDiscount = appliedCampaigns is null
            ? 0m
            : appliedCampaigns.Entries
                .Where(entry => !entry.IsReversed)
                .Sum(entry => entry.DiscountAmount);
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

        // ToDictionary throws on duplicate item ids, so a basis with repeated item ids surfaces as
        // an exception, not false.
        var basisItems = basis.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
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

        var canonicalOrderId = composed.CanonicalOrderId ?? current.DisplayIdentity?.CanonicalOrderId;
        // Both sides naming a canonical order id that differ means the overlay and the durable row
        // describe different orders; this is treated as invalid rather than resolved by picking
        // one.
        if (composed.CanonicalOrderId.HasValue && current.DisplayIdentity?.CanonicalOrderId is { } currentDisplayCanonicalOrderId &&
            composed.CanonicalOrderId.Value != currentDisplayCanonicalOrderId)
        {
            throw InvalidOverlay();
        }

        if (head.Version == composed.AggregateVersion)
        {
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
            if (!sameHead && !refundSettledHead)
            {
                return composed;
            }

            var snapshot = composed.Snapshot;
            if (refundSettledHead)
            {
                // The hash is recomputed after the settled amounts are swapped in, because the old
                // hash covers the pre-refund amounts and would no longer match the snapshot.
                var settled = snapshot with { FinalAmount = head.FinalAmount, AmountPaid = head.AmountPaid };
                snapshot = settled with { SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(settled) };
            }

            // The same signed head: keep the composed snapshot while adopting the
            // durable row's predecessor and item returns.
            var operationalPredecessor = composed.OperationalPredecessor ?? current.OperationalPredecessor;
            var itemReturns = HybridEdgeCurrentOrderItemReturnsV1.TryCreateDurableCurrent(head, current) ?? composed.ItemReturns;
            // Returns the same instance when nothing changed, which lets the caller detect "no
            // reconcile" by reference.
            if (sameHead &&
                composed.CanonicalOrderId == canonicalOrderId &&
                operationalPredecessor == composed.OperationalPredecessor &&
                itemReturns == composed.ItemReturns)
            {
                return composed;
            }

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

        // Discount history and campaigns move to the newer head only when the caller asked for it
        // and the basis still holds; otherwise they are dropped rather than shown with totals they
        // do not explain.
        var safeCarry = carryDiscountHistory &&
                        PreservesDiscountBasis(composed, head);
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
            terminalMetadata: null,
            current.OperationalPredecessor,
            HybridEdgeCurrentOrderItemReturnsV1.TryCreateDurableCurrent(head, current),
            appliedCampaigns: safeCarry && composed.AppliedCampaigns is not null
                ? composed.AppliedCampaigns with { Version = head.Version }
                : null)
        {
            OrderNumber = composed.OrderNumber,
            CreatedAtUtc = composed.CreatedAtUtc,
            Platform = composed.Platform,
            DeliveryState = composed.DeliveryState,
            FloorDeliveryCourier = composed.FloorDeliveryCourier,
            DeliveryBusinessId = composed.DeliveryBusinessId,
        };
    }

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

        var currentItems = current.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // Counting distinct composed ids against the current map catches a composed list that
        // repeats an id and omits another, which equal lengths alone would miss.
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
        cancellationToken.ThrowIfCancellationRequested();
        // Any scope other than the configured business and node returns null before any storage
        // read.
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
        // An empty aggregate set means nothing to print; a combined entry count over the cap is
        // refused so one order cannot force an unbounded compose.
        if (receiptProjection is null ||
            receiptProjection.Overlays.AggregateEntries.Length + receiptProjection.Overlays.DiscountEntries.Length >
                MaximumEntries ||
            receiptProjection.Overlays.AggregateEntries.Length == 0)
        {
            return null;
        }

        var overlaySet = receiptProjection.Overlays;
        var composedList = Compose(
            businessId,
            nodeId,
            overlaySet,
            Array.Empty<HybridEdgeExternalOrderProjectionReadOverlayV1>(),
            includeLocalCurrentActiveWindow: true);
        // An exact single-order read must compose to exactly that one order; anything else is
        // inconsistent overlay data and throws rather than returning a partial receipt.
        if (composedList.Orders.Length != 1 ||
            !StringComparer.Ordinal.Equals(
                composedList.Orders[0].OrderStableSyncId,
                orderStableSyncId))
        {
            throw InvalidOverlay();
        }

        var composed = composedList.Orders[0];
        // A composed version other than the requested one means the target version is not the
        // current head, so no receipt is built.
        if (composed.AggregateVersion != targetAggregateVersion)
        {
            return null;
        }

        var discountBindingsByChainTip = receiptProjection.DiscountBindings;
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
        // Scope is checked again after the await because the configuration can change while the
        // read runs; a result read under the old scope is then discarded.
        return HasExactConfiguredScope(businessId, nodeId) ? history : null;
    }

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

    private bool TryResolveExactScope(
        LocalNodeDeviceLeaseValidationResult? lease,
        out int businessId,
        out string nodeId)
    {
        businessId = 0;
        nodeId = string.Empty;
        // A lease qualifies only when valid, unexpired by the injected clock, free of a deny
        // reason, and carrying a positive business id and a node id of at most 128 characters.
        if (lease is not { IsValid: true } ||
            lease.BusinessId is not > 0 ||
            lease.PrincipalLeaseDenyReason is not null ||
            lease.LeaseExpiresAtUtc is not { } expiresAtUtc ||
            expiresAtUtc <= _timeProvider.GetUtcNow() ||
            !IsBounded(lease.NodeId, maximumLength: 128))
        {
            return false;
        }

        var configuration = _configurationProvider();
        // The lease must also name exactly the configured business and node, compared ordinally.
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

    private static HybridEdgeOperationalReadPrincipalCacheScopeV1? CreateVerifiedPrincipalCacheScope(
        LocalNodeDeviceLeaseValidationResult? lease)
    {
        // The user id must be a non-empty GUID already in lowercase hyphenated form and the device
        // id already normalized; a value that only matches after normalizing is refused, so one
        // principal maps to one cache scope.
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

        // The cache scope keys on a hash of the user id.
        var scopeId = EdgeUserScopeV1.ComputeSha256(userId);
        return new HybridEdgeOperationalReadPrincipalCacheScopeV1(
            scopeId,
            lease.RoleVersion.Value,
            normalizedDeviceId);
    }

    private bool HasExactConfiguredScope(int businessId, string nodeId)
    {
        var configuration = _configurationProvider();
        return configuration is not null &&
               configuration.BusinessId == businessId &&
               StringComparer.Ordinal.Equals(configuration.NodeId, nodeId);
    }
}
