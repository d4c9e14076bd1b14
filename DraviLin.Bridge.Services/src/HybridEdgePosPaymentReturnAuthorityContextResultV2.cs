/*
 * Builds the outcome of a payment-return authority check as an immutable record. ReadyAt accepts a
 * trusted time only when it falls inside the lease, cash-register fence and reversal-target
 * windows, and caps expiry at the earliest of their ends. ReadyLocalCurrent checks a window the
 * caller supplies instead and can attach a cash claim. Rejected yields a not-ready result with no
 * times, and IsCommandTimestampWithinAuthority is the window test that ReadyAt relies on.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The ready factories set Ready to true and fill both times; Rejected sets Ready to false and
/// leaves both times null.
/// </summary>
internal sealed record HybridEdgePosPaymentReturnAuthorityContextResultV2(
    HybridEdgePosPaymentReturnAuthorityContextKindV2 Kind,
    bool Ready,
    string Reason,
    DateTimeOffset? ReadyAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    Action? AfterResponseWarmup = null)
{
    /// <summary>
    /// Only ReadyLocalCurrent sets this; ReadyAt and Rejected leave it null.
    /// </summary>
    public HybridEdgePosPaymentRefundCashClaimV1? CashClaim { get; init; }

    /// <summary>
    /// A time outside any window throws ArgumentException rather than returning a rejected result,
    /// and null inputs throw ArgumentNullException.
    /// </summary>
    internal static HybridEdgePosPaymentReturnAuthorityContextResultV2 ReadyAt(
        HybridEdgePosPaymentReturnAuthorityContextRequestV2 request,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence,
        DateTimeOffset reversalTargetsCapturedAtUtc,
        DateTimeOffset reversalTargetsExpiresAtUtc,
        DateTimeOffset trustedReadyAtUtc)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(fence);
        // The adjusted value is the one checked and also the one returned as ReadyAtUtc, so
        // callers see exactly the time that passed validation.
        var readyAtUtc = HybridEdgeBrowserCommandTimestampFloorV1.CeilingToMillisecond(trustedReadyAtUtc);
        if (!IsCommandTimestampWithinAuthority(
                readyAtUtc,
                lease.NotBeforeUtc,
                lease.ExpiresAtUtc,
                fence.NotBeforeUtc,
                fence.ExpiresAtUtc,
                reversalTargetsCapturedAtUtc,
                reversalTargetsExpiresAtUtc))
        {
            throw new ArgumentException(
                "The payment-return authority is not ready at trusted time.",
                nameof(lease));
        }
        // Expiry is the earliest of the three window ends; for example, a lease ending 12:00, a
        // fence ending 11:30 and targets ending 11:45 give 11:30.
        var expiresAtUtc = lease.ExpiresAtUtc;
        if (fence.ExpiresAtUtc < expiresAtUtc)
            expiresAtUtc = fence.ExpiresAtUtc;
        if (reversalTargetsExpiresAtUtc < expiresAtUtc)
            expiresAtUtc = reversalTargetsExpiresAtUtc;
        return new HybridEdgePosPaymentReturnAuthorityContextResultV2(
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Ready,
            true,
            "edge_pos_payment_return_authority_ready",
            readyAtUtc,
            expiresAtUtc);
    }

    internal static HybridEdgePosPaymentReturnAuthorityContextResultV2 ReadyLocalCurrent(
        DateTimeOffset trustedReadyAtUtc,
        DateTimeOffset expiresAtUtc,
        HybridEdgePosPaymentRefundCashClaimV1? cashClaim)
    {
        var readyAtUtc = HybridEdgeBrowserCommandTimestampFloorV1.CeilingToMillisecond(trustedReadyAtUtc);
        // Rejects an empty or reversed window, so a ready time equal to expiresAtUtc throws.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(readyAtUtc)
            || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(expiresAtUtc)
            || readyAtUtc >= expiresAtUtc)
        {
            throw new ArgumentException(
                "The local-current payment-return authority window is invalid.",
                nameof(expiresAtUtc));
        }

        return new HybridEdgePosPaymentReturnAuthorityContextResultV2(
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Ready,
            true,
            "edge_pos_payment_return_authority_ready",
            readyAtUtc,
            expiresAtUtc)
        {
            CashClaim = cashClaim
        };
    }

    /// <summary>
    /// Only rejections built here carry AfterResponseWarmup; the ready factories leave it null.
    /// </summary>
    internal static HybridEdgePosPaymentReturnAuthorityContextResultV2 Rejected(
        HybridEdgePosPaymentReturnAuthorityContextKindV2 kind,
        string reason,
        Action? afterResponseWarmup = null) =>
        new(kind, false, reason, null, null, afterResponseWarmup);

    /// <summary>
    /// Every timestamp must pass IsStrictUtc, and each window is half-open, with not-before
    /// inclusive and expiry exclusive. A command created exactly at a window's expiry fails, while
    /// one created exactly at its not-before passes.
    /// </summary>
    internal static bool IsCommandTimestampWithinAuthority(
        DateTimeOffset commandCreatedAtUtc,
        DateTimeOffset leaseNotBeforeUtc,
        DateTimeOffset leaseExpiresAtUtc,
        DateTimeOffset fenceNotBeforeUtc,
        DateTimeOffset fenceExpiresAtUtc,
        DateTimeOffset reversalTargetsCapturedAtUtc,
        DateTimeOffset reversalTargetsExpiresAtUtc) =>
        HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(commandCreatedAtUtc)
        && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(leaseNotBeforeUtc)
        && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(leaseExpiresAtUtc)
        && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(fenceNotBeforeUtc)
        && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(fenceExpiresAtUtc)
        && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(reversalTargetsCapturedAtUtc)
        && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(reversalTargetsExpiresAtUtc)
        && commandCreatedAtUtc >= leaseNotBeforeUtc
        && commandCreatedAtUtc < leaseExpiresAtUtc
        && commandCreatedAtUtc >= fenceNotBeforeUtc
        && commandCreatedAtUtc < fenceExpiresAtUtc
        && commandCreatedAtUtc >= reversalTargetsCapturedAtUtc
        && commandCreatedAtUtc < reversalTargetsExpiresAtUtc;

}
