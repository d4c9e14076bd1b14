/*
 * Acquires the "pos-discount-ledger-v1" bundle through the injected acquisition service and turns
 * it into a validated ledger result or an Unavailable result carrying a fixed reason code. The
 * caller's principal is checked before any fetch. The bundle then has to pass freshness, envelope
 * extraction, a ledger parse for the request's business, user, user scope and role version, and a
 * match between ledger timestamps and the signed manifest windows. Detached warmup and refresh
 * start acquisition in the background with no caller context and swallow ordinary failures.
 * Canonical payload bytes and decoded hash bytes are zeroed once they have been used.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Wraps the acquisition service for the discount ledger. AcquireAsync may fetch, while
/// AcquireCachedAsync asks the service for its cached copy only. Both run the same checks in
/// AcquireCoreAsync.
/// </summary>
internal sealed class HybridEdgePosDiscountLedgerArtifactProviderV2
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    /// <summary>
    /// Optional hook that receives the ledger only after it has passed every integrity check, using
    /// the same cancellation token as the acquisition call.
    /// </summary>
    private readonly IHybridEdgePosOrderDiscountCanonicalizationObserverV2? _canonicalizationObserver;

    public HybridEdgePosDiscountLedgerArtifactProviderV2(
        ILocalNodeEdgeBundleAcquisition acquisition,
        IHybridEdgePosOrderDiscountCanonicalizationObserverV2? canonicalizationObserver = null)
    {
        // The acquisition service is required; the observer may be null, and then no observation
        // happens.
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
        _canonicalizationObserver = canonicalizationObserver;
    }

    internal Task<HybridEdgePosDiscountLedgerArtifactResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string currentUserId,
        CancellationToken cancellationToken) =>
        AcquireCoreAsync(request, currentUserId, cacheOnly: false, cancellationToken);

    internal Task<HybridEdgePosDiscountLedgerArtifactResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string currentUserId,
        CancellationToken cancellationToken) =>
        AcquireCoreAsync(request, currentUserId, cacheOnly: true, cancellationToken);

    internal void QueueDetachedWarmup(
        HybridEdgeBundleAcquisitionRequest request)
    {
        // Suppressing flow keeps the caller's ExecutionContext, including AsyncLocal values, out
        // of the queued work. Flow is restored when the using scope ends, after Task.Run has
        // captured its (empty) context. The task is discarded and started with
        // CancellationToken.None, so the caller can neither await nor cancel it.
        using var flowSuppression = System.Threading.ExecutionContext.SuppressFlow();
        _ = Task.Run(() => WarmDetachedAsync(request), CancellationToken.None);
    }

    internal void QueueDetachedRefresh(
        HybridEdgeBundleAcquisitionRequest request)
    {
        // Same detached pattern as the warmup, but it starts a refresh instead of a first
        // acquisition.
        using var flowSuppression = System.Threading.ExecutionContext.SuppressFlow();
        _ = Task.Run(
            () => RefreshDetachedAsync(request),
            CancellationToken.None);
    }

    /// <summary>
    /// No caller awaits this task, so cancellation and ordinary exceptions are swallowed here, and
    /// the progress callback does nothing. OutOfMemory, StackOverflow and AccessViolation
    /// exceptions are excluded by the filter and still escape.
    /// </summary>
    private async Task RefreshDetachedAsync(
        HybridEdgeBundleAcquisitionRequest request)
    {
        try
        {
            await _acquisition.RefreshDetachedAsync(
                    "pos-discount-ledger-v1",
                    request,
                    _ => { },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException and
            not StackOverflowException and
            not AccessViolationException)
        {
        }
    }

    /// <summary>
    /// The steps run in a fixed order: argument and cancellation checks, principal check,
    /// acquisition, availability, integrity validation, and only then the observer. Each failure
    /// stops the method with its own reason code.
    /// </summary>
    private async Task<HybridEdgePosDiscountLedgerArtifactResultV2> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string currentUserId,
        bool cacheOnly,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // The principal is checked before the acquisition service is called, so a malformed user
        // id or a mismatched user scope never triggers a fetch or cache read.
        if (!HybridEdgePosDiscountArtifactValidationV2.IsCurrentPrincipal(
                request,
                currentUserId))
        {
            return HybridEdgePosDiscountLedgerArtifactResultV2.Unavailable(
                "edge_pos_discount_ledger_principal_invalid");
        }

        HybridEdgeBundleAcquisitionResult acquired;
        try
        {
            acquired = cacheOnly
                ? await _acquisition.AcquireCachedAsync(
                        "pos-discount-ledger-v1",
                        request,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _acquisition.AcquireAsync(
                        "pos-discount-ledger-v1",
                        request,
                        cancellationToken)
                    .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it, unlike other failures, which become
            // an Unavailable result.
            throw;
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException and
            not StackOverflowException and
            not AccessViolationException)
        {
            // A thrown acquisition error and an unavailable acquisition result map to the same
            // reason, so callers cannot tell the two apart.
            return HybridEdgePosDiscountLedgerArtifactResultV2.Unavailable(
                "edge_pos_discount_ledger_acquisition_unavailable");
        }

        if (!acquired.IsAvailable)
        {
            return HybridEdgePosDiscountLedgerArtifactResultV2.Unavailable(
                "edge_pos_discount_ledger_acquisition_unavailable");
        }

        // TryValidateLedger checks the principal again and re-extracts the envelope. The explicit
        // null tests cover its nullable out parameters.
        if (!HybridEdgePosDiscountArtifactValidationV2.TryValidateLedger(
                acquired,
                request,
                currentUserId,
                out EdgeBundleEnvelopeV1? envelope,
                out PosDiscountLedgerPayloadV1? ledger) ||
            envelope is null ||
            ledger is null)
        {
            return HybridEdgePosDiscountLedgerArtifactResultV2.Unavailable(
                "edge_pos_discount_ledger_integrity_invalid");
        }

        // Ties the ledger to the acquisition's source, freshness, ETag and generation id, plus the
        // envelope's snapshot version and payload hash.
        var result = new HybridEdgePosDiscountLedgerArtifactResultV2(
            true,
            "edge_pos_discount_ledger_available",
            ledger,
            acquired.Source,
            acquired.Freshness,
            acquired.ETag,
            envelope.Manifest.SnapshotVersion,
            acquired.GenerationId,
            envelope.PayloadSha256,
            acquired.PrincipalLeaseRotation);
        // The observer runs after the result is built. If it throws or is cancelled, the exception
        // propagates and the result is never returned.
        if (_canonicalizationObserver is not null)
        {
            await _canonicalizationObserver
                .ObserveAsync(request, currentUserId, ledger, cancellationToken)
                .ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Same swallow-all pattern as the detached refresh, but it calls AcquireDetachedAsync to warm
    /// the bundle.
    /// </summary>
    private async Task WarmDetachedAsync(
        HybridEdgeBundleAcquisitionRequest request)
    {
        try
        {
            await _acquisition.AcquireDetachedAsync(
                    "pos-discount-ledger-v1",
                    request,
                    _ => { },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException and
            not StackOverflowException and
            not AccessViolationException)
        {
        }
    }
}

/// <summary>
/// Shared checks for discount bundles. The acquisition path and the path for ledgers already
/// verified by the local bundle verifier enforce the same manifest-window rules.
/// </summary>
internal static class HybridEdgePosDiscountArtifactValidationV2
{
    /// <summary>
    /// Strict parsing with no trailing commas or comments and a maximum depth of 64. Only
    /// TryReadCapturedAt uses these options.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 64
    };

    /// <summary>
    /// Reports failure as false for the exception types it catches, and clears the ledger whenever
    /// it fails. Exception types outside that list still propagate to the caller.
    /// </summary>
    internal static bool TryValidateLedger(
        HybridEdgeBundleAcquisitionResult acquired,
        HybridEdgeBundleAcquisitionRequest request,
        string currentUserId,
        out EdgeBundleEnvelopeV1? envelope,
        out PosDiscountLedgerPayloadV1? ledger)
    {
        ledger = null;
        // Only Fresh or Stale results pass; any other freshness value is rejected before
        // extraction. TryExtractCanonicalPayload supplies both the envelope and the payload bytes.
        if (acquired.Freshness is not (HybridEdgeBundleFreshness.Fresh or
                HybridEdgeBundleFreshness.Stale) ||
            !IsCurrentPrincipal(request, currentUserId) ||
            !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                acquired,
                request,
                "pos-discount-ledger-v1",
                out envelope,
                out byte[]? canonicalPayload))
        {
            // Cleared so that a false result never hands back an envelope from a partial
            // extraction.
            envelope = null;
            return false;
        }

        try
        {
            // capturedAtUtc is read directly from the raw JSON and passed to the payload validator
            // as its reference time.
            if (!TryReadCapturedAt(canonicalPayload, out DateTimeOffset capturedAtUtc))
            {
                return false;
            }
            // IsCurrentPrincipal has already limited BusinessId to 1..int.MaxValue, so the checked
            // cast fits. An overflow would be caught below as OverflowException.
            ledger = PosDiscountLedgerPayloadV1Validator.ParseAndValidate(
                canonicalPayload,
                checked((int)request.BusinessId),
                currentUserId,
                request.UserScopeSha256,
                request.RoleVersion,
                capturedAtUtc);
            EdgeBundleManifestV1 manifest = envelope!.Manifest;
            // Ledger and manifest must agree. For example, if the manifest has issued 10:00,
            // fresh-until 10:05 and stale-until 11:00, the ledger needs captured 10:00 and expires
            // 11:00, and its one-hour lifetime must not exceed MaximumLifetime. A fresh-until of
            // 11:30 would fail because it is later than expiry.
            return ledger.CapturedAtUtc == manifest.IssuedAtUtc &&
                ledger.ExpiresAtUtc == manifest.StaleUntilUtc &&
                manifest.FreshUntilUtc > manifest.IssuedAtUtc &&
                manifest.FreshUntilUtc <= ledger.ExpiresAtUtc &&
                ledger.ExpiresAtUtc - ledger.CapturedAtUtc <=
                    PosDiscountLedgerPayloadV1.MaximumLifetime;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            JsonException or
            NotSupportedException or
            OverflowException or
            FormatException)
        {
            // The ledger may already have been assigned when a later step throws, so it is cleared
            // again here.
            ledger = null;
            return false;
        }
        finally
        {
            // Wipes the payload bytes on every exit after a successful extraction, including the
            // false and exception paths.
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Validates one acquired bundle of a discount command: a bundle type the descriptor requires,
    /// a Fresh or Stale result whose verified envelope matches the request scope, and, for the
    /// ledger, a ledger valid for the request's principal.
    /// </summary>
    internal static HybridEdgePosDiscountArtifactBundleResultV2 ValidateBundle(
        HybridEdgeBundleAcquisitionResult acquired,
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        string nodeId,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // Null arguments throw; every other failure comes back as an Unavailable result.
        ArgumentNullException.ThrowIfNull(acquired);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(descriptor);
        // The bundle type is checked against the descriptor first, using ordinal comparison. A
        // type the command does not require is reported as an invalid request, even when the
        // bundle itself is available.
        if (!descriptor.RequiredBundleTypes.Contains(bundleType, StringComparer.Ordinal))
        {
            return HybridEdgePosDiscountArtifactBundleResultV2.Unavailable(
                HybridEdgePosDiscountArtifactAcquisitionResultV2.InvalidRequestReason);
        }
        if (!acquired.IsAvailable)
        {
            return HybridEdgePosDiscountArtifactBundleResultV2.Unavailable(
                HybridEdgePosDiscountArtifactAcquisitionResultV2.ArtifactUnavailableReason);
        }

        // Only the ledger bundle gets a full payload parse. A null request.UserId becomes an empty
        // string, which fails the principal check, so the result is integrity-invalid.
        if (string.Equals(bundleType, "pos-discount-ledger-v1", StringComparison.Ordinal))
        {
            var currentUserId = request.UserId?.ToString("D") ?? string.Empty;
            return TryValidateLedger(acquired, request, currentUserId, out var ledgerEnvelope, out _)
                   && ledgerEnvelope is not null
                ? new(true,
                    HybridEdgePosDiscountArtifactAcquisitionResultV2.AvailableReason,
                    new(bundleType, ledgerEnvelope, nodeId, request.LocalDeviceId),
                    ledgerEnvelope.PayloadSha256)
                : HybridEdgePosDiscountArtifactBundleResultV2.Unavailable(
                    HybridEdgePosDiscountArtifactAcquisitionResultV2.ArtifactIntegrityInvalidReason);
        }

        // Other bundle types are checked only down to the envelope. Their payload is extracted
        // solely so it can be wiped afterwards.
        byte[]? canonicalPayload = null;
        try
        {
            if (acquired.Freshness is not (HybridEdgeBundleFreshness.Fresh or HybridEdgeBundleFreshness.Stale)
                || !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                    acquired,
                    request,
                    bundleType,
                    out var envelope,
                    out canonicalPayload)
                || envelope is null)
            {
                return HybridEdgePosDiscountArtifactBundleResultV2.Unavailable(
                    HybridEdgePosDiscountArtifactAcquisitionResultV2.ArtifactIntegrityInvalidReason);
            }

            return new(true,
                HybridEdgePosDiscountArtifactAcquisitionResultV2.AvailableReason,
                new(bundleType, envelope, nodeId, request.LocalDeviceId),
                envelope.PayloadSha256);
        }
        finally
        {
            // Extraction can fail before the payload is assigned, hence the null check before
            // wiping.
            if (canonicalPayload is not null)
            {
                CryptographicOperations.ZeroMemory(canonicalPayload);
            }
        }
    }

    /// <summary>
    /// The dispatch pin of a validated bundle: the envelope's scope and snapshot, the acquisition's
    /// generation id, and the node and device the bundle was acquired for. A Stale bundle is pinned
    /// as it is: the signed windows are judged when the command is evaluated, where Simple Trust
    /// applies, so the policy is not consulted here.
    /// </summary>
    internal static HybridEdgeCommandDispatchBundlePinV2 CreatePin(
        string bundleType,
        HybridEdgePosDiscountArtifactBundleV2 bundle,
        HybridEdgeBundleAcquisitionResult acquired,
        string payloadSha256,
        HybridEdgeSimpleTrustPolicy? simpleTrust)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(acquired);
        // Unlike the validators, this method throws rather than returning false. Both the bundle
        // wrapper and its manifest must name the requested type, and the stated hash must match
        // the envelope's hash in fixed time.
        var manifest = bundle.Envelope.Manifest;
        if (!string.Equals(bundle.BundleType, bundleType, StringComparison.Ordinal)
            || !string.Equals(manifest.BundleType, bundleType, StringComparison.Ordinal)
            || !FixedTimeSha256Equals(payloadSha256, bundle.Envelope.PayloadSha256)
            || acquired.GenerationId is not { } generationId
            || acquired.Freshness is not (HybridEdgeBundleFreshness.Fresh or HybridEdgeBundleFreshness.Stale))
        {
            throw new InvalidDataException("The discount bundle cannot be pinned.");
        }

        // The checked cast throws OverflowException if the manifest's business id exceeds int
        // range. A missing user-scope hash is pinned as an empty string.
        return new HybridEdgeCommandDispatchBundlePinV2(
            bundleType,
            checked((int)manifest.BusinessId),
            manifest.BranchId,
            manifest.UserScopeSha256 ?? string.Empty,
            manifest.RoleVersion,
            bundle.NodeId,
            bundle.DeviceId,
            generationId,
            manifest.SnapshotVersion,
            payloadSha256);
    }

    /// <summary>
    /// Checks a ledger the local bundle verifier accepted against a command scope: a valid
    /// verification of the discount ledger, whose payload parses for the scope's business, user,
    /// user scope and role version within the signed manifest window.
    /// </summary>
    internal static bool TryValidateVerifiedLedger(
        HybridEdgeBundleVerification verified,
        HybridEdgePosOrderDiscountCanonicalizationScopeV2 scope,
        out PosDiscountLedgerPayloadV1 projected)
    {
        // On failure, projected is left null despite its non-nullable type, so callers must rely
        // on the return value.
        projected = null!;
        // These are the scope counterparts of the request checks. The ledger must be business-wide
        // with no branch id, and the envelope must already be marked valid by the verifier.
        if (verified is not { IsValid: true, Envelope: { } envelope }
            || scope is null
            || verified.Freshness is not (HybridEdgeBundleFreshness.Fresh or HybridEdgeBundleFreshness.Stale)
            || !string.Equals(envelope.Manifest.BundleType, "pos-discount-ledger-v1", StringComparison.Ordinal)
            || envelope.Manifest.BusinessId != scope.BusinessId
            || envelope.Manifest.BranchId is not null
            || !string.Equals(envelope.Manifest.UserScopeSha256, scope.UserScopeSha256, StringComparison.Ordinal)
            || envelope.Manifest.RoleVersion != scope.RoleVersion
            || !HybridEdgePosPaymentBundleValidation.TryDecodeCanonicalPayload(envelope, out var canonicalPayload))
        {
            return false;
        }

        try
        {
            if (!TryReadCapturedAt(canonicalPayload, out DateTimeOffset capturedAtUtc))
            {
                return false;
            }
            var ledger = PosDiscountLedgerPayloadV1Validator.ParseAndValidate(
                canonicalPayload,
                scope.BusinessId,
                scope.UserId,
                scope.UserScopeSha256,
                scope.RoleVersion,
                capturedAtUtc);
            EdgeBundleManifestV1 manifest = envelope.Manifest;
            // Same window rules as TryValidateLedger, written as rejections.
            if (ledger.CapturedAtUtc != manifest.IssuedAtUtc
                || ledger.ExpiresAtUtc != manifest.StaleUntilUtc
                || manifest.FreshUntilUtc <= manifest.IssuedAtUtc
                || manifest.FreshUntilUtc > ledger.ExpiresAtUtc
                || ledger.ExpiresAtUtc - ledger.CapturedAtUtc > PosDiscountLedgerPayloadV1.MaximumLifetime)
            {
                return false;
            }
            projected = ledger;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidOperationException or
            JsonException or
            NotSupportedException or
            OverflowException or
            FormatException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    internal static bool IsCurrentPrincipal(
        HybridEdgeBundleAcquisitionRequest request,
        string currentUserId)
    {
        // The id must round-trip exactly through the "D" format. An upper-case id parses but
        // differs from its lower-case ToString output, so it is rejected. The empty Guid, a
        // business id outside 1..int.MaxValue, any branch id and a non-positive role version are
        // all rejected as well.
        if (!Guid.TryParseExact(currentUserId, "D", out Guid userId) ||
            userId == Guid.Empty ||
            !string.Equals(currentUserId, userId.ToString("D"), StringComparison.Ordinal) ||
            request.BusinessId <= 0L ||
            request.BusinessId > int.MaxValue ||
            request.BranchId.HasValue ||
            request.RoleVersion <= 0)
        {
            return false;
        }
        // The request's user-scope hash must equal the hash derived from this user id, compared in
        // fixed time.
        string expected = EdgeUserScopeV1.ComputeSha256(userId);
        return FixedTimeSha256Equals(request.UserScopeSha256, expected);
    }

    /// <summary>
    /// JsonDocument.Parse throws JsonException on malformed input; both callers catch it. The value
    /// must be a string property of a root object, must not be the default value, and must carry a
    /// zero offset. A "Z" suffix passes, while "+02:00" fails.
    /// </summary>
    private static bool TryReadCapturedAt(
        ReadOnlyMemory<byte> canonicalPayload,
        out DateTimeOffset capturedAtUtc)
    {
        capturedAtUtc = default;
        using JsonDocument document = JsonDocument.Parse(canonicalPayload, DocumentOptions);
        return document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty("capturedAtUtc", out JsonElement capturedAt) &&
            capturedAt.ValueKind == JsonValueKind.String &&
            capturedAt.TryGetDateTimeOffset(out capturedAtUtc) &&
            capturedAtUtc != default &&
            capturedAtUtc.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// Both strings must pass IsLowercaseSha256 before decoding to bytes. FixedTimeEquals then
    /// compares without stopping at the first differing byte, and the decoded copies are wiped
    /// afterwards.
    /// </summary>
    private static bool FixedTimeSha256Equals(string first, string second)
    {
        if (!HybridEdgePosPaymentBundleValidation.IsLowercaseSha256(first) ||
            !HybridEdgePosPaymentBundleValidation.IsLowercaseSha256(second))
        {
            return false;
        }
        byte[] firstBytes = Convert.FromHexString(first);
        byte[] secondBytes = Convert.FromHexString(second);
        try
        {
            return CryptographicOperations.FixedTimeEquals(firstBytes, secondBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(firstBytes);
            CryptographicOperations.ZeroMemory(secondBytes);
        }
    }
}
