/*
 * Decides whether a POS payment reversal or refund may be authorized offline at this edge node
 * and, if so, returns a ready context pinned to the persisted capability lease, cash-register
 * fence and cached reversal-target artifacts. A read goes from trusted clock to command
 * descriptor, acquisition binding, configuration gates and principal-lease locator. It then takes
 * a shared retention reservation, under which the lease, cached cash-shift snapshot and artifacts
 * are acquired and re-read from the state stores. Expected failures are folded into one of four
 * rejection kinds: Invalid, Forbidden, Conflict or Unavailable. Some results carry a deferred
 * action that warms the lease and artifacts in the background after the response.
 */
namespace DraviLin.Bridge.Services;

using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Holds only readonly injected collaborators and no per-request state, so concurrent reads share
/// only what the stores, gate and clock hold themselves.
/// </summary>
internal sealed class HybridEdgePosPaymentReturnAuthorityContextServiceV2
{
    private readonly ConfigurationService _configurationService;
    /// <summary>
    /// Source of trusted UTC time; it is read once before any work and again after all readbacks,
    /// and the ready window is judged against the second reading.
    /// </summary>
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    private readonly IHybridEdgePosPaymentRefundArtifactAcquisitionService _artifactAcquisition;
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _leaseAcquisition;
    private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _leaseStateStore;
    private readonly HybridEdgeOfflineCashRegisterFenceStateStoreV2 _cashFenceStateStore;
    /// <summary>
    /// Keyed by lease identity; ReadCoreAsync holds a shared reservation on it while reading and
    /// comparing lease state, and the same gate is handed to warmup acquisition.
    /// </summary>
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
    /// <summary>
    /// Turns the cached cash-shift snapshot into the current shift, then reconciles it with durable
    /// local state; used only when the request affects the cash drawer.
    /// </summary>
    private readonly HybridEdgeCurrentCashShiftStateResolver _currentShiftResolver;

