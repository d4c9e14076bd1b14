/*
 * Prepares verified register-open permits for a full-offline branch and reads them back.
 * PrepareAsync checks the scope against the current branch authority state and returns pooled
 * permits when a full batch with enough remaining lifetime exists. Otherwise it asks the cloud for
 * a new batch. Concurrent callers with the same exchange key share one background exchange with a
 * two-minute limit, and the entry is removed from the shared map when it finishes. An exchange
 * reserves an issuance nonce from the pool, calls the cloud client, saves and verifies the batch
 * in the pool, then re-reads usable permits, dropping any the activation store reports as
 * consumed. All shared maps are accessed only under _gate.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeFullOfflineRegisterOpenPermitServiceV2 :
    IHybridEdgeFullOfflineRegisterOpenPermitServiceV2
{
    /// <summary>
    /// Used in two places: as the batch size passed when reserving a nonce, and as the minimum
    /// number of usable cached permits needed to skip the cloud.
    /// </summary>
    internal const int TargetBatchSize = 4;
    /// <summary>
    /// A cached set is only sufficient if at least one permit expires more than this after trusted
    /// now. For example, four permits that all expire within 90 seconds still trigger a refresh.
    /// </summary>
    private static readonly TimeSpan ReplenishmentWindow = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Bounds a whole shared exchange, including its single nonce-rotation retry. It is separate
    /// from any caller's cancellation token.
    /// </summary>
    private static readonly TimeSpan ExchangeTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Caps how many scope keys _outcomes tracks. Past the cap, the oldest inserted scope is
    /// evicted.
    /// </summary>
    private const int MaximumReportedScopes = 64;
    private readonly IHybridEdgeFullOfflineRegisterOpenPermitCloudClientV2 _cloudClient;
    private readonly HybridEdgeFullOfflineRegisterOpenPermitPoolV2 _pool;
    private readonly IHybridEdgeBundleClockVerifiedTimeObserver? _verifiedTimeObserver;
    private readonly HybridEdgeFullOfflineRegisterOpenActivationStoreV1? _activationStore;
    private readonly HybridEdgeFullOfflineRegisterOpenPermitBackoffV2? _backoff;
    private readonly ILogger<HybridEdgeFullOfflineRegisterOpenPermitServiceV2>? _logger;
    /// <summary>
    /// Guards _exchanges, _outcomes and _outcomeOrder.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Maps each exchange key to its in-flight exchange task. An entry lives only while that
    /// exchange runs.
    /// </summary>
    private readonly Dictionary<string, Task<HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2>> _exchanges = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the last logged outcome string per scope key, so an unchanged outcome is not logged
    /// again.
    /// </summary>
    private readonly Dictionary<string, string> _outcomes = new(StringComparer.Ordinal);
    /// <summary>
    /// Records the insertion order of keys in _outcomes, used for first-in-first-out eviction.
    /// </summary>
    private readonly Queue<string> _outcomeOrder = new();

    public HybridEdgeFullOfflineRegisterOpenPermitServiceV2(
        IHybridEdgeFullOfflineRegisterOpenPermitCloudClientV2 cloudClient,
        HybridEdgeFullOfflineRegisterOpenPermitPoolV2 pool,
        IHybridEdgeBundleClockVerifiedTimeObserver? verifiedTimeObserver = null,
        HybridEdgeFullOfflineRegisterOpenActivationStoreV1? activationStore = null,
        HybridEdgeFullOfflineRegisterOpenPermitBackoffV2? backoff = null,
        ILogger<HybridEdgeFullOfflineRegisterOpenPermitServiceV2>? logger = null)
    {
        // Only the cloud client and pool are required. Every use of the optional dependencies
        // below is skipped when they are null.
        _cloudClient = cloudClient ?? throw new ArgumentNullException(nameof(cloudClient));
        _pool = pool ?? throw new ArgumentNullException(nameof(pool));
        _verifiedTimeObserver = verifiedTimeObserver;
        _activationStore = activationStore;
        _backoff = backoff;
        _logger = logger;
    }
    public async Task<HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2> PrepareAsync(
        string apiUrl,
        string deviceToken,
        FullOfflineRegisterOpenAuthorityRequestV1 sourceRequest,
        FullOfflineRegisterOpenAuthorityScopeV1 scope,
        HybridEdgeBranchAuthorityStateV1 currentBranchState,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourceRequest);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(currentBranchState);
        cancellationToken.ThrowIfCancellationRequested();
        // CreateExpectation returns null when the branch state does not match the scope. The
        // null-conditional check below turns that into a rejection.
        var expectation = CreateExpectation(scope, currentBranchState);
        // All four checks collapse into one reason code, so the result does not say which one
        // failed.
        if (expectation?.HasValidShape() != true ||
            !expectation.MatchesCurrentStableBranch(
                currentBranchState,
                trustedNowUtc,
                _pool.IsSimpleTrustActive) ||
            !sourceRequest.HasBoundedShape() ||
            !sourceRequest.SupportsBusinessWideCashShiftOpenGuard)
        {
            return HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                "register_open_permit_v2_invalid_input");
        }

        // The scope key buckets backoff and log suppression. The exchange key built below is
        // finer-grained.
        var scopeKey = HybridEdgeFullOfflineRegisterOpenPermitBackoffV2
            .CreateScopeKey(expectation);
        // When an activation store is present, this read already excludes consumed permits.
        var cached = await ReadUsableCandidatesAsync(
            expectation,
            currentBranchState,
            trustedNowUtc,
            cancellationToken).ConfigureAwait(false);
        var negotiated = await _pool.IsNegotiatedAsync(
            expectation,
            apiUrl,
            cancellationToken).ConfigureAwait(false);
        // The fast path needs negotiation, at least TargetBatchSize usable permits, and one permit
        // outliving the replenishment window. For example, five permits with one expiring in ten
        // minutes are returned with no nonce.
        if (negotiated &&
            cached.Length >= TargetBatchSize &&
            cached.Any(permit => permit.ExpiresAtUtc - trustedNowUtc >
                ReplenishmentWindow))
        {
            return Report(
                scopeKey,
                HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Prepared(cached, null));
        }

        // When backoff suppresses requests, cached permits are still served if negotiated and
        // non-empty, even below the target size. Otherwise the call is rejected. This result does
        // not pass through Report.
        if (_backoff is not null && !_backoff.ShouldRequest(scopeKey))
            return negotiated && !cached.IsDefaultOrEmpty
                ? HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Prepared(cached, null)
                : HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                    "register_open_permit_v2_cloud_unavailable");

        // A snapshot of already-held permit ids, used after the exchange to count which usable
        // permits are new.
        var cachedIds = cached.Select(permit => permit.AuthorityId).ToImmutableHashSet();
        // If an exchange with this key is already running, this lambda is discarded. The caller
        // then awaits the running exchange, which uses the first caller's token, timestamp and
        // cachedIds.
        var exchange = JoinOrStartExchange(
            CreateExchangeKey(apiUrl, expectation),
            scopeKey,
            token => ExchangeAsync(
                apiUrl,
                deviceToken,
                sourceRequest,
                expectation,
                currentBranchState,
                trustedNowUtc,
                cachedIds,
                scopeKey,
                true,
                token));
        // WaitAsync lets this caller stop waiting on its own token. The shared exchange keeps
        // running, since it sees only the timeout token.
        return await exchange.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private Task<HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2> JoinOrStartExchange(
        string exchangeKey,
        string scopeKey,
        Func<CancellationToken, Task<HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2>> exchange)
    {
        // Checking and inserting under one lock guarantees at most one running exchange per key.
        lock (_gate)
        {
            if (_exchanges.TryGetValue(exchangeKey, out var existing))
                return existing;
            // Task.Run moves the exchange to the thread pool, so its finally block has to wait for
            // this lock. That guarantees removal happens after the insertion below and never
            // leaves a finished task stored.
            var result = Task.Run(() => RunExchangeAsync(exchangeKey, scopeKey, exchange));
            _exchanges[exchangeKey] = result;
            return result;
        }
    }

    private async Task<HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2>
        RunExchangeAsync(
            string exchangeKey,
            string scopeKey,
            Func<CancellationToken, Task<HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2>> exchange)
    {
        // The timeout starts when the exchange starts running, not when a caller first asked.
        using var timeout = new CancellationTokenSource(ExchangeTimeout);
        HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2 result;
        try
        {
            result = await exchange(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // Only cancellation caused by this timeout is reported as exchange_timeout. Any other
            // OperationCanceledException falls to the general handler below.
            result = HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                "register_open_permit_v2_cloud_unavailable",
                detail: "exchange_timeout");
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or
            StackOverflowException or AccessViolationException))
        {
            // Any other exception becomes local_failure with the exception type name as detail.
            // The three listed exception types propagate instead.
            result = HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                "register_open_permit_v2_local_failure",
                detail: exception.GetType().Name);
        }
        finally
        {
            // Removing the entry in finally means the next PrepareAsync starts a fresh exchange,
            // even after a failure or timeout.
            lock (_gate)
                _exchanges.Remove(exchangeKey);
        }
        // Report runs once per exchange with the shared result, not once per joined caller.
        return Report(scopeKey, result);
    }
    private async Task<HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2> ExchangeAsync(
        string apiUrl,
        string deviceToken,
        FullOfflineRegisterOpenAuthorityRequestV1 sourceRequest,
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        HybridEdgeBranchAuthorityStateV1 currentBranchState,
        DateTimeOffset trustedNowUtc,
        ImmutableHashSet<Guid> cachedIds,
        string scopeKey,
        bool allowNonceRotation,
        CancellationToken cancellationToken)
    {
        // A null nonce means the pool will not issue one now, so no cloud request is made.
        var nonce = await _pool.ReserveIssuanceAsync(
            expectation,
            TargetBatchSize,
            trustedNowUtc,
            cancellationToken).ConfigureAwait(false);
        if (nonce is null)
            return HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                "register_open_permit_v2_nonce_unavailable");
        // The null-forgiving dereferences rely on CreateExpectation having rejected a missing
        // authority id and any digest not 64 characters long.
        var cloudRequest = new FullOfflineRegisterOpenPermitRequestV2(
            sourceRequest,
            nonce.IssuanceNonce,
            nonce.RequestedCount,
            currentBranchState.AuthorityEpoch,
            currentBranchState.StateDigestSha256,
            currentBranchState.AuthorityId!.Value,
            currentBranchState.AuthorityDigestSha256!)
        { SupportsPermitRecovery = true };
        // The shape check runs after the request is built, so the rejection can still carry the
        // reserved nonce.
        if (!cloudRequest.HasBoundedShape())
            return HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                "register_open_permit_v2_invalid_input",
                nonce.IssuanceNonce);

        var cloud = await _cloudClient.RequestAsync(
            apiUrl,
            deviceToken,
            cloudRequest,
            cancellationToken).ConfigureAwait(false);
        // On a retired nonce the pool retires it locally and retries exactly once with rotation
        // disabled. A second retirement then falls into the failure branch below as nonce_retired.
        if (cloud.IsNonceRetired && allowNonceRotation)
        {
            await _pool.RetireProvenNonceAsync(
                expectation,
                nonce.IssuanceNonce,
                cancellationToken).ConfigureAwait(false);
            return await ExchangeAsync(
                apiUrl,
                deviceToken,
                sourceRequest,
                expectation,
                currentBranchState,
                trustedNowUtc,
                cachedIds,
                scopeKey,
                false,
                cancellationToken).ConfigureAwait(false);
        }
        // Marking the URL as not negotiated stops both the fast path and the backoff fallback in
        // PrepareAsync from serving cached permits for it.
        if (cloud.IsUnsupported)
        {
            await _pool.MarkNegotiatedAsync(
                expectation,
                apiUrl,
                false,
                cancellationToken).ConfigureAwait(false);
            _backoff?.RecordWithoutNewPermits(scopeKey, "unsupported");
            return HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                "register_open_permit_v2_cloud_unavailable",
                nonce.IssuanceNonce,
                "unsupported");
        }
        if (!cloud.IsSuccess || cloud.Batch is null)
        {
            // The reason precedence is nonce_retired first, then the cloud's reason code, then
            // no_answer. Service-unavailable answers are recorded separately, with the raw reason
            // code.
            var reason = cloud.IsNonceRetired
                ? "nonce_retired"
                : cloud.ReasonCode ?? "no_answer";
            if (cloud.IsServiceUnavailable)
                _backoff?.RecordServiceUnavailable(scopeKey, cloud.ReasonCode);
            else
                _backoff?.RecordWithoutNewPermits(scopeKey, reason);
            return HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                "register_open_permit_v2_cloud_unavailable",
                nonce.IssuanceNonce,
                reason);
        }

        // The expectation is bound to this nonce so the pool can check the batch against the nonce
        // that requested it.
        var save = await _pool.SaveBatchWithReasonAsync(
            expectation.WithIssuanceNonce(nonce.IssuanceNonce),
            cloud.Batch,
            trustedNowUtc,
            cancellationToken,
            _verifiedTimeObserver).ConfigureAwait(false);
        // An empty result means nothing passed verification. The pool's reason becomes both the
        // backoff reason and the detail.
        if (save.Permits.IsDefaultOrEmpty)
        {
            _backoff?.RecordWithoutNewPermits(scopeKey, save.Reason);
            return HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                "register_open_permit_v2_verification_failed",
                nonce.IssuanceNonce,
                save.Reason);
        }
        // Negotiation is marked true only after at least one permit has been saved.
        await _pool.MarkNegotiatedAsync(
            expectation,
            apiUrl,
            true,
            cancellationToken).ConfigureAwait(false);
        // Re-reads at the latest NotBeforeUtc, but never earlier than trustedNowUtc. For example,
        // with trusted now T and saved permits valid from T+3s and T+5s, it reads at T+5s, so
        // freshly issued permits count as usable.
        var freshTrustedNow = save.Permits.Max(permit => permit.Permit.NotBeforeUtc);
        if (freshTrustedNow < trustedNowUtc)
            freshTrustedNow = trustedNowUtc;
        var usable = await ReadUsableCandidatesAsync(
            expectation,
            currentBranchState,
            freshTrustedNow,
            cancellationToken).ConfigureAwait(false);
        // Counts usable permits missing from the earlier snapshot. A recovered batch that repeats
        // cached ids yields zero.
        var newCount = usable.Count(permit => !cachedIds.Contains(permit.AuthorityId));
        if (newCount > 0)
        {
            _backoff?.RecordIssued(scopeKey);
            _logger?.LogInformation(
                "Register-open permits kept. Scope={Scope}, Saved={Saved}, New={New}, Usable={Usable}, Recovered={Recovered}",
                HybridEdgeFullOfflineRegisterOpenPermitBackoffV2.DescribeScope(scopeKey),
                save.Permits.Length,
                newCount,
                usable.Length,
                cloud.Batch.IsRecovered);
        }
        else
            _backoff?.RecordWithoutNewPermits(
                scopeKey,
                usable.IsDefaultOrEmpty ? "no_usable_permits" : "no_new_permits");
        // Usable can be empty even after a successful save, for example when the activation store
        // marks every saved permit as consumed.
        if (usable.IsDefaultOrEmpty)
            return HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Rejected(
                "register_open_permit_v2_no_usable_permits",
                nonce.IssuanceNonce);
        // A no_new_permits detail separates a refresh that added nothing from one that did. Report
        // logs that detail as the outcome.
        return HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2.Prepared(
            usable,
            nonce.IssuanceNonce) with { Detail = newCount > 0 ? null : "no_new_permits" };
    }

    /// <summary>
    /// Returns the result unchanged and only handles logging. Without a logger, no outcomes are
    /// tracked at all.
    /// </summary>
    private HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2 Report(
        string scopeKey,
        HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2 result)
    {
        if (_logger is null)
            return result;
        // A prepared result becomes its Detail or "prepared". A rejection becomes its Reason, or
        // Reason/Detail when a detail exists.
        var outcome = result.IsPrepared
            ? result.Detail ?? "prepared"
            : result.Detail is null ? result.Reason : $"{result.Reason}/{result.Detail}";
        string? previous;
        lock (_gate)
        {
            // An outcome identical to the last one for this scope is not logged again.
            if (_outcomes.TryGetValue(scopeKey, out previous))
            {
                if (string.Equals(previous, outcome, StringComparison.Ordinal))
                    return result;
            }
            else
            {
                // Only a new scope can trigger eviction, and updating an existing scope does not
                // move it in the queue. So eviction removes the oldest-inserted scope, not the
                // least recently used one.
                if (_outcomes.Count >= MaximumReportedScopes)
                    _outcomes.Remove(_outcomeOrder.Dequeue());
                _outcomeOrder.Enqueue(scopeKey);
            }
            _outcomes[scopeKey] = outcome;
        }
        var scope = HybridEdgeFullOfflineRegisterOpenPermitBackoffV2.DescribeScope(scopeKey);
        // A changed rejection always logs a warning. A prepared outcome logs only when it replaces
        // an earlier outcome or carries a detail, so the first plain success is silent.
        if (!result.IsPrepared)
        {
            _logger.LogWarning(
                "Register-open permits were not prepared. Scope={Scope}, Reason={Reason}, Detail={Detail}",
                scope,
                result.Reason,
                result.Detail ?? "none");
        }
        else if (previous is not null || result.Detail is not null)
        {
            _logger.LogInformation(
                "Register-open permits are prepared. Scope={Scope}, Outcome={Outcome}, Previous={Previous}, Usable={Usable}",
                scope,
                outcome,
                previous ?? "none",
                result.Permits.Length);
        }
        return result;
    }

    /// <summary>
    /// Joins the URL, the scope key and the scope's identity and revision fields with '|',
    /// formatting GUIDs as "N". A change in any revision starts a separate exchange.
    /// </summary>
    private static string CreateExchangeKey(
        string apiUrl,
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation)
    {
        var scope = expectation.Scope;
        return string.Join('|',
            apiUrl,
            HybridEdgeFullOfflineRegisterOpenPermitBackoffV2.CreateScopeKey(expectation),
            scope.NodeId,
            scope.CloudBridgeDeviceId.ToString("N"),
            scope.BridgeTokenId.ToString("N"),
            scope.ParentPrincipalLeaseId.ToString("N"),
            scope.SourceLifecycleLeaseId.ToString("N"),
            scope.RoleVersion,
            scope.DeviceSessionRevision,
            scope.RuntimePolicyRevision,
            scope.FullOfflineProfileId,
            scope.FullOfflineProfileTupleSha256);
    }

    /// <summary>
    /// Makes no cloud call. It reports the pool's negotiation flag together with the usable,
    /// unconsumed permits.
    /// </summary>
    public async Task<HybridEdgeFullOfflineRegisterOpenPermitReadResultV2> ReadCandidatesAsync(
        string apiUrl,
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        HybridEdgeBranchAuthorityStateV1 currentBranchState,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        var negotiated = await _pool.IsNegotiatedAsync(
            expectation,
            apiUrl,
            cancellationToken).ConfigureAwait(false);
        var candidates = await ReadUsableCandidatesAsync(
            expectation,
            currentBranchState,
            trustedNowUtc,
            cancellationToken).ConfigureAwait(false);
        return new HybridEdgeFullOfflineRegisterOpenPermitReadResultV2(negotiated, candidates);
    }

    private async Task<ImmutableArray<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2>>
        ReadUsableCandidatesAsync(
            HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
            HybridEdgeBranchAuthorityStateV1 currentBranchState,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken)
    {
        var candidates = await _pool.ReadCandidatesAsync(
            expectation,
            currentBranchState,
            trustedNowUtc,
            cancellationToken).ConfigureAwait(false);
        // Without an activation store, or with no candidates, the pool's result is returned as-is.
        if (_activationStore is null || candidates.IsDefaultOrEmpty)
            return candidates;
        var filtered = ImmutableArray.CreateBuilder<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2>(candidates.Length);
        foreach (var candidate in candidates)
        {
            // Each candidate is checked in turn by authority id and payload hash. Unconsumed
            // candidates keep their original order.
            if (!await _activationStore.IsAuthorityConsumedAsync(
                    candidate.AuthorityId,
                    candidate.PayloadSha256,
                    cancellationToken).ConfigureAwait(false))
            {
                filtered.Add(candidate);
            }
        }
        return filtered.ToImmutable();
    }

    /// <summary>
    /// Delegates straight to the pool, without the activation-store consumption filter applied by
    /// the candidate reads.
    /// </summary>
    public Task<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2?> FindByIdAsync(
        string apiUrl,
        HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
        HybridEdgeBranchAuthorityStateV1 currentBranchState,
        Guid permitId,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken) =>
        _pool.FindByIdAsync(
            expectation,
            currentBranchState,
            permitId,
            trustedNowUtc,
            cancellationToken);

    /// <summary>
    /// Returns null unless the branch state carries a non-empty authority id and a 64-character
    /// digest, and matches the scope's reserved epoch, business and bridge device with no branch
    /// id. PrepareAsync uses the default includeStateDigest of false, so its expectations carry no
    /// state digest.
    /// </summary>
    internal static HybridEdgeFullOfflineRegisterOpenPermitExpectationV2? CreateExpectation(
        FullOfflineRegisterOpenAuthorityScopeV1 scope,
        HybridEdgeBranchAuthorityStateV1 currentBranchState,
        bool includeStateDigest = false)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(currentBranchState);
        if (currentBranchState.AuthorityId is not { } authorityId ||
            authorityId == Guid.Empty ||
            currentBranchState.AuthorityDigestSha256 is not { Length: 64 } authorityDigest ||
            currentBranchState.AuthorityEpoch != scope.ReservedRegisterEpoch ||
            currentBranchState.BusinessId != scope.BusinessId ||
            currentBranchState.BranchId is not null ||
            currentBranchState.BridgeDeviceId != scope.CloudBridgeDeviceId)
        {
            return null;
        }
        return new HybridEdgeFullOfflineRegisterOpenPermitExpectationV2(
            scope,
            authorityId,
            currentBranchState.AuthorityEpoch,
            authorityDigest,
            includeStateDigest ? currentBranchState.StateDigestSha256 : null);
    }

}
