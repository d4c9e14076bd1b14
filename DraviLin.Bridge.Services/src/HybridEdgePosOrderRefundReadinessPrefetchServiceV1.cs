/*
 * Decides whether a point-of-sale node already holds what it needs to refund a specific order
 * version, and keeps closed-order evidence recent. A request is parsed strictly from UTF-8 JSON.
 * PrefetchAsync then takes a trusted clock reading, builds an acquisition authority from the
 * device lease, reads cached refund artifacts and asks the current-state resolver whether that
 * exact order id and version resolve. When they do not, the result carries a warmup intent naming
 * the bundle types to fetch, and QueueCurrentStatePairWarmupAfterResponse later starts detached
 * refreshes for them. KeepClosedOrderEvidenceRecentAsync follows the same authority path but
 * fetches artifacts again once the reversal-targets bundle is too old.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderRefundReadinessRequestV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion)
{
    /// <summary>
    /// Accepts only a JSON object holding exactly these two properties. The version must be an
    /// integer that fits in Int64, so a value such as 1.5 or 1e30 is rejected. Any failure leaves
    /// request null and returns false rather than throwing.
    /// </summary>
    internal static bool TryParseExact(
        byte[] utf8,
        out HybridEdgePosOrderRefundReadinessRequestV1? request)
    {
        request = null;
        try
        {
            using var document = JsonDocument.Parse(utf8);
            var root = document.RootElement;
            // The property count of two, combined with both lookups succeeding, rejects extra or
            // missing keys. A document that repeats one key twice also has two properties, but it
            // fails the lookup of the other key.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2 ||
                !root.TryGetProperty("orderStableSyncId", out var syncIdElement) ||
                syncIdElement.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("expectedOrderVersion", out var versionElement) ||
                versionElement.ValueKind != JsonValueKind.Number ||
                !versionElement.TryGetInt64(out var version) ||
                !TryCreate(syncIdElement.GetString(), version, out request))
            {
                request = null;
                return false;
            }
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as a parse failure, not as an exception.
            request = null;
            return false;
        }
    }

    /// <summary>
    /// Also used to re-check records that were built directly through the constructor, so every
    /// rule for a valid request lives here.
    /// </summary>
    internal static bool TryCreate(
        string? orderStableSyncId,
        long expectedOrderVersion,
        out HybridEdgePosOrderRefundReadinessRequestV1? request)
    {
        request = null;
        // The id must be in canonical lowercase "D" form. For example, an uppercase GUID parses,
        // but ToString("D") gives lowercase, so the ordinal round-trip comparison fails. Versions
        // must lie from 1 to long.MaxValue minus one.
        if (!Guid.TryParseExact(orderStableSyncId, "D", out var orderGuid) ||
            orderGuid == Guid.Empty ||
            !string.Equals(orderStableSyncId, orderGuid.ToString("D"), StringComparison.Ordinal) ||
            expectedOrderVersion <= 0 ||
            expectedOrderVersion == long.MaxValue)
        {
            return false;
        }
        request = new HybridEdgePosOrderRefundReadinessRequestV1(
            orderStableSyncId!,
            expectedOrderVersion);
        return true;
    }
}

/// <summary>
/// Reason is a fixed machine-readable code. WarmupIntent is set only on some not-ready outcomes.
/// </summary>
internal sealed record HybridEdgePosOrderRefundReadinessPrefetchResultV1(
    bool DataReady,
    string Reason,
    HybridEdgePosOrderRefundReadinessWarmupIntentV1? WarmupIntent = null)
{
    /// <summary>
    /// One shared instance is enough because a ready result never carries a warmup intent.
    /// </summary>
    internal static readonly HybridEdgePosOrderRefundReadinessPrefetchResultV1 Ready =
        new(true, "order_refund_readiness_ready");

    internal static HybridEdgePosOrderRefundReadinessPrefetchResultV1 NotReady(
        string reason,
        HybridEdgePosOrderRefundReadinessWarmupIntentV1? warmupIntent = null) =>
        new(false, reason, warmupIntent);
}

internal sealed record HybridEdgePosOrderRefundReadinessWarmupIntentV1(
    HybridEdgeBundleAcquisitionRequest Request,
    ImmutableArray<string> BundleTypes);

internal sealed class HybridEdgePosOrderRefundReadinessPrefetchServiceV1
{
    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly IHybridEdgePosOrderRefundArtifactAcquisitionServiceV2
        _artifactAcquisition;
    private readonly ILocalNodeEdgeBundleAcquisition _bundleAcquisition;
    private readonly HybridEdgeCurrentOrderRefundStateResolverV2
        _currentStateResolver;

    /// <summary>
    /// These are the only bundles refreshed when cached artifacts exist but the exact current state
    /// still fails to resolve.
    /// </summary>
    internal static readonly ImmutableArray<string>
        CurrentStatePairWarmupBundleTypes = ImmutableArray.Create(
            "pos-floor-v2",
            "pos-payment-reversal-targets-v2");
    /// <summary>
    /// Reversal-target evidence younger than this is treated as recent enough to skip a fresh
    /// acquisition.
    /// </summary>
    internal static readonly TimeSpan ClosedOrderEvidenceRefreshAge =
        TimeSpan.FromMinutes(10);

    public HybridEdgePosOrderRefundReadinessPrefetchServiceV1(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        IHybridEdgePosOrderRefundArtifactAcquisitionServiceV2 artifactAcquisition,
        ILocalNodeEdgeBundleAcquisition bundleAcquisition,
        HybridEdgeCurrentOrderRefundStateResolverV2 currentStateResolver)
    {
        _configurationService = configurationService ??
            throw new ArgumentNullException(nameof(configurationService));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _artifactAcquisition = artifactAcquisition ??
            throw new ArgumentNullException(nameof(artifactAcquisition));
        _bundleAcquisition = bundleAcquisition ??
            throw new ArgumentNullException(nameof(bundleAcquisition));
        _currentStateResolver = currentStateResolver ??
            throw new ArgumentNullException(nameof(currentStateResolver));
    }

    internal async Task<HybridEdgePosOrderRefundReadinessPrefetchResultV1> PrefetchAsync(
        HybridEdgePosOrderRefundReadinessRequestV1 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Re-validates the request because the record can be built without going through
        // TryCreate.
        if (!HybridEdgePosOrderRefundReadinessRequestV1.TryCreate(
                request.OrderStableSyncId,
                request.ExpectedOrderVersion,
                out _))
            return HybridEdgePosOrderRefundReadinessPrefetchResultV1.NotReady(
                "order_refund_readiness_request_invalid");
        DateTimeOffset trustedNow;
        try
        {
            trustedNow = await _clock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return HybridEdgePosOrderRefundReadinessPrefetchResultV1.NotReady(
                "order_refund_readiness_clock_unavailable");
        }
        var factory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
        // A lease with a managed-LAN session binding uses the managed-LAN factory path. A null
        // lease goes to the plain Create path.
        var authority = authenticatedLease?.ManagedLanSessionBinding is not null
            ? factory.CreateManagedLan(
                authenticatedLease,
                null,
                trustedNow)
            : factory.Create(
                authenticatedLease,
                null,
                trustedNow);
        // Without a created authority binding there is no node, user or scope to read artifacts
        // for.
        if (!authority.IsCreated || authority.Binding is null)
            return HybridEdgePosOrderRefundReadinessPrefetchResultV1.NotReady(
                "order_refund_readiness_principal_unavailable");
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.refunded",
            1,
            "pos-order-refund-kernel-v1");
        var binding = authority.Binding;
        var artifactRequest = binding.AcquisitionRequest.WithTrustedRequestUtc(trustedNow);
        var cached = await _artifactAcquisition.AcquireCachedAsync(
            artifactRequest,
            binding.NodeId,
            binding.UserId,
            descriptor,
            cancellationToken).ConfigureAwait(false);
        // Ready is returned only when the cached artifacts resolve to exactly the requested order
        // id and version.
        if (await ResolvesExactCurrentStateAsync(
                    binding,
                    request,
                    cached,
                    cancellationToken)
                .ConfigureAwait(false))
            return HybridEdgePosOrderRefundReadinessPrefetchResultV1.Ready;
        // If artifacts are cached, only the current-state pair is warmed. Otherwise the full
        // required bundle set is warmed. Both intents reuse the time-stamped artifact request.
        return HybridEdgePosOrderRefundReadinessPrefetchResultV1.NotReady(
            cached.IsAvailable
                ? "order_refund_readiness_current_state_unavailable"
                : "order_refund_readiness_artifacts_unavailable",
            new HybridEdgePosOrderRefundReadinessWarmupIntentV1(
                artifactRequest,
                cached.IsAvailable
                    ? CurrentStatePairWarmupBundleTypes
                    : HybridEdgePosOrderRefundArtifactAcquisitionServiceV2.RequiredBundleTypes));
    }

    /// <summary>
    /// Returns true when usable evidence is present, either from the cache or after a fresh
    /// acquisition. Clock or authority failures return false, while cancellation still throws.
    /// </summary>
    internal async Task<bool> KeepClosedOrderEvidenceRecentAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        DateTimeOffset trustedNow;
        try
        {
            trustedNow = await _clock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
        var factory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
        var authorityResult = lease.ManagedLanSessionBinding is not null
            ? factory.CreateManagedLan(lease, null, trustedNow)
            : factory.Create(lease, null, trustedNow);
        if (!authorityResult.IsCreated || authorityResult.Binding is not { } authority)
            return false;
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.refunded",
            1,
            "pos-order-refund-kernel-v1");
        var request = authority.AcquisitionRequest.WithTrustedRequestUtc(trustedNow);
        var cached = await _artifactAcquisition.AcquireCachedAsync(
            request,
            authority.NodeId,
            authority.UserId,
            descriptor,
            cancellationToken).ConfigureAwait(false);
        // Only the reversal-targets bundle decides freshness. Other cached bundles are not checked
        // here.
        var selectorArtifact = cached.IsAvailable
            ? cached.RuntimeArtifacts.FirstOrDefault(
                artifact => string.Equals(
                    artifact.Pin.BundleType,
                    "pos-payment-reversal-targets-v2",
                    StringComparison.Ordinal))
            : null;
        // For example, with a capture at 09:52 and a trusted time of 10:00, the age is 8 minutes,
        // which is under 10, so no fetch is made. A capture at 09:49 gives 11 minutes and falls
        // through to AcquireAsync.
        if (selectorArtifact is not null &&
            trustedNow - selectorArtifact.CapturedAtUtc < ClosedOrderEvidenceRefreshAge)
            return true;
        var refreshed = await _artifactAcquisition.AcquireAsync(
            request,
            authority.NodeId,
            authority.UserId,
            descriptor,
            cancellationToken).ConfigureAwait(false);
        return refreshed.IsAvailable;
    }

    /// <summary>
    /// Listed data and format exceptions mean the state cannot be resolved and yield false.
    /// Cancellation and any other exception propagate.
    /// </summary>
    private async Task<bool> ResolvesExactCurrentStateAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosOrderRefundReadinessRequestV1 request,
        HybridEdgePosOrderRefundArtifactAcquisitionResultV2 artifacts,
        CancellationToken cancellationToken)
    {
        if (!artifacts.IsAvailable)
            return false;
        try
        {
            var current = await _currentStateResolver.ResolveAsync(
                    binding.BusinessId,
                    binding.NodeId,
                    binding.UserScopeSha256,
                    binding.RoleVersion,
                    request.OrderStableSyncId,
                    request.ExpectedOrderVersion,
                    artifacts.RuntimeArtifacts,
                    cancellationToken)
                .ConfigureAwait(false);
            // The snapshot's id and version are compared again against the request, so a resolver
            // answer for a different version still counts as not ready.
            return string.Equals(
                       current.Snapshot.OrderStableSyncId,
                       request.OrderStableSyncId,
                       StringComparison.Ordinal) &&
                   current.Snapshot.OrderVersion == request.ExpectedOrderVersion;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidDataException or InvalidOperationException or
                OverflowException or JsonException or KeyNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs after the response is sent. Only an intent whose bundle list equals one of the two
    /// known lists, in the same order, is acted on, and any other list is ignored.
    /// </summary>
    internal void QueueCurrentStatePairWarmupAfterResponse(
        HybridEdgePosOrderRefundReadinessWarmupIntentV1? warmupIntent)
    {
        if (warmupIntent is null ||
            warmupIntent.BundleTypes.IsDefaultOrEmpty ||
            !(warmupIntent.BundleTypes.SequenceEqual(
                  CurrentStatePairWarmupBundleTypes,
                  StringComparer.Ordinal) ||
              warmupIntent.BundleTypes.SequenceEqual(
                  HybridEdgePosOrderRefundArtifactAcquisitionServiceV2.RequiredBundleTypes,
                  StringComparer.Ordinal)))
            return;
        foreach (var bundleType in warmupIntent.BundleTypes)
        {
            // Bundle types the request cannot serve are skipped individually rather than aborting
            // the remaining warmups.
            if (!warmupIntent.Request.IsValidForBundleType(bundleType))
                continue;
            // The task is discarded on purpose, so the caller never waits for or observes these
            // refreshes.
            _ = WarmCurrentStateBundleDetachedAsync(
                bundleType,
                warmupIntent.Request);
        }
    }

    /// <summary>
    /// Uses CancellationToken.None so the refresh is not tied to the finished request, passes a
    /// no-op progress callback, and swallows every exception because nothing awaits the task.
    /// </summary>
    private async Task WarmCurrentStateBundleDetachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
    {
        try
        {
            await _bundleAcquisition.RefreshDetachedAsync(
                    bundleType,
                    request,
                    static _ => { },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }
}
