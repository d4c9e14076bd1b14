/*
 * Declares the seams for canonicalizing order discounts: an observer that checks a signed discount
 * ledger for a request and a user, a wake signal, a ledger refresh, and a protector for the
 * discount overlay.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services
{
    internal interface IHybridEdgePosOrderDiscountCanonicalizationObserverV2
    {
        Task<HybridEdgePosOrderDiscountCanonicalizationOutcomeV2> ObserveAsync(
            HybridEdgeBundleAcquisitionRequest request,
            string currentUserId,
            PosDiscountLedgerPayloadV1 signedLedger,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderDiscountCanonicalizationWakeSignalV2
    {
        void Signal();
        /// <summary>
        /// Unlike the command dispatch wake signal, this WaitAsync returns a plain Task with no
        /// bool, so the result cannot tell a signal apart from an elapsed timeout.
        /// </summary>
        Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderDiscountLedgerRefreshV2
    {
        Task<bool> TryRefreshAsync(
            HybridEdgePosOrderDiscountCanonicalizationScopeV2 scope,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgePosOrderDiscountOverlayProtectorV2
    {
        string KeyId { get; }
        /// <summary>
        /// Both directions take an overlay protection context, a type distinct from the journal's,
        /// and KeyId exposes the key in use.
        /// </summary>
        byte[] Protect(ReadOnlySpan<byte> plaintext, HybridEdgePosOrderDiscountOverlayProtectionContextV2 context);
        byte[] Unprotect(ReadOnlySpan<byte> protectedValue, HybridEdgePosOrderDiscountOverlayProtectionContextV2 context);
    }
}
