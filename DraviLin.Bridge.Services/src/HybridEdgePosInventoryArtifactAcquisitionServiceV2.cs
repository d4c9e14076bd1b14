/*
 * Fetches two bundles for an inventory stock-mutation command, bootstrap first and inventory
 * authority second, either from the source or from cache only, and returns a pin for each bundle.
 * Every step that fails returns an unavailable result with a reason. Only cancellation and
 * exception types outside the caught set escape. A principal lease rotated by one response is used
 * for the next fetch and handed back in the result. Each extracted payload and the copied
 * inventory response body are zeroed after use. An inventory authority whose items carry replay
 * evidence is passed to an optional observer.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Acquires the inventory authority artifact selected by a typed command descriptor.
/// </summary>
internal sealed partial class HybridEdgePosInventoryArtifactAcquisitionServiceV2(
    ILocalNodeEdgeBundleAcquisition acquisition,
    HybridEdgePosInventoryVerifiedAuthorityObserverV2? authorityObserver = null,
    TimeProvider? timeProvider = null,
    ILogger<HybridEdgePosInventoryArtifactAcquisitionServiceV2>? logger = null) :
    IHybridEdgePosInventoryArtifactAcquisitionServiceV2
{
    /// <summary>
    /// The order matters: the descriptor must list exactly these types in this order, and the loop
    /// fetches and pins them in this order.
    /// </summary>
    private static readonly ImmutableArray<string> RequiredBundleTypes =
        ["pos-bootstrap-v1", "pos-inventory-authority-v1"];
    /// <summary>
    /// A missing acquisition source fails at construction rather than on the first call.
    /// </summary>
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition = acquisition
        ?? throw new ArgumentNullException(nameof(acquisition));
    private readonly HybridEdgePosInventoryVerifiedAuthorityObserverV2? _authorityObserver = authorityObserver;
    /// <summary>
    /// Used only to stamp the observation context with the current UTC time.
    /// </summary>
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// Allows fetching beyond the cache and applies no expected inventory hash.
    /// </summary>
    public Task<HybridEdgePosInventoryArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken) =>
        AcquireCoreAsync(
            request,
            nodeId,
            currentUserId,
            descriptor,
            cacheOnly: false,
            cancellationToken,
            expectedInventoryPayloadSha256: null);

    /// <summary>
    /// Reads only cached bundles; when an expected hash is given, the inventory payload must match
    /// it exactly or the call reports the artifact unavailable.
    /// </summary>
    public Task<HybridEdgePosInventoryArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken,
        string? expectedInventoryPayloadSha256 = null) =>
        AcquireCoreAsync(
            request,
            nodeId,
            currentUserId,
            descriptor,
            cacheOnly: true,
            cancellationToken,
            expectedInventoryPayloadSha256);

    /// <summary>
    /// Acquires the bootstrap and inventory-authority bundles in descriptor order, each under the
    /// latest rotated principal lease, and pins them to this node and device. A verified authority
    /// carrying replay evidence is handed to the observer so matching local stock operations turn
    /// final.
    /// </summary>
    private async Task<HybridEdgePosInventoryArtifactAcquisitionResultV2> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool cacheOnly,
        CancellationToken cancellationToken,
        string? expectedInventoryPayloadSha256)
    {
        // Bad input yields InvalidRequestReason instead of throwing. Both identifiers must be 1 to
        // 128 characters, with no surrounding whitespace and no control characters. The request
        // must not carry a branch, because the pins and the authority check both use a null
        // branch.
        if (request is null || descriptor is null ||
            !IsSupportedDescriptor(descriptor) ||
            !IsCanonical(nodeId, 128) ||
            !IsCanonical(currentUserId, 128) ||
            request.BranchId is not null ||
            descriptor.RequiredBundleTypes.Any(type => !request.IsValidForBundleType(type)))
        {
            return Unavailable(HybridEdgePosInventoryArtifactAcquisitionResultV2.InvalidRequestReason);
        }

        // Capacity equals the bundle count, so MoveToImmutable only succeeds once both pins have
        // been added; a shorter builder would throw there.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(RequiredBundleTypes.Length);
        var effectiveRequest = request;
        // Holds the latest rotation seen across both responses; it stays null when neither
        // response rotates.
        HybridEdgePrincipalLeaseRotation? rotation = null;
        try
        {
            foreach (var bundleType in RequiredBundleTypes)
            {
                var acquired = cacheOnly
                    ? await _acquisition.AcquireCachedAsync(bundleType, effectiveRequest, cancellationToken)
                        .ConfigureAwait(false)
                    : await _acquisition.AcquireAsync(bundleType, effectiveRequest, cancellationToken)
                        .ConfigureAwait(false);
                // An unavailable bundle ends the call at once, and any pin already built is
                // dropped.
                if (!acquired.IsAvailable)
                {
                    return Unavailable(HybridEdgePosInventoryArtifactAcquisitionResultV2.ArtifactUnavailableReason);
                }

                // Starting from an empty array lets the finally block zero safely even when
                // extraction throws before assigning the payload.
                var payload = Array.Empty<byte>();
                try
                {
                    // Failed extraction, or a response without a generation id or freshness, is
                    // treated as an integrity failure rather than as unavailability.
                    if (!HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                            acquired,
                            effectiveRequest,
                            bundleType,
                            out var envelope,
                            out payload)
                        || envelope is null
                        || acquired.GenerationId is not { } generationId
                        || acquired.Freshness is not { } freshness)
                    {
                        return Unavailable(HybridEdgePosInventoryArtifactAcquisitionResultV2.ArtifactIntegrityInvalidReason);
                    }

                    if (bundleType == "pos-inventory-authority-v1")
                    {
                        // A pinned replay accepts only the exact inventory payload it was decided on.
                        if (expectedInventoryPayloadSha256 is not null &&
                            !string.Equals(envelope.PayloadSha256, expectedInventoryPayloadSha256, StringComparison.Ordinal))
                        {
                            // A hash mismatch is reported as unavailable, not as corrupt, since
                            // the payload itself may be valid.
                            return Unavailable(HybridEdgePosInventoryArtifactAcquisitionResultV2.ArtifactUnavailableReason);
                        }

                        // The authority is parsed before the response body is copied, so a parse
                        // failure leaves no copy to wipe. The using block zeroes that copy once
                        // the observer has run.
                        using var candidate = new InventoryAuthorityCandidate(
                            ParseExactInventoryAuthority(payload, effectiveRequest, nodeId, currentUserId),
                            acquired.CopyCanonicalResponseBodyUtf8(),
                            generationId,
                            acquired.ETag,
                            freshness);
                        // The observer runs only when at least one item has non-empty replay
                        // evidence and an observer was supplied.
                        if (candidate.HasReplayEvidence && _authorityObserver is not null)
                        {
                            // The checked cast throws OverflowException for a business id above
                            // int.MaxValue; the catch below turns this into an integrity failure.
                            var outcome = await _authorityObserver.ObserveAsync(
                                candidate.Authority,
                                candidate.CanonicalResponseBodyUtf8,
                                new HybridEdgePosInventoryAuthorityObservationContextV2(
                                    checked((int)effectiveRequest.BusinessId),
                                    effectiveRequest.BranchId,
                                    nodeId,
                                    effectiveRequest.LocalDeviceId,
                                    currentUserId,
                                    effectiveRequest.UserScopeSha256,
                                    effectiveRequest.RoleVersion,
                                    candidate.GenerationId!,
                                    candidate.ETag!,
                                    candidate.Freshness,
                                    _timeProvider.GetUtcNow()),
                                cancellationToken).ConfigureAwait(false);
                            // The outcome is only logged and does not change the returned result.
                            logger?.LogDebug(
                                "Hybrid Edge inventory authority observed. Outcome={Outcome}",
                                outcome);
                        }
                    }

                    // Each pin binds the bundle to business, a null branch, user scope, role
                    // version, node, device, generation, snapshot version and payload hash. The
                    // pin is built from the request as it stood before this response's rotation,
                    // which changes only the lease.
                    pins.Add(new HybridEdgeCommandDispatchBundlePinV2(
                        bundleType,
                        checked((int)effectiveRequest.BusinessId),
                        null,
                        effectiveRequest.UserScopeSha256,
                        effectiveRequest.RoleVersion,
                        nodeId,
                        effectiveRequest.LocalDeviceId,
                        generationId,
                        envelope.Manifest.SnapshotVersion,
                        envelope.PayloadSha256));
                }
                finally
                {
                    // Runs on success, early return or exception, so no plaintext payload outlives
                    // its iteration.
                    CryptographicOperations.ZeroMemory(payload);
                }

                // A rotated lease from one bundle applies to the next fetch and is handed back.
                if (acquired.PrincipalLeaseRotation is { } rotated)
                {
                    // For example, if the bootstrap response rotates the lease, the inventory
                    // fetch uses the new token. If the inventory response rotates it again, that
                    // later rotation is the one returned.
                    rotation = rotated;
                    effectiveRequest = effectiveRequest.WithPrincipalLease(rotated.Token);
                }
            }

            // Reached only after both bundles are pinned.
            return new HybridEdgePosInventoryArtifactAcquisitionResultV2(
                true,
                HybridEdgePosInventoryArtifactAcquisitionResultV2.AvailableReason,
                pins.MoveToImmutable(),
                rotation);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is never reported as an integrity failure.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or OverflowException
            or System.Text.Json.JsonException)
        {
            // Logs only the exception type name, keeping the message and payload details out of
            // the logs.
            logger?.LogWarning(
                "Hybrid Edge inventory artifacts failed closed. FailureType={FailureType}",
                exception.GetType().Name);
            return Unavailable(HybridEdgePosInventoryArtifactAcquisitionResultV2.ArtifactIntegrityInvalidReason);
        }
    }

    /// <summary>
    /// Checks the payload against the request's business, device, user scope and role version, plus
    /// the node, user and a null branch. It then requires every item version to be positive and
    /// every replay evidence length to be at most 128, throwing InvalidDataException otherwise.
    /// </summary>
    private static PosInventoryAuthorityPayloadV1 ParseExactInventoryAuthority(
        ReadOnlyMemory<byte> payload,
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId)
    {
        var parsed = HybridEdgeInventoryAuthorityCache.ParseAndValidate(
            payload,
            checked((int)request.BusinessId),
            expectedBranchId: null,
            nodeId,
            request.LocalDeviceId,
            currentUserId,
            request.UserScopeSha256,
            request.RoleVersion);
        if (parsed.Items.Any(item => item.ItemVersion <= 0 || item.ReplayEvidence.Length > 128))
            throw new InvalidDataException("The inventory authority item is invalid.");
        return parsed;
    }

    /// <summary>
    /// The final reference check accepts only the very descriptor instance held by the registry, so
    /// a copy with equal values is rejected.
    /// </summary>
    private static bool IsSupportedDescriptor(HybridEdgePosCommandDescriptorV2 descriptor) =>
        descriptor.CommandType == "inventory.stock-mutation" &&
        descriptor.CommandContractVersion == 1 &&
        descriptor.EngineVersion == "pos-inventory-stock-mutation-kernel-v1" &&
        descriptor.RequiredBundleTypes.SequenceEqual(RequiredBundleTypes, StringComparer.Ordinal) &&
        ReferenceEquals(HybridEdgePosCommandRegistryV2.Require(
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            descriptor.EngineVersion), descriptor);

    /// <summary>
    /// For example, "node-1" passes, while " node-1" fails the trim comparison and an empty or null
    /// value fails the length pattern.
    /// </summary>
    private static bool IsCanonical(string? value, int maximum) =>
        value is { Length: > 0 } text && text.Length <= maximum &&
        string.Equals(text, text.Trim(), StringComparison.Ordinal) &&
        text.All(character => !char.IsControl(character));

    private static HybridEdgePosInventoryArtifactAcquisitionResultV2 Unavailable(string reason) =>
        HybridEdgePosInventoryArtifactAcquisitionResultV2.Unavailable(reason);

    /// <summary>
    /// Owns the copied response body so that it can be zeroed on dispose.
    /// </summary>
    private sealed class InventoryAuthorityCandidate : IDisposable
    {
        private byte[] _canonicalResponseBodyUtf8;

        public InventoryAuthorityCandidate(
            PosInventoryAuthorityPayloadV1 authority,
            byte[] canonicalResponseBodyUtf8,
            string? generationId,
            string? eTag,
            HybridEdgeBundleFreshness freshness)
        {
            _canonicalResponseBodyUtf8 = canonicalResponseBodyUtf8;
            Authority = authority;
            GenerationId = generationId;
            ETag = eTag;
            Freshness = freshness;
        }

        internal PosInventoryAuthorityPayloadV1 Authority { get; }
        internal ReadOnlyMemory<byte> CanonicalResponseBodyUtf8 => _canonicalResponseBodyUtf8;
        internal string? GenerationId { get; }
        internal string? ETag { get; }
        internal HybridEdgeBundleFreshness Freshness { get; }
        /// <summary>
        /// True when at least one item has replay evidence that is neither default nor empty.
        /// </summary>
        internal bool HasReplayEvidence => Authority.Items.Any(item => !item.ReplayEvidence.IsDefaultOrEmpty);

        /// <summary>
        /// Zeroes the body in place; the ReadOnlyMemory handed out shares this array, so it must
        /// not be used after disposal.
        /// </summary>
        public void Dispose() => CryptographicOperations.ZeroMemory(_canonicalResponseBodyUtf8);
    }
}
