/*
 * Two providers fetch one named edge bundle each ("pos-payment-open-orders-v1" or
 * "pos-payment-policy-v1") through the injected acquisition service. Each checks the bundle's
 * envelope against the request, then parses and validates the payload for the request's business,
 * user scope and role version. Acquisition, integrity and the caught payload failures each map to
 * one fixed reason string on an unavailable result. Cancellation and a null request still throw.
 * The result records override ToString so that logs show only availability, reason, source and
 * freshness.
 */
using DraviLin.Edge.Contracts.Bundles;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A successful result carries the parsed payload and its provenance. An unavailable one has every
/// field except IsAvailable and Reason set to null.
/// </summary>
internal sealed record HybridEdgePosPaymentOpenOrdersSnapshotResult(
    bool IsAvailable,
    string Reason,
    PosPaymentOpenOrdersPayloadV1? OpenOrders,
    HybridEdgeBundleAcquisitionSource? Source,
    HybridEdgeBundleFreshness? Freshness,
    string? ETag,
    string? SnapshotVersion,
    string? GenerationId,
    string? PayloadSha256,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    internal const string AvailableReason = "edge_pos_payment_open_orders_available";
    internal const string AcquisitionUnavailableReason = "edge_pos_payment_open_orders_acquisition_unavailable";
    internal const string IntegrityInvalidReason = "edge_pos_payment_open_orders_integrity_invalid";
    internal const string PayloadInvalidReason = "edge_pos_payment_open_orders_payload_invalid";

    internal static HybridEdgePosPaymentOpenOrdersSnapshotResult Unavailable(string reason)
    {
        // Any other string throws, including AvailableReason, so an unavailable result cannot
        // claim availability or carry an unknown reason.
        if (reason is not (AcquisitionUnavailableReason or IntegrityInvalidReason or PayloadInvalidReason))
            throw new ArgumentOutOfRangeException(nameof(reason));
        return new(false, reason, null, null, null, null, null, null, null, null);
    }

    /// <summary>
    /// A record's generated ToString would print every property. This override masks the tag,
    /// generation, hash, payload and lease rotation, and leaves SnapshotVersion out entirely.
    /// </summary>
    public override string ToString() => $"{nameof(HybridEdgePosPaymentOpenOrdersSnapshotResult)} {{ " +
        $"{nameof(IsAvailable)} = {IsAvailable}, {nameof(Reason)} = {Reason}, " +
        $"{nameof(Source)} = {Source}, {nameof(Freshness)} = {Freshness}, " +
        $"{nameof(ETag)} = [PROTECTED], {nameof(GenerationId)} = [PROTECTED], " +
        $"{nameof(PayloadSha256)} = [PROTECTED], {nameof(OpenOrders)} = [PROTECTED], " +
        $"{nameof(PrincipalLeaseRotation)} = [REDACTED] }}";
}

