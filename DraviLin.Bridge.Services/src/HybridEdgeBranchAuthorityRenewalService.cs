using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Renews the branch authority of the stored configuration's session with the cloud: the Bridge
/// writer grant is acquired, verified against this node's signing identity, kept as continuity and
/// published as core writer evidence; under simple trust it also becomes the branch authority
/// state. A renewal waits while live local work could be stranded by it. Each attempt is recorded
/// in the renewal state the runtime availability reads.
/// </summary>
internal sealed class HybridEdgeBranchAuthorityRenewalService
{
    private readonly IHybridEdgeWriterAuthorityCloudClient _cloud;
    private readonly HybridEdgeWriterAuthorityVerifier _verifier;
    private readonly HybridEdgeWriterAuthorityIdentityVerifier _identityVerifier;
    private readonly HybridEdgeWriterAuthorityContinuityStore _continuity;
    private readonly HybridEdgeWriterAuthorityEvidenceStore _evidence;
    private readonly HybridEdgeBranchAuthorityStore _store;
    private readonly HybridEdgeBranchAuthorityRenewalState _state;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly HybridEdgeSimpleTrustPolicy _simpleTrust;
    private readonly HybridEdgeRenewalDrainEpisodeLog _drainLog;
    private readonly ILogger<HybridEdgeBranchAuthorityRenewalService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HybridEdgeWriterKeyBootstrapRecovery? _keyBootstrapRecovery;
    private string? _lastMissReason;

    public HybridEdgeBranchAuthorityRenewalService(
        IHybridEdgeWriterAuthorityCloudClient cloud,
        HybridEdgeWriterAuthorityVerifier verifier,
        HybridEdgeWriterAuthorityIdentityVerifier identityVerifier,
        HybridEdgeWriterAuthorityContinuityStore continuity,
        HybridEdgeWriterAuthorityEvidenceStore evidence,
        HybridEdgeBranchAuthorityStore store,
        HybridEdgeBranchAuthorityRenewalState state,
        IHybridEdgeBundleClockHighWater clock,
        HybridEdgeSimpleTrustPolicy simpleTrust,
        ILogger<HybridEdgeBranchAuthorityRenewalService> logger,
        HybridEdgeWriterKeyBootstrapRecovery? keyBootstrapRecovery = null)
    {
        _keyBootstrapRecovery = keyBootstrapRecovery;
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _identityVerifier = identityVerifier ?? throw new ArgumentNullException(nameof(identityVerifier));
        _continuity = continuity ?? throw new ArgumentNullException(nameof(continuity));
        _evidence = evidence ?? throw new ArgumentNullException(nameof(evidence));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _simpleTrust = simpleTrust ?? throw new ArgumentNullException(nameof(simpleTrust));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _drainLog = new HybridEdgeRenewalDrainEpisodeLog(logger);
    }

    /// <summary>
    /// True when the authority was renewed. A deferral, a cloud outage or a refusal is recorded
    /// with its reason and gives false; the authority already held stays as it is.
    /// </summary>
    internal async Task<bool> RenewAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (configuration.BusinessId is not > 0 || configuration.DeviceId is null)
        {
            _state.Record(false, false, HybridEdgeBranchAuthorityRenewalReasonsV1.PrincipalLeaseUnavailable,
                await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false));
            return false;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var drain = await _store.ReadRenewalDrainSnapshotAsync(configuration.BusinessId.Value, cancellationToken)
                .ConfigureAwait(false);
            var facts = drain.ToPolicyFacts();
            var now = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            var operational = drain.StoredAuthority?.CanBridgeAcceptDomainWrites(now) == true;
            var decision = Decide(facts);
            if (decision != HybridEdgeBranchAuthorityRenewalDrainDecisionV1.Refresh)
            {
                _drainLog.Deferred(decision, facts.PendingJournalCount, facts.AckUncertainCount,
                    facts.OutboxCount, facts.NonCurrentV2AuthorityBindingCount);
                _state.Record(false, operational, DeferralReason(decision), now);
                return false;
            }

