using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The cash and refund members of the prefetch service: the register-open authority a full-offline
/// shift open needs, the cash capabilities of the operator's preparation, the cash-movement
/// context a terminal reads and the order-refund capability.
/// </summary>
internal sealed partial class HybridEdgePosOrderCreatePrefetchServiceV2
{
    private static readonly HybridEdgePosCommandDescriptorV2 OrderRefundDescriptor =
        HybridEdgePosCommandRegistryV2.Require("order.refunded", 1, "pos-order-refund-kernel-v1");

    private readonly IHybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1? _registerOpenAuthority;
    private readonly HybridEdgePosPaymentCashContextServiceV2? _cashContext;

    public HybridEdgePosOrderCreatePrefetchServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater trustedClock,
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgePosOrderPreparedGenerationStoreV2 preparedGenerations,
        IHybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1? registerOpenAuthority,
        HybridEdgePosPaymentCashContextServiceV2? cashContext,
        ILogger<HybridEdgePosOrderCreatePrefetchServiceV2>? logger = null,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2? leaseAcquisition = null,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? retentionGate = null)
        : this(configurationService, trustedClock, acquisition, preparedGenerations, logger, leaseAcquisition, retentionGate)
    {
        _registerOpenAuthority = registerOpenAuthority;
        _cashContext = cashContext;
    }

    /// <summary>
    /// The context a terminal builds a cash movement from: the movement's signed inputs are held
    /// for this lease, and the register's current shift (id, version, expected amount) is folded
    /// from the signed shift snapshot and the local work on it.
    /// </summary>
    public async Task<HybridEdgePosOrderCreatePrefetchResultV2> ReadCashMovementContextAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // The movement's capability lease comes with the register's signed shift snapshot, so it
        // is held before the movement's inputs are read; without it the context is not ready.
        if (!await WarmCapabilityLeaseAsync(authenticatedLease, CashMovementDescriptor, cancellationToken).ConfigureAwait(false))
        {
            return NotReady("cash_movement_context_capability_lease_unavailable");
        }

        var prepared = await PrefetchCashMovementAsync(authenticatedLease, cancellationToken).ConfigureAwait(false);
        if (!prepared.Ready || _cashContext is null)
        {
            return prepared.Ready ? NotReady("cash_movement_context_unavailable") : prepared;
        }

        var current = await _cashContext.ReadLocalCurrentSeedAsync(authenticatedLease, cancellationToken).ConfigureAwait(false);
        return current is null
            ? NotReady("cash_movement_context_shift_unavailable")
            : prepared with { Reason = "cash_movement_context_ready", CurrentCashShift = current };
    }

    /// <summary>
    /// The refund lane of the operator's preparation and the refund capability prefetch: every
    /// signed input an order refund is evaluated from is held (or fetched) for this lease. No
    /// caller asks without the cloud fallback, so the flag changes nothing here.
    /// </summary>
    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchOrderRefundCapabilityAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken,
        bool allowCloudFallback = true)
        => PrepareBundlesAsync(authenticatedLease, OrderRefundDescriptor, "order_refund", cancellationToken);

    /// <summary>
    /// After a shift open was answered (or refused while its register-open permit is prepared),
    /// fetches the register-open authority and its permits in the background, so the terminal's
    /// retry finds them held.
    /// </summary>
    public void QueueCashShiftWarmupAfterResponse(LocalNodeDeviceLeaseValidationResult authenticatedLease)
    {
        if (_registerOpenAuthority is null || !CanPrepareOrderCreate(authenticatedLease))
        {
            return;
        }

        _warmups.Queue(
            string.Join('\n', "register-open", authenticatedLease.DeviceId, authenticatedLease.UserId),
            cancellationToken => _registerOpenAuthority.RefreshAuthorityAsync(
                _configurationService.GetConfiguration(), authenticatedLease, cancellationToken),
            exception => _logger.LogDebug(exception, "Register-open authority warmup failed."));
    }

    /// <summary>
    /// The cash lane of the operator's preparation: the shift bundles are held for this lease and,
    /// while they stay current, the register-open permits are kept prepared; bundles near their end
    /// are fetched again together with the register-open authority.
    /// </summary>
    public Task<HybridEdgePosOrderCreatePrefetchResultV2> PrefetchCashCapabilitiesAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => HybridEdgeCashCapabilityWarmup.PrepareAsync(
            token => PrefetchCashShiftLifecycleAsync(authenticatedLease, token),
            ReadTrustedUtcAsync,
            async token =>
            {
                if (_registerOpenAuthority is not null)
                {
                    await _registerOpenAuthority.RefreshAuthorityAsync(
                        _configurationService.GetConfiguration(), authenticatedLease, token).ConfigureAwait(false);
                }

                return await PrefetchCashShiftLifecycleAsync(authenticatedLease, token).ConfigureAwait(false);
            },
            LocalFirstCommandStartSafetyWindow,
            cancellationToken,
            _registerOpenAuthority is null
                ? null
                : token => _registerOpenAuthority.RefreshPreparedPermitsAsync(
                    _configurationService.GetConfiguration(), authenticatedLease, token));

    private async ValueTask<DateTimeOffset?> ReadTrustedUtcAsync(CancellationToken cancellationToken)
    {
        try
        {
            var now = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            return HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(now) ? now : null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            _logger.LogDebug(exception, "The trusted clock is unavailable for cash preparation.");
            return null;
        }
    }
}
