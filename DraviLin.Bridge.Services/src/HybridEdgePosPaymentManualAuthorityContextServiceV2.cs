/*
 * Decides whether a manual payment can be taken offline at the trusted time, returning either a
 * rejection (kind plus reason code) or a ready result tied to the held capability lease. ReadAsync
 * runs in a fixed order: trusted clock, lease binding, descriptor and configuration checks,
 * principal-lease location, optional warm-up, then a shared retention reservation around reading
 * the active lease. Inside that reservation, an exact request may also register a prepared
 * authority when both optional collaborators are present. MapLeaseFailure and Rejected turn every
 * failure into one of three kinds with a fixed reason string.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Answers whether a manual (non-cash) payment can be taken offline right now: the lease must bind
/// to this node, the manual payment command must be admitted offline, and the offline capability
/// lease for it must be held. A cache-only request never contacts the lease service beyond the
/// held lease; any other request first acquires it.
/// </summary>
internal sealed class HybridEdgePosPaymentManualAuthorityContextServiceV2
{
    /// <summary>
    /// Looked up in the command registry together with contract version 1 and the kernel engine
    /// name, so all three must match a registered descriptor.
    /// </summary>
    private const string ManualPaymentCommandType = "payment.manual-created";
    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _leaseAcquisition;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
    /// <summary>
    /// Optional; when this or the prepared authority store is null, ReadAsync still returns a ready
    /// result, just with no prepared id or expiry.
    /// </summary>
    private readonly IHybridEdgePosPaymentArtifactAcquisitionServiceV2? _artifactAcquisition;
    private readonly HybridEdgePosPaymentPreparedAuthorityStoreV2? _preparedAuthorityStore;

    public HybridEdgePosPaymentManualAuthorityContextServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater trustedClock,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        IHybridEdgePosPaymentArtifactAcquisitionServiceV2? artifactAcquisition = null,
        HybridEdgePosPaymentPreparedAuthorityStoreV2? preparedAuthorityStore = null)
    {
        // The two optional collaborators are stored as given, null included; only the four
        // required ones throw on null.
        _artifactAcquisition = artifactAcquisition;
        _preparedAuthorityStore = preparedAuthorityStore;
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _trustedClock = trustedClock ?? throw new ArgumentNullException(nameof(trustedClock));
        _leaseAcquisition = leaseAcquisition ?? throw new ArgumentNullException(nameof(leaseAcquisition));
        _leaseRetentionGate = leaseRetentionGate ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
    }

    internal async Task<HybridEdgePosPaymentManualAuthorityContextResultV2> ReadAsync(
        HybridEdgePosPaymentManualAuthorityContextRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before the clock read, so an already cancelled call throws instead of returning
        // a rejection.
        cancellationToken.ThrowIfCancellationRequested();
        DateTimeOffset trustedNowUtc;
        try
        {
            // Every later time check uses this one value. Cancellation and out-of-memory
            // propagate; any other clock failure becomes Unavailable with the clock reason.
            trustedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            return Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Unavailable, "edge_pos_manual_payment_authority_clock_unavailable");
        }

        // Tested after the clock, so a clock failure is reported as Unavailable even when no lease
        // was authenticated.
        if (authenticatedLease is null)
        {
            return Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Forbidden, "edge_pos_manual_payment_authority_forbidden");
        }

        var factory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
        // A lease carrying a managed LAN session binding needs the managed-LAN factory path; the
        // second argument is null on both paths.
        var created = authenticatedLease.ManagedLanSessionBinding is null
            ? factory.Create(authenticatedLease, null, trustedNowUtc)
            : factory.CreateManagedLan(authenticatedLease, null, trustedNowUtc);
        // Only the factory's trusted-clock reason maps to Unavailable; every other creation
        // failure, or a missing binding, is reported as Forbidden.
        if (!created.IsCreated || created.Binding is not { } binding)
        {
            return created.Reason == HybridEdgeBundleAcquisitionRequestFactory.TrustedClockInvalidReason
                ? Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Unavailable, "edge_pos_manual_payment_authority_clock_unavailable")
                : Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Forbidden, "edge_pos_manual_payment_authority_forbidden");
        }

        var descriptor = HybridEdgePosCommandRegistryV2.Require(ManualPaymentCommandType, 1, "pos-payment-create-kernel-v2");
        var configuration = _configurationService.GetConfiguration();
        // Any failure here gives the same Forbidden reason: the descriptor or the configured
        // allow-list must admit the command offline, the device id must be set and non-empty, and
        // the binding's user id must parse in hyphenated "D" form and be non-empty.
        if (!descriptor.OfflineAdmissionEnabled ||
            !configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(descriptor.CommandType) ||
            configuration.DeviceId is not { } localDeviceId || localDeviceId == Guid.Empty ||
            !Guid.TryParseExact(binding.UserId, "D", out var userId) || userId == Guid.Empty)
        {
            return Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Forbidden, "edge_pos_manual_payment_authority_forbidden");
        }

        var principalLease = binding.AcquisitionRequest.PrincipalLease;
        // Built once and used twice: to locate the principal lease here and as the expectation
        // inside the lease request below.
        var principalExpectation = new HybridEdgePrincipalLeaseLocatorExpectation(
            localDeviceId,
            binding.BusinessId,
            binding.NodeId,
            binding.DeviceId,
            userId,
            binding.RoleVersion,
            binding.PrincipalLeaseExpiresAtUtc);
        // The located value supplies the cloud bridge device id and bridge token id that the lease
        // identity needs.
        var locator = HybridEdgePrincipalLeaseLocatorParser.TryLocate(principalLease, principalExpectation);
        if (!locator.IsLocated || locator.Locator is null)
        {
            return Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Forbidden, "edge_pos_manual_payment_authority_forbidden");
        }

        // The identity keys the retention-gate reservation below. The branch is always null for
        // this command.
        var identity = HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
            descriptor,
            binding.BusinessId,
            branchId: null,
            binding.NodeId,
            binding.DeviceId,
            locator.Locator.CloudBridgeDeviceId,
            locator.Locator.BridgeTokenId,
            userId,
            binding.UserScopeSha256,
            binding.RoleVersion);
        // Command evidence is null because no command exists yet; the request only asks for the
        // lease itself.
        var leaseRequest = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
            new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                configuration.ApiUrl,
                binding.AcquisitionRequest.DeviceToken,
                binding.DeviceId,
                principalLease,
                binding.AcquisitionRequest.ManagedLanSessionId),
            principalExpectation,
            (HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2?)null,
            binding.ManagedLanExpectation);
        // A non-cache request must succeed at warm-up before any reservation is taken; a
        // non-acquired result returns straight away through MapLeaseFailure.
        if (!request.IsCacheOnly)
        {
            var warmup = await _leaseAcquisition
                .AcquireForWarmupAsync(leaseRequest, descriptor, _leaseRetentionGate, cancellationToken)
                .ConfigureAwait(false);
            if (warmup.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                return MapLeaseFailure(warmup.Kind);
            }
        }

        // Shared reservation on the key derived from the identity. Because of await using, it is
        // released only after the result below has been built.
        await using var reservation = await _leaseRetentionGate
            .ReserveSharedAsync(HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(identity), cancellationToken)
            .ConfigureAwait(false);
        using (reservation.Activate())
        {
            var held = await _leaseAcquisition
                .TryAcquireActiveAsync(leaseRequest, descriptor, cancellationToken)
                .ConfigureAwait(false);
            // Both an Acquired kind and a state are required. An Acquired kind with a null state
            // falls to the Unavailable branch of MapLeaseFailure.
            if (held.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired || held.State is not { } lease)
            {
                return MapLeaseFailure(held.Kind);
            }

            try
            {
                // An exact payment gets its prepared authority: the held lease and the payment's
                // signed bundles, registered for this one command, which it names in the
                // X-Hybrid-Edge-Payment-Prepared-Authority header.
                string? preparedId = null;
                DateTimeOffset? preparedExpiresAtUtc = null;
                // Every condition must hold, including all three local-lease values on the
                // authenticated lease; if any is missing, no artifacts are fetched and the result
                // stays ready without a prepared id.
                if (request.IsExact && _artifactAcquisition is not null && _preparedAuthorityStore is not null &&
                    authenticatedLease.LocalLeaseRevisionSha256 is { } localLeaseRevision &&
                    authenticatedLease.LeaseIssuedAtUtc is { } localLeaseIssuedAtUtc &&
                    authenticatedLease.LeaseExpiresAtUtc is { } localLeaseExpiresAtUtc)
                {
                    // The artifact path follows the request: cache-only reads cached artifacts,
                    // otherwise they are acquired fully.
                    var artifacts = await (request.IsCacheOnly
                        ? _artifactAcquisition.AcquireCachedAsync(binding.AcquisitionRequest, binding.NodeId, request.PaymentTypeStableSyncId, descriptor, cancellationToken)
                        : _artifactAcquisition.AcquireAsync(binding.AcquisitionRequest, binding.NodeId, request.PaymentTypeStableSyncId, descriptor, cancellationToken))
                        .ConfigureAwait(false);
                    // The earliest of the four expiries wins. Without a managed LAN expectation
                    // the lease expiry stands in, so it cannot lower the minimum: lease 12:10,
                    // principal 12:05, local 12:30, no LAN gives 12:05.
                    var expiresAtUtc = new[] { lease.ExpiresAtUtc, binding.PrincipalLeaseExpiresAtUtc, localLeaseExpiresAtUtc,
                        binding.ManagedLanExpectation?.ExpiresAtUtc ?? lease.ExpiresAtUtc }.Min();
                    // Registration is attempted only when artifacts are available; an unavailable
                    // artifact set or a refused registration leaves both prepared values null
                    // without rejecting.
                    if (artifacts.IsAvailable && _preparedAuthorityStore.TryPrepare(
                            new HybridEdgePosPaymentPreparedAuthorityRegistrationV2(
                                request.OperationId, request.IdempotencyKey, request.PaymentTypeStableSyncId, request.IntentSha256,
                                descriptor, binding, identity, lease, artifacts.BundlePins, binding.ManagedLanExpectation,
                                localLeaseRevision, localLeaseIssuedAtUtc, localLeaseExpiresAtUtc,
                                HybridEdgeBrowserCommandTimestampFloorV1.CeilingToMillisecond(trustedNowUtc), expiresAtUtc),
                            out var id,
                            out var preparedExpiry))
                    {
                        // The store's own id and expiry are returned, not the minimum computed
                        // above.
                        preparedId = id;
                        preparedExpiresAtUtc = preparedExpiry;
                    }
                }

                // Any ArgumentException thrown inside this try block, including from artifact
                // acquisition or registration, is caught below and reported as the lease-window
                // Conflict.
                return HybridEdgePosPaymentManualAuthorityContextResultV2.ReadyAt(lease, trustedNowUtc, preparedId, preparedExpiresAtUtc);
            }
            catch (ArgumentException)
            {
                // The lease does not cover the trusted time (not yet valid or already expired).
                return Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Conflict, "edge_pos_manual_payment_authority_lease_window");
            }
        }
    }

    /// <summary>
    /// Called only after a failed acquisition: Rejected becomes Conflict, AuthorizationDenied
    /// becomes Forbidden, and every other kind becomes Unavailable.
    /// </summary>
    private static HybridEdgePosPaymentManualAuthorityContextResultV2 MapLeaseFailure(
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind kind) =>
        kind switch
        {
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Rejected =>
                Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Conflict, "edge_pos_manual_payment_authority_lease_rejected"),
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.AuthorizationDenied =>
                Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Forbidden, "edge_pos_manual_payment_authority_forbidden"),
            _ => Rejected(HybridEdgePosPaymentManualAuthorityContextKindV2.Unavailable, "edge_pos_manual_payment_authority_unavailable"),
        };

    /// <summary>
    /// Keeps all rejections on the result type's single factory.
    /// </summary>
    private static HybridEdgePosPaymentManualAuthorityContextResultV2 Rejected(
        HybridEdgePosPaymentManualAuthorityContextKindV2 kind,
        string reason)
        => HybridEdgePosPaymentManualAuthorityContextResultV2.Rejected(kind, reason);
}