    public HybridEdgePosPaymentReturnAuthorityContextServiceV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater trustedClock,
        IHybridEdgePosPaymentRefundArtifactAcquisitionService artifactAcquisition,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
        HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,
        HybridEdgeOfflineCashRegisterFenceStateStoreV2 cashFenceStateStore,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        HybridEdgeCurrentCashShiftStateResolver currentShiftResolver)
    {
        // Every dependency is required; a null one fails construction instead of surfacing later
        // as a NullReferenceException in the middle of a read.
        _configurationService = configurationService
            ?? throw new ArgumentNullException(nameof(configurationService));
        _trustedClock = trustedClock
            ?? throw new ArgumentNullException(nameof(trustedClock));
        _artifactAcquisition = artifactAcquisition
            ?? throw new ArgumentNullException(nameof(artifactAcquisition));
        _leaseAcquisition = leaseAcquisition
            ?? throw new ArgumentNullException(nameof(leaseAcquisition));
        _leaseStateStore = leaseStateStore
            ?? throw new ArgumentNullException(nameof(leaseStateStore));
        _cashFenceStateStore = cashFenceStateStore
            ?? throw new ArgumentNullException(nameof(cashFenceStateStore));
        _leaseRetentionGate = leaseRetentionGate
            ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
        _currentShiftResolver = currentShiftResolver
            ?? throw new ArgumentNullException(nameof(currentShiftResolver));
    }

    /// <summary>
    /// Read-only check for either return command: it never runs the synchronous warmup path, though
    /// an Unavailable or Forbidden result may still carry a deferred warmup action for the caller.
    /// </summary>
    internal Task<HybridEdgePosPaymentReturnAuthorityContextResultV2> ReadAsync(
        HybridEdgePosPaymentReturnAuthorityContextRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        return ReadCoreAsync(
            request,
            authenticatedLease,
            prepare: false,
            cancellationToken);
    }

    /// <summary>
    /// Refund-specific entry that first tries a plain read and only pays for synchronous warmup
    /// when that read fails with Conflict or Unavailable.
    /// </summary>
    internal async Task<HybridEdgePosPaymentReturnAuthorityContextResultV2> PrepareRefundAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Refunds checked here never claim cash: with AffectsCashDrawer false no cash claim is
        // built and the cash-shift resolver is not called.
        var refundRequest = new HybridEdgePosPaymentReturnAuthorityContextRequestV2(
            "payment.refunded",
            AffectsCashDrawer: false);
        var ready = await ReadCoreAsync(
            refundRequest,
            authenticatedLease,
            prepare: false,
            cancellationToken).ConfigureAwait(false);
        // Ready is returned as is, and Invalid or Forbidden are returned without a second attempt;
        // only Conflict and Unavailable fall through. Example: an Unavailable caused by no cached
        // snapshot leads to a prepared read that acquires the lease and warms artifacts first.
        if (ready.Ready ||
            ready.Kind is
                HybridEdgePosPaymentReturnAuthorityContextKindV2.Invalid or
                HybridEdgePosPaymentReturnAuthorityContextKindV2.Forbidden)
        {
            return ready;
        }

        // Second read with prepare true, which acquires the lease for warmup and warms artifacts
        // before running the same checks again.
        return await ReadCoreAsync(
            refundRequest,
            authenticatedLease,
            prepare: true,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Steps run in a fixed order: local rejections (clock, command type, binding, configuration,
    /// locator) come before any lease or artifact I/O, and the readback comparisons come after
    /// every store read so they judge the state that will be reported.
    /// </summary>
    private async Task<HybridEdgePosPaymentReturnAuthorityContextResultV2> ReadCoreAsync(
        HybridEdgePosPaymentReturnAuthorityContextRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        bool prepare,
        CancellationToken cancellationToken)
    {
        // A null request throws; a null authenticatedLease is not rejected here and goes to the
        // non-managed-LAN Create path.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // Without a trusted time no lease window can be judged, so a missing or non-strict-UTC
        // reading is Unavailable rather than Forbidden.
        var trustedNowUtc = await ReadTrustedUtcAsync(cancellationToken).ConfigureAwait(false);
        if (trustedNowUtc is null)
        {
            return Unavailable();
        }

        // Only the two return command types resolve, matched case-sensitively; anything else is
        // Invalid before any further work.
        var descriptor = ResolveDescriptor(request.CommandType);
        if (descriptor is null)
        {
            return Invalid();
        }

        var acquisition = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
        // A lease with a managed-LAN session binding uses CreateManagedLan; the resulting
        // binding's ManagedLanSessionId and ManagedLanExpectation flow into the lease request
        // below.
        var created = authenticatedLease?.ManagedLanSessionBinding is null
            ? acquisition.Create(authenticatedLease, null, trustedNowUtc.Value)
            : acquisition.CreateManagedLan(authenticatedLease, null, trustedNowUtc.Value);
        if (!created.IsCreated || created.Binding is null)
        {
            // Only the clock-unavailable reason is treated as transient; every other creation
            // failure, including a created result with no binding, is Forbidden.
            return created.Reason == "edge_bundle_clock_unavailable"
                ? Unavailable()
                : Forbidden();
        }

        var configuration = _configurationService.GetConfiguration();
        // Offline admission must be enabled on the descriptor and the command type allowed by
        // configuration, the node needs a non-empty device id, and the binding's user id must be a
        // non-empty hyphenated D-format GUID. For example, a user id written as 32 digits without
        // hyphens fails TryParseExact and yields Forbidden.
        if (!descriptor.OfflineAdmissionEnabled ||
            !configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(descriptor.CommandType) ||
            configuration.DeviceId is not { } localClockDeviceId ||
            localClockDeviceId == Guid.Empty ||
            !Guid.TryParseExact(created.Binding.UserId, "D", out var localClockUserId) ||
            localClockUserId == Guid.Empty)
        {
            return Forbidden();
        }

        try
        {
            // The same principal lease token is parsed here for its locator and handed to the
            // cloud authority below, so both work from one token.
            var deviceToken = created.Binding.AcquisitionRequest.PrincipalLease;
            // This expectation is reused unchanged for the cloud lease request and, with only the
            // expiry replaced, to validate a rotated token after artifact acquisition.
            var principalExpectation = new HybridEdgePrincipalLeaseLocatorExpectation(
                localClockDeviceId,
                created.Binding.BusinessId,
                created.Binding.NodeId,
                created.Binding.DeviceId,
                localClockUserId,
                created.Binding.RoleVersion,
                created.Binding.PrincipalLeaseExpiresAtUtc);
            // A token the parser cannot locate against this expectation is Forbidden; its locator
            // supplies the bridge device and token ids for the identity.
            var locatorResult = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
                deviceToken,
                principalExpectation);
            if (!locatorResult.IsLocated || locatorResult.Locator is null)
            {
                return Forbidden();
            }

            // The identity keys the store reads, the retention gate and both readback comparisons,
            // so it is built once and reused by every later step; branchId is always null here.
            var identity = HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                descriptor,
                created.Binding.BusinessId,
                branchId: null,
                created.Binding.NodeId,
                created.Binding.DeviceId,
                locatorResult.Locator.CloudBridgeDeviceId,
                locatorResult.Locator.BridgeTokenId,
                localClockUserId,
                created.Binding.UserScopeSha256,
                created.Binding.RoleVersion);
            // No command evidence is supplied to the lease request; the cloud authority carries
            // the API URL, device token, device id, principal lease token and managed-LAN session
            // id.
            var leaseRequest = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
                new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                    configuration.ApiUrl,
                    created.Binding.AcquisitionRequest.DeviceToken,
                    created.Binding.DeviceId,
                    deviceToken,
                    created.Binding.AcquisitionRequest.ManagedLanSessionId),
                principalExpectation,
                (HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2?)null,
                created.Binding.ManagedLanExpectation);
            HybridEdgeOfflineCapabilityLeaseStateV2? acquiredLease = null;
            HybridEdgeOfflineCashRegisterFenceStateV2? acquiredFence = null;

            // Prepared reads acquire the lease for warmup and warm artifacts with an empty payload
            // before the reservation, so the reads under the reservation can find them in place.
            if (prepare)
            {
                var warmupLeaseResult = await _leaseAcquisition.AcquireForWarmupAsync(
                        leaseRequest,
                        descriptor,
                        _leaseRetentionGate,
                        cancellationToken)
                    .ConfigureAwait(false);
                // A failed warmup acquisition ends the read at once, mapped by kind, and no
                // further warmup is queued.
                if (warmupLeaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
                {
                    return MapLeaseFailure(warmupLeaseResult.Kind);
                }

                await _artifactAcquisition.WarmDetachedAsync(
                        created.Binding.AcquisitionRequest,
                        created.Binding.NodeId,
                        created.Binding.UserId,
                        descriptor,
                        ReadOnlyMemory<byte>.Empty,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // A shared reservation keyed by the identity is held for the rest of the read and
            // disposed asynchronously on every exit, including each early return below.
            await using var retentionReservation = await _leaseRetentionGate
                .ReserveSharedAsync(
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(identity),
                    cancellationToken)
                .ConfigureAwait(false);
            // The activated scope covers every lease and fence read and the final comparison,
            // which is why every return below sits inside it.
            using (retentionReservation.Activate())
            {
                var leaseResult = await _leaseAcquisition.TryAcquireActiveAsync(
                        leaseRequest,
                        descriptor,
                        cancellationToken)
                    .ConfigureAwait(false);
                HybridEdgeExactCashShiftSnapshotArtifactV2? exactCashShiftSnapshot = null;
                // The exact cash-shift snapshot is read only when a lease and a fence were both
                // acquired, and staleness is accepted here (requireFresh false); the
                // reversal-target window is checked at the end.
                if (leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired &&
                    leaseResult.State is { } cachedLease &&
                    leaseResult.CashRegisterFence is { } cachedFence)
                {
                    exactCashShiftSnapshot = await _leaseAcquisition.TryReadExactCachedCashShiftSnapshotAsync(
                            cachedLease,
                            cachedFence,
                            requireFresh: false,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                // Without an exact snapshot no cached artifacts are fetched and the Unavailable
                // artifact result is used instead; artifacts are resolved before the lease kind is
                // examined.
                var artifacts = exactCashShiftSnapshot is null
                    ? HybridEdgePosPaymentRefundArtifactAcquisitionResult.Unavailable
                    : await _artifactAcquisition.AcquireCachedWithExactCashShiftSnapshotAsync(
                        created.Binding.AcquisitionRequest,
                        created.Binding.NodeId,
                        created.Binding.UserId,
                        descriptor,
                        exactCashShiftSnapshot,
                        cancellationToken).ConfigureAwait(false);
                // Only a lease Unavailable result schedules an after-response warmup that also
                // acquires the lease; Rejected and AuthorizationDenied map to Conflict and
                // Forbidden with no warmup.
                if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
                {
                    return leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Unavailable
                        ? MapLeaseFailure(
                            leaseResult.Kind,
                            CreateAfterResponseWarmup(
                                leaseRequest,
                                created.Binding,
                                descriptor,
                                identity,
                                acquireLease: true))
                        : MapLeaseFailure(leaseResult.Kind);
                }

                // Past the previous check the lease is acquired, so a failure here is about
                // artifacts: an incomplete or reordered bundle set, a bad window, or a rotated
                // principal lease that no longer matches. The queued warmup then skips lease
                // acquisition.
                if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired ||
                    !HasExactArtifactSet(artifacts) ||
                    !HasSamePrincipalBindingAfterRotation(
                        artifacts.PrincipalLeaseRotation,
                        principalExpectation,
                        locatorResult.Locator))
                {
                    return Unavailable(CreateAfterResponseWarmup(
                        leaseRequest,
                        created.Binding,
                        descriptor,
                        identity,
                        acquireLease: false));
                }

                // The store is re-read by identity and parent principal lease id so the result
                // reflects persisted state, not only what acquisition returned; a missing row is
                // Conflict.
                acquiredLease = leaseResult.State;
                var activeLease = await _leaseStateStore.LoadActiveAsync(
                        identity,
                        acquiredLease.ParentPrincipalLeaseId,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (activeLease is null)
                {
                    return Conflict();
                }

                // An acquired lease without its cash-register fence cannot produce a context, so
                // it is Conflict rather than Unavailable.
                acquiredFence = leaseResult.CashRegisterFence;
                if (acquiredFence is null)
                {
                    return Conflict();
                }

                // The fence is loaded against the persisted lease, not the acquired one, so both
                // readbacks describe the same stored lease.
                var activeFence = await _cashFenceStateStore.LoadActiveAsync(
                        identity,
                        activeLease,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (activeFence is null)
                {
                    return Conflict();
                }

                HybridEdgePosPaymentRefundCashClaimV1? cashClaim = null;
                // Cash claims are built only for cash-drawer requests, which also need the exact
                // snapshot; a missing one is Unavailable.
                if (request.AffectsCashDrawer)
                {
                    if (exactCashShiftSnapshot is null)
                    {
                        return Unavailable();
                    }

                    // The snapshot gives a first view of the current shift;
                    // ResolveWithDurableLocalCurrentAsync then reconciles it with durable local
                    // state tied to the active lease and fence, and its answer is the one used.
                    var currentShift = await _currentShiftResolver.ResolveAsync(
                            activeLease.BusinessId,
                            activeLease.NodeId,
                            exactCashShiftSnapshot.Snapshot,
                            cancellationToken)
                        .ConfigureAwait(false);
                    currentShift = await _currentShiftResolver.ResolveWithDurableLocalCurrentAsync(
                            activeLease,
                            activeFence,
                            currentShift,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // The claim pins shift id, shift version, expected closing amount and register
                    // id from the resolved shift, and the register epoch from the persisted fence.
                    cashClaim = new HybridEdgePosPaymentRefundCashClaimV1(
                        currentShift.CashShiftStableSyncId,
                        currentShift.Version,
                        currentShift.ExpectedClosingAmount,
                        activeFence.RegisterEpoch,
                        currentShift.RegisterStableSyncId);
                }

                // Time is read again after all I/O so the window and active checks use a reading
                // taken after every validation; if this second reading fails the result is
                // Conflict, not Unavailable.
                trustedNowUtc = await ReadTrustedUtcAsync(cancellationToken).ConfigureAwait(false);
                // Ready needs captured <= now < expires plus exact lease and fence readbacks.
                // Example: targets captured at 10:00 and expiring at 10:05 with a second reading
                // of exactly 10:05 fail the strict upper bound and give Conflict.
                return trustedNowUtc is { } postValidationNowUtc &&
                       artifacts.ReversalTargetsCapturedAtUtc <= postValidationNowUtc &&
                       postValidationNowUtc < artifacts.ReversalTargetsExpiresAtUtc &&
                       IsExactLeaseReadback(
                           acquiredLease,
                           activeLease,
                           identity,
                           acquiredLease.ParentPrincipalLeaseId,
                           postValidationNowUtc) &&
                       IsExactFenceReadback(
                           acquiredFence,
                           activeFence,
                           activeLease,
                           postValidationNowUtc)
                    ? HybridEdgePosPaymentReturnAuthorityContextResultV2.ReadyAt(
                        request,
                        activeLease,
                        activeFence,
                        artifacts.ReversalTargetsCapturedAtUtc,
                        artifacts.ReversalTargetsExpiresAtUtc,
                        postValidationNowUtc) with { CashClaim = cashClaim }
                    : Conflict();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation always propagates to the caller instead of being reported as
            // Unavailable.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
                FormatException or
                InvalidDataException or
                InvalidOperationException or
                JsonException or
                CryptographicException or
                HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException or
                HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2 or
                HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2)
        {
            // The listed parsing, validation, crypto and store-unavailable exceptions become
            // Unavailable; any other exception type is not caught here and propagates.
            return Unavailable();
        }
    }

    /// <summary>
    /// Proves the persisted lease is the one acquired: both must pass contract validation and match
    /// the identity, and every identifying and timing field must be equal. Hashes compare in fixed
    /// time, permissions must match in order, and the readback must be active at the trusted time.
    /// </summary>
    internal static bool IsExactLeaseReadback(
        HybridEdgeOfflineCapabilityLeaseStateV2 acquired,
        HybridEdgeOfflineCapabilityLeaseStateV2 readback,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        Guid expectedParentPrincipalLeaseId,
        DateTimeOffset trustedNowUtc)
    {
        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(acquired);
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(readback);
            // An empty expected parent lease id never matches, even when both states also carry an
            // empty id.
            return expectedParentPrincipalLeaseId != Guid.Empty &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(acquired, identity) &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(readback, identity) &&
                   acquired.LeaseId == readback.LeaseId &&
                   acquired.FencingEpoch == readback.FencingEpoch &&
                   acquired.ParentPrincipalLeaseId == expectedParentPrincipalLeaseId &&
                   readback.ParentPrincipalLeaseId == expectedParentPrincipalLeaseId &&
                   acquired.IssuedAtUtc == readback.IssuedAtUtc &&
                   acquired.NotBeforeUtc == readback.NotBeforeUtc &&
                   acquired.ExpiresAtUtc == readback.ExpiresAtUtc &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                       acquired.TokenSha256,
                       readback.TokenSha256) &&
                   acquired.RequiredUserPermissions.AsSpan().SequenceEqual(
                       readback.RequiredUserPermissions.AsSpan()) &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                       acquired.RequiredUserPermissionsSha256,
                       readback.RequiredUserPermissionsSha256) &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(readback, trustedNowUtc);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            // Validation failures count as a mismatch instead of escaping to the caller.
            return false;
        }
    }

    /// <summary>
    /// Any clock failure other than cancellation, and any value that is not strict UTC, becomes
    /// null. Callers treat that as Unavailable at the start and as not ready after validation.
    /// </summary>
    private async ValueTask<DateTimeOffset?> ReadTrustedUtcAsync(CancellationToken cancellationToken)
    {
        try
        {
            var trustedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            return HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc)
                ? trustedNowUtc
                : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Wraps the warmup in an Action for the result to carry; nothing starts until the caller
    /// invokes it.
    /// </summary>
    private Action CreateAfterResponseWarmup(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        bool acquireLease)
    {
        return () => QueueDetachedWarmup(
            leaseRequest,
            binding,
            descriptor,
            identity,
            acquireLease);
    }

    private void QueueDetachedWarmup(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        bool acquireLease)
    {
        // Suppressing flow keeps the caller's ExecutionContext, including AsyncLocal values, out
        // of the background task; disposing restores flow once Task.Run has taken its delegate.
        using var suppressedFlow = ExecutionContext.SuppressFlow();
        // Fire-and-forget: the task is discarded and runs with no cancellation, so it outlives the
        // request; the retention key is computed from the identity when the task is queued.
        _ = Task.Run(
            () => WarmDetachedAsync(
                leaseRequest,
                binding,
                descriptor,
                HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(identity),
                acquireLease),
            CancellationToken.None);
    }

    /// <summary>
    /// Runs lease warmup first when asked, then artifact warmup; a lease that cannot be acquired
    /// skips artifact warming entirely.
    /// </summary>
    private async Task WarmDetachedAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOfflineCapabilityLeaseRetentionGateKey retentionKey,
        bool acquireLease)
    {
        try
        {
            if (acquireLease)
            {
                var warmedLease = await _leaseAcquisition.AcquireForWarmupAsync(
                        leaseRequest,
                        descriptor,
                        _leaseRetentionGate,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                if (warmedLease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
                {
                    return;
                }
            }

            // Artifacts are warmed with an empty payload and no cancellation, the same call the
            // synchronous prepare path makes.
            await _artifactAcquisition.WarmDetachedAsync(
                    binding.AcquisitionRequest,
                    binding.NodeId,
                    binding.UserId,
                    descriptor,
                    ReadOnlyMemory<byte>.Empty,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException and
                not StackOverflowException and
                not AccessViolationException)
        {
            // A failed background warmup must not affect the response already returned.
        }
    }

    /// <summary>
    /// Artifacts count only when available, with both window ends in strict UTC and expiry strictly
    /// after capture. Bundle pins must match AcquiredBundleTypes exactly in count and order under
    /// ordinal comparison, so the right types in a different order, or one extra pin, fail.
    /// </summary>
    private static bool HasExactArtifactSet(HybridEdgePosPaymentRefundArtifactAcquisitionResult artifacts)
    {
        return artifacts.IsAvailable &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(artifacts.ReversalTargetsCapturedAtUtc) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(artifacts.ReversalTargetsExpiresAtUtc) &&
               artifacts.ReversalTargetsExpiresAtUtc > artifacts.ReversalTargetsCapturedAtUtc &&
               artifacts.BundlePins.Length == HybridEdgePosPaymentRefundArtifactAcquisitionService.AcquiredBundleTypes.Length &&
               artifacts.BundlePins
                   .Select(static pin => pin.BundleType)
                   .SequenceEqual(
                       HybridEdgePosPaymentRefundArtifactAcquisitionService.AcquiredBundleTypes,
                       StringComparer.Ordinal);
    }

    /// <summary>
    /// A missing rotation keeps the original binding. Otherwise the rotated token is parsed against
    /// the original expectation with only its expiry replaced, and its locator must match the
    /// original on every identifying field. Rotation may change the expiry but not the parent
    /// lease, bridge token, devices, node, business, user or role version.
    /// </summary>
    private static bool HasSamePrincipalBindingAfterRotation(
        HybridEdgePrincipalLeaseRotation? rotation,
        HybridEdgePrincipalLeaseLocatorExpectation originalExpectation,
        HybridEdgePrincipalLeaseLocator originalLocator)
    {
        if (rotation is null)
        {
            return true;
        }

        var rotatedExpectation = originalExpectation with
        {
            ExpiresAtUtc = rotation.ExpiresAtUtc,
        };
        var rotatedResult = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
            rotation.Token,
            rotatedExpectation);
        return rotatedResult.IsLocated &&
               rotatedResult.Locator is { } rotatedLocator &&
               rotatedLocator.ParentPrincipalLeaseId == originalLocator.ParentPrincipalLeaseId &&
               rotatedLocator.BridgeTokenId == originalLocator.BridgeTokenId &&
               rotatedLocator.CloudBridgeDeviceId == originalLocator.CloudBridgeDeviceId &&
               string.Equals(rotatedLocator.NodeId, originalLocator.NodeId, StringComparison.Ordinal) &&
               string.Equals(rotatedLocator.LocalDeviceId, originalLocator.LocalDeviceId, StringComparison.Ordinal) &&
               rotatedLocator.BusinessId == originalLocator.BusinessId &&
               rotatedLocator.UserId == originalLocator.UserId &&
               rotatedLocator.RoleVersion == originalLocator.RoleVersion;
    }

    /// <summary>
    /// Fence counterpart of the lease readback check: both states must validate against the
    /// persisted lease, and identifying, shift, register and timing fields must match. Hashes
    /// compare in fixed time, and the readback must be active at the trusted time.
    /// </summary>
    private static bool IsExactFenceReadback(
        HybridEdgeOfflineCashRegisterFenceStateV2 acquired,
        HybridEdgeOfflineCashRegisterFenceStateV2 readback,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        DateTimeOffset trustedNowUtc)
    {
        try
        {
            HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(acquired, lease);
            HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(readback, lease);
            return acquired.LeaseId == readback.LeaseId &&
                   acquired.FencingEpoch == readback.FencingEpoch &&
                   acquired.ParentPrincipalLeaseId == readback.ParentPrincipalLeaseId &&
                   acquired.BusinessId == readback.BusinessId &&
                   acquired.BranchId == readback.BranchId &&
                   string.Equals(acquired.NodeId, readback.NodeId, StringComparison.Ordinal) &&
                   string.Equals(acquired.LocalDeviceId, readback.LocalDeviceId, StringComparison.Ordinal) &&
                   acquired.CloudBridgeDeviceId == readback.CloudBridgeDeviceId &&
                   acquired.BridgeTokenId == readback.BridgeTokenId &&
                   acquired.UserId == readback.UserId &&
                   acquired.RoleVersion == readback.RoleVersion &&
                   acquired.CashShiftSyncId == readback.CashShiftSyncId &&
                   acquired.RegisterSyncId == readback.RegisterSyncId &&
                   acquired.RegisterEpoch == readback.RegisterEpoch &&
                   acquired.NotBeforeUtc == readback.NotBeforeUtc &&
                   acquired.ExpiresAtUtc == readback.ExpiresAtUtc &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                       acquired.CapabilityTokenSha256,
                       readback.CapabilityTokenSha256) &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                       acquired.UserScopeSha256,
                       readback.UserScopeSha256) &&
                   HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                       acquired.EnvelopeSha256,
                       readback.EnvelopeSha256) &&
                   HybridEdgeOfflineCashRegisterFenceStateContractV2.IsActiveAt(
                       readback,
                       trustedNowUtc);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only these two command types resolve; each is required from the registry at version 1 under
    /// its own kernel id, and any other type gives null.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2? ResolveDescriptor(string commandType)
    {
        return commandType switch
        {
            "payment.reversed" => HybridEdgePosCommandRegistryV2.Require(
                "payment.reversed",
                1,
                "pos-payment-reversal-kernel-v2"),
            "payment.refunded" => HybridEdgePosCommandRegistryV2.Require(
                "payment.refunded",
                1,
                "pos-payment-refund-kernel-v1"),
            _ => null,
        };
    }

    /// <summary>
    /// Rejected becomes Conflict and AuthorizationDenied becomes Forbidden; every other
    /// non-acquired kind becomes Unavailable. Any deferred warmup passes through unchanged.
    /// </summary>
    private static HybridEdgePosPaymentReturnAuthorityContextResultV2 MapLeaseFailure(
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind kind,
        Action? afterResponseWarmup = null) =>
        kind switch
        {
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Rejected => Conflict(afterResponseWarmup),
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.AuthorizationDenied => Forbidden(afterResponseWarmup),
            _ => Unavailable(afterResponseWarmup),
        };

    /// <summary>
    /// Invalid never carries a warmup, since it is returned before any lease work starts.
    /// </summary>
    private static HybridEdgePosPaymentReturnAuthorityContextResultV2 Invalid() =>
        HybridEdgePosPaymentReturnAuthorityContextResultV2.Rejected(
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Invalid,
            "edge_pos_payment_return_authority_request_invalid");

    /// <summary>
    /// Forbidden comes from binding, configuration and locator rejections and from denied lease
    /// authorization.
    /// </summary>
    private static HybridEdgePosPaymentReturnAuthorityContextResultV2 Forbidden(
        Action? afterResponseWarmup = null) =>
        HybridEdgePosPaymentReturnAuthorityContextResultV2.Rejected(
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Forbidden,
            "edge_pos_payment_return_authority_forbidden",
            afterResponseWarmup);

    /// <summary>
    /// Conflict is returned for a rejected lease, a missing acquired fence, a missing persisted
    /// lease or fence, and any failure of the final time and readback checks.
    /// </summary>
    private static HybridEdgePosPaymentReturnAuthorityContextResultV2 Conflict(
        Action? afterResponseWarmup = null) =>
        HybridEdgePosPaymentReturnAuthorityContextResultV2.Rejected(
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Conflict,
            "edge_pos_payment_return_authority_not_active",
            afterResponseWarmup);

    /// <summary>
    /// Unavailable covers clock failures, missing snapshots or artifacts, lease unavailability and
    /// caught exceptions, and is the kind that most often carries a deferred warmup.
    /// </summary>
    private static HybridEdgePosPaymentReturnAuthorityContextResultV2 Unavailable(
        Action? afterResponseWarmup = null) =>
        HybridEdgePosPaymentReturnAuthorityContextResultV2.Rejected(
            HybridEdgePosPaymentReturnAuthorityContextKindV2.Unavailable,
            "edge_pos_payment_return_authority_unavailable",
            afterResponseWarmup);
}
