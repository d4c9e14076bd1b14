/*
 * Decides whether a POS cash payment may be created. It assembles a verified cash context from an
 * offline capability lease, its cash register fence and the current cash shift, and reports
 * Available, Pending, Conflict, Forbidden or Unavailable. ReadAsync reads a trusted clock, builds
 * an acquisition binding and principal lease locator, and can first warm the lease and payment
 * artifacts. It then loads lease, fence and shift under a shared retention reservation, rereads
 * the clock and builds the context through CreateSafeContext. A managed-LAN sanitized dispatch
 * instead rebuilds from a locator that ReadAsync persists after a full success. A Pending result
 * carries a warmup intent that QueueExactCashContextWarmupAfterResponse turns into one background
 * acquisition per identity key.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services
{
    /// <summary>
    /// Produces the only current cash provenance context admitted for POS payment creation.
    /// </summary>
    internal sealed class HybridEdgePosPaymentCashContextServiceV2
    {
        /// <summary>
        /// Strict options for the fence envelope in CreateSafeContext, their only user. Web
        /// defaults give camelCase names. Case-insensitive matching is off and unmapped members are
        /// disallowed, so an envelope with an extra or differently cased property fails with
        /// JsonException, which ReadAsync maps to Unavailable. A depth limit of 8 bounds nesting.
        /// </summary>
        private static readonly JsonSerializerOptions EnvelopeJson = new(JsonSerializerDefaults.Web)
        {
            MaxDepth = 8,
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        };

        /// <summary>
        /// Supplies the configured device id and API URL, and is handed to the bundle acquisition
        /// request factory on each ReadAsync call.
        /// </summary>
        private readonly ConfigurationService _configurationService;
        /// <summary>
        /// Read at the start of ReadAsync and again, through ReadTrustedUtcAsync, after all store
        /// reads.
        /// </summary>
        private readonly IHybridEdgeBundleClockHighWater _trustedClock;
        /// <summary>
        /// Consulted when an acquisition result does not carry a usable lease, and on every
        /// sanitized managed-LAN read.
        /// </summary>
        private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _leaseStateStore;
        /// <summary>
        /// Loaded only after a lease is found, because LoadActiveAsync takes that lease as an
        /// argument.
        /// </summary>
        private readonly HybridEdgeOfflineCashRegisterFenceStateStoreV2 _cashFenceStateStore;
        private readonly IHybridEdgePaymentCapabilityLeaseAcquisition _leaseAcquisition;
        /// <summary>
        /// Reserved shared in ReadAsync and exclusively in the sanitized path. It is also passed to
        /// AcquireCreateForWarmupAsync for both inline and background warmups.
        /// </summary>
        private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
        private readonly ILocalNodeEdgeBundleAcquisition _bundleAcquisition;
        /// <summary>
        /// Turns a validated shift snapshot into current shift state, and merges cached shift state
        /// with durable local state before a context is built.
        /// </summary>
        private readonly HybridEdgeCurrentCashShiftStateResolver _currentShiftResolver;
        private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosPaymentCashContextServiceV2>? _logger;
        /// <summary>
        /// Optional. When null, the sanitized dispatch returns Unavailable and
        /// TryPersistManagedLanLocalCurrentAuthorityAsync saves nothing.
        /// </summary>
        private readonly HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorStoreV1? _managedLanLocalCurrentAuthorityLocatorStore;
        /// <summary>
        /// Optional. When null, payment artifacts are neither warmed nor required before ReadAsync
        /// reports Available.
        /// </summary>
        private readonly IHybridEdgePosPaymentArtifactAcquisitionServiceV2? _paymentArtifactAcquisition;
        /// <summary>
        /// In-flight background warmups keyed by CreateCashContextWarmupKey. The Lazy value starts
        /// the task only when it is first read, and the observer removes its own entry when the
        /// flight ends.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task>> _cashContextWarmups;

        /// <summary>
        /// The first eight dependencies are required and throw ArgumentNullException when null. The
        /// logger, locator store and artifact acquisition are optional, and each one left out
        /// switches off a path described on its field.
        /// </summary>
        public HybridEdgePosPaymentCashContextServiceV2(
            ConfigurationService configurationService,
            IHybridEdgeBundleClockHighWater trustedClock,
            HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,
            HybridEdgeOfflineCashRegisterFenceStateStoreV2 cashFenceStateStore,
            IHybridEdgePaymentCapabilityLeaseAcquisition leaseAcquisition,
            IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
            ILocalNodeEdgeBundleAcquisition bundleAcquisition,
            HybridEdgeCurrentCashShiftStateResolver currentShiftResolver,
            Microsoft.Extensions.Logging.ILogger<HybridEdgePosPaymentCashContextServiceV2>? logger = null,
            HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorStoreV1? managedLanLocalCurrentAuthorityLocatorStore = null,
            IHybridEdgePosPaymentArtifactAcquisitionServiceV2? paymentArtifactAcquisition = null)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _trustedClock = trustedClock ?? throw new ArgumentNullException(nameof(trustedClock));
            _leaseStateStore = leaseStateStore ?? throw new ArgumentNullException(nameof(leaseStateStore));
            _cashFenceStateStore = cashFenceStateStore ?? throw new ArgumentNullException(nameof(cashFenceStateStore));
            _leaseAcquisition = leaseAcquisition ?? throw new ArgumentNullException(nameof(leaseAcquisition));
            _leaseRetentionGate = leaseRetentionGate ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
            _bundleAcquisition = bundleAcquisition ?? throw new ArgumentNullException(nameof(bundleAcquisition));
            _currentShiftResolver = currentShiftResolver ?? throw new ArgumentNullException(nameof(currentShiftResolver));
            _logger = logger;
            _managedLanLocalCurrentAuthorityLocatorStore = managedLanLocalCurrentAuthorityLocatorStore;
            _paymentArtifactAcquisition = paymentArtifactAcquisition;
            // Ordinal comparison matches warmup keys character for character with no culture
            // rules, which suits keys built from ids and invariant-formatted numbers.
            _cashContextWarmups = new System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task>>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns null when the snapshot read yields nothing, that is no read authority, no
        /// verified seed, or a snapshot with nothing to act on. Otherwise it resolves the snapshot
        /// for the lease's business and node. The business id is taken with a null-forgiving Value,
        /// so this relies on the lease carrying one.
        /// </summary>
        internal async Task<HybridEdgeCurrentCashShiftState?> ReadLocalCurrentSeedAsync(
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken)
        {
            var snapshot = await ReadLocalCurrentSnapshotAsync(authenticatedLease, cancellationToken).ConfigureAwait(false);
            return snapshot is null
                ? null
                : await _currentShiftResolver.ResolveAsync(
                    authenticatedLease.BusinessId!.Value,
                    authenticatedLease.NodeId,
                    snapshot,
                    cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A separate path from ReadAsync that reads the local cash seed bundle. Authority is
        /// checked against the machine clock DateTimeOffset.UtcNow rather than the trusted clock.
        /// There is no catch here, so validation failures reach the caller as exceptions.
        /// </summary>
        internal async Task<PosCashShiftLifecycleSnapshotPayloadV1?> ReadLocalCurrentSnapshotAsync(
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken)
        {
            // Without usable local cash read authority at this moment the method returns null
            // before any bundle is read.
            if (!HybridEdgeLocalCurrentPaymentAuthorizationV1.HasUsableLocalCashReadAuthority(
                    authenticatedLease,
                    DateTimeOffset.UtcNow))
                return null;
            // The bundle acquisition itself picks and verifies the seed for this lease; this
            // method only consumes the verified envelope.
            var acquired = await _bundleAcquisition
                .ReadLocalCurrentCashSeedAsync(authenticatedLease, cancellationToken)
                .ConfigureAwait(false);
            // An unavailable acquisition or one without a verified envelope is treated as no seed
            // rather than as an error.
            if (!acquired.IsAvailable || acquired.VerifiedEnvelope is not { } envelope)
                return null;
            // The decoded canonical payload is a fresh buffer owned here, which is why the finally
            // block below may clear it.
            var payload = envelope.DecodeCanonicalPayloadUtf8();
            try
            {
                // Validated against the lease's business id and against the producer's user scope
                // hash and role version from the signed manifest. A manifest without a user scope
                // hash throws InvalidDataException before validation runs.
                var snapshot = PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                    payload,
                    authenticatedLease.BusinessId!.Value,
                    envelope.Manifest.UserScopeSha256
                        ?? throw new InvalidDataException("The cash seed has no producer scope."),
                    envelope.Manifest.RoleVersion);
                // A seed produced for another node is refused even if it validated, by ordinal
                // comparison of node ids.
                if (!string.Equals(snapshot.Scope.NodeId, authenticatedLease.NodeId, StringComparison.Ordinal))
                    throw new InvalidDataException("The local cash snapshot scope is invalid.");
                // A snapshot is treated as empty only when nothing needs attention: no active
                // shift, no ambiguity over several active shifts, no untrusted movement history
                // and an active register. Any of those conditions returns the snapshot so the
                // resolver can decide on it.
                return snapshot.ActiveShift is null
                    && !snapshot.HasMultipleActiveShifts
                    && !snapshot.HasUntrustedCashMovementHistory
                    && snapshot.Register.IsActive
                    ? null
                    : snapshot;
            }
            finally
            {
                // The decoded payload holds the signed seed contents; it is zeroed even when
                // validation throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
            }
        }

        /// <summary>
        /// Produces the cash context for payment creation. allowCloudFallback makes the method
        /// acquire the lease and payment artifacts inline before reading.
        /// allowSanitizedManagedLanLocalCurrentDispatch lets a token-less managed-LAN session use
        /// the persisted locator. Store, parse and crypto failures become Unavailable, missing
        /// cached material becomes Pending with a warmup intent, and identity or authority
        /// mismatches become Forbidden or Conflict.
        /// </summary>
        internal async Task<HybridEdgePosPaymentCashContextReadResultV2> ReadAsync(
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken,
            bool allowCloudFallback = false,
            bool allowSanitizedManagedLanLocalCurrentDispatch = false)
        {
            // Cancellation is honoured before the clock or any store is touched.
            cancellationToken.ThrowIfCancellationRequested();
            // These timers and flags are reported only through LogSlowRead, and only on the
            // Available path.
            var requestStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            double retentionWaitMs = 0;
            double durableShiftReadMs = 0;
            double policyReadMs = 0;
            double leaseAcquisitionMs = 0;
            double authorityReadMs = 0;
            double cachedShiftReadMs = 0;
            double shiftArtifactReadMs = 0;
            double finalClockReadMs = 0;
            bool usedCachedLeaseProof = false;
            bool usedCachedShiftProof = false;
            DateTimeOffset now;
            try
            {
                now = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
                // A clock value that is not strict UTC is treated like a clock failure, so every
                // later expiry comparison works on one time base.
                if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(now))
                    return Unavailable();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than reported as Unavailable, so the caller sees
                // the request was cancelled.
                throw;
            }
            catch (Exception)
            {
                // Any other clock failure means expiry cannot be judged, so the read stops as
                // Unavailable.
                return Unavailable();
            }

            // The sanitized path is taken only for a managed-LAN session with no principal lease
            // token, and only when cloud fallback is off. It reads solely from the persisted
            // locator and never acquires or warms anything.
            if (allowSanitizedManagedLanLocalCurrentDispatch
                && !allowCloudFallback
                && authenticatedLease?.ManagedLanSessionBinding is not null
                && authenticatedLease.PrincipalLeaseToken is null)
            {
                // Without a locator store, a scope derived from the session, or a scope current at
                // the trusted time, the sanitized path refuses with Unavailable.
                if (_managedLanLocalCurrentAuthorityLocatorStore is null
                    || !HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1.TryCreateForSanitizedDispatch(
                        authenticatedLease,
                        out var scope)
                    || scope is null
                    || !scope.IsCurrentAt(now))
                {
                    return Unavailable();
                }

                // From here the result depends only on the persisted locator and the stores;
                // nothing below in ReadAsync runs.
                return await ReadSanitizedManagedLanLocalCurrentAuthorityAsync(scope, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Builds the authority binding that later supplies ids, the user scope hash, role
            // version, principal lease and acquisition request. Managed-LAN sessions use
            // CreateManagedLan, which also yields the managed-LAN expectation consulted for fence
            // epochs.
            var bindingFactory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
            var acquisition = authenticatedLease?.ManagedLanSessionBinding is not null
                ? bindingFactory.CreateManagedLan(
                    authenticatedLease,
                    null,
                    now)
                : bindingFactory.Create(
                    authenticatedLease,
                    null,
                    now);
            // A failed or empty binding stops here before any configuration or lease is read.
            if (!acquisition.IsCreated || acquisition.Binding is null)
            {
                // Only a missing bundle clock counts as a transient condition; every other binding
                // failure is a permission refusal.
                return acquisition.Reason == "edge_bundle_clock_unavailable"
                    ? Unavailable()
                    : Forbidden();
            }

            // Configuration is read once per call; its device id feeds the locator expectation and
            // its API URL feeds the cloud authority.
            var config = _configurationService.GetConfiguration();
            // The configured device and the session user must both be real, non-empty identifiers.
            // The user id must be in the hyphenated "D" form so that the later ToString("D")
            // comparisons against the lease match exactly.
            if (config.DeviceId is not { } deviceId
                || deviceId == Guid.Empty
                || !Guid.TryParseExact(acquisition.Binding.UserId, "D", out var sessionUserId)
                || sessionUserId == Guid.Empty)
            {
                return Forbidden();
            }

            // Everything the principal lease must agree with: configured device, binding business,
            // node and device ids, session user, role version and principal lease expiry.
            var expectation = new HybridEdgePrincipalLeaseLocatorExpectation(
                deviceId,
                acquisition.Binding.BusinessId,
                acquisition.Binding.NodeId,
                acquisition.Binding.DeviceId,
                sessionUserId,
                acquisition.Binding.RoleVersion,
                acquisition.Binding.PrincipalLeaseExpiresAtUtc);
            // Parses the binding's principal lease and checks it against the expectation. The
            // located value provides the cloud bridge device id and bridge token id used in the
            // lease identity.
            var parsedLocator = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
                acquisition.Binding.AcquisitionRequest.PrincipalLease,
                expectation);
            // A principal lease that cannot be located or does not match the expectation is a
            // permission refusal, not a transient one.
            if (!parsedLocator.IsLocated || parsedLocator.Locator is null)
                return Forbidden();

            try
            {
                // Fixes the command contract to payment.cash-created version 1 on the named
                // kernel. The sanitized path requires the same triple and compares a stored
                // identity against it.
                var descriptor = HybridEdgePosCommandRegistryV2.Require(
                    "payment.cash-created",
                    1,
                    "pos-payment-create-kernel-v2");
                // The lease identity combines the descriptor with binding and locator ids, the
                // session user, user scope hash and role version. The same identity keys the
                // retention reservation, the stores and the warmup key.
                var identity = HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                    descriptor,
                    acquisition.Binding.BusinessId,
                    null,
                    acquisition.Binding.NodeId,
                    acquisition.Binding.DeviceId,
                    parsedLocator.Locator.CloudBridgeDeviceId,
                    parsedLocator.Locator.BridgeTokenId,
                    sessionUserId,
                    acquisition.Binding.UserScopeSha256,
                    acquisition.Binding.RoleVersion);
                // Carries the configured API URL together with the binding's device token, device
                // id, principal lease and managed-LAN session id into the lease request.
                var cloudAuthority = new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                    config.ApiUrl,
                    acquisition.Binding.AcquisitionRequest.DeviceToken,
                    acquisition.Binding.DeviceId,
                    acquisition.Binding.AcquisitionRequest.PrincipalLease,
                    acquisition.Binding.AcquisitionRequest.ManagedLanSessionId);
                // One request object is reused for inline warmup, the active-lease attempt and any
                // warmup intent returned with Pending.
                var leaseRequest = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
                    cloudAuthority,
                    expectation,
                    ManagedLanExpectation: acquisition.Binding.ManagedLanExpectation);

                // With cloud fallback the lease and payment artifacts are acquired first. The
                // local reads below can then succeed in this same request instead of returning
                // Pending.
                if (allowCloudFallback)
                {
                    var warmStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Inline warmup takes the retention gate itself. It runs before the shared
                    // reservation below is taken.
                    var warmResult = await _leaseAcquisition.AcquireCreateForWarmupAsync(
                        leaseRequest,
                        descriptor,
                        _leaseRetentionGate,
                        cancellationToken).ConfigureAwait(false);
                    leaseAcquisitionMs += ElapsedMilliseconds(warmStartedTimestamp);
                    // A failed inline acquisition ends the read through MapLeaseFailure: Rejected
                    // gives Conflict, AuthorizationDenied gives Forbidden and anything else gives
                    // Unavailable.
                    if (warmResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
                        return MapLeaseFailure(warmResult.Kind);
                    if (_paymentArtifactAcquisition is not null)
                    {
                        // The result of the manual artifact warm is not inspected here; whether an
                        // artifact is present is decided later by WarmCachedAsync.
                        await _paymentArtifactAcquisition.WarmManualAsync(
                            acquisition.Binding.AcquisitionRequest,
                            acquisition.Binding.NodeId,
                            descriptor,
                            cancellationToken).ConfigureAwait(false);
                    }
                }

                var retentionStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                // The shared retention reservation stays held until the method returns, so lease
                // state cannot be retired while the lease, fence and shift are read.
                await using var reservation = await _leaseRetentionGate.ReserveSharedAsync(
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(identity),
                    cancellationToken).ConfigureAwait(false);
                // Activation is disposed before the reservation when the method exits, since using
                // declarations unwind in reverse order.
                using var activation = reservation.Activate();
                retentionWaitMs = ElapsedMilliseconds(retentionStartedTimestamp);
                var leaseStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                // Tries to obtain the active create lease without starting a new acquisition; the
                // result kind decides between continuing, Pending and a final rejection.
                var leaseResult = await _leaseAcquisition.TryAcquireActiveCreateAsync(
                    leaseRequest,
                    descriptor,
                    cancellationToken).ConfigureAwait(false);
                leaseAcquisitionMs += ElapsedMilliseconds(leaseStartedTimestamp);
                // Records whether the lease proof was available for this request; the flag is
                // reported only in the slow-read log.
                usedCachedLeaseProof = leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired;
                // Only Unavailable falls through to Pending; Rejected, AuthorizationDenied and
                // other kinds map directly to a final rejection.
                if (!usedCachedLeaseProof && leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Unavailable)
                    return MapLeaseFailure(leaseResult.Kind);
                // Unavailable at this point means the lease is not there yet. Pending carries the
                // intent so the caller can queue a background warmup after responding.
                if (!usedCachedLeaseProof)
                {
                    return Pending(new HybridEdgePosPaymentCashContextWarmupIntentV2(
                        leaseRequest,
                        identity,
                        descriptor,
                        acquisition.Binding.AcquisitionRequest,
                        acquisition.Binding.NodeId));
                }

                var authorityStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                // The lease acquisition result is checked first. The store is read only when that
                // result does not carry a matching lease and fence.
                var cashAuthority = TryGetAcquiredCashAuthority(
                    leaseResult,
                    identity,
                    leaseResult.State.ParentPrincipalLeaseId,
                    acquisition.Binding.ManagedLanExpectation);
                // Conflict follows below when the store has no active lease for this identity and
                // parent lease, no active fence, or a fence whose epoch differs from the
                // managed-LAN expectation.
                cashAuthority ??= await ReadActiveCashAuthorityAsync(
                    identity,
                    leaseResult.State.ParentPrincipalLeaseId,
                    acquisition.Binding.ManagedLanExpectation,
                    cancellationToken).ConfigureAwait(false);
                authorityReadMs += ElapsedMilliseconds(authorityStartedTimestamp);
                if (cashAuthority is null)
                    return Conflict();
                // From here lease and fence are a validated pair. Every later check and the final
                // context refer to these two instances.
                var (lease, fence) = cashAuthority.Value;
                var cachedShiftStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                // The shift carried by the acquisition result is used only when it belongs to the
                // same lease and fence objects; otherwise the exact cached snapshot is read.
                var cachedShift = TryGetAcquiredCurrentCashShift(leaseResult, lease, fence)
                    ?? await TryReadCurrentShiftCachedAsync(lease, fence, cancellationToken).ConfigureAwait(false);
                cachedShiftReadMs += ElapsedMilliseconds(cachedShiftStartedTimestamp);
                // A missing or unusable cached shift is not an error; it becomes Pending with the
                // same warmup intent as a missing lease.
                if (cachedShift is null)
                {
                    return Pending(new HybridEdgePosPaymentCashContextWarmupIntentV2(
                        leaseRequest,
                        identity,
                        descriptor,
                        acquisition.Binding.AcquisitionRequest,
                        acquisition.Binding.NodeId));
                }

                usedCachedShiftProof = true;
                var durableShiftStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                // Merges the cached shift with durable local current state for this lease and
                // fence. CreateSafeContext then checks the merged shift against the fence.
                var currentShift = await _currentShiftResolver.ResolveWithDurableLocalCurrentAsync(
                    lease,
                    fence,
                    cachedShift,
                    cancellationToken).ConfigureAwait(false);
                durableShiftReadMs = ElapsedMilliseconds(durableShiftStartedTimestamp);
                var finalClockStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                // The clock is read again after all store reads. The ready time then cannot be
                // earlier than the data it certifies, and a failing clock blocks the result.
                var trustedAfterReadbackUtc = await ReadTrustedUtcAsync(cancellationToken).ConfigureAwait(false);
                finalClockReadMs += ElapsedMilliseconds(finalClockStartedTimestamp);
                // A clock failure after the reads gives Unavailable even though all data was
                // found.
                if (!trustedAfterReadbackUtc.HasValue)
                    return Unavailable();
                // When payment artifact acquisition is configured, a missing cached artifact keeps
                // the context Pending even though the cash proof is ready.
                if (_paymentArtifactAcquisition is not null)
                {
                    var policyStartedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Reads payment artifacts from cache only. The timing is recorded as the
                    // policy read.
                    var artifact = await _paymentArtifactAcquisition.WarmCachedAsync(
                        acquisition.Binding.AcquisitionRequest,
                        acquisition.Binding.NodeId,
                        descriptor,
                        cancellationToken).ConfigureAwait(false);
                    policyReadMs = ElapsedMilliseconds(policyStartedTimestamp);
                    if (!artifact.IsAvailable)
                    {
                        return Pending(new HybridEdgePosPaymentCashContextWarmupIntentV2(
                            leaseRequest,
                            identity,
                            descriptor,
                            acquisition.Binding.AcquisitionRequest,
                            acquisition.Binding.NodeId));
                    }
                }
                // CreateSafeContext throws InvalidDataException, JsonException or
                // ArgumentException on any disagreement, and each of these becomes Unavailable in
                // the catch below.
                var safeContext = CreateSafeContext(lease, fence, currentShift, trustedAfterReadbackUtc.Value);
                // The locator is written only after a full successful read, so the sanitized path
                // always rebuilds from authority that was verified here.
                await TryPersistManagedLanLocalCurrentAuthorityAsync(
                    authenticatedLease,
                    identity,
                    lease,
                    fence,
                    cancellationToken).ConfigureAwait(false);
                // The result is built before logging, so a slow read only adds a log line and
                // never changes the outcome.
                var result = HybridEdgePosPaymentCashContextReadResultV2.Available(safeContext);
                LogSlowRead(
                    requestStartedTimestamp,
                    leaseAcquisitionMs,
                    authorityReadMs,
                    cachedShiftReadMs,
                    shiftArtifactReadMs,
                    finalClockReadMs,
                    usedCachedLeaseProof,
                    usedCachedShiftProof,
                    retentionWaitMs,
                    durableShiftReadMs,
                    policyReadMs);
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as in the clock read above.
                throw;
            }
            catch (Exception exception) when (
                exception is ArgumentException
                or FormatException
                or InvalidDataException
                or InvalidOperationException
                or JsonException
                or System.Security.Cryptography.CryptographicException
                or HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException
                or HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2
                or HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2)
            {
                // Only the listed exception types are reported as Unavailable. Any other exception
                // propagates to the caller unchanged.
                return Unavailable();
            }
        }

        /// <summary>
        /// Rebuilds the cash context for a sanitized managed-LAN dispatch from the stored locator
        /// alone. Any mismatch yields Unavailable or Conflict, never Pending.
        /// </summary>
        private async Task<HybridEdgePosPaymentCashContextReadResultV2> ReadSanitizedManagedLanLocalCurrentAuthorityAsync(
            HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope,
            CancellationToken cancellationToken)
        {
            // The field is read once into a local so the null check and the later use refer to the
            // same store.
            var locatorStore = _managedLanLocalCurrentAuthorityLocatorStore;
            if (locatorStore is null)
                return Unavailable();

            try
            {
                // The store is asked only for the locator saved under this scope; a missing one
                // means ReadAsync has not yet completed a full read for it.
                var locator = await locatorStore.TryLoadAsync(scope, cancellationToken).ConfigureAwait(false);
                // The locator's own scope check keeps a locator saved for another session or epoch
                // from being used.
                if (locator is null || !locator.MatchesScope(scope))
                    return Unavailable();
                var identity = locator.Identity;
                var descriptor = HybridEdgePosCommandRegistryV2.Require(
                    "payment.cash-created",
                    1,
                    "pos-payment-create-kernel-v2");
                // The stored identity must match the payment command contract exactly, so a
                // locator written for another command or engine cannot authorise a cash payment.
                if (identity.CommandType != descriptor.CommandType
                    || identity.CommandContractVersion != descriptor.CommandContractVersion
                    || !string.Equals(identity.EngineVersion, descriptor.EngineVersion, StringComparison.Ordinal))
                    return Unavailable();

                // This path takes an exclusive reservation, unlike the shared one in ReadAsync.
                await using var reservation = await _leaseRetentionGate.ReserveAsync(
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(identity),
                    cancellationToken).ConfigureAwait(false);
                using var activation = reservation.Activate();
                // The lease is looked up by the stored identity and the parent principal lease id
                // the locator recorded, not by anything taken from the current request.
                var lease = await _leaseStateStore.LoadActiveAsync(
                    identity,
                    locator.ParentPrincipalLeaseId,
                    cancellationToken).ConfigureAwait(false);
                // A locator whose lease is no longer active is reported as Conflict rather than
                // Unavailable.
                if (lease is null)
                    return Conflict();
                var fence = await _cashFenceStateStore.LoadActiveAsync(identity, lease, cancellationToken)
                    .ConfigureAwait(false);
                // The fence must carry the register epoch that the scope was issued for, and must
                // be the same lease and fence the locator recorded.
                if (fence is null
                    || fence.RegisterEpoch != scope.FencingEpoch
                    || !locator.MatchesAuthority(lease, fence))
                {
                    return Conflict();
                }
                // Only the exact cached snapshot is used. A miss is Unavailable instead of Pending
                // because this path never queues a warmup.
                var shift = await TryReadCurrentShiftCachedAsync(lease, fence, cancellationToken)
                    .ConfigureAwait(false);
                if (shift is null)
                    return Unavailable();
                // The cached shift is merged with durable local current state, as in ReadAsync.
                shift = await _currentShiftResolver.ResolveWithDurableLocalCurrentAsync(
                    lease,
                    fence,
                    shift,
                    cancellationToken).ConfigureAwait(false);
                var trustedAfterReadbackUtc = await ReadTrustedUtcAsync(cancellationToken).ConfigureAwait(false);
                // The scope is checked a second time against the clock read after the data,
                // because it may have expired during the reads.
                if (!trustedAfterReadbackUtc.HasValue || !scope.IsCurrentAt(trustedAfterReadbackUtc.Value))
                    return Unavailable();
                // The ready time is the clock value read after the data, so it cannot precede any
                // of the reads it certifies.
                var safeContext = CreateSafeContext(lease, fence, shift, trustedAfterReadbackUtc.Value);
                return HybridEdgePosPaymentCashContextReadResultV2.Available(safeContext);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown; the listed failure types below become Unavailable as
                // in ReadAsync.
                throw;
            }
            catch (Exception exception)
                when (exception is ArgumentException
                    or FormatException
                    or InvalidDataException
                    or InvalidOperationException
                    or JsonException
                    or System.Security.Cryptography.CryptographicException
                    or HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException
                    or HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2
                    or HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2)
            {
                return Unavailable();
            }
        }

        /// <summary>
        /// Best-effort write of the locator used by the sanitized path. A failure is swallowed so
        /// the current request is never affected.
        /// </summary>
        private async Task TryPersistManagedLanLocalCurrentAuthorityAsync(
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            HybridEdgeOfflineCashRegisterFenceStateV2 fence,
            CancellationToken cancellationToken)
        {
            // Saving needs both a locator store and a scope derived from the authenticated lease.
            // Without either the method returns without writing anything.
            var locatorStore = _managedLanLocalCurrentAuthorityLocatorStore;
            if (locatorStore is null
                || !HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1.TryCreateForAuthenticatedAuthority(
                    authenticatedLease,
                    out var scope)
                || scope is null)
            {
                return;
            }

            try
            {
                // The locator records scope, identity, lease and fence. The sanitized path later
                // compares a live lease and fence against it with MatchesAuthority.
                var locator = HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1.Create(
                    scope,
                    identity,
                    lease,
                    fence);
                await locatorStore.TrySaveAsync(scope, locator, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown even though other listed failures are swallowed, so a
                // cancelled request still ends as cancelled.
                throw;
            }
            catch (Exception exception)
                when (exception is ArgumentException
                    or InvalidDataException
                    or InvalidOperationException
                    or IOException
                    or System.Security.Cryptography.CryptographicException
                    or JsonException)
            {
                // Locator persistence is rebuild material only; never let it affect the current request.
            }
        }

        /// <summary>
        /// Reads and validates a signed shift snapshot either from cache or through acquisition.
        /// Payload bytes are zeroed whatever the outcome.
        /// </summary>
        private async Task<HybridEdgeCurrentCashShiftState?> ReadCurrentShiftAsync(
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            long expectedRegisterEpoch,
            bool cacheOnly,
            CancellationToken cancellationToken)
        {
            // cacheOnly chooses AcquireCachedAsync, which reads only cached bundles. Otherwise
            // AcquireAsync is used and may fetch the bundle. Both ask for the cash-shift lifecycle
            // snapshot under the binding's acquisition request.
            var acquired = cacheOnly
                ? await _bundleAcquisition.AcquireCachedAsync(
                    "pos-cash-shift-lifecycle-snapshot-v1",
                    binding.AcquisitionRequest,
                    cancellationToken).ConfigureAwait(false)
                : await _bundleAcquisition.AcquireAsync(
                    "pos-cash-shift-lifecycle-snapshot-v1",
                    binding.AcquisitionRequest,
                    cancellationToken).ConfigureAwait(false);

            // Starts as an empty array so the finally block has a valid buffer to clear when
            // extraction fails before producing payload bytes.
            var payloadBytes = Array.Empty<byte>();
            try
            {
                // Extraction checks the acquired bundle against the same request and bundle name.
                // A bundle that is unavailable or does not extract is turned into an exception
                // instead of null.
                if (!acquired.IsAvailable
                    || !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                        acquired,
                        binding.AcquisitionRequest,
                        "pos-cash-shift-lifecycle-snapshot-v1",
                        out _,
                        out payloadBytes))
                {
                    throw new InvalidDataException("The signed current cash-shift snapshot is unavailable.");
                }

                // Validated against the lease's business id, user scope hash and role version, so
                // a snapshot signed for another principal scope fails here.
                var snapshot = PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                    payloadBytes,
                    lease.BusinessId,
                    lease.UserScopeSha256,
                    lease.RoleVersion);
                // The register epoch the caller expects is passed on, and ResolveCurrentShiftAsync
                // checks the snapshot's register against it.
                return await ResolveCurrentShiftAsync(
                    lease,
                    snapshot,
                    expectedRegisterEpoch,
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }

        /// <summary>
        /// The snapshot must be bound to exactly this lease: the same scope ids, lease id, fencing
        /// epoch and validity window. It also must not be revoked, must not outlive the lease and
        /// must carry the expected register epoch. Any mismatch throws rather than returning null.
        /// </summary>
        private async Task<HybridEdgeCurrentCashShiftState?> ResolveCurrentShiftAsync(
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            PosCashShiftLifecycleSnapshotPayloadV1 snapshot,
            long expectedRegisterEpoch,
            CancellationToken cancellationToken)
        {
            // Guid fields are compared as ToString("D") text, which is lowercase and hyphenated. A
            // snapshot carrying the same user id in uppercase therefore fails the ordinal
            // comparison. MinimumValidFencingEpoch must equal the lease's own epoch, so a snapshot
            // that still accepts an older epoch is refused. A snapshot expiring exactly with the
            // lease passes, while one second later throws.
            if (!string.Equals(snapshot.Scope.NodeId, lease.NodeId, StringComparison.Ordinal)
                || !string.Equals(snapshot.Scope.LocalDeviceId, lease.LocalDeviceId, StringComparison.Ordinal)
                || !string.Equals(snapshot.Scope.UserId, lease.UserId.ToString("D"), StringComparison.Ordinal)
                || !string.Equals(snapshot.Scope.CloudBridgeDeviceId, lease.CloudBridgeDeviceId.ToString("D"), StringComparison.Ordinal)
                || !string.Equals(snapshot.Scope.BridgeTokenId, lease.BridgeTokenId.ToString("D"), StringComparison.Ordinal)
                || !string.Equals(snapshot.Authority.LeaseId, lease.LeaseId.ToString("D"), StringComparison.Ordinal)
                || snapshot.Authority.FencingEpoch != lease.FencingEpoch
                || snapshot.Authority.MinimumValidFencingEpoch != lease.FencingEpoch
                || snapshot.Authority.IsRevoked
                || !string.Equals(snapshot.Authority.Capability, lease.Capability, StringComparison.Ordinal)
                || !string.Equals(snapshot.Authority.CommandType, lease.CommandType, StringComparison.Ordinal)
                || !string.Equals(snapshot.Authority.EngineVersion, lease.EngineVersion, StringComparison.Ordinal)
                || snapshot.Authority.IssuedAtUtc != lease.IssuedAtUtc
                || snapshot.Authority.NotBeforeUtc != lease.NotBeforeUtc
                || snapshot.Authority.ExpiresAtUtc != lease.ExpiresAtUtc
                || snapshot.ExpiresAtUtc > lease.ExpiresAtUtc
                || snapshot.Register.RegisterEpoch != expectedRegisterEpoch)
            {
                // Throwing lets callers choose the outcome: TryReadCurrentShiftCachedAsync turns
                // it into null and ReadCurrentShiftAsync lets it propagate.
                throw new InvalidDataException("The signed cash-shift snapshot scope is invalid.");
            }

            // Only after every binding check does the resolver see the snapshot, using the lease's
            // business and node.
            return await _currentShiftResolver.ResolveAsync(
                lease.BusinessId,
                lease.NodeId,
                snapshot,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null for a missing or invalid cached snapshot, so the caller reports Pending
        /// instead of failing.
        /// </summary>
        private async Task<HybridEdgeCurrentCashShiftState?> TryReadCurrentShiftCachedAsync(
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            HybridEdgeOfflineCashRegisterFenceStateV2 fence,
            CancellationToken cancellationToken)
        {
            try
            {
                // Asks for the snapshot cached for exactly this lease and fence, without requiring
                // a fresh one.
                var exactShiftArtifact = await _leaseAcquisition.TryReadExactCachedCashShiftSnapshotAsync(
                    lease,
                    fence,
                    requireFresh: false,
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                // A cache miss returns null directly. A hit is checked against the fence's
                // register epoch before being resolved.
                return exactShiftArtifact is null
                    ? null
                    : await ResolveCurrentShiftAsync(
                        lease,
                        exactShiftArtifact.Snapshot,
                        fence.RegisterEpoch,
                        cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
                when (exception is ArgumentException
                    or FormatException
                    or InvalidDataException
                    or InvalidOperationException
                    or JsonException
                    or System.Security.Cryptography.CryptographicException)
            {
                // Parse, format, crypto and binding failures all become null, so the caller
                // reports Pending instead of failing. Store-unavailable exceptions are not in this
                // list and propagate.
                return null;
            }
        }

        /// <summary>
        /// Store fallback for the cash authority. It returns null when there is no active lease for
        /// the identity and parent lease, no active fence for that lease, or a managed-LAN epoch
        /// mismatch. Store exceptions propagate to ReadAsync.
        /// </summary>
        private async Task<(
            HybridEdgeOfflineCapabilityLeaseStateV2 LeaseState,
            HybridEdgeOfflineCashRegisterFenceStateV2 CashFence)?> ReadActiveCashAuthorityAsync(
                HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
                Guid parentPrincipalLeaseId,
                HybridEdgeManagedLanAuthorizationExpectation? managedLanExpectation,
                CancellationToken cancellationToken)
        {
            // The parent principal lease id comes from the lease acquisition result, so only a
            // lease issued under the same principal lease qualifies.
            var lease = await _leaseStateStore.LoadActiveAsync(
                identity,
                parentPrincipalLeaseId,
                cancellationToken).ConfigureAwait(false);
            if (lease is null)
            {
                return null;
            }
            // The fence store takes the loaded lease, so a fence is only ever sought for a lease
            // that is active.
            var fence = await _cashFenceStateStore.LoadActiveAsync(identity, lease, cancellationToken)
                .ConfigureAwait(false);
            // For managed-LAN requests the fence epoch must also equal the epoch the session was
            // authorised against.
            return fence is null
                || (managedLanExpectation is not null && fence.RegisterEpoch != managedLanExpectation.FencingEpoch)
                ? null
                : (lease, fence);
        }

        /// <summary>
        /// Accepts the lease and fence from an acquisition result only if they match the expected
        /// identity and parent lease and the fence validates against the lease. Otherwise it
        /// returns null so the caller falls back to the store.
        /// </summary>
        internal static (
            HybridEdgeOfflineCapabilityLeaseStateV2 LeaseState,
            HybridEdgeOfflineCashRegisterFenceStateV2 CashFence)? TryGetAcquiredCashAuthority(
                HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 acquired,
                HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
                Guid parentPrincipalLeaseId,
                HybridEdgeManagedLanAuthorizationExpectation? managedLanExpectation)
        {
            // Every condition must hold before the pair is trusted. For example, with a
            // managed-LAN expectation at fencing epoch 7 and a fence at register epoch 6, the
            // method returns null and the caller reads the stores instead.
            if (acquired.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
                || acquired.State is not { } lease
                || acquired.CashRegisterFence is not { } fence
                || !HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(lease, identity)
                || lease.ParentPrincipalLeaseId != parentPrincipalLeaseId
                || (managedLanExpectation is not null && fence.RegisterEpoch != managedLanExpectation.FencingEpoch))
            {
                return null;
            }
            // A fence that does not validate against this lease gives null, so the caller falls
            // back to the stores rather than failing the request.
            try
            {
                HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(fence, lease);
                return (lease, fence);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts the shift from an acquisition result only when it is tied to these exact lease
        /// and fence instances and is open, bound to the fence's register and shift, and in range.
        /// </summary>
        internal static HybridEdgeCurrentCashShiftState? TryGetAcquiredCurrentCashShift(
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 acquired,
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            HybridEdgeOfflineCashRegisterFenceStateV2 fence)
        {
            // ReferenceEquals means the carried shift is used only when lease and fence are the
            // very objects in this acquisition result. If they came from the store, this returns
            // null. Version must lie between 1 and long.MaxValue minus 1. The amount must lie
            // between 0 and 9999999.99 with at most two decimal places: the decimal scale is held
            // in bits 16 to 23 of GetBits element 3, so 12.30m with scale 2 passes and 12.345m
            // with scale 3 is refused.
            if (acquired.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
                || !ReferenceEquals(acquired.State, lease)
                || !ReferenceEquals(acquired.CashRegisterFence, fence)
                || acquired.AcquiredCashShift is not { } cached
                || cached.LeaseId != lease.LeaseId
                || cached.FencingEpoch != lease.FencingEpoch
                || !string.Equals(cached.FenceEnvelopeSha256, fence.EnvelopeSha256, StringComparison.Ordinal)
                || cached.RegisterEpoch != fence.RegisterEpoch
                || cached.CurrentShift is not { } shift
                || !shift.IsOpen
                || shift.RegisterEpoch != fence.RegisterEpoch
                || !string.Equals(shift.RegisterStableSyncId, fence.RegisterSyncId.ToString("D"), StringComparison.Ordinal)
                || !string.Equals(shift.CashShiftStableSyncId, fence.CashShiftSyncId.ToString("D"), StringComparison.Ordinal)
                || shift.Version <= 0
                || shift.Version == long.MaxValue
                || shift.ExpectedClosingAmount < 0
                || shift.ExpectedClosingAmount > 9999999.99m
                || ((decimal.GetBits(shift.ExpectedClosingAmount)[3] >> 16) & 0x7F) > 2)
            {
                return null;
            }
            // The shift returned is the carried object itself; CreateSafeContext checks it again
            // against the parsed fence.
            return shift;
        }

        /// <summary>
        /// A null intent is a no-op, so the caller can pass the intent of any read result whether
        /// or not it was Pending.
        /// </summary>
        internal void QueueExactCashContextWarmupAfterResponse(
            HybridEdgePosPaymentCashContextWarmupIntentV2? warmupIntent)
        {
            if (warmupIntent is null)
            {
                return;
            }
            QueueExactCashContextWarmup(
                warmupIntent.LeaseRequest,
                warmupIntent.Identity,
                warmupIntent.Descriptor,
                warmupIntent.PaymentArtifactRequest,
                warmupIntent.PaymentArtifactNodeId);
        }

        /// <summary>
        /// Starts at most one background warmup per identity key. A concurrent caller finds the
        /// existing flight and returns without starting another.
        /// </summary>
        private void QueueExactCashContextWarmup(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            HybridEdgePosCommandDescriptorV2 descriptor,
            HybridEdgeBundleAcquisitionRequest paymentArtifactRequest,
            string paymentArtifactNodeId)
        {
            // Flights are shared per key, so identities that produce the same key share one
            // warmup.
            var key = CreateCashContextWarmupKey(identity);
            // The Lazy wrapper means a losing GetOrAdd candidate never starts Task.Run; only the
            // stored instance is evaluated.
            var flight = new Lazy<Task>(
                () => Task.Run(
                    () => WarmExactCashContextDetachedAsync(
                        leaseRequest,
                        identity,
                        descriptor,
                        paymentArtifactRequest,
                        paymentArtifactNodeId),
                    CancellationToken.None),
                LazyThreadSafetyMode.ExecutionAndPublication);
            // Atomically stores this flight or returns the one already registered under the key.
            var active = _cashContextWarmups.GetOrAdd(key, flight);
            // A caller that lost the race returns at once; its Lazy was never evaluated, so no
            // second task starts.
            if (!ReferenceEquals(active, flight))
                return;

            // Detach from the inbound request without retaining its AsyncLocal execution context.
            using var flowSuppression = System.Threading.ExecutionContext.SuppressFlow();
            // The observer runs fire-and-forget. It logs failures and removes the key when done.
            _ = ObserveCashContextWarmupAsync(key, flight);
        }

        /// <summary>
        /// Awaiting flight.Value starts the task when no one has read the Lazy yet. Cancellation is
        /// ignored quietly, and other non-fatal failures are logged at Debug level. The finally
        /// block always runs, so the key becomes free for a later warmup however the flight ended.
        /// </summary>
        private async Task ObserveCashContextWarmupAsync(string key, Lazy<Task> flight)
        {
            try
            {
                await flight.Value.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
                when (exception is not OutOfMemoryException
                    and not StackOverflowException
                    and not AccessViolationException)
            {
                // The logger is optional; with none configured the failure is dropped without a
                // trace.
                try
                {
                    _logger?.LogDebug(
                        exception,
                        "Hybrid Edge POS payment cash-context warmup failed.");
                }
                catch (Exception)
                {
                    // Logging is best effort and must never fault the observer.
                }
            }
            finally
            {
                // The key is removed only if it still maps to this flight, so a newer flight is
                // never evicted.
                if (_cashContextWarmups.TryGetValue(key, out var active)
                    && ReferenceEquals(active, flight))
                {
                    // Removal is by key only; the preceding reference check is what stops a newer
                    // flight from being removed.
                    _cashContextWarmups.TryRemove(key, out _);
                }
            }
        }

        /// <summary>
        /// Runs with CancellationToken.None because it outlives the request that queued it. Payment
        /// artifacts are warmed only after the lease is acquired.
        /// </summary>
        private async Task WarmExactCashContextDetachedAsync(
            HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            HybridEdgePosCommandDescriptorV2 descriptor,
            HybridEdgeBundleAcquisitionRequest paymentArtifactRequest,
            string paymentArtifactNodeId)
        {
            // Acquisition runs with the retention gate but no request token, so it cannot be
            // cancelled once started.
            var leaseResult = await _leaseAcquisition.AcquireCreateForWarmupAsync(
                leaseRequest,
                descriptor,
                _leaseRetentionGate,
                CancellationToken.None).ConfigureAwait(false);
            // A non-acquired result is only logged, with its kind and reason. The method then
            // falls through and skips the artifact warm.
            if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            {
                try
                {
                    _logger?.LogDebug(
                        "Hybrid Edge POS payment cash-context warmup was not acquired. Kind={Kind}, Reason={Reason}",
                        leaseResult.Kind,
                        leaseResult.Reason);
                }
                catch (Exception)
                {
                }
            }
            // Artifacts are warmed only after an acquired lease and only with a request and a
            // non-blank node id. Any exception from the warm reaches the observer and is logged
            // there.
            if (leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
                && _paymentArtifactAcquisition is not null
                && paymentArtifactRequest is not null
                && !string.IsNullOrWhiteSpace(paymentArtifactNodeId))
            {
                await _paymentArtifactAcquisition.WarmManualAsync(
                    paymentArtifactRequest,
                    paymentArtifactNodeId,
                    descriptor,
                    CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Built from scope key, business, branch, node, local device, user and role version.
        /// Numbers use invariant culture and the user id the "D" form, so the same identity yields
        /// the same key on any thread culture.
        /// </summary>
        private static string CreateCashContextWarmupKey(
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
        {
            // Joined with the unit separator so that adjacent fields cannot run together into the
            // same key. A missing branch becomes an empty field.
            return string.Join(
                '\u001F',
                identity.ScopeKey,
                identity.BusinessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                identity.BranchId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                identity.NodeId,
                identity.LocalDeviceId,
                identity.UserId.ToString("D"),
                identity.RoleVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Re-derives the fence payload from its canonical envelope and cross-checks it against the
        /// lease and the shift. The context is then built only from values that agree. Decoded
        /// buffers are zeroed on every path.
        /// </summary>
        private static HybridEdgePosPaymentCashContextV2 CreateSafeContext(
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            HybridEdgeOfflineCashRegisterFenceStateV2 fence,
            HybridEdgeCurrentCashShiftState shift,
            DateTimeOffset trustedReadyAtUtc)
        {
            // Both buffers start empty so the finally block can clear them on every path,
            // including an early throw from ValidateAgainstLease.
            var envelope = Array.Empty<byte>();
            var payload = Array.Empty<byte>();
            try
            {
                // Lease and fence must agree before anything is decoded; an ArgumentException from
                // this check reaches ReadAsync as Unavailable.
                HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(fence, lease);
                // The canonical envelope is reparsed here rather than trusting the fence's stored
                // fields, so the context is built from signed content.
                envelope = fence.GetCanonicalEnvelopeUtf8();
                // Deserialized with the strict EnvelopeJson options. A null result, for instance
                // from a JSON null literal, throws InvalidDataException.
                var envelopeObject = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(
                    envelope,
                    EnvelopeJson)
                    ?? throw new InvalidDataException("The protected cash context envelope is unavailable.");
                payload = envelopeObject.DecodeCanonicalPayloadUtf8();
                // The fence payload is validated against every lease field plus the fence's
                // register sync id and register epoch, so a payload for another lease, epoch or
                // register fails here.
                var parsed = PosCashRegisterFencePayloadV2Validator.ParseAndValidate(
                    payload,
                    lease.BusinessId,
                    lease.NodeId,
                    lease.LocalDeviceId,
                    lease.CloudBridgeDeviceId.ToString("D"),
                    lease.BridgeTokenId.ToString("D"),
                    lease.UserId.ToString("D"),
                    lease.UserScopeSha256,
                    lease.RoleVersion,
                    lease.LeaseId.ToString("D"),
                    lease.FencingEpoch,
                    fence.RegisterSyncId.ToString("D"),
                    fence.RegisterEpoch);
                // The shift must be open and must match the fence on register, shift, epoch and
                // currency. A shift that closed or moved since it was cached is therefore refused.
                if (!shift.IsOpen
                    || !string.Equals(shift.RegisterStableSyncId, parsed.RegisterSyncId, StringComparison.Ordinal)
                    || !string.Equals(shift.CashShiftStableSyncId, parsed.ShiftSyncId, StringComparison.Ordinal)
                    || shift.RegisterEpoch != parsed.RegisterEpoch
                    || !string.Equals(shift.CurrencyCode, parsed.Currency, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The current cash shift does not match its exact fence.");
                }
                // Register, shift and epoch come from the parsed payload, and version, amount and
                // currency from the shift. The fence expiry comes from the payload while its
                // not-before time comes from the fence state. The envelope hash serves as the
                // fence generation id.
                return HybridEdgePosPaymentCashContextV2.ReadyAt(
                    registerSyncId: parsed.RegisterSyncId,
                    cashShiftSyncId: parsed.ShiftSyncId,
                    registerEpoch: parsed.RegisterEpoch,
                    cashShiftVersion: shift.Version,
                    expectedClosingAmount: shift.ExpectedClosingAmount,
                    lease: lease,
                    fenceNotBeforeUtc: fence.NotBeforeUtc,
                    fenceExpiresAtUtc: parsed.ExpiresAtUtc,
                    fenceGenerationId: fence.EnvelopeSha256,
                    trustedReadyAtUtc: trustedReadyAtUtc,
                currencyCode: shift.CurrencyCode);
            }
            finally
            {
                // Both decoded buffers are cleared even when validation or the shift check throws.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(envelope);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
            }
        }

        /// <summary>
        /// Returns null when the clock fails or its value is not strict UTC; cancellation still
        /// propagates.
        /// </summary>
        private async ValueTask<DateTimeOffset?> ReadTrustedUtcAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Used after store reads in ReadAsync and the sanitized path. Callers treat null
                // as Unavailable.
                var utc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
                return HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(utc) ? utc : null;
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
        /// Binding or principal lease failures that retrying cannot fix.
        /// </summary>
        private static HybridEdgePosPaymentCashContextReadResultV2 Forbidden()
            => HybridEdgePosPaymentCashContextReadResultV2.Rejected(
                HybridEdgePosPaymentCashContextReadKindV2.Forbidden,
                "edge_pos_cash_context_binding_forbidden");

        /// <summary>
        /// No active lease or fence, a mismatched fence epoch, or a lease acquisition that was
        /// Rejected.
        /// </summary>
        private static HybridEdgePosPaymentCashContextReadResultV2 Conflict()
            => HybridEdgePosPaymentCashContextReadResultV2.Rejected(
                HybridEdgePosPaymentCashContextReadKindV2.Conflict,
                "edge_pos_cash_context_not_active");

        /// <summary>
        /// Rejected becomes Conflict and AuthorizationDenied becomes Forbidden. Every other kind,
        /// including Unavailable, becomes Unavailable.
        /// </summary>
        private static HybridEdgePosPaymentCashContextReadResultV2 MapLeaseFailure(
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind kind)
        {
            return kind switch
            {
                HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Rejected => Conflict(),
                HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.AuthorizationDenied => Forbidden(),
                _ => Unavailable(),
            };
        }

        /// <summary>
        /// Transient failures: clock, store, parse or crypto errors, and sanitized-path misses.
        /// </summary>
        private static HybridEdgePosPaymentCashContextReadResultV2 Unavailable()
            => HybridEdgePosPaymentCashContextReadResultV2.Rejected(
                HybridEdgePosPaymentCashContextReadKindV2.Unavailable,
                "edge_pos_cash_context_unavailable");

        /// <summary>
        /// Pending is returned as a rejection kind carrying the optional warmup intent, which
        /// QueueExactCashContextWarmupAfterResponse accepts.
        /// </summary>
        private static HybridEdgePosPaymentCashContextReadResultV2 Pending(
            HybridEdgePosPaymentCashContextWarmupIntentV2? warmupIntent = null)
            => HybridEdgePosPaymentCashContextReadResultV2.Rejected(
                HybridEdgePosPaymentCashContextReadKindV2.Pending,
                "edge_pos_cash_context_local_pending",
                warmupIntent);

        /// <summary>
        /// Writes one information-level timing line for slow successful reads; it is called only on
        /// the Available path of ReadAsync.
        /// </summary>
        private void LogSlowRead(
            long requestStartedTimestamp,
            double leaseAcquisitionMs,
            double authorityReadMs,
            double cachedShiftReadMs,
            double shiftArtifactReadMs,
            double finalClockReadMs,
            bool usedCachedLeaseProof,
            bool usedCachedShiftProof,
            double retentionWaitMs,
            double durableShiftReadMs,
            double policyReadMs)
        {
            // Total time runs from the first timestamp in ReadAsync, so it includes the clock
            // read, binding creation and any inline warmup.
            var totalMs = ElapsedMilliseconds(requestStartedTimestamp);
            // Only reads of 250 ms or more are logged, to limit log volume.
            if (totalMs < 250)
                return;
            // Logger failures are swallowed so that timing output can never change a read result.
            try
            {
                _logger?.LogInformation(
                    "Hybrid Edge POS payment cash-context timing. TotalMs={TotalMs}, LeaseAcquisitionMs={LeaseAcquisitionMs}, AuthorityReadMs={AuthorityReadMs}, CachedShiftReadMs={CachedShiftReadMs}, ShiftArtifactReadMs={ShiftArtifactReadMs}, FinalClockReadMs={FinalClockReadMs}, UsedCachedLeaseProof={UsedCachedLeaseProof}, UsedCachedShiftProof={UsedCachedShiftProof}, RetentionWaitMs={RetentionWaitMs}, DurableShiftReadMs={DurableShiftReadMs}, PolicyReadMs={PolicyReadMs}",
                    totalMs,
                    leaseAcquisitionMs,
                    authorityReadMs,
                    cachedShiftReadMs,
                    shiftArtifactReadMs,
                    finalClockReadMs,
                    usedCachedLeaseProof,
                    usedCachedShiftProof,
                    retentionWaitMs,
                    durableShiftReadMs,
                    policyReadMs);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stopwatch timestamps are raw ticks; GetElapsedTime converts the difference from the
        /// given timestamp to now into a TimeSpan using the stopwatch frequency.
        /// </summary>
        private static double ElapsedMilliseconds(long startedTimestamp)
            => System.Diagnostics.Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
    }
}
