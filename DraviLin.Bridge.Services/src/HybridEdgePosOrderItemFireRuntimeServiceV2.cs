/*
 * Runs an item-fire command against locally cached bundles instead of a live server call.
 * ExecuteAsync first validates the request and loads the cached signed bootstrap snapshot, which
 * must match the request's business, role version and user scope. It then loads the cached
 * pos-floor-v3 bundle and extracts the target order through AcquireFloorAsync, which reuses a
 * rotated principal lease from the bootstrap step when one is present. Finally it hands both
 * snapshots to the kernel adapter. Every rejection logs a reason under the item-fire lane and
 * returns the same Unavailable result.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Input to ExecuteAsync; the Command's OrderStableSyncId selects which order is read from the
/// floor bundle.
/// </summary>
internal sealed record HybridEdgePosOrderItemFireRuntimeRequestV2(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderItemFireCommand Command);

/// <summary>
/// IsEvaluated is true only when the kernel adapter ran; in that case KernelResult and both
/// evidence records are set.
/// </summary>
internal sealed record HybridEdgePosOrderItemFireRuntimeResultV2(
    bool IsEvaluated,
    PosOrderItemFireResult? KernelResult,
    HybridEdgePosOrderItemNoteBundleEvidence? BootstrapEvidence,
    HybridEdgePosOrderItemFireFloorEvidenceV3? FloorEvidence,
    PosOrderItemFireCommand? EffectiveCommand = null)
{
    /// <summary>
    /// Shared result for every rejection and handled failure, so callers see no partial evidence.
    /// </summary>
    internal static HybridEdgePosOrderItemFireRuntimeResultV2 Unavailable() => new(
        IsEvaluated: false,
        KernelResult: null,
        BootstrapEvidence: null,
        FloorEvidence: null,
        EffectiveCommand: null);
}

internal sealed class HybridEdgePosOrderItemFireRuntimeServiceV2
{
    private readonly HybridEdgePosBootstrapKernelSnapshotProvider _bootstrap;
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    private readonly HybridEdgeCurrentTableTransferState _currentState;

    /// <summary>
    /// Label passed to every diagnostics call in this class, so log entries from this lane can be
    /// grouped.
    /// </summary>
    internal const string Lane = "item-fire";

    public HybridEdgePosOrderItemFireRuntimeServiceV2(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrap,
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeCurrentTableTransferState currentState)
    {
        _bootstrap = bootstrap;
        _acquisition = acquisition;
        _currentState = currentState;
    }

    /// <summary>
    /// Only the exception types listed in the catch are turned into Unavailable; any others
    /// propagate to the caller, including cancellation and the null-request ArgumentNullException
    /// thrown before the try.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemFireRuntimeResultV2> ExecuteAsync(
        HybridEdgePosOrderItemFireRuntimeRequestV2 request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // BusinessId must lie in 1..int.MaxValue so the later checked int cast cannot overflow
        // (2147483648 is rejected here). BranchId must be null because the floor manifest check
        // also rejects any branch. One request must be valid for both bundle types, since it is
        // reused for both acquisitions. CreatedAtUtc must be non-default and carry a zero offset.
        if (request.BundleRequest is not
            {
                BusinessId: > 0 and <= int.MaxValue,
                BranchId: null
            }
            || !request.BundleRequest.IsValidForBundleType("pos-bootstrap-v1")
            || !request.BundleRequest.IsValidForBundleType("pos-floor-v3")
            || string.IsNullOrWhiteSpace(request.NodeId)
            || string.IsNullOrWhiteSpace(request.UserId)
            || request.CreatedAtUtc == default
            || request.CreatedAtUtc.Offset != TimeSpan.Zero)
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(
                Lane,
                "request-invalid");
            return HybridEdgePosOrderItemFireRuntimeResultV2.Unavailable();
        }

        try
        {
            // The pattern requires every metadata field to be non-null because the bootstrap
            // evidence built later dereferences all of them.
            var signed = await _bootstrap
                .AcquireCachedAsync(request.BundleRequest, cancellationToken)
                .ConfigureAwait(false);
            if (signed is not
                {
                    IsAvailable: true,
                    Snapshot: not null,
                    Source: not null,
                    Freshness: not null,
                    ETag: not null,
                    SnapshotVersion: not null,
                    GenerationId: not null
                }
                || signed.Snapshot.BusinessId != request.BundleRequest.BusinessId
                || signed.Snapshot.RoleVersion != request.BundleRequest.RoleVersion
                || !string.Equals(
                    signed.Snapshot.UserScopeSha256,
                    request.BundleRequest.UserScopeSha256,
                    StringComparison.Ordinal))
            {
                // An available snapshot that fails the field or scope checks is reported as a
                // scope mismatch; a null or unavailable result is reported as unavailable.
                HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(
                    Lane,
                    signed?.IsAvailable == true
                        ? "bootstrap-scope-mismatch"
                        : "bootstrap-unavailable");
                return HybridEdgePosOrderItemFireRuntimeResultV2.Unavailable();
            }
            // If the bootstrap acquisition rotated the principal lease, the floor bundle is
            // requested with the new token rather than the one in the original request.
            var floorRequest = signed.PrincipalLeaseRotation is null
                ? request.BundleRequest
                : request.BundleRequest.WithPrincipalLease(signed.PrincipalLeaseRotation.Token);
            // AcquireFloorAsync logs its own reason before returning null, so no second diagnostic
            // is written here.
            var floor = await AcquireFloorAsync(
                floorRequest,
                request.Command.OrderStableSyncId,
                cancellationToken).ConfigureAwait(false);
            if (floor is null) return HybridEdgePosOrderItemFireRuntimeResultV2.Unavailable();

            // The caller's expected order version is kept, so the kernel checks it against the
            // version of the cached floor order it was given.
            var effectiveCommand = request.Command;
            // The kernel receives both snapshot versions and the floor payload hash together with
            // the request identity; the checked cast cannot fail after the range check above.
            var result = PosOrderItemFireRuntimeAdapter.Execute(
                new PosOrderItemFireRuntimeRequest(
                    checked((int)request.BundleRequest.BusinessId),
                    request.NodeId,
                    request.BundleRequest.LocalDeviceId,
                    request.UserId,
                    request.BundleRequest.UserScopeSha256,
                    request.BundleRequest.RoleVersion,
                    signed.SnapshotVersion,
                    floor.SnapshotVersion,
                    floor.PayloadSha256,
                    request.OperationId,
                    request.IdempotencyKey,
                    request.CreatedAtUtc,
                    effectiveCommand),
                signed.Snapshot,
                floor.Order).Result;
            // Source and Freshness are read with .Value, which is safe because the bootstrap
            // pattern already required them to be non-null.
            return new HybridEdgePosOrderItemFireRuntimeResultV2(
                IsEvaluated: true,
                KernelResult: result,
                BootstrapEvidence: new HybridEdgePosOrderItemNoteBundleEvidence(
                    signed.Source.Value,
                    signed.Freshness.Value,
                    signed.ETag,
                    signed.GenerationId,
                    signed.SnapshotVersion,
                    signed.Snapshot.SnapshotHash),
                FloorEvidence: floor,
                EffectiveCommand: effectiveCommand);
        }
        catch (Exception ex) when (ex is
            ArgumentException or InvalidDataException or InvalidOperationException or
            System.Text.Json.JsonException or NotSupportedException or OverflowException or
            CryptographicException or PosFloorOpenOrderSnapshotMappingException)
        {
            // Covers parse, crypto, overflow and order-mapping failures from either acquisition or
            // the kernel call, and reports them under one reason.
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(
                Lane,
                "evaluation-failed",
                ex);
            return HybridEdgePosOrderItemFireRuntimeResultV2.Unavailable();
        }
    }

    /// <summary>
    /// Returns null after logging whenever the cached floor bundle is missing or does not match the
    /// request.
    /// </summary>
    private async Task<HybridEdgePosOrderItemFireFloorEvidenceV3?> AcquireFloorAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        var acquired = await _acquisition.AcquireCachedAsync(
            "pos-floor-v3",
            request,
            cancellationToken).ConfigureAwait(false);
        // GenerationId must be exactly 64 characters, and the ETag must be that same id wrapped in
        // double quotes. The manifest must be pos-floor-v3 for the same business, with no branch,
        // and the same user scope and role version. The raw response body must also equal the
        // envelope's canonical response.
        if (!acquired.IsAvailable ||
            acquired.VerifiedEnvelope is not { } envelope ||
            acquired.GenerationId is not { Length: 64 } generationId ||
            !string.Equals(
                acquired.ETag,
                $"\"{generationId}\"",
                StringComparison.Ordinal) ||
            !string.Equals(
                envelope.Manifest.BundleType,
                "pos-floor-v3",
                StringComparison.Ordinal) ||
            envelope.Manifest.BusinessId != request.BusinessId ||
            envelope.Manifest.BranchId.HasValue ||
            !string.Equals(
                envelope.Manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal) ||
            envelope.Manifest.RoleVersion != request.RoleVersion ||
            !ResponseMatchesVerifiedEnvelope(acquired, envelope))
        {
            // Only a missing cache entry or a missing envelope counts as unavailable; every other
            // failed check is reported as an envelope mismatch.
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(
                Lane,
                !acquired.IsAvailable || acquired.VerifiedEnvelope is null
                    ? "floor-cache-unavailable"
                    : "floor-envelope-mismatch");
            return null;
        }
        // Declared outside the try so the finally block can zero the decoded payload even when
        // reading the order throws.
        byte[]? canonicalPayload = null;
        try
        {
            canonicalPayload = envelope.DecodeCanonicalPayloadUtf8();
            // Extracts the order identified by orderStableSyncId from the decoded floor payload,
            // passing the envelope's payload hash along with it.
            var order = await _currentState.ReadItemFireOrderAsync(
                request,
                canonicalPayload,
                envelope.PayloadSha256,
                orderStableSyncId,
                cancellationToken).ConfigureAwait(false);
            // This evidence carries the floor acquisition's own lease rotation, which is separate
            // from the bootstrap one used to build the request.
            return new HybridEdgePosOrderItemFireFloorEvidenceV3(
                order,
                generationId,
                envelope.Manifest.SnapshotVersion,
                envelope.PayloadSha256,
                acquired.PrincipalLeaseRotation);
        }
        finally
        {
            // Clears the decoded floor payload from memory after use, whether or not reading the
            // order succeeded.
            if (canonicalPayload is not null)
                CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Returns false instead of throwing on handled serialization or crypto errors, so the caller
    /// takes the envelope-mismatch path.
    /// </summary>
    private static bool ResponseMatchesVerifiedEnvelope(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope)
    {
        byte[]? canonicalResponse = null;
        try
        {
            canonicalResponse = envelope.GetCanonicalResponseJsonUtf8();
            // Compares the stored response bytes with the canonical form in fixed time; any length
            // or content difference gives false.
            return CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span,
                canonicalResponse);
        }
        catch (Exception ex) when (ex is
            ArgumentException or InvalidOperationException or
            System.Text.Json.JsonException or CryptographicException)
        {
            return false;
        }
        finally
        {
            // Clears the canonical response copy from memory on every exit path.
            if (canonicalResponse is not null) CryptographicOperations.ZeroMemory(canonicalResponse);
        }
    }
}
