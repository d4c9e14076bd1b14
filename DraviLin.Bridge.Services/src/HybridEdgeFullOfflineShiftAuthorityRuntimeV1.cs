using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps the full-offline shift authority of the paired users current: it asks the cloud for the
/// signed authority of the business's open cash shift, verifies it against this Bridge's scope and
/// saves it in the shift authority store, whose readers (shift reads, bound prints) take it from
/// there. How often it asks follows <see cref="HybridEdgeShiftAuthorityRefreshCadenceV1"/>: the
/// refresh loop runs for the last lease that needed the authority, on the short recheck while the
/// cloud has no open shift, backing off after refusals, and at once when a shift is opened or the
/// cloud answers again.
/// </summary>
internal sealed class HybridEdgeFullOfflineShiftAuthorityRuntimeV1
    : IHybridEdgeFullOfflineShiftAuthorityRuntimeV1, IDisposable
{
    private const string FullOfflineProfileId = "HybridEdgePosBranchOperationsCurrent";

    /// <summary>How often the loop checks, outside the cadence's own waits, that the held authority is current.</summary>
    internal static readonly TimeSpan NormalCheckInterval = TimeSpan.FromMinutes(1);

    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    private readonly IHybridEdgeFullOfflineShiftAuthorityCloudClientV1 _cloudClient;
    private readonly HybridEdgeFullOfflineShiftAuthorityVerifierV1 _verifier;
    private readonly HybridEdgeFullOfflineShiftAuthorityStoreV1 _store;
    private readonly HybridEdgeVerifiedLeaderResolver _verifiedLeaderResolver;
    private readonly HybridEdgeShiftAuthorityRefreshCadenceV1 _cadence;
    private readonly ILogger<HybridEdgeFullOfflineShiftAuthorityRuntimeV1> _logger;
    private readonly HybridEdgeBranchAuthorityStore? _branchAuthorityStore;
    private readonly SemaphoreSlim _askNow = new(0, 1);
    private readonly CancellationTokenSource _stopping = new();
    private LocalNodeDeviceLeaseValidationResult? _lastLease;
    private int _loopStarted;

    public HybridEdgeFullOfflineShiftAuthorityRuntimeV1(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater trustedClock,
        IHybridEdgeFullOfflineShiftAuthorityCloudClientV1 cloudClient,
        HybridEdgeFullOfflineShiftAuthorityVerifierV1 verifier,
        HybridEdgeFullOfflineShiftAuthorityStoreV1 store,
        HybridEdgeVerifiedLeaderResolver verifiedLeaderResolver,
        HybridEdgeShiftAuthorityRefreshCadenceV1 cadence,
        ILogger<HybridEdgeFullOfflineShiftAuthorityRuntimeV1> logger,
        BridgeCloudRecoverySignal? cloudRecovery = null,
        HybridEdgeBranchAuthorityStore? branchAuthorityStore = null)
    {
        _branchAuthorityStore = branchAuthorityStore;
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _trustedClock = trustedClock ?? throw new ArgumentNullException(nameof(trustedClock));
        _cloudClient = cloudClient ?? throw new ArgumentNullException(nameof(cloudClient));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _verifiedLeaderResolver = verifiedLeaderResolver ?? throw new ArgumentNullException(nameof(verifiedLeaderResolver));
        _cadence = cadence ?? throw new ArgumentNullException(nameof(cadence));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _cadence.AskNow += WakeLoop;
        if (cloudRecovery is not null)
        {
            cloudRecovery.Raised += _cadence.SignalCloudAnswersAgain;
        }
    }

    public async Task<bool> EnsureCurrentAsync(
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (authenticatedLease is not { IsValid: true })
        {
            return false;
        }

        // The refresh loop keeps the authority of the last lease that needed it current.
        Volatile.Write(ref _lastLease, authenticatedLease);
        StartLoop();
        var trustedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        var scope = TryCreatePrincipalScope(configuration, authenticatedLease, trustedNowUtc, out _, out _);
        if (scope is not null && await LoadCurrentAsync(scope, trustedNowUtc, cancellationToken).ConfigureAwait(false) is not null)
        {
            return true;
        }

        // A missing authority asks the cloud only when the cadence's wait has passed.
        return _cadence.ShouldAskCloudNow() &&
               await RefreshFromCloudAsync(configuration, authenticatedLease, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> RefreshFromCloudAsync(
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var trustedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        var scope = TryCreatePrincipalScope(configuration, authenticatedLease, trustedNowUtc, out var binding, out var leaderEpoch);
        if (scope is null || binding is null || configuration.HybridEdge.RuntimePolicyRevision is not > 0)
        {
            return false;
        }

        var request = new FullOfflineShiftAuthorityRequestV1(
            FullOfflineShiftAuthorityRequestV1.CurrentContractVersion,
            scope.CloudBridgeDeviceId,
            scope.NodeId,
            scope.LocalDeviceId,
            scope.DeviceSessionRevision,
            scope.RuntimePolicyRevision,
            leaderEpoch,
            binding.AcquisitionRequest.PrincipalLease,
            authenticatedLease.ManagedLanSessionId)
        {
            FullOfflineProfileTupleSha256 = scope.FullOfflineProfileTupleSha256
        };
        var answer = await _cloudClient.RequestAsync(
                configuration.ApiUrl ?? string.Empty,
                binding.AcquisitionRequest.DeviceToken,
                request,
                cancellationToken)
            .ConfigureAwait(false);
        if (answer.Kind == HybridEdgeFullOfflineShiftAuthorityCloudRequestKindV1.Rejected &&
            string.Equals(answer.ReasonCode, HybridEdgeShiftAuthorityRefreshCadenceV1.NoActiveShiftReason, StringComparison.Ordinal))
        {
            _cadence.ObserveNoActiveShift(scope.NodeId);
            return false;
        }

        if (answer.Kind != HybridEdgeFullOfflineShiftAuthorityCloudRequestKindV1.Issued ||
            answer.EnvelopeUtf8 is not { } envelope ||
            await TryVerifyAndSaveAsync(scope, envelope, trustedNowUtc, cancellationToken).ConfigureAwait(false)
                is not { } authority)
        {
            var wait = _cadence.ObserveRefused();
            _logger.LogWarning(
                "Full-offline shift authority was not obtained ({Kind}, {Reason}); asking again in {Wait}.",
                answer.Kind,
                answer.ReasonCode ?? "none",
                wait);
            return false;
        }

        _cadence.ObserveAnswered();
        await TryWriteBranchAuthorityAsync(authority, scope.BranchId, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The authority the cloud just issued becomes the branch authority under the verified leader
    /// (the store refuses it unless that leader is current and the authority is its scope's).
    /// </summary>
    private async Task TryWriteBranchAuthorityAsync(
        HybridEdgeVerifiedFullOfflineShiftAuthorityV1 authority,
        int? branchId,
        CancellationToken cancellationToken)
    {
        var trustedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (_branchAuthorityStore is null ||
            !_verifiedLeaderResolver.TryResolve(_configurationService.GetConfiguration(), trustedNowUtc, out var leader) ||
            leader is null)
        {
            return;
        }

        var write = await _branchAuthorityStore.TryWriteFromVerifiedShiftAuthorityAsync(
            authority, leader, branchId, null, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!write.Succeeded)
        {
            _logger.LogWarning("The full-offline shift authority did not become the branch authority: {Reason}.", write.Reason);
        }
    }

    public async Task<bool> AcceptReconciliationAuthorityAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgeBranchReconciliationReceiptV1 receipt,
        ImmutableArray<byte> canonicalAuthorityEnvelope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(receipt);
        var configuration = _configurationService.GetConfiguration();
        var trustedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        var scope = TryCreatePrincipalScope(configuration, binding);
        return scope is not null &&
               !canonicalAuthorityEnvelope.IsDefaultOrEmpty &&
               await TryVerifyAndSaveAsync(scope, canonicalAuthorityEnvelope.ToArray(), trustedNowUtc, cancellationToken)
                   .ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Verifies the cloud's envelope against this Bridge's scope, with the cash shift it names,
    /// and saves it, answering the verified authority; anything that does not verify is not kept
    /// (null).
    /// </summary>
    private async Task<HybridEdgeVerifiedFullOfflineShiftAuthorityV1?> TryVerifyAndSaveAsync(
        HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 scope,
        byte[] envelopeUtf8,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        try
        {
            var payload = FullOfflineShiftAuthorityEnvelopeV1.Parse(envelopeUtf8).Payload;
            var expectation = new HybridEdgeFullOfflineShiftAuthorityExpectationV1(
                scope.BusinessId,
                scope.UserId,
                scope.NodeId,
                scope.LocalDeviceId,
                scope.CloudBridgeDeviceId,
                scope.BridgeTokenId,
                scope.ParentPrincipalLeaseId,
                scope.RoleVersion,
                payload.CashShiftId,
                payload.CashShiftSyncId,
                payload.CashShiftVersion,
                payload.CashShiftIsOpen,
                scope.DeviceSessionRevision,
                scope.RuntimePolicyRevision,
                scope.FullOfflineProfileId,
                scope.FullOfflineProfileTupleSha256,
                scope.BranchId);
            var verification = _verifier.Verify(envelopeUtf8, expectation, trustedNowUtc);
            if (!verification.IsValid || verification.Authority is not { } authority)
            {
                _logger.LogWarning("Full-offline shift authority was refused ({Reason}).", verification.Reason);
                return null;
            }

            await _store.SaveAsync(authority, cancellationToken).ConfigureAwait(false);
            return authority;
        }
        catch (Exception exception) when (
            exception is ArgumentException or FormatException or InvalidDataException
                or InvalidOperationException or IOException or UnauthorizedAccessException or CryptographicException)
        {
            _logger.LogWarning(exception, "Full-offline shift authority could not be kept.");
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelopeUtf8);
        }
    }

    private async Task<HybridEdgeVerifiedFullOfflineShiftAuthorityV1?> LoadCurrentAsync(
        HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1 scope,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.LoadCurrentForPrincipalAsync(scope, trustedNowUtc, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException
                or IOException or UnauthorizedAccessException or CryptographicException)
        {
            // A held copy that no longer reads is replaced by the next refresh.
            return null;
        }
    }

    /// <summary>
    /// The principal scope the lease's user holds authority under, with the lease's acquisition
    /// binding and the verified leader's fencing epoch at the trusted time; null when any is missing.
    /// </summary>
    private HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1? TryCreatePrincipalScope(
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        DateTimeOffset trustedNowUtc,
        out HybridEdgeBundleAcquisitionAuthorityBinding? binding,
        out long leaderEpoch)
    {
        binding = null;
        leaderEpoch = 0;
        if (authenticatedLease is not { IsValid: true } ||
            !HybridEdgeFullOfflineShiftAuthorityAdmissionV1.RequiresAuthority(configuration))
        {
            return null;
        }

        var factory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
        var created = authenticatedLease.ManagedLanSessionBinding is null
            ? factory.Create(authenticatedLease, null, trustedNowUtc)
            : factory.CreateManagedLan(authenticatedLease, null, trustedNowUtc);
        if (!created.IsCreated ||
            created.Binding is not { BranchId: null } createdBinding ||
            !_verifiedLeaderResolver.TryResolve(configuration, trustedNowUtc, out var leader) ||
            leader is null)
        {
            return null;
        }

        binding = createdBinding;
        leaderEpoch = leader.FencingEpoch;
        return TryCreatePrincipalScope(configuration, createdBinding);
    }

    private static HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1? TryCreatePrincipalScope(
        Configuration configuration,
        HybridEdgeBundleAcquisitionAuthorityBinding binding)
    {
        if (configuration.DeviceId is not { } cloudDeviceId ||
            cloudDeviceId == Guid.Empty ||
            configuration.HybridEdge.RuntimePolicyRevision is not > 0 ||
            !Guid.TryParseExact(binding.UserId, "D", out var userId) ||
            userId == Guid.Empty)
        {
            return null;
        }

        var located = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
            binding.AcquisitionRequest.PrincipalLease,
            new HybridEdgePrincipalLeaseLocatorExpectation(
                cloudDeviceId,
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId,
                userId,
                binding.RoleVersion,
                binding.PrincipalLeaseExpiresAtUtc));
        return !located.IsLocated || located.Locator is not { } principal
            ? null
            : new HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1(
                binding.BusinessId,
                userId,
                binding.NodeId,
                binding.DeviceId,
                principal.CloudBridgeDeviceId,
                principal.BridgeTokenId,
                principal.ParentPrincipalLeaseId,
                binding.RoleVersion,
                configuration.DeviceSessionRevision,
                configuration.HybridEdge.RuntimePolicyRevision!.Value,
                FullOfflineProfileId,
                FullOfflineShiftAuthorityProfileV1.CommandTupleSha256);
    }

    private void StartLoop()
    {
        if (Interlocked.Exchange(ref _loopStarted, 1) == 0)
        {
            _ = Task.Run(() => RunRefreshLoopAsync(_stopping.Token));
        }
    }

    private void WakeLoop()
    {
        try
        {
            _askNow.Release();
        }
        catch (SemaphoreFullException)
        {
            // A wake already waits to be taken.
        }
    }

    /// <summary>
    /// Waits as the cadence says (the normal check interval when it sets no wait) or until it asks
    /// now, then refreshes the last lease's authority: from the cloud after a cadence wait or an ask,
    /// and only when it is no longer current after a normal wait.
    /// </summary>
    private async Task RunRefreshLoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var cadenceWait = _cadence.DelayUntilNextAsk();
            bool asked;
            try
            {
                asked = await _askNow.WaitAsync(cadenceWait ?? NormalCheckInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            if (Volatile.Read(ref _lastLease) is not { } lease)
            {
                continue;
            }

            try
            {
                var configuration = _configurationService.GetConfiguration();
                _ = asked || cadenceWait is not null
                    ? await RefreshFromCloudAsync(configuration, lease, stoppingToken).ConfigureAwait(false)
                    : await EnsureCurrentAsync(configuration, lease, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _logger.LogWarning(exception, "The full-offline shift authority refresh failed.");
            }
        }
    }

    /// <summary>
    /// Stops the refresh loop; the container may dispose the runtime under both its registrations,
    /// so a second call does nothing more.
    /// </summary>
    public void Dispose()
    {
        _cadence.AskNow -= WakeLoop;
        _stopping.Cancel();
    }

    public override string ToString() =>
        "HybridEdgeFullOfflineShiftAuthorityRuntimeV1 { Credentials = [REDACTED], State = [PROTECTED] }";
}