internal sealed class HybridEdgePosPaymentOpenOrdersSnapshotProvider(
    ILocalNodeEdgeBundleAcquisition acquisition)
{
    /// <summary>
    /// The primary-constructor parameter is null-checked here, so construction fails at once rather
    /// than on the first acquisition.
    /// </summary>
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition = acquisition
        ?? throw new ArgumentNullException(nameof(acquisition));

    internal async Task<HybridEdgePosPaymentOpenOrdersSnapshotResult> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The token is checked before and after the await, so a cancellation that arrives during
        // acquisition throws instead of returning a result.
        cancellationToken.ThrowIfCancellationRequested();
        var result = await _acquisition.AcquireAsync("pos-payment-open-orders-v1", request, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // When acquisition fails, the envelope is never inspected.
        if (!result.IsAvailable)
            return HybridEdgePosPaymentOpenOrdersSnapshotResult.Unavailable(
                HybridEdgePosPaymentOpenOrdersSnapshotResult.AcquisitionUnavailableReason);

        // The envelope must match both the request and this exact bundle name. On failure there
        // are no payload bytes to parse, and the integrity reason is returned.
        if (!HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
            result,
            request,
            "pos-payment-open-orders-v1",
            out var envelope,
            out var payloadBytes))
            return HybridEdgePosPaymentOpenOrdersSnapshotResult.Unavailable(
                HybridEdgePosPaymentOpenOrdersSnapshotResult.IntegrityInvalidReason);

        try
        {
            // The checked cast throws OverflowException for a BusinessId outside int range, such
            // as 3,000,000,000. The catch below turns that into the payload-invalid reason.
            var payload = PosPaymentOpenOrdersPayloadV1Validator.ParseAndValidate(
                payloadBytes,
                checked((int)request.BusinessId),
                request.UserScopeSha256,
                request.RoleVersion);
            // SnapshotVersion and PayloadSha256 come from the verified envelope. Source,
            // freshness, ETag, generation and lease rotation come from the acquisition result.
            return new HybridEdgePosPaymentOpenOrdersSnapshotResult(
                true,
                HybridEdgePosPaymentOpenOrdersSnapshotResult.AvailableReason,
                payload,
                result.Source,
                result.Freshness,
                result.ETag,
                envelope.Manifest.SnapshotVersion,
                result.GenerationId,
                envelope.PayloadSha256,
                result.PrincipalLeaseRotation);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or NotSupportedException or OverflowException)
        {
            // Only these five exception types become a payload-invalid result. Any other exception
            // propagates to the caller.
            return HybridEdgePosPaymentOpenOrdersSnapshotResult.Unavailable(
                HybridEdgePosPaymentOpenOrdersSnapshotResult.PayloadInvalidReason);
        }
        finally
        {
            // The payload bytes are wiped whether parsing succeeded or threw, after the returned
            // result has been built.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }
}

internal sealed record HybridEdgePosPaymentPolicySnapshotResult(
    bool IsAvailable,
    string Reason,
    PosPaymentPolicyPayloadV1? Policy,
    HybridEdgeBundleAcquisitionSource? Source,
    HybridEdgeBundleFreshness? Freshness,
    string? ETag,
    string? SnapshotVersion,
    string? GenerationId,
    string? PayloadSha256,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    internal const string AvailableReason = "edge_pos_payment_policy_available";
    internal const string AcquisitionUnavailableReason = "edge_pos_payment_policy_acquisition_unavailable";
    internal const string IntegrityInvalidReason = "edge_pos_payment_policy_integrity_invalid";
    internal const string PayloadInvalidReason = "edge_pos_payment_policy_payload_invalid";

    internal static HybridEdgePosPaymentPolicySnapshotResult Unavailable(string reason)
    {
        if (reason is not (AcquisitionUnavailableReason or IntegrityInvalidReason or PayloadInvalidReason))
            throw new ArgumentOutOfRangeException(nameof(reason));
        return new(false, reason, null, null, null, null, null, null, null, null);
    }

    public override string ToString() => $"{nameof(HybridEdgePosPaymentPolicySnapshotResult)} {{ " +
        $"{nameof(IsAvailable)} = {IsAvailable}, {nameof(Reason)} = {Reason}, " +
        $"{nameof(Source)} = {Source}, {nameof(Freshness)} = {Freshness}, " +
        $"{nameof(ETag)} = [PROTECTED], {nameof(GenerationId)} = [PROTECTED], " +
        $"{nameof(PayloadSha256)} = [PROTECTED], {nameof(Policy)} = [PROTECTED], " +
        $"{nameof(PrincipalLeaseRotation)} = [REDACTED] }}";
}

/// <summary>
/// This follows the same steps as the open-orders provider, with the policy bundle name, validator
/// and reason strings, so changes to one usually belong in both.
/// </summary>
internal sealed class HybridEdgePosPaymentPolicySnapshotProvider(
    ILocalNodeEdgeBundleAcquisition acquisition)
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition = acquisition
        ?? throw new ArgumentNullException(nameof(acquisition));

    internal async Task<HybridEdgePosPaymentPolicySnapshotResult> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var result = await _acquisition.AcquireAsync("pos-payment-policy-v1", request, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // An unavailable acquisition short-circuits before the envelope check, as in the
        // open-orders provider.
        if (!result.IsAvailable)
            return HybridEdgePosPaymentPolicySnapshotResult.Unavailable(
                HybridEdgePosPaymentPolicySnapshotResult.AcquisitionUnavailableReason);

        if (!HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
            result,
            request,
            "pos-payment-policy-v1",
            out var envelope,
            out var payloadBytes))
            return HybridEdgePosPaymentPolicySnapshotResult.Unavailable(
                HybridEdgePosPaymentPolicySnapshotResult.IntegrityInvalidReason);

        try
        {
            // BusinessId is range-checked exactly as for open orders, and overflow lands in the
            // payload-invalid catch.
            var payload = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
                payloadBytes,
                checked((int)request.BusinessId),
                request.UserScopeSha256,
                request.RoleVersion);
            return new HybridEdgePosPaymentPolicySnapshotResult(
                true,
                HybridEdgePosPaymentPolicySnapshotResult.AvailableReason,
                payload,
                result.Source,
                result.Freshness,
                result.ETag,
                envelope.Manifest.SnapshotVersion,
                result.GenerationId,
                envelope.PayloadSha256,
                result.PrincipalLeaseRotation);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or NotSupportedException or OverflowException)
        {
            return HybridEdgePosPaymentPolicySnapshotResult.Unavailable(
                HybridEdgePosPaymentPolicySnapshotResult.PayloadInvalidReason);
        }
        finally
        {
            // Zeroing also runs on the payload-invalid path.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }
}
