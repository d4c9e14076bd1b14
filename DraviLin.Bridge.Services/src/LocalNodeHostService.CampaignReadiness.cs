/*
 * Decides whether the node can serve order campaign operations right now, returning an unavailable
 * result on any missing dependency, bad input or failure. The readiness method parses an optional
 * order selector and takes a trusted clock reading. It builds an acquisition binding from the
 * lease, then runs the apply and reverse capability prefetches and signed bundle preparation
 * concurrently. After a second trusted clock reading, it reports ready with the earliest of the
 * three expiries. When an order is selected, it also returns that order's applied campaigns, but
 * only if the node's copy is at the requested version.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    private async Task<OrderCampaignReadinessResult> ReadOrderCampaignReadinessAsync(
        LocalNodeHttpRequest httpRequest,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // An unparseable query or any request body is handled like a missing service and yields
        // the plain unavailable result.
        if(!TryParseOrderCampaignSelector(httpRequest.Query,out var selector)
            ||httpRequest.Body.Length!=0
            ||_edgeBundleAcquisition==null
            ||_hybridEdgePosOrderCreatePrefetchServiceV2==null)
        {
            return OrderCampaignReadinessResult.Unavailable;
        }
        try
        {
            var trustedNow=await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if(!trustedNow.HasValue)
                return OrderCampaignReadinessResult.Unavailable;
            var requestFactory=new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
            // A lease carrying a managed LAN session binding takes the managed LAN factory path,
            // and a null lease falls through to the ordinary one.
            var bindingResult=lease?.ManagedLanSessionBinding!=null
                ?requestFactory.CreateManagedLan(lease,null,trustedNow.Value)
                :requestFactory.Create(lease,null,trustedNow.Value);
            // A failed creation leaves no binding, so readiness cannot be judged.
            var binding=bindingResult.IsCreated?bindingResult.Binding:null;
            if(binding is null)
                return OrderCampaignReadinessResult.Unavailable;

            var applyCapabilityTask=_hybridEdgePosOrderCreatePrefetchServiceV2.PrefetchOrderCampaignApplyCapabilityAsync(lease,cancellationToken);
            var reverseCapabilityTask=_hybridEdgePosOrderCreatePrefetchServiceV2.PrefetchOrderCampaignReverseCapabilityAsync(lease,cancellationToken);
            var bundlesTask=PrepareCampaignSignedBundlesAsync(binding,trustedNow.Value,cancellationToken);
            // All three tasks have started before this wait, so they run concurrently, and a fault
            // in any of them surfaces here and reaches the general catch below.
            await Task.WhenAll(applyCapabilityTask,reverseCapabilityTask,bundlesTask).ConfigureAwait(false);

            var applyCapability=await applyCapabilityTask.ConfigureAwait(false);
            var reverseCapability=await reverseCapabilityTask.ConfigureAwait(false);
            var bundlesExpiresAtUtc=await bundlesTask.ConfigureAwait(false);
            if(!bundlesExpiresAtUtc.HasValue)
                return OrderCampaignReadinessResult.Unavailable with { Reason="order_campaign_bundles_unavailable" };

            // The clock is read again after the concurrent work, so a capability or bundle set
            // that expired during the wait is not reported ready.
            var checkedNow=await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if(!checkedNow.HasValue
                ||!IsReadyCampaignCapability(applyCapability,checkedNow.Value)
                ||!IsReadyCampaignCapability(reverseCapability,checkedNow.Value)
                ||bundlesExpiresAtUtc.Value<=checkedNow.Value)
            {
                // The same warning covers a failed clock read or expired bundles, although only
                // the capability fields are logged.
                _logger.LogWarning(
                    "Campaign capability readiness unavailable. ApplyReady={ApplyReady}, ApplyReason={ApplyReason}, ReverseReady={ReverseReady}, ReverseReason={ReverseReason}",
                    applyCapability.Ready,
                    applyCapability.Reason,
                    reverseCapability.Ready,
                    reverseCapability.Reason);
                return OrderCampaignReadinessResult.Unavailable with { Reason="order_campaign_capabilities_unavailable" };
            }

            // Both capability expiries are non-null here because IsReadyCampaignCapability
            // required them. For example, bundles 10:30, apply 10:05 and reverse 10:20 give a
            // readiness expiry of 10:05.
            var expiresAtUtc=new[]
            {
                bundlesExpiresAtUtc.Value,
                applyCapability.ExpiresAtUtc!.Value,
                reverseCapability.ExpiresAtUtc!.Value
            }.Min();

            // With no selector, only device readiness is reported and no order is read.
            if(selector is null)
                return new OrderCampaignReadinessResult(true,"order_campaign_readiness_ready",expiresAtUtc);

            var appliedCampaigns=await ReadCurrentActorAppliedCampaignsAsync(
                lease,
                binding,
                selector,
                checkedNow.Value,
                cancellationToken).ConfigureAwait(false);
            // A null ledger read gets its own reason, so callers can tell it apart from a
            // capability or bundle failure.
            return appliedCampaigns is not null
                ?new OrderCampaignReadinessResult(
                    true,
                    "order_campaign_readiness_ready",
                    expiresAtUtc,
                    selector.OrderStableSyncId,
                    appliedCampaigns)
                :OrderCampaignReadinessResult.Unavailable with { Reason="order_campaign_current_ledger_unavailable" };
        }
        catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested through this token propagates to the caller, while
            // cancellation from any other source falls to the general catch and becomes
            // unavailable.
            throw;
        }
        catch(Exception ex)when(ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
        {
            // Only the exception type name is logged, not its message.
            _logger.LogWarning(
                "Order campaign bundle preparation failed closed. FailureType={FailureType}",
                ex.GetType().Name);
            return OrderCampaignReadinessResult.Unavailable;
        }
    }

    /// <summary>
    /// No query selects device readiness only. Otherwise the query must name exactly one order by
    /// its canonical stable sync id (orderSyncId) and a positive version (version).
    /// </summary>
    private static bool TryParseOrderCampaignSelector(string? query, out OrderCampaignSelector? selector)
    {
        // An empty or absent query succeeds with a null selector, which means device readiness
        // only.
        selector = null;
        if (string.IsNullOrEmpty(query))
        {
            return true;
        }

        var orderSyncId = TryGetQueryValue(query, "orderSyncId");
        var versionText = TryGetQueryValue(query, "version");
        // NumberStyles.None rejects signs, whitespace and separators, so "+3" or " 3" fail, as
        // does a value too large for long. "0" parses but is refused by the positive check.
        if (!TryParseCanonicalStableSyncId(orderSyncId) ||
            !long.TryParse(versionText, NumberStyles.None, CultureInfo.InvariantCulture, out var version) ||
            version <= 0)
        {
            return false;
        }

        selector = new OrderCampaignSelector(orderSyncId!, version);
        return true;
    }

    /// <summary>
    /// An expiry equal to the trusted time counts as expired, because readiness requires the ready
    /// flag, an expiry, and that expiry strictly later than now.
    /// </summary>
    private static bool IsReadyCampaignCapability(
        HybridEdgePosOrderCreatePrefetchResultV2 capability,
        DateTimeOffset trustedNowUtc)
        => capability.Ready && capability.ExpiresAtUtc is { } expiresAtUtc && expiresAtUtc > trustedNowUtc;

    /// <summary>
    /// The campaigns applied to the selected order, read from the node's current copy of it. The
    /// copy must be at the selected version; anything else (a newer or older copy, no copy) is
    /// unavailable, never a guess.
    /// </summary>
    private async Task<HybridEdgeLocalOperationalAppliedCampaignsV1?> ReadCurrentActorAppliedCampaignsAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        OrderCampaignSelector selector,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        // A default trusted time is treated the same as having no clock.
        if (_hybridEdgeLocalOperationalOrderReadService is null ||
            lease is not { IsValid: true } ||
            trustedNowUtc == default)
        {
            return null;
        }

        // The overlay is given an empty base list for this business and node, so the orders come
        // only from what the read service overlays.
        var current = await _hybridEdgeLocalOperationalOrderReadService
            .OverlayClaimScopedCurrentOrdersAsync(
                binding.BusinessId,
                binding.NodeId,
                new HybridEdgeLocalOperationalOrderList(
                    binding.BusinessId,
                    binding.NodeId,
                    System.Collections.Immutable.ImmutableArray<HybridEdgeLocalOperationalOrderView>.Empty),
                cancellationToken)
            .ConfigureAwait(false);
        // The order id is matched ordinally and case-sensitively, and the first match wins.
        var order = current.Orders.FirstOrDefault(candidate =>
            string.Equals(candidate.OrderStableSyncId, selector.OrderStableSyncId, StringComparison.Ordinal));
        // The version must match exactly. For example, a selector at version 5 against a copy at 6
        // returns null rather than the newer campaigns.
        if (order is null || order.AggregateVersion != selector.Version)
        {
            return null;
        }

        // A matching order with no campaign record yields an empty list stamped with its version,
        // so "no campaigns" stays distinct from unavailable.
        return order.AppliedCampaigns
            ?? new HybridEdgeLocalOperationalAppliedCampaignsV1(
                order.AggregateVersion,
                System.Collections.Immutable.ImmutableArray<HybridEdgeLocalOperationalAppliedCampaignEntryV1>.Empty);
    }
}
