/*
 * Resolves a verified authority that lets a register open a cash shift while the bridge is fully
 * offline, scoped to the whole business with no branch. Command intake, cache-only reads and both
 * refresh variants all pass through ResolveCoreAsync. It checks configuration, the acquisition
 * binding, the principal lease and the source capability lease, then takes authority from the
 * activation store, conditional permits or the authority store, or on refresh from permits and
 * then the cloud endpoint. Refreshed authority is applied under a RefreshGuard snapshot and a
 * retention reservation, and is re-checked after every network await before branch authority is
 * written. Rejections return null or false and log a stage code; the only mutable field is
 * _lastLeaseRejection, which affects only log levels.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Requires nine collaborators and accepts four optional ones; each optional one that is absent
/// switches off a feature instead of failing.
/// </summary>
internal sealed class HybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1 : IHybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1
{
    /// <summary>
    /// Looked up once when the type is initialised. Its command type, contract and engine versions,
    /// scope key, capability, permission and permission list are what a source lease must match
    /// exactly. It is also handed to warm-up lease acquisition.
    /// </summary>
    private static readonly HybridEdgePosCommandDescriptorV2 Descriptor =
        HybridEdgePosCommandRegistryV2.Require("cash-shift.lifecycle", 2, "pos-cash-shift-lifecycle-kernel-v1");

    private readonly ConfigurationService _configurationService;
    /// <summary>
    /// Every time judgement in this class reads this clock. VerifyWithAuthenticatedClockAsync also
    /// tests it for the verified-time observer interface to retry an authority that is not yet
    /// current.
    /// </summary>
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _leaseAcquisition;
    private readonly IHybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1 _cloudClient;
    private readonly HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1 _verifier;
    private readonly HybridEdgeFullOfflineRegisterOpenAuthorityStoreV1 _store;
    private readonly HybridEdgeBranchAuthorityStore _branchAuthorityStore;
    private readonly HybridEdgeVerifiedLeaderResolver _verifiedLeaderResolver;
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1> _logger;
    /// <summary>
    /// When null, RefreshAuthorityCoreAsync returns false at once, ApplyRefreshedAuthorityAsync
    /// returns null, and ReadSourceLeaseAsync never acquires a lease from the cloud.
    /// </summary>
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate? _retentionGate;
    /// <summary>
    /// When null, ReadUsableCachedAuthorityAsync returns null, so no cached, consumed or
    /// permit-derived authority can ever be returned.
    /// </summary>
    private readonly HybridEdgeFullOfflineRegisterOpenActivationStoreV1? _activationStore;
    /// <summary>
    /// When null, PrepareConditionalPermitsAsync reports nothing negotiated and no branch is read
    /// for permit lookup, so refresh goes straight to the cloud endpoint.
    /// </summary>
    private readonly IHybridEdgeFullOfflineRegisterOpenPermitServiceV2? _permitService;
    /// <summary>
    /// Only ResolveCurrentAsync uses it, waking it after a failed command resolution.
    /// </summary>
    private readonly HybridEdgeFullOfflineRegisterOpenPermitBackoffV2? _permitBackoff;
    /// <summary>
    /// Holds the text of the last capability-lease rejection, swapped atomically so concurrent
    /// resolutions can share it. It only decides between Debug and Warning; a successful resolution
    /// never clears it.
    /// </summary>
    private string? _lastLeaseRejection;

    /// <summary>
    /// The optional dependencies are stored without checks. Each required one throws
    /// ArgumentNullException when null, so a partly built instance is never returned.
    /// </summary>
    public HybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater trustedClock,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
        IHybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1 cloudClient,
        HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1 verifier,
        HybridEdgeFullOfflineRegisterOpenAuthorityStoreV1 store,
        HybridEdgeBranchAuthorityStore branchAuthorityStore,
        HybridEdgeVerifiedLeaderResolver verifiedLeaderResolver,
        Microsoft.Extensions.Logging.ILogger<HybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1> logger,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? retentionGate = null,
        HybridEdgeFullOfflineRegisterOpenActivationStoreV1? activationStore = null,
        IHybridEdgeFullOfflineRegisterOpenPermitServiceV2? permitService = null,
        HybridEdgeFullOfflineRegisterOpenPermitBackoffV2? permitBackoff = null)
    {
        _retentionGate = retentionGate;
        _activationStore = activationStore;
        _permitService = permitService;
        _permitBackoff = permitBackoff;
        _configurationService = configurationService
            ?? throw new System.ArgumentNullException(nameof(configurationService));
        _trustedClock = trustedClock ?? throw new System.ArgumentNullException(nameof(trustedClock));
        _leaseAcquisition = leaseAcquisition
            ?? throw new System.ArgumentNullException(nameof(leaseAcquisition));
        _cloudClient = cloudClient ?? throw new System.ArgumentNullException(nameof(cloudClient));
        _verifier = verifier ?? throw new System.ArgumentNullException(nameof(verifier));
        _store = store ?? throw new System.ArgumentNullException(nameof(store));
        _branchAuthorityStore = branchAuthorityStore ?? throw new System.ArgumentNullException(nameof(branchAuthorityStore));
        _verifiedLeaderResolver = verifiedLeaderResolver
            ?? throw new System.ArgumentNullException(nameof(verifiedLeaderResolver));
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Entry point for an incoming register-open command. The request must classify as RegisterOpen
    /// and carry a parsable register id and epoch. Resolution is cache-only, and the operation id
    /// lets a retried command find the authority it already consumed. Every rejection becomes null,
    /// as do the listed runtime exception types; cancellation always propagates.
    /// </summary>
    public async System.Threading.Tasks.Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?>
        ResolveCurrentAsync(
            Configuration configuration,
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(configuration);
        System.ArgumentNullException.ThrowIfNull(request);
        System.ArgumentNullException.ThrowIfNull(authenticatedLease);
        cancellationToken.ThrowIfCancellationRequested();

        // Any other classification, including one that needs no full-offline authority, is
        // rejected here before the clock is read.
        if (HybridEdgeFullOfflineAuthorityClassifierV1.Classify(configuration, request)
            != HybridEdgeFullOfflineAuthorityRequirementV1.RegisterOpen)
        {
            LogRejected("request_classification");
            return null;
        }

        System.DateTimeOffset evaluationNowUtc;
        try
        {
            // Read inline rather than through ReadTrustedUtcNowAsync, so that a throwing clock is
            // logged as the distinct stage trusted_clock_unavailable.
            evaluationNowUtc = await _trustedClock
                .GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (System.OperationCanceledException)
        {
            // Rethrown first so the catch-all below cannot turn cancellation into a null result.
            throw;
        }
        catch (System.Exception)
        {
            LogRejected("trusted_clock_unavailable");
            return null;
        }

        // A default or non-UTC time counts as untrusted.
        if (evaluationNowUtc == default || evaluationNowUtc.Offset != System.TimeSpan.Zero)
        {
            LogRejected("trusted_clock_invalid");
            return null;
        }

        try
        {
            // A command that fails scope parsing returns null without logging a stage; the permit
            // backoff is not woken on this path.
            if (!TryReadOpenScope(request, out System.Guid registerStableSyncId, out long registerEpoch))
                return null;

            // Without forceCloudRefresh this never touches the network. The evaluation time fixed
            // above is the one used for loading cached authority.
            HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? authority =
                await ResolveCoreAsync(
                    configuration,
                    registerStableSyncId,
                    registerEpoch,
                    authenticatedLease,
                    evaluationNowUtc,
                    cancellationToken,
                    forceCloudRefresh: false,
                    operationId: request.OperationId)
                    .ConfigureAwait(false);
            // The permit backoff is woken only on failure, so that permits get prepared for the
            // next attempt.
            if (authority is null)
                _permitBackoff?.Wake("register_open_command");
            return authority;
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (System.Exception exception) when (
            exception is System.ArgumentException
            or System.IO.InvalidDataException
            or System.InvalidOperationException
            or System.Security.Cryptography.CryptographicException
            or System.IO.IOException
            or System.NotSupportedException)
        {
            _logger.LogWarning(
                "Register-open authority failed at runtime_exception ({ExceptionType}).",
                exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Full refresh. It may acquire a source lease from the cloud, try conditional permits, and
    /// then call the cloud authority endpoint. It returns true only when an authority was applied.
    /// </summary>
    public System.Threading.Tasks.Task<bool>
        RefreshAuthorityAsync(
            Configuration configuration,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            System.Threading.CancellationToken cancellationToken) =>
        RefreshAuthorityCoreAsync(
            configuration,
            authenticatedLease,
            cancellationToken,
            conditionalPermitsOnly: false);

    /// <summary>
    /// Permit-only refresh. It uses only an already prepared source lease, never calls the cloud
    /// authority endpoint, and returns true only when negotiated permits yield a usable authority.
    /// </summary>
    public System.Threading.Tasks.Task<bool>
        RefreshPreparedPermitsAsync(
            Configuration configuration,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            System.Threading.CancellationToken cancellationToken) =>
        RefreshAuthorityCoreAsync(
            configuration,
            authenticatedLease,
            cancellationToken,
            conditionalPermitsOnly: true);

    /// <summary>
    /// Refresh targets the register whose id is this bridge's own configured DeviceId. For example,
    /// with DeviceId D and leader fencing epoch 7, it resolves register D at epoch 7.
    /// CaptureRefreshGuardAsync and RevalidateRefreshGuardAsync then require the leader to still be
    /// at epoch 7.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> RefreshAuthorityCoreAsync(
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        System.Threading.CancellationToken cancellationToken,
        bool conditionalPermitsOnly)
    {
        // A missing trusted time is one of the conditions below that make the refresh return false
        // without logging.
        System.DateTimeOffset? trustedNowUtc = await ReadTrustedUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        // A refresh requires a retention gate, because without one the apply step always returns
        // null. The leader's fencing epoch is used as the register epoch.
        if (!trustedNowUtc.HasValue
            || authenticatedLease is not { IsValid: true }
            || _retentionGate is null
            || configuration.DeviceId is not { } registerStableSyncId
            || registerStableSyncId == System.Guid.Empty
            || !_verifiedLeaderResolver.TryResolve(
                configuration,
                trustedNowUtc.Value,
                out HybridEdgeWriterIdentityV1? leader)
            || leader is null)
        {
            return false;
        }

        // No operation id is passed, so no consumed authority is looked up. The forced refresh
        // skips the cache anyway.
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? authority =
            await ResolveCoreAsync(
                configuration,
                registerStableSyncId,
                leader.FencingEpoch,
                authenticatedLease,
                trustedNowUtc.Value,
                cancellationToken,
                forceCloudRefresh: true,
                operationId: null,
                conditionalPermitsOnly)
                .ConfigureAwait(false);
        // Only success or failure reaches the caller; the applied authority itself is discarded.
        return authority is not null;
    }

    /// <summary>
    /// Cache-only read for a register id and epoch chosen by the caller; it never reaches the
    /// network. It has no exception filter, so exceptions from ResolveCoreAsync reach the caller.
    /// Since no operation id is passed, an authority that is already consumed is not returned.
    /// </summary>
    public async System.Threading.Tasks.Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?>
        ReadAvailableAsync(
            Configuration configuration,
            System.Guid registerStableSyncId,
            long registerEpoch,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            System.Threading.CancellationToken cancellationToken)
    {
        // A missing time, an invalid lease or an empty register id returns null here without any
        // logging.
        System.DateTimeOffset? trustedNowUtc = await ReadTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        // The caller's epoch must equal the current verified leader's fencing epoch.
        if (!trustedNowUtc.HasValue
            || authenticatedLease is null
            || !authenticatedLease.IsValid
            || registerStableSyncId == System.Guid.Empty
            || !_verifiedLeaderResolver.TryResolve(configuration, trustedNowUtc.Value, out HybridEdgeWriterIdentityV1? leader)
            || leader is null
            || leader.FencingEpoch != registerEpoch)
        {
            return null;
        }

        // Uses the defaults, so there is no cloud refresh, no operation id and no permit-only
        // mode.
        return await ResolveCoreAsync(
                configuration,
                registerStableSyncId,
                registerEpoch,
                authenticatedLease,
                trustedNowUtc.Value,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Core resolution. It checks that configuration and scope are unchanged, builds the
    /// acquisition binding, locates the principal lease and validates the source capability lease.
    /// It then either returns usable cached authority, or, when forceCloudRefresh is set, tries
    /// conditional permits first and the cloud authority endpoint second. Every path returns null
    /// on rejection and never throws for a rejected input.
    /// </summary>
    private async System.Threading.Tasks.Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?>
        ResolveCoreAsync(
            Configuration configuration,
            System.Guid registerStableSyncId,
            long? requestedRegisterEpoch,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            System.DateTimeOffset trustedNowUtc,
            System.Threading.CancellationToken cancellationToken,
            bool forceCloudRefresh = false,
            string? operationId = null,
            bool conditionalPermitsOnly = false)
    {
        // This snapshot must equal the caller's configuration. It is then used as the reference
        // for every later configuration re-check in this method.
        Configuration currentConfiguration = _configurationService.GetConfiguration();
        if (!HasSameAuthorityConfiguration(configuration, currentConfiguration)
            || registerStableSyncId == System.Guid.Empty
            || requestedRegisterEpoch is <= 0 or long.MaxValue)
        {
            LogRejected("configuration_or_open_scope");
            return null;
        }

        // Built per call so that it reads the current configuration. A lease with a managed-LAN
        // session binding gets a managed-LAN acquisition binding.
        var requestFactory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
        HybridEdgeBundleAcquisitionRequestFactoryResult requestResult =
            authenticatedLease.ManagedLanSessionBinding is null
                ? requestFactory.Create(authenticatedLease, null, trustedNowUtc)
                : requestFactory.CreateManagedLan(authenticatedLease, null, trustedNowUtc);
        // Only business-wide bindings, meaning those with a null BranchId, are accepted.
        if (!requestResult.IsCreated
            || requestResult.Binding is not { BranchId: null } binding
            || currentConfiguration.DeviceId is not { } cloudDeviceId
            || cloudDeviceId == System.Guid.Empty
            || !System.Guid.TryParseExact(binding.UserId, "D", out System.Guid userId)
            || userId == System.Guid.Empty
            || !TryCreateLeaseRequest(binding, currentConfiguration, out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest))
        {
            _logger.LogWarning(
                "Register-open authority rejected acquisition binding ({Reason}).",
                requestResult.Reason);
            return null;
        }

        // The principal lease carried in the binding must locate to exactly this bridge device,
        // business, node, local device, user, role version and expiry.
        HybridEdgePrincipalLeaseLocatorResult locatorResult = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
            binding.AcquisitionRequest.PrincipalLease,
            new HybridEdgePrincipalLeaseLocatorExpectation(
                cloudDeviceId,
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId,
                userId,
                binding.RoleVersion,
                binding.PrincipalLeaseExpiresAtUtc));
        if (!locatorResult.IsLocated || locatorResult.Locator is not { } principal)
        {
            LogRejected("principal_locator");
            return null;
        }

        // Cloud acquisition is allowed only for a full refresh. Cache reads and permit-only
        // refreshes depend on a source lease that has already been prepared.
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 leaseResult = await ReadSourceLeaseAsync(
                leaseRequest,
                cancellationToken,
                allowCloudAcquisition: forceCloudRefresh && !conditionalPermitsOnly)
            .ConfigureAwait(false);
        // Time is read again after the lease read, because that read may await a network call;
        // lease validity is then judged against this later time.
        System.DateTimeOffset? leaseTrustedNowUtc = await ReadTrustedUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        // A null requested epoch becomes 0 here, and the lease check below rejects 0.
        long registerEpoch = requestedRegisterEpoch.GetValueOrDefault();
        // Runs even when the lease read failed. A null state yields lease_shape and a missing time
        // yields lease_time, so the log line always carries a binding reason.
        bool leaseBindingMatches = TryValidateExactLeaseBinding(
            leaseResult.State,
            binding,
            principal,
            leaseTrustedNowUtc ?? default,
            registerEpoch,
            out string leaseBindingRejection);
        if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
            || !leaseTrustedNowUtc.HasValue
            || !leaseBindingMatches)
        {
            // Repeated identical rejections are logged at Debug. A warning is logged only when the
            // rejection text differs from the previous one, so a lease that keeps failing does not
            // flood the log.
            var rejection = $"{leaseResult.Kind}|{leaseResult.Reason}|{leaseBindingRejection}";
            // Exchange returns the previous text, so equality means this rejection repeats the
            // last one. For example, two consecutive reads that both fail with Unavailable and
            // register_open_source_lease_preparing log a Warning and then a Debug.
            _logger.Log(
                string.Equals(
                    System.Threading.Interlocked.Exchange(ref _lastLeaseRejection, rejection),
                    rejection,
                    System.StringComparison.Ordinal)
                    ? Microsoft.Extensions.Logging.LogLevel.Debug
                    : Microsoft.Extensions.Logging.LogLevel.Warning,
                "Register-open authority rejected capability lease ({Kind}, {Reason}, {BindingRejection}).",
                leaseResult.Kind,
                leaseResult.Reason,
                leaseBindingRejection);
            return null;
        }

        // Cannot be null here, because the binding check above fails with lease_shape for a null
        // lease.
        HybridEdgeOfflineCapabilityLeaseStateV2 lease = leaseResult.State!;
        // Binds verification to the business, user, node, device, bridge principal, parent
        // principal lease, this source lease id, register id and epoch, session and policy
        // revisions, and the fixed profile constants.
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation = CreateExpectation(
            currentConfiguration,
            binding,
            principal,
            userId,
            lease,
            registerStableSyncId,
            registerEpoch);
        // A forced refresh never uses the cache. A null ApiUrl is passed as an empty string.
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? stored = forceCloudRefresh
            ? null
            : await ReadUsableCachedAuthorityAsync(
                    currentConfiguration.ApiUrl ?? string.Empty,
                    expectation,
                    trustedNowUtc,
                    operationId,
                    cancellationToken)
                .ConfigureAwait(false);
        if (stored is not null)
        {
            // The cached path re-checks configuration and re-reads the lease after the awaited
            // cache read. The cached authority is returned only if the lease evidence is
            // byte-for-byte the same as the lease the expectation was built from.
            Configuration storedConfigurationAfterRead = _configurationService.GetConfiguration();
            if (!HasSameAuthorityConfiguration(currentConfiguration, storedConfigurationAfterRead))
            {
                LogRejected("stored_configuration_changed");
                return null;
            }

            // Re-read with cloud acquisition disabled, so only the prepared source lease can
            // satisfy this check.
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 latestStoredLease =
                await ReadSourceLeaseAsync(leaseRequest, cancellationToken, false).ConfigureAwait(false);
            System.DateTimeOffset? latestStoredLeaseTrustedNowUtc =
                await ReadTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if (latestStoredLease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
                || !latestStoredLeaseTrustedNowUtc.HasValue
                || !TryValidateExactLeaseBinding(
                    latestStoredLease.State,
                    binding,
                    principal,
                    latestStoredLeaseTrustedNowUtc.Value,
                    registerEpoch,
                    out string latestStoredLeaseRejection)
                || !HasSameLeaseEvidence(lease, latestStoredLease.State!))
            {
                _logger.LogWarning(
                    "Register-open authority rejected stored lease revalidation ({Kind}, {Reason}).",
                    latestStoredLease.Kind,
                    latestStoredLease.Reason);
                return null;
            }

            // A third configuration check, taken after the lease and clock awaits above.
            Configuration storedConfigurationAfterLease = _configurationService.GetConfiguration();
            if (!HasSameAuthorityConfiguration(currentConfiguration, storedConfigurationAfterLease))
            {
                LogRejected("stored_final_configuration_changed");
                return null;
            }

            // Not tied to a captured digest. A permit-derived authority is only checked against
            // the current branch, while any other authority is written against whatever branch
            // digest is read at that moment.
            return await EnsureBranchAuthorityAsync(
                    stored,
                    storedConfigurationAfterLease,
                    trustedNowUtc,
                    cancellationToken,
                    requireExpectedBranchState: false)
                .ConfigureAwait(false) ? stored : null;
        }

        // Ordinary reads never reach the network; when no usable cache exists they return null.
        if (!forceCloudRefresh)
            return null;

        // Captured before any permit or cloud call, so that everything learned over the network is
        // later checked against this snapshot. It returns null if the leader's fencing epoch is
        // not the register epoch.
        RefreshGuard? refreshGuard = await CaptureRefreshGuardAsync(
                currentConfiguration,
                binding,
                principal,
                leaseRequest,
                lease,
                registerEpoch,
                cancellationToken)
            .ConfigureAwait(false);
        if (refreshGuard is null)
            return null;

        // Request format version 1, naming this register and epoch. RuntimePolicyRevision!.Value
        // cannot fail here, because HasSameAuthorityConfiguration required a positive revision on
        // both configurations.
        var request = new FullOfflineRegisterOpenAuthorityRequestV1(
            1,
            cloudDeviceId,
            binding.NodeId,
            binding.DeviceId,
            currentConfiguration.DeviceSessionRevision,
            currentConfiguration.HybridEdge.RuntimePolicyRevision!.Value,
            lease.LeaseId,
            registerStableSyncId,
            registerEpoch,
            "HybridEdgePosBranchOperationsCurrent",
            FullOfflineShiftAuthorityProfileV1.CommandTupleSha256,
            binding.AcquisitionRequest.PrincipalLease,
            binding.AcquisitionRequest.ManagedLanSessionId)
        {
            SupportsBusinessWideCashShiftOpenGuard = true
        };
        (bool conditionalNegotiated, HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? conditionalAuthority) =
            await PrepareConditionalPermitsAsync(
                    currentConfiguration,
                    binding.AcquisitionRequest.DeviceToken,
                    request,
                    expectation,
                    trustedNowUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        // Once permits are negotiated the cloud endpoint is skipped, even if no usable permit
        // resulted; in that case a null authority makes the apply step return null.
        if (conditionalNegotiated)
        {
            // Permit-derived authority is applied without saving it to the authority store.
            return await ApplyRefreshedAuthorityAsync(refreshGuard, conditionalAuthority, false, cancellationToken)
                .ConfigureAwait(false);
        }

        // A permit-only refresh stops before the cloud authority endpoint once no permits were
        // negotiated.
        if (conditionalPermitsOnly)
            return null;

        // The raw signed envelope bytes; a null result is the only failure signal checked here.
        byte[]? response = await _cloudClient.RequestAsync(
                currentConfiguration.ApiUrl ?? string.Empty,
                binding.AcquisitionRequest.DeviceToken,
                request,
                cancellationToken)
            .ConfigureAwait(false);
        // This return happens before the try block, so the finally block does not run for a null
        // response.
        if (response is null)
        {
            LogRejected("cloud_authority_response");
            return null;
        }

        // Every exit from here on zeroes the response buffer in the finally block.
        try
        {
            // Taken after the response arrives, so the authority is judged at a time no earlier
            // than its receipt.
            System.DateTimeOffset? authorityObservedAtUtc =
                await ReadTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if (!authorityObservedAtUtc.HasValue)
            {
                LogRejected("authority_clock_refresh_unavailable");
                return null;
            }

            (HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1 verification,
                System.DateTimeOffset verificationNowUtc) =
                await VerifyWithAuthenticatedClockAsync(
                        response,
                        expectation,
                        authorityObservedAtUtc.Value,
                        cancellationToken)
                    .ConfigureAwait(false);
            // If verification re-observed a later verified time, that time is carried forward, so
            // the permit preparation that follows does not run on a clock older than the
            // authority.
            authorityObservedAtUtc = verificationNowUtc;
            // The verifier's own reason string is logged as the rejection stage.
            if (!verification.IsValid || verification.Authority is null)
            {
                LogRejected(verification.Reason);
                return null;
            }

            // Verifies, writes branch authority and saves the cloud authority under the first
            // guard and one retention reservation.
            HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? applied = await ApplyRefreshedAuthorityAsync(
                    refreshGuard,
                    verification.Authority,
                    persistAuthority: true,
                    cancellationToken)
                .ConfigureAwait(false);
            if (applied is null)
                return null;

            // A new guard is taken after persisting, because applying the authority changed the
            // branch state digest that the first guard captured.
            refreshGuard = await CaptureRefreshGuardAsync(
                    currentConfiguration,
                    binding,
                    principal,
                    leaseRequest,
                    lease,
                    registerEpoch,
                    cancellationToken)
                .ConfigureAwait(false);
            // A change of leader, lease or configuration since persisting ends the refresh with
            // null, although the authority has already been saved.
            if (refreshGuard is null)
                return null;

            (bool conditionalAfterAuthorityRead,
                HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? conditionalAfterAuthority) =
                await PrepareConditionalPermitsAsync(
                        currentConfiguration,
                        binding.AcquisitionRequest.DeviceToken,
                        request,
                        expectation,
                        authorityObservedAtUtc.Value,
                        cancellationToken)
                    .ConfigureAwait(false);
            // Permits negotiated after the authority was written take precedence. Otherwise the
            // persisted authority is reapplied without saving it again.
            return await ApplyRefreshedAuthorityAsync(
                    refreshGuard,
                    conditionalAfterAuthorityRead
                        ? conditionalAfterAuthority
                        : applied,
                    persistAuthority: false,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The raw response buffer is cleared on every exit, including the early returns above.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(response);
        }
    }

    /// <summary>
    /// Prefers an already prepared register-open source lease. Cloud acquisition happens only when
    /// allowed and a retention gate exists; otherwise the result is Unavailable rather than null.
    /// </summary>
    private async System.Threading.Tasks.Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2>
        ReadSourceLeaseAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
            CancellationToken cancellationToken,
            bool allowCloudAcquisition)
    {
        // The prepared source lease is read first, and cloud acquisition is considered only when
        // none is ready.
        HybridEdgeOfflineCapabilityLeaseStateV2? source = await _leaseAcquisition
            .TryReadRegisterOpenSourceLeaseAsync(request, cancellationToken)
            .ConfigureAwait(false);
        if (source is not null)
        {
            // Wrapped with a fixed reason so that callers can treat prepared and freshly acquired
            // leases alike.
            return HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Acquired(
                source,
                "offline_capability_lease_v2_acquired");
        }

        // Warm-up acquisition passes the lifecycle descriptor and the retention gate. Without both
        // allowCloudAcquisition and a gate, an Unavailable result explains that the lease is still
        // being prepared.
        return allowCloudAcquisition && _retentionGate is not null
            ? await _leaseAcquisition
                .AcquireForWarmupAsync(request, Descriptor, _retentionGate, cancellationToken)
                .ConfigureAwait(false)
            : HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Unavailable(
                "register_open_source_lease_preparing");
    }

    /// <summary>
    /// For a permit-derived authority this only checks that the current branch authority matches
    /// the permit's id, epoch and digest, and writes nothing. Otherwise it writes branch authority
    /// through an expected-digest compare, and the write's success is the result.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> EnsureBranchAuthorityAsync(
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority,
        Configuration configuration,
        System.DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken,
        bool requireExpectedBranchState = false,
        string? expectedBranchStateDigest = null)
    {
        // Both paths need a verified leader at the given time; without one the result is false
        // before anything is read.
        if (!_verifiedLeaderResolver.TryResolve(configuration, trustedNowUtc, out HybridEdgeWriterIdentityV1? leader)
            || leader is null)
        {
            return false;
        }

        // Read once and used both for the expected-digest test and as the branch that a permit
        // must match.
        HybridEdgeBranchAuthorityStateV1? currentAuthority = await _branchAuthorityStore
            .ReadCurrentAsync(cancellationToken)
            .ConfigureAwait(false);
        // With requireExpectedBranchState set, a null expected digest matches only when no branch
        // state exists.
        if (requireExpectedBranchState
            && !string.Equals(
                currentAuthority?.StateDigestSha256,
                expectedBranchStateDigest,
                System.StringComparison.Ordinal))
        {
            return false;
        }

        // The permit must be current for the authority's scope at this time. Its stable-branch
        // expectation, built without the state digest, must match under the simple trust policy,
        // and the branch authority id, epoch and digest must equal the permit's exactly.
        if (authority.ConditionalPermit is { } conditionalPermit)
        {
            return currentAuthority is not null
                && conditionalPermit.IsCurrentFor(authority.Scope, trustedNowUtc)
                && HybridEdgeFullOfflineRegisterOpenPermitServiceV2.CreateExpectation(
                        authority.Scope,
                        currentAuthority,
                        includeStateDigest: false) is { } conditionalScope
                && conditionalScope.MatchesCurrentStableBranch(
                    currentAuthority,
                    trustedNowUtc,
                    HybridEdgeSimpleTrustPolicy.IsActiveFor(configuration))
                && currentAuthority.AuthorityId == conditionalPermit.BranchAuthorityId
                && currentAuthority.AuthorityEpoch == conditionalPermit.BranchAuthorityEpoch
                && currentAuthority.AuthorityDigestSha256 == conditionalPermit.BranchAuthorityDigestSha256;
        }

        // The expected digest is the guard's captured digest when required, otherwise the digest
        // just read. Pending and uncertain counts are passed as zero, and the result is the
        // write's Succeeded flag.
        return (await _branchAuthorityStore.TryWriteFromVerifiedRegisterOpenAuthorityAsync(
                authority,
                leader,
                branchId: null,
                requireExpectedBranchState
                    ? expectedBranchStateDigest
                    : currentAuthority?.StateDigestSha256,
                pendingJournalCount: 0,
                ackUncertainCount: 0,
                reason: "bridge_register_open_authority_active",
                cancellationToken: cancellationToken,
                preserveExpectedMissingState: requireExpectedBranchState)
            .ConfigureAwait(false)).Succeeded;
    }

    /// <summary>
    /// Returns Negotiated as true once PrepareAsync has run, even if the later checks fail. Callers
    /// then skip the cloud request and use the null authority as a rejection.
    /// </summary>
    private async System.Threading.Tasks.Task<(bool Negotiated,
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? Authority)>
        PrepareConditionalPermitsAsync(
            Configuration configuration,
            string deviceToken,
            FullOfflineRegisterOpenAuthorityRequestV1 request,
            HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
            System.DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken)
    {
        // Not negotiated, so callers fall through to the cloud endpoint.
        if (_permitService is null)
            return (false, null);

        // Without a stable branch record no permit expectation can be built, and the cloud path is
        // used.
        HybridEdgeBranchAuthorityStateV1? stableBranch = await _branchAuthorityStore
            .ReadCurrentAsync(cancellationToken)
            .ConfigureAwait(false);
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2? conditionalScope = stableBranch is null
            ? null
            : HybridEdgeFullOfflineRegisterOpenPermitServiceV2.CreateExpectation(
                expectation.ToScope(),
                stableBranch,
                includeStateDigest: false);
        // Permits are attempted only when a stable branch exists and its expectation matches at
        // the current trusted time.
        if (conditionalScope is null
            || !conditionalScope.MatchesCurrentStableBranch(
                stableBranch!,
                trustedNowUtc,
                HybridEdgeSimpleTrustPolicy.IsActiveFor(configuration)))
        {
            return (false, null);
        }

        // From here on the method always reports Negotiated as true, whatever happens afterwards.
        HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2 prepareResult = await _permitService.PrepareAsync(
                configuration.ApiUrl ?? string.Empty,
                deviceToken,
                request,
                expectation.ToScope(),
                stableBranch!,
                trustedNowUtc,
                cancellationToken)
            .ConfigureAwait(false);
        // The configuration and branch are re-checked after PrepareAsync, since it awaits the
        // network.
        if (!HasSameAuthorityConfiguration(configuration, _configurationService.GetConfiguration()))
            return (true, null);

        // The branch is read again, because PrepareAsync may have changed it or another writer may
        // have done so.
        HybridEdgeBranchAuthorityStateV1? currentBranch = await _branchAuthorityStore
            .ReadCurrentAsync(cancellationToken)
            .ConfigureAwait(false);
        // A fresh trusted time is taken, so the match below reflects the time after the network
        // call.
        System.DateTimeOffset? now = await ReadTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        // The expectation was built from the branch read before preparation, so a branch that
        // changed in a way it no longer matches yields a negotiated but empty result.
        if (!now.HasValue || !conditionalScope.MatchesCurrentStableBranch(
                currentBranch,
                now.Value,
                HybridEdgeSimpleTrustPolicy.IsActiveFor(configuration)))
        {
            return (true, null);
        }

        // Only its IsNegotiated flag is used. The concrete permit is then chosen by
        // ReadUsableCachedAuthorityAsync, which reads candidates again and applies the consumed
        // and baseline checks.
        HybridEdgeFullOfflineRegisterOpenPermitReadResultV2 candidateRead =
            await _permitService.ReadCandidatesAsync(
                    configuration.ApiUrl ?? string.Empty,
                    conditionalScope,
                    currentBranch,
                    now.Value,
                    cancellationToken)
                .ConfigureAwait(false);
        // With no operation id, an authority consumed earlier cannot be replayed through this
        // path.
        return (candidateRead.IsNegotiated,
            candidateRead.IsNegotiated
                ? await ReadUsableCachedAuthorityAsync(
                        configuration.ApiUrl ?? string.Empty,
                        expectation,
                        now.Value,
                        operationId: null,
                        cancellationToken)
                    .ConfigureAwait(false)
                : null);
    }

    /// <summary>
    /// Retries verification once, only when the authority is rejected as not yet current and
    /// carries a verified time floor. In that case the clock is asked to observe that floor, and
    /// the authority is verified again at the observed time. Any failure falls back to the first
    /// result and time.
    /// </summary>
    private async System.Threading.Tasks.Task<(HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1 Verification,
        System.DateTimeOffset NowUtc)> VerifyWithAuthenticatedClockAsync(
        System.ReadOnlyMemory<byte> canonicalEnvelopeUtf8,
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
        System.DateTimeOffset trustedNowUtc,
        System.Threading.CancellationToken cancellationToken)
    {
        // First attempt, at the caller's trusted time.
        HybridEdgeFullOfflineRegisterOpenAuthorityVerificationV1 verification =
            _verifier.Verify(canonicalEnvelopeUtf8.Span, expectation, trustedNowUtc);
        // A retry happens only for the exact not-yet-current reason, a stated floor, and a clock
        // that can observe verified time. For example, with now at 10:03 and a floor of 10:05, the
        // observer is asked for a time at that floor and the envelope is verified again at the
        // time it returns.
        if (verification.IsValid
            || !string.Equals(
                verification.Reason,
                "full_offline_register_open_authority_not_yet_current",
                System.StringComparison.Ordinal)
            || verification.VerifiedTimeFloorUtc is not { } floorUtc
            || _trustedClock is not IHybridEdgeBundleClockVerifiedTimeObserver observer)
        {
            return (verification, trustedNowUtc);
        }

        try
        {
            // The returned time replaces the caller's time in the result, even if the second
            // verification also fails.
            System.DateTimeOffset observedNowUtc = await observer
                .ObserveVerifiedUtcAsync(floorUtc, cancellationToken)
                .ConfigureAwait(false);
            return (
                _verifier.Verify(canonicalEnvelopeUtf8.Span, expectation, observedNowUtc),
                observedNowUtc);
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (System.Exception exception) when (exception is
            System.ArgumentException
            or System.IO.InvalidDataException
            or System.InvalidOperationException
            or System.Security.Cryptography.CryptographicException
            or System.IO.IOException
            or HybridEdgeBundleClockUnavailableException
            or System.NotSupportedException)
        {
            // Also covers an unavailable clock. Other exception types propagate, and cancellation
            // is rethrown above.
            return (verification, trustedNowUtc);
        }
    }

    /// <summary>
    /// Extracts the register id and epoch from an exact register-open V2 command. Both out values
    /// are left as Guid.Empty and 0 when it returns false.
    /// </summary>
    private static bool TryReadOpenScope(
        HybridEdgeOperationIntakeRequestV2 request,
        out System.Guid registerStableSyncId,
        out long registerEpoch)
    {
        // Set first so every false path leaves defined values.
        registerStableSyncId = System.Guid.Empty;
        registerEpoch = 0;
        // The register id must be in the hyphenated "D" form of 32 hex digits. The epoch must lie
        // strictly between 0 and long.MaxValue, the same range ResolveCoreAsync enforces.
        if (!HybridEdgeFullOfflineAuthorityClassifierV1.IsExactRegisterOpenV2(request)
            || !HybridEdgePosCashShiftLifecycleCommandParserV2.TryParse(
                request,
                out HybridEdgePosCashShiftLifecyclePayloadV1? payload)
            || payload is null
            || !System.Guid.TryParseExact(
                payload.RegisterStableSyncId,
                "D",
                out registerStableSyncId)
            || registerStableSyncId == System.Guid.Empty
            || payload.RegisterEpoch is <= 0 or long.MaxValue)
        {
            return false;
        }

        // The epoch is assigned only after every check has passed.
        registerEpoch = payload.RegisterEpoch;
        return true;
    }

    /// <summary>
    /// Returns null for a clock failure, for the default value or for a non-UTC offset;
    /// cancellation propagates.
    /// </summary>
    private async System.Threading.Tasks.Task<System.DateTimeOffset?> ReadTrustedUtcNowAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            System.DateTimeOffset nowUtc = await _trustedClock
                .GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            // An invalid value is returned as null without logging. A throwing clock, by contrast,
            // logs trusted_clock_refresh_unavailable.
            return nowUtc == default || nowUtc.Offset != System.TimeSpan.Zero
                ? null
                : nowUtc;
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (System.Exception)
        {
            LogRejected("trusted_clock_refresh_unavailable");
            return null;
        }
    }

    /// <summary>
    /// Builds the lease acquisition request from the binding, requiring a non-empty device id, a
    /// non-blank ApiUrl and a valid user id.
    /// </summary>
    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request)
    {
        // On failure the out value is null despite its non-nullable type, and callers must check
        // the return value first.
        request = null!;
        if (configuration.DeviceId is not { } cloudDeviceId
            || cloudDeviceId == System.Guid.Empty
            || string.IsNullOrWhiteSpace(configuration.ApiUrl)
            || !System.Guid.TryParseExact(binding.UserId, "D", out System.Guid userId)
            || userId == System.Guid.Empty)
        {
            return false;
        }

        // The principal expectation carries the same fields that ResolveCoreAsync gives the
        // principal locator, so lease acquisition and locating agree on the same principal.
        request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
            new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                configuration.ApiUrl,
                binding.AcquisitionRequest.DeviceToken,
                binding.DeviceId,
                binding.AcquisitionRequest.PrincipalLease,
                binding.AcquisitionRequest.ManagedLanSessionId),
            new HybridEdgePrincipalLeaseLocatorExpectation(
                cloudDeviceId,
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId,
                userId,
                binding.RoleVersion,
                binding.PrincipalLeaseExpiresAtUtc),
            ManagedLanExpectation: binding.ManagedLanExpectation);
        return true;
    }

    /// <summary>
    /// Checks a lease field by field against the binding, principal, command descriptor and time
    /// window. The first mismatch sets a stable rejection code used in logs. The time window is
    /// NotBefore &lt;= now &lt; Expires.
    /// </summary>
    private static bool TryValidateExactLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2? lease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePrincipalLeaseLocator principal,
        System.DateTimeOffset trustedNowUtc,
        long registerEpoch,
        out string rejection)
    {
        // Stays "none" only when every check passes.
        rejection = "none";
        if (lease is null || lease.LeaseId == System.Guid.Empty)
        {
            rejection = "lease_shape";
            return false;
        }
        if (registerEpoch is <= 0 or long.MaxValue)
        {
            rejection = "register_epoch";
            return false;
        }
        // Only business-wide leases, with a null BranchId, are accepted, matching the
        // business-wide bindings ResolveCoreAsync requires.
        if (lease.BusinessId != binding.BusinessId || lease.BranchId is not null)
        {
            rejection = "tenant_scope";
            return false;
        }
        if (!string.Equals(lease.NodeId, binding.NodeId, System.StringComparison.Ordinal))
        {
            rejection = "node";
            return false;
        }
        if (!string.Equals(lease.LocalDeviceId, binding.DeviceId, System.StringComparison.Ordinal))
        {
            rejection = "local_device";
            return false;
        }
        // The bridge device and token must equal the located principal, and principal continuity
        // must also hold between the lease and the principal.
        if (lease.CloudBridgeDeviceId != principal.CloudBridgeDeviceId
            || lease.BridgeTokenId != principal.BridgeTokenId
            || !HybridEdgeOfflineCapabilityPrincipalContinuity.Matches(lease, principal))
        {
            rejection = "bridge_principal";
            return false;
        }
        // A binding user id that does not parse in "D" form fails as user_principal, as do a
        // different user, scope digest or role version.
        if (!System.Guid.TryParseExact(binding.UserId, "D", out System.Guid expectedUserId)
            || lease.UserId != expectedUserId
            || !string.Equals(
                lease.UserScopeSha256,
                binding.UserScopeSha256,
                System.StringComparison.Ordinal)
            || lease.RoleVersion != binding.RoleVersion)
        {
            rejection = "user_principal";
            return false;
        }
        // The lease must have been issued for this exact command type, contract version and engine
        // version.
        if (!string.Equals(
                lease.CommandType,
                Descriptor.CommandType,
                System.StringComparison.Ordinal)
            || lease.CommandContractVersion != Descriptor.CommandContractVersion
            || !string.Equals(
                lease.EngineVersion,
                Descriptor.EngineVersion,
                System.StringComparison.Ordinal))
        {
            rejection = "command_contract";
            return false;
        }
        // The scope key, capability and permission must match the descriptor's offline lease
        // requirements.
        if (!string.Equals(
                lease.ScopeKey,
                Descriptor.OfflineLeaseScopeKey,
                System.StringComparison.Ordinal)
            || !string.Equals(
                lease.Capability,
                Descriptor.RequiredCapability,
                System.StringComparison.Ordinal)
            || !string.Equals(
                lease.Permission,
                Descriptor.RequiredLeasePermission,
                System.StringComparison.Ordinal))
        {
            rejection = "lease_authority";
            return false;
        }
        // For example, with NotBefore 09:00 and Expires 10:00, a time of 09:00 or 09:59 passes and
        // 10:00 fails. A default or non-UTC time always fails.
        if (trustedNowUtc == default
            || trustedNowUtc.Offset != System.TimeSpan.Zero
            || lease.NotBeforeUtc > trustedNowUtc
            || lease.ExpiresAtUtc <= trustedNowUtc)
        {
            rejection = "lease_time";
            return false;
        }

        try
        {
            // The permission list must be exactly the descriptor's list. Its digest must also
            // equal the stored digest, so a list and digest that disagree are rejected.
            ImmutableArray<string> permissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                Descriptor,
                lease.RequiredUserPermissions,
                allowDescriptorDefault: false);
            // The digest is recomputed from the list that RequireExact returns and compared
            // ordinally with the digest stored on the lease.
            bool digestMatches = string.Equals(
                lease.RequiredUserPermissionsSha256,
                HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions),
                System.StringComparison.Ordinal);
            if (!digestMatches)
                rejection = "permission_digest";
            return digestMatches;
        }
        catch (System.Exception exception) when (
            exception is System.ArgumentException or System.IO.InvalidDataException)
        {
            rejection = "permissions";
            return false;
        }
    }

    /// <summary>
    /// Compares the identity, timing, token and permission digests. A lease renewed or replaced
    /// with the same LeaseId but a new expiry still counts as different.
    /// </summary>
    private static bool HasSameLeaseEvidence(
        HybridEdgeOfflineCapabilityLeaseStateV2 left,
        HybridEdgeOfflineCapabilityLeaseStateV2 right) =>
        left.LeaseId == right.LeaseId
        && left.FencingEpoch == right.FencingEpoch
        && left.ParentPrincipalLeaseId == right.ParentPrincipalLeaseId
        && left.IssuedAtUtc == right.IssuedAtUtc
        && left.NotBeforeUtc == right.NotBeforeUtc
        && left.ExpiresAtUtc == right.ExpiresAtUtc
        && string.Equals(left.TokenSha256, right.TokenSha256, System.StringComparison.Ordinal)
        && string.Equals(
            left.RequiredUserPermissionsSha256,
            right.RequiredUserPermissionsSha256,
            System.StringComparison.Ordinal);

    /// <summary>
    /// The lease id and parent principal lease id come from the source lease, and the other fields
    /// from the binding, principal and configuration. RuntimePolicyRevision!.Value depends on the
    /// earlier configuration checks.
    /// </summary>
    private static HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 CreateExpectation(
        Configuration configuration,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePrincipalLeaseLocator principal,
        System.Guid userId,
        HybridEdgeOfflineCapabilityLeaseStateV2 sourceLifecycleLease,
        System.Guid registerStableSyncId,
        long registerEpoch) => new(
            binding.BusinessId,
            userId,
            binding.NodeId,
            binding.DeviceId,
            principal.CloudBridgeDeviceId,
            principal.BridgeTokenId,
            sourceLifecycleLease.ParentPrincipalLeaseId,
            binding.RoleVersion,
            sourceLifecycleLease.LeaseId,
            registerStableSyncId,
            registerEpoch,
            configuration.DeviceSessionRevision,
            configuration.HybridEdge.RuntimePolicyRevision!.Value,
            "HybridEdgePosBranchOperationsCurrent",
            FullOfflineShiftAuthorityProfileV1.CommandTupleSha256);
    /// <summary>
    /// Not symmetric: positivity, the profile tuple and the enabled flags are checked in full on
    /// the left side, while several fields are only compared for equality on the right. Both sides
    /// must have offline writes enabled and the exact command-type set.
    /// </summary>
    private static bool HasSameAuthorityConfiguration(
        Configuration left,
        Configuration right) =>
        left.BusinessId is > 0
        && left.BusinessId == right.BusinessId
        && left.HybridEdge.OfflineWritesEnabled
        && right.HybridEdge.OfflineWritesEnabled
        && left.DeviceId is { } leftDeviceId
        && leftDeviceId != System.Guid.Empty
        && left.DeviceId == right.DeviceId
        && left.DeviceSessionRevision == right.DeviceSessionRevision
        && left.HybridEdge.RuntimePolicyRevision is > 0
        && left.HybridEdge.RuntimePolicyRevision == right.HybridEdge.RuntimePolicyRevision
        && string.Equals(left.LocalNode.NodeId, right.LocalNode.NodeId, System.StringComparison.Ordinal)
        && string.Equals(left.ApiUrl, right.ApiUrl, System.StringComparison.Ordinal)
        && string.Equals(left.DeviceToken, right.DeviceToken, System.StringComparison.Ordinal)
        && HybridEdgeFullOfflineCurrentProfile.HasExactTuple(
            left.HybridEdge.OfflineWriteProfileId,
            left.HybridEdge.OfflineWriteCommandContractSetSha256)
        && string.Equals(
            left.HybridEdge.OfflineWriteProfileId,
            right.HybridEdge.OfflineWriteProfileId,
            System.StringComparison.Ordinal)
        && string.Equals(
            left.HybridEdge.OfflineWriteCommandContractSetSha256,
            right.HybridEdge.OfflineWriteCommandContractSetSha256,
            System.StringComparison.Ordinal)
        && HybridEdgePosFullOfflineReleaseAdmissionV1.HasExactOfflineWriteCommandTypes(
            left.HybridEdge.OfflineWriteCommandTypes)
        && HybridEdgePosFullOfflineReleaseAdmissionV1.HasExactOfflineWriteCommandTypes(
            right.HybridEdge.OfflineWriteCommandTypes);

    /// <summary>
    /// Logs only a fixed stage code and no identifiers or tokens.
    /// </summary>
    private void LogRejected(string stage)
    {
        _logger.LogWarning(
            "Register-open authority rejected at {Stage}.",
            stage);
    }


    /// <summary>
    /// Returns a fixed string that contains no field values.
    /// </summary>
    public override string ToString()
        => "HybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1 { Authority = [PROTECTED], Credentials = [REDACTED] }";

    /// <summary>
    /// Order of precedence: an authority already consumed by this operation, located by id and
    /// required to have the same payload hash; then negotiated permits; then the stored current
    /// authority, if it is not yet consumed.
    /// </summary>
    private async System.Threading.Tasks.Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?> ReadUsableCachedAuthorityAsync(
        string apiUrl,
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
        System.DateTimeOffset trustedNowUtc,
        string? operationId,
        System.Threading.CancellationToken cancellationToken)
    {
        // Without the activation store even the authority store's current entry is not returned,
        // because consumption could not be checked.
        if (_activationStore is null)
            return null;

        // The consumed-authority lookup happens only for a command resolution that carries an
        // operation id.
        HybridEdgeConsumedRegisterOpenAuthorityV1? consumed = operationId is null
            ? null
            : await _activationStore
                .FindConsumedAuthorityForOperationAsync(expectation, operationId, cancellationToken)
                .ConfigureAwait(false);
        // Loaded whatever the consumed lookup found, so the consumed path can reuse it when the
        // ids match.
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? current = await _store
            .LoadAsync(expectation, trustedNowUtc, cancellationToken)
            .ConfigureAwait(false);
        // The branch is read only when a permit service exists, so a non-null branch below also
        // means the permit service is present.
        HybridEdgeBranchAuthorityStateV1? branch = _permitService is null
            ? null
            : await _branchAuthorityStore.ReadCurrentAsync(cancellationToken).ConfigureAwait(false);
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2? permitExpectation = branch is null
            ? null
            : HybridEdgeFullOfflineRegisterOpenPermitServiceV2.CreateExpectation(
                expectation.ToScope(),
                branch,
                false);

        // Once a consumed authority exists for this operation, only that authority can be
        // returned; permits and the current authority are not considered.
        if (consumed is not null)
        {
            HybridEdgeConsumedRegisterOpenAuthorityV1 original = consumed;
            // The current authority is reused when its id matches; otherwise the store is searched
            // by the consumed id.
            HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? rotated =
                current?.AuthorityId == original.AuthorityId
                    ? current
                    : await _store.LoadByIdAsync(
                            expectation,
                            original.AuthorityId,
                            trustedNowUtc,
                            cancellationToken)
                        .ConfigureAwait(false);
            // If the consumed authority is no longer in the store, it is looked up as a permit by
            // the same id under the original admission scope.
            if (rotated is null && branch is not null)
            {
                HybridEdgeFullOfflineRegisterOpenPermitExpectationV2? originalPermitExpectation =
                    HybridEdgeFullOfflineRegisterOpenPermitServiceV2.CreateExpectation(
                        original.AdmissionScope,
                        branch,
                        false);
                if (originalPermitExpectation is not null)
                {
                    // The non-null assertion holds because a branch is read only when the permit
                    // service exists.
                    HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2? permit = await _permitService!
                        .FindByIdAsync(
                            apiUrl,
                            originalPermitExpectation,
                            branch,
                            original.AuthorityId,
                            trustedNowUtc,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // Tagged with the scope the authority was originally admitted under, not the
                    // current expectation's scope.
                    rotated = permit?.ToTaggedRegisterOpenAuthority(original.AdmissionScope);
                }
            }
            // A replay returns the authority only if its payload hash is unchanged. For example, a
            // permit found under the same id but with a different payload yields null.
            return rotated?.PayloadSha256 == original.PayloadSha256 ? rotated : null;
        }

        if (permitExpectation is not null)
        {
            // The non-null assertion holds for the same reason as in the consumed path above.
            HybridEdgeFullOfflineRegisterOpenPermitReadResultV2 read = await _permitService!
                .ReadCandidatesAsync(apiUrl, permitExpectation, branch, trustedNowUtc, cancellationToken)
                .ConfigureAwait(false);
            if (read.IsNegotiated)
            {
                // Permits are tried latest-expiry first, with ordinal and id as tie-breakers so
                // the order is deterministic. The first one that is unconsumed and has a closed
                // conditional baseline wins.
                foreach (HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2 permit in read.Permits
                             .OrderByDescending(value => value.ExpiresAtUtc)
                             .ThenBy(value => value.PermitOrdinal)
                             .ThenBy(value => value.AuthorityId))
                {
                    // Tagged with the current expectation's scope before the consumed and baseline
                    // checks run.
                    HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 tagged =
                        permit.ToTaggedRegisterOpenAuthority(expectation.ToScope());
                    // The permit must not already be consumed under its id and payload hash, and
                    // the activation store must report a closed conditional baseline for the
                    // tagged authority.
                    if (!await _activationStore
                            .IsAuthorityConsumedAsync(permit.AuthorityId, permit.PayloadSha256, cancellationToken)
                            .ConfigureAwait(false)
                        && await _activationStore
                            .HasClosedConditionalBaselineAsync(tagged, cancellationToken)
                            .ConfigureAwait(false))
                    {
                        return tagged;
                    }
                }
                // When permits were negotiated but none qualified, the stored current authority is
                // not used as a fallback.
                return null;
            }
        }

        // Reached without negotiated permits. The stored authority is returned only while it has
        // not been consumed.
        return current is not null
            && !await _activationStore.IsAuthorityConsumedAsync(
                    current.AuthorityId,
                    current.PayloadSha256,
                    cancellationToken)
                .ConfigureAwait(false)
                ? current
                : null;
    }

    /// <summary>
    /// Builds a cloud authority request for a branch reconciliation receipt instead of a register
    /// command. It reads the configuration, checks the reconciliation scope, and takes the lease id
    /// from the prepared source lease without cloud acquisition or a trusted time.
    /// </summary>
    public async System.Threading.Tasks.Task<FullOfflineRegisterOpenAuthorityRequestV1?> CreateReconciliationRequestAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgeBranchReconciliationReceiptV1 receipt,
        System.Threading.CancellationToken cancellationToken)
    {
        Configuration configuration = _configurationService.GetConfiguration();
        // A failed scope match or lease request returns null without logging.
        if (!MatchesReconciliationScope(configuration, binding, receipt)
            || !TryCreateLeaseRequest(binding, configuration, out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest))
        {
            return null;
        }

        // Used only for its LeaseId; a missing prepared lease yields null.
        HybridEdgeOfflineCapabilityLeaseStateV2? lease = await _leaseAcquisition
            .TryReadRegisterOpenSourceLeaseAsync(leaseRequest, cancellationToken)
            .ConfigureAwait(false);
        // Register id and epoch come from the receipt's bridge device id and proposed epoch, not
        // from a register command.
        return lease is null
            ? null
            : new FullOfflineRegisterOpenAuthorityRequestV1(
                1,
                receipt.BridgeDeviceId,
                receipt.NodeId,
                binding.DeviceId,
                configuration.DeviceSessionRevision,
                configuration.HybridEdge.RuntimePolicyRevision!.Value,
                lease.LeaseId,
                receipt.BridgeDeviceId,
                receipt.ProposedBridgeAuthorityEpoch,
                "HybridEdgePosBranchOperationsCurrent",
                FullOfflineShiftAuthorityProfileV1.CommandTupleSha256,
                binding.AcquisitionRequest.PrincipalLease,
                binding.AcquisitionRequest.ManagedLanSessionId);
    }

    /// <summary>
    /// Snapshots everything a refresh depends on, at the current trusted time.
    /// </summary>
    private async System.Threading.Tasks.Task<RefreshGuard?> CaptureRefreshGuardAsync(
        Configuration configuration,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePrincipalLeaseLocator principal,
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest,
        HybridEdgeOfflineCapabilityLeaseStateV2 sourceLease,
        long registerEpoch,
        CancellationToken cancellationToken)
    {
        // The configuration is compared against a fresh read, so a change since ResolveCoreAsync
        // took its snapshot yields no guard.
        System.DateTimeOffset? now = await ReadTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        // The leader's fencing epoch must equal the register epoch being opened.
        if (!now.HasValue
            || !HasSameAuthorityConfiguration(configuration, _configurationService.GetConfiguration())
            || !_verifiedLeaderResolver.TryResolve(configuration, now.Value, out HybridEdgeWriterIdentityV1 leader)
            || leader is null
            || leader.FencingEpoch != registerEpoch)
        {
            return null;
        }

        // The digest is null when no branch record exists, and that null is later required to
        // persist.
        HybridEdgeBranchAuthorityStateV1? branch = await _branchAuthorityStore
            .ReadCurrentAsync(cancellationToken)
            .ConfigureAwait(false);
        return new RefreshGuard(
            configuration,
            binding,
            principal,
            leaseRequest,
            sourceLease,
            leader,
            branch?.StateDigestSha256);
    }

    /// <summary>
    /// Holds a retention reservation while it revalidates, writes branch authority and persists, so
    /// those steps run inside one reserved window. The reservation and activation are released in
    /// the finally block even when the method returns early.
    /// </summary>
    private async System.Threading.Tasks.Task<HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1?>
        ApplyRefreshedAuthorityAsync(
            RefreshGuard guard,
            HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? authority,
            bool persistAuthority,
            CancellationToken cancellationToken)
    {
        // A null authority becomes null here, which is how a negotiated permit round with no
        // usable permit turns into a rejection.
        if (authority is null || _retentionGate is null)
            return null;

        // Declared outside the try so the finally block can release whatever was acquired.
        IHybridEdgeOfflineCapabilityLeaseRetentionReservation? reservation = null;
        System.IDisposable? activation = null;
        try
        {
            ValueTask<IHybridEdgeOfflineCapabilityLeaseRetentionReservation>? task = _retentionGate?.ReserveAsync(
                HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                    guard.Binding.BusinessId,
                    guard.Binding.NodeId,
                    guard.Binding.DeviceId),
                cancellationToken);
            if (task is not null)
            {
                // The reservation is keyed by business, node and local device, and is activated
                // before any revalidation.
                reservation = await task.Value.ConfigureAwait(false);
                activation = reservation.Activate();
            }

            // Revalidation runs inside the reservation, and its time is used for both the window
            // check and the branch write.
            System.DateTimeOffset? now = await RevalidateRefreshGuardAsync(guard, cancellationToken)
                .ConfigureAwait(false);
            // IssuedAtUtc equal to now is accepted and ExpiresAtUtc equal to now is rejected. For
            // example, with now at 10:00, an authority expiring at 10:00 is refused.
            if (!now.HasValue
                || authority.IssuedAtUtc > now.Value
                || authority.ExpiresAtUtc <= now.Value)
            {
                LogRejected("authority_refresh_evidence_changed");
                return null;
            }

            // Requires the branch state digest captured in the guard, so a branch write made by
            // another path after the guard was taken makes this write fail rather than overwrite
            // it.
            if (!await EnsureBranchAuthorityAsync(
                    authority,
                    guard.Configuration,
                    now.Value,
                    cancellationToken,
                    requireExpectedBranchState: true,
                    expectedBranchStateDigest: guard.BranchStateDigest)
                .ConfigureAwait(false))
            {
                return null;
            }

            // Only a freshly verified cloud response is saved. Permit-derived authority is already
            // held by the permit service and is applied without persisting.
            if (persistAuthority)
            {
                // Saved only after the branch write succeeded, and while the reservation is still
                // held.
                await _store.SaveAsync(authority, cancellationToken).ConfigureAwait(false);
            }

            return authority;
        }
        finally
        {
            // Released in reverse order of acquisition, so the activation is disposed before the
            // reservation.
            activation?.Dispose();
            if (reservation is not null) await reservation.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the trusted time only when the configuration, the source lease evidence, the leader
    /// and the branch state digest all still equal the guard's snapshot; otherwise it returns null.
    /// The configuration is compared twice, once before and once after the awaited reads, so a
    /// change made during those awaits is still caught.
    /// </summary>
    private async System.Threading.Tasks.Task<System.DateTimeOffset?> RevalidateRefreshGuardAsync(
        RefreshGuard guard,
        CancellationToken cancellationToken)
    {
        // The first configuration comparison, made before any await.
        if (!HasSameAuthorityConfiguration(guard.Configuration, _configurationService.GetConfiguration()))
            return null;

        // Cloud acquisition is disabled, so only the prepared source lease can confirm the guard.
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 currentLease =
            await ReadSourceLeaseAsync(guard.LeaseRequest, cancellationToken, false).ConfigureAwait(false);
        // The time is read after the lease, so the lease window is judged at the later moment.
        System.DateTimeOffset? now = await ReadTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        // The lease is validated against the guard leader's epoch, must carry the same evidence as
        // the captured lease, and the leader resolved now must equal the captured one.
        if (!now.HasValue
            || currentLease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
            || !TryValidateExactLeaseBinding(
                currentLease.State,
                guard.Binding,
                guard.Principal,
                now.Value,
                guard.Leader.FencingEpoch,
                out string leaseRejection)
            || !HasSameLeaseEvidence(guard.SourceLease, currentLease.State!)
            || !_verifiedLeaderResolver.TryResolve(guard.Configuration, now.Value, out HybridEdgeWriterIdentityV1 currentLeader)
            || currentLeader != guard.Leader)
        {
            return null;
        }

        // Read last, after the leader check, to detect a branch write made during the earlier
        // awaits.
        HybridEdgeBranchAuthorityStateV1? currentBranch = await _branchAuthorityStore
            .ReadCurrentAsync(cancellationToken)
            .ConfigureAwait(false);
        // A null branch digest in the guard matches only a null current branch, so a branch record
        // that appears during the refresh also invalidates it.
        return !string.Equals(
                currentBranch?.StateDigestSha256,
                guard.BranchStateDigest,
                System.StringComparison.Ordinal)
            || !HasSameAuthorityConfiguration(guard.Configuration, _configurationService.GetConfiguration())
                ? null
                : now;
    }

    /// <summary>
    /// Snapshot taken before a cloud refresh: configuration, binding, principal, source lease,
    /// leader and branch state digest. A refreshed authority is applied only if every part still
    /// matches when re-read afterwards, so a change made during the network round trip discards the
    /// result.
    /// </summary>
    private sealed record RefreshGuard(
        Configuration Configuration,
        HybridEdgeBundleAcquisitionAuthorityBinding Binding,
        HybridEdgePrincipalLeaseLocator Principal,
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest LeaseRequest,
        HybridEdgeOfflineCapabilityLeaseStateV2 SourceLease,
        HybridEdgeWriterIdentityV1 Leader,
        string? BranchStateDigest);

    /// <summary>
    /// Requires an exact reconciliation binding and business-wide scope on both binding and
    /// receipt. The receipt's bridge device must be this device, and the node must agree across
    /// receipt, binding and configuration. The session revision may be 0, while the policy revision
    /// must be positive.
    /// </summary>
    private static bool MatchesReconciliationScope(
        Configuration configuration,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgeBranchReconciliationReceiptV1 receipt) =>
        HybridEdgeBranchReconciliationAuthorizationBinding.IsExact(binding)
        && receipt.BranchId is null
        && binding.BranchId is null
        && configuration.BusinessId == binding.BusinessId
        && receipt.BusinessId == binding.BusinessId
        && configuration.DeviceId == receipt.BridgeDeviceId
        && configuration.DeviceSessionRevision >= 0
        && configuration.HybridEdge.RuntimePolicyRevision is > 0
        && receipt.NodeId == binding.NodeId
        && receipt.NodeId == configuration.LocalNode.NodeId;
}