            _drainLog.Resumed();
            var reason = await AcquireCoreAsync(configuration, cancellationToken).ConfigureAwait(false);
            var renewed = reason == HybridEdgeBranchAuthorityRenewalReasonsV1.Renewed;
            _state.Record(renewed, renewed || operational, reason,
                await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false));
            return renewed;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The branch authority renewal failed.");
            _state.Record(false, false, HybridEdgeBranchAuthorityRenewalReasonsV1.Exception, DateTimeOffset.UtcNow);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The writer authority cycle: renews only when no current grant is held or the held one has
    /// run past half of its window. Never asks for an immediate rerun.
    /// </summary>
    internal async Task<bool> RenewWhenDueAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (_evidence.GetSnapshot()?.Identity is { } held)
        {
            var now = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if (held.IsCurrent(now) && now < held.IssuedAtUtc + (held.ExpiresAtUtc - held.IssuedAtUtc) / 2)
            {
                return false;
            }
        }

        await RenewAsync(configuration, cancellationToken).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Acquires a fresh writer grant while a domain-intake fence is being reconciled: the drain
    /// wait does not apply, as the fenced work is what the reconciliation settles. True when an
    /// exact current grant for this node is held afterwards.
    /// </summary>
    internal async Task<bool> AcquireForFencedReconciliationAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var reason = await AcquireCoreAsync(configuration, cancellationToken).ConfigureAwait(false);
            if (reason != HybridEdgeBranchAuthorityRenewalReasonsV1.Renewed)
            {
                _logger.LogWarning("No writer grant for the fenced reconciliation: {Reason}.", reason);
                return false;
            }

            var now = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            return _evidence.GetSnapshot()?.Identity.IsCurrent(now) == true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Restores the writer grant kept as continuity when the supervisor activates: a stored grant
    /// that still verifies for this node, is current at trusted time and still binds to the active
    /// signing identity is published again. Nothing stored, or nothing valid, publishes nothing.
    /// </summary>
    internal async Task RestoreContinuityAsync(Configuration configuration, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (configuration.BusinessId is not > 0 || configuration.DeviceId is not { } deviceId
            || string.IsNullOrWhiteSpace(configuration.LocalNode?.NodeId))
        {
            return;
        }

        var envelope = await _continuity.ReadEnvelopeAsync(configuration.BusinessId.Value, cancellationToken)
            .ConfigureAwait(false);
        if (envelope is not { Length: > 0 })
        {
            return;
        }

        try
        {
            var now = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            var authority = _verifier.VerifyAt(envelope, configuration.BusinessId.Value,
                configuration.LocalNode.NodeId, deviceId, now, temporallyExcluded: false);
            if (authority is null
                || !await _identityVerifier.VerifyCurrentAsync(configuration, authority, cancellationToken).ConfigureAwait(false))
            {
                _logger.LogInformation("The stored writer grant is not current for this node; it is not restored.");
                return;
            }

            if (_evidence.PublishVerified(authority, configuration))
            {
                _logger.LogInformation("The writer grant of epoch {Epoch} was restored from continuity.",
                    authority.Identity.FencingEpoch);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelope);
        }
    }

    /// <summary>
    /// Live work blocks a renewal unless the stored authority is bound to the same epoch, which a
    /// renewal only extends.
    /// </summary>
    internal static HybridEdgeBranchAuthorityRenewalDrainDecisionV1 Decide(HybridEdgeBranchAuthorityRenewalDrainFactsV1 facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (facts.IsDrained)
        {
            return HybridEdgeBranchAuthorityRenewalDrainDecisionV1.Refresh;
        }

        if (facts.NonCurrentV2AuthorityBindingCount != 0)
        {
            return HybridEdgeBranchAuthorityRenewalDrainDecisionV1.DeferNonCurrentCommandAuthority;
        }

        if (!facts.HasStoredAuthority)
        {
            return HybridEdgeBranchAuthorityRenewalDrainDecisionV1.DeferAuthorityUnavailable;
        }

        return facts.SameBoundEpoch && !facts.ParentTransition
            ? HybridEdgeBranchAuthorityRenewalDrainDecisionV1.Refresh
            : HybridEdgeBranchAuthorityRenewalDrainDecisionV1.DeferLeaderEpochTransition;
    }

    private static string DeferralReason(HybridEdgeBranchAuthorityRenewalDrainDecisionV1 decision) => decision switch
    {
        HybridEdgeBranchAuthorityRenewalDrainDecisionV1.DeferLeaderEpochTransition =>
            HybridEdgeBranchAuthorityRenewalReasonsV1.LeaderTransitionDrainPending,
        HybridEdgeBranchAuthorityRenewalDrainDecisionV1.DeferNonCurrentCommandAuthority =>
            HybridEdgeBranchAuthorityRenewalReasonsV1.NonCurrentWorkPending,
        _ => HybridEdgeBranchAuthorityRenewalReasonsV1.AuthorityUnavailableDuringDrain,
    };

    /// <summary>
    /// One cloud acquisition carried through verification, continuity, evidence and (under simple
    /// trust) the branch authority state; returns the renewal reason.
    /// </summary>
    private async Task<string> AcquireCoreAsync(Configuration configuration, CancellationToken cancellationToken, bool keyRecovered = false)
    {
        var acquisition = await _cloud.AcquireAsync(configuration, cancellationToken).ConfigureAwait(false);
        if (acquisition.Authority is not { } authority || acquisition.CanonicalEnvelope is not { } envelope)
        {
            // A grant that waits for the admission key retries the key's bootstrap (with its own
            // backoff) and, once it is active, asks again.
            if (!keyRecovered && _keyBootstrapRecovery is not null
                && await _keyBootstrapRecovery.TryRecoverAsync(configuration, acquisition, cancellationToken).ConfigureAwait(false))
            {
                return await AcquireCoreAsync(configuration, cancellationToken, keyRecovered: true).ConfigureAwait(false);
            }

            if (acquisition.DefinitiveRejection)
            {
                _evidence.RejectCoreAuthority();
                _logger.LogWarning("The cloud refused the writer grant: {Reason}.", acquisition.Reason);
                return HybridEdgeBranchAuthorityRenewalReasonsV1.CloudRefreshRejected;
            }

            // Logged once per change of reason: an outage repeats it every cycle.
            if (!string.Equals(Interlocked.Exchange(ref _lastMissReason, acquisition.Reason), acquisition.Reason, StringComparison.Ordinal))
            {
                _logger.LogInformation("No writer grant for now: {Reason}.", acquisition.Reason);
            }
            return acquisition.AwaitsAdmissionKey
                ? HybridEdgeBranchAuthorityRenewalReasonsV1.PrincipalLeaseUnavailable
                : HybridEdgeBranchAuthorityRenewalReasonsV1.OperationalPublicationUnavailable;
        }

        Volatile.Write(ref _lastMissReason, null);
        try
        {
            if (!await _identityVerifier.VerifyCurrentAsync(configuration, authority, cancellationToken).ConfigureAwait(false))
            {
                return HybridEdgeBranchAuthorityRenewalReasonsV1.CloudRefreshRejected;
            }

            // An older grant than the kept one is not published over it.
            if (!await _continuity.SaveAsync(authority, envelope, cancellationToken).ConfigureAwait(false)
                || !_evidence.PublishVerified(authority, configuration))
            {
                return HybridEdgeBranchAuthorityRenewalReasonsV1.OperationalPublicationUnavailable;
            }

            if (_simpleTrust.IsActive)
            {
                var write = await _store.TryWriteFromVerifiedWriterGrantAsync(
                        authority.Identity,
                        authority.Payload.BridgeTokenId,
                        configuration.HybridEdge?.RuntimePolicyRevision ?? 0,
                        null,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!write.Succeeded)
                {
                    _logger.LogWarning("The writer grant did not become the branch authority: {Reason}.", write.Reason);
                    return HybridEdgeBranchAuthorityRenewalReasonsV1.OperationalPublicationUnavailable;
                }
            }

            return HybridEdgeBranchAuthorityRenewalReasonsV1.Renewed;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelope);
        }
    }
}
