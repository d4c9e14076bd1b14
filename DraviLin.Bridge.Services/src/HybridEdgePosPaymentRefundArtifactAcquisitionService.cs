/*
 * Gathers the bundle pins a payment refund or reversal must carry and, from the reversal-targets
 * payload, the window in which those targets may be served. The three fetched bundles are read one
 * after another, each checked, pinned and its payload zeroed; the caller's cash shift snapshot pin
 * is appended last, so the pin order matches the acquired list. A rotated principal lease returned
 * by one fetch is used for the next one. WarmDetachedAsync walks the same three bundles through
 * the full acquisition path and discards the results. Both methods first pass IsValidRequest.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosPaymentRefundArtifactAcquisitionService
    : IHybridEdgePosPaymentRefundArtifactAcquisitionService
{
    /// <summary>
    /// The pinned bundles in command order. The cash shift snapshot is not fetched here: it is the
    /// exact snapshot the lease already holds. The register fence is pinned from the lease.
    /// </summary>
    internal static readonly ImmutableArray<string> AcquiredBundleTypes = ImmutableArray.Create(
        "pos-bootstrap-v1",
        "pos-payment-policy-v1",
        "pos-payment-reversal-targets-v2",
        "pos-cash-shift-lifecycle-snapshot-v1");

    /// <summary>
    /// The range drops the last entry, so three bundles are fetched and the cash shift snapshot is
    /// never fetched.
    /// </summary>
    private static readonly ImmutableArray<string> FetchedBundleTypes = AcquiredBundleTypes[..^1];

    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosPaymentRefundArtifactAcquisitionService(ILocalNodeEdgeBundleAcquisition acquisition)
    {
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
    }

    /// <summary>
    /// All-or-nothing and cache-only: the payment policy comes from the node's own signed copy, the
    /// other bundles from the cache, and a rotated principal lease is carried into the next fetch.
    /// </summary>
    public async Task<HybridEdgePosPaymentRefundArtifactAcquisitionResult> AcquireCachedWithExactCashShiftSnapshotAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeExactCashShiftSnapshotArtifactV2 cashShiftSnapshot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(cashShiftSnapshot);
        cancellationToken.ThrowIfCancellationRequested();
        // The snapshot pin must be the lifecycle snapshot type and match the request's business,
        // node and user scope; otherwise the call fails before any fetch.
        if (!IsValidRequest(request, nodeId, currentUserId, descriptor)
            || !string.Equals(cashShiftSnapshot.Pin.BundleType, AcquiredBundleTypes[^1], StringComparison.Ordinal)
            || cashShiftSnapshot.Pin.BusinessId != request.BusinessId
            || !string.Equals(cashShiftSnapshot.Pin.NodeId, nodeId, StringComparison.Ordinal)
            || !string.Equals(cashShiftSnapshot.Pin.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal))
        {
            return HybridEdgePosPaymentRefundArtifactAcquisitionResult.Unavailable;
        }

        // Capacity equals the full acquired count (four) because MoveToImmutable throws unless the
        // count equals the capacity: three fetched pins plus the snapshot pin.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(AcquiredBundleTypes.Length);
        var effectiveRequest = request;
        HybridEdgePrincipalLeaseRotation? latestRotation = null;
        // Stays default only on paths that return Unavailable; a successful result always has both
        // values from the reversal-targets payload.
        DateTimeOffset capturedAtUtc = default;
        DateTimeOffset expiresAtUtc = default;
        foreach (var bundleType in FetchedBundleTypes)
        {
            HybridEdgeBundleAcquisitionResult result;
            try
            {
                // The payment policy is always read from the node's own copy, even though the
                // other bundles come from the cache. Each read uses the request with the latest
                // rotated lease.
                result = bundleType == "pos-payment-policy-v1"
                    ? await _acquisition.ReadLocalPaymentPolicyAsync(effectiveRequest, cancellationToken).ConfigureAwait(false)
                    : await _acquisition.AcquireCachedAsync(bundleType, effectiveRequest, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Any cancellation propagates, whether or not it came from this token.
                throw;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException
                and not StackOverflowException and not AccessViolationException)
            {
                // Other fetch failures, except fatal runtime ones, end the whole call as
                // Unavailable, with no partial pins.
                return HybridEdgePosPaymentRefundArtifactAcquisitionResult.Unavailable;
            }

            // A usable bundle needs availability, a canonical payload matching the request, an
            // envelope and a generation id.
            if (!result.IsAvailable
                || !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                    result, effectiveRequest, bundleType, out var envelope, out var payload)
                || envelope is null
                || result.GenerationId is not { } generationId)
            {
                return HybridEdgePosPaymentRefundArtifactAcquisitionResult.Unavailable;
            }

            try
            {
                if (bundleType == "pos-payment-reversal-targets-v2")
                {
                    // Only the reversal targets are parsed, and they are checked against business,
                    // user scope, role version and the manifest's issue time. IsValidRequest
                    // already limits the business id to int range, so the checked cast does not
                    // overflow here.
                    var targets = PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
                        payload,
                        checked((int)request.BusinessId),
                        request.UserScopeSha256,
                        request.RoleVersion,
                        envelope.Manifest.IssuedAtUtc);
                    capturedAtUtc = targets.CapturedAtUtc;
                    expiresAtUtc = targets.ExpiresAtUtc;
                }

                pins.Add(new HybridEdgeCommandDispatchBundlePinV2(
                    bundleType: bundleType,
                    businessId: checked((int)request.BusinessId),
                    branchId: null,
                    userScopeSha256: request.UserScopeSha256,
                    roleVersion: request.RoleVersion,
                    nodeId: nodeId,
                    deviceId: request.LocalDeviceId,
                    generationId: generationId,
                    snapshotVersion: envelope.Manifest.SnapshotVersion,
                    payloadSha256: envelope.PayloadSha256));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException
                or InvalidOperationException or FormatException or OverflowException
                or System.Text.Json.JsonException)
            {
                // A parse or validation failure of any fetched bundle fails the whole result.
                return HybridEdgePosPaymentRefundArtifactAcquisitionResult.Unavailable;
            }
            finally
            {
                // Runs on success and on every failure path after extraction, so no payload bytes
                // stay in memory.
                CryptographicOperations.ZeroMemory(payload);
            }

            // Applied only after the bundle is pinned. For example, if the policy read rotates the
            // lease, the reversal-targets fetch uses the new token and the result reports that
            // rotation unless a later fetch rotates again.
            if (result.PrincipalLeaseRotation is { } rotation)
            {
                latestRotation = rotation;
                effectiveRequest = effectiveRequest.WithPrincipalLease(rotation.Token);
            }
        }

        // Appended last, so the pin order matches the acquired list.
        pins.Add(cashShiftSnapshot.Pin);
        return new HybridEdgePosPaymentRefundArtifactAcquisitionResult(
            true,
            pins.MoveToImmutable(),
            capturedAtUtc,
            expiresAtUtc,
            latestRotation);
    }

    /// <summary>
    /// Refreshes the fetched bundles through the full acquisition path after a response was sent.
    /// The command payload is not needed to warm them. Failures are swallowed: a warm-up never
    /// reaches the caller.
    /// </summary>
    public async Task WarmDetachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        ReadOnlyMemory<byte> canonicalPayload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(descriptor);
        // An invalid request is dropped silently, since a warm-up has no result to report.
        if (!IsValidRequest(request, nodeId, currentUserId, descriptor))
        {
            return;
        }

        var effectiveRequest = request;
        foreach (var bundleType in FetchedBundleTypes)
        {
            try
            {
                // Availability is not checked; only a rotated lease is carried forward to the next
                // bundle.
                var result = await _acquisition.AcquireAsync(bundleType, effectiveRequest, cancellationToken)
                    .ConfigureAwait(false);
                if (result.PrincipalLeaseRotation is { } rotation)
                {
                    effectiveRequest = effectiveRequest.WithPrincipalLease(rotation.Token);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Stops only when the caller's token asked for it; any other cancellation falls to
                // the next catch, which also stops.
                return;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException
                and not StackOverflowException and not AccessViolationException)
            {
                // The first failure ends the warm-up, so the remaining bundles are left
                // unrefreshed.
                return;
            }
        }
    }

    /// <summary>
    /// The descriptor must be the registry's own refund or reversal descriptor, and the request
    /// must be scoped to the same user the caller names.
    /// </summary>
    private static bool IsValidRequest(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // The descriptor's leading required bundles must equal the acquired list in order. It must
        // also be the registry's own instance, so an equal copy fails. The node id must be
        // non-blank and at most 128 characters, the business id must fit a positive int, and the
        // user scope must be the hash computed from the caller's user id. The request must also be
        // valid for all three fetched bundle types.
        return descriptor.CommandType is "payment.refunded" or "payment.reversed"
            && descriptor.OfflineAdmissionEnabled
            && descriptor.RequiredBundleTypes.Take(AcquiredBundleTypes.Length)
                .SequenceEqual(AcquiredBundleTypes, StringComparer.Ordinal)
            && ReferenceEquals(
                HybridEdgePosCommandRegistryV2.Require(
                    descriptor.CommandType, descriptor.CommandContractVersion, descriptor.EngineVersion),
                descriptor)
            && !string.IsNullOrWhiteSpace(nodeId)
            && nodeId.Length <= 128
            && request.BusinessId is >= 1 and <= int.MaxValue
            && Guid.TryParseExact(currentUserId, "D", out var userId)
            && userId != Guid.Empty
            && string.Equals(request.UserScopeSha256, EdgeUserScopeV1.ComputeSha256(userId), StringComparison.Ordinal)
            && FetchedBundleTypes.All(request.IsValidForBundleType);
    }
}
