/*
 * Declares the seams that full-offline operation relies on: reading the current cash shift,
 * requesting register-open authority, permits and shift authority from the cloud, keeping shift
 * authority current, and resolving read authorization for bundles. The cloud clients take an API
 * URL and a device token alongside a typed request. The local runtime members take the
 * configuration and an authenticated device lease instead. Several members accept a trustedNowUtc
 * value rather than reading the clock, so every time check uses whatever instant the caller
 * supplies.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    internal interface IHybridEdgeFullOfflineCurrentCashShiftV1
    {
        /// <summary>
        /// The result is nullable, so callers must handle a lease for which no current shift comes
        /// back.
        /// </summary>
        Task<HybridEdgeFullOfflineCurrentCashShiftV1?> ReadAsync(
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1
    {
        /// <summary>
        /// Returns raw bytes rather than a typed result, so parsing and checking the response is
        /// left to the caller.
        /// </summary>
        Task<byte[]> RequestAsync(
            string apiUrl,
            string deviceToken,
            FullOfflineRegisterOpenAuthorityRequestV1 request,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeFullOfflineRegisterOpenPermitCloudClientV2
    {
        Task<HybridEdgeFullOfflineRegisterOpenPermitCloudResultV2> RequestAsync(
            string apiUrl,
            string deviceToken,
            FullOfflineRegisterOpenPermitRequestV2 request,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeFullOfflineRegisterOpenPermitServiceV2
    {
        /// <summary>
        /// PrepareAsync is the only permit member given a device token. The read and lookup members
        /// take only the API URL, an expectation and the current branch state.
        /// </summary>
        Task<HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2> PrepareAsync(
            string apiUrl,
            string deviceToken,
            FullOfflineRegisterOpenAuthorityRequestV1 sourceRequest,
            FullOfflineRegisterOpenAuthorityScopeV1 scope,
            HybridEdgeBranchAuthorityStateV1 currentBranchState,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken);

        Task<HybridEdgeFullOfflineRegisterOpenPermitReadResultV2> ReadCandidatesAsync(
            string apiUrl,
            HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
            HybridEdgeBranchAuthorityStateV1 currentBranchState,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken);

        /// <summary>
        /// Looks up one permit by id under the same expectation and branch state as
        /// ReadCandidatesAsync, and returns a verified permit type rather than a read result.
        /// </summary>
        Task<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2> FindByIdAsync(
            string apiUrl,
            HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
            HybridEdgeBranchAuthorityStateV1 currentBranchState,
            Guid permitId,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeFullOfflineShiftAuthorityCloudClientV1
    {
        Task<HybridEdgeFullOfflineShiftAuthorityCloudRequestResultV1> RequestAsync(
            string apiUrl,
            string deviceToken,
            FullOfflineShiftAuthorityRequestV1 request,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeFullOfflineShiftAuthorityRuntimeV1
    {
        /// <summary>
        /// EnsureCurrentAsync and RefreshFromCloudAsync share one signature, and both report their
        /// outcome as a bool.
        /// </summary>
        Task<bool> EnsureCurrentAsync(
            Configuration configuration,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken);

        Task<bool> RefreshFromCloudAsync(
            Configuration configuration,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken);

        /// <summary>
        /// The canonical envelope arrives as an ImmutableArray, so the caller cannot change those
        /// bytes after handing them over.
        /// </summary>
        Task<bool> AcceptReconciliationAuthorityAsync(
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            HybridEdgeBranchReconciliationReceiptV1 receipt,
            ImmutableArray<byte> canonicalAuthorityEnvelope,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeFullOfflineShiftReadAuthorizationResolverV1
    {
        ValueTask<HybridEdgeBundleShiftReadAuthorizationV1> ResolveAsync(
            Configuration configuration,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            string bundleType,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes an authorization of the type ResolveAsync returns and checks it against a supplied
        /// instant, so a holder can ask again later whether it still applies.
        /// </summary>
        ValueTask<bool> IsCurrentAsync(
            Configuration configuration,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            HybridEdgeBundleShiftReadAuthorizationV1 authorization,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken);
    }
}
