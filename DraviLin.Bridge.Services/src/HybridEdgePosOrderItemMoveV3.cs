/*
 * Loads the cached "pos-floor-v3" bundle and turns it into the floor evidence an item move is
 * evaluated against. AcquireAsync accepts the cached envelope only when its metadata ties to the
 * request's business, user scope and role, and the served response body equals the envelope's
 * canonical response. It then decodes the canonical payload, asks the current table-transfer state
 * for the move snapshot and the two table names, and zeroes the decoded bytes afterwards. A
 * mismatch or a listed mapping failure is reported through diagnostics and returns null rather
 * than throwing.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds the kernel snapshot plus bundle provenance. The generation id, snapshot version and
/// payload hash are what the admission strategy pins into its plan, and the two table names feed
/// the moved-items ticket.
/// </summary>
internal sealed record HybridEdgePosOrderItemMoveFloorEvidenceV3(
    PosOrderItemMoveSnapshot Snapshot,
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation,
    string SourceTableName,
    string TargetTableName);

internal sealed class HybridEdgePosOrderItemMoveFloorSourceV3
    : IHybridEdgePosOrderItemMoveFloorSourceV3 {
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    private readonly HybridEdgeCurrentTableTransferState _currentState;

    public HybridEdgePosOrderItemMoveFloorSourceV3(
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeCurrentTableTransferState currentState) {
        _acquisition = acquisition;
        _currentState = currentState;
    }

    public async Task<HybridEdgePosOrderItemMoveFloorEvidenceV3?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        PosOrderItemMoveCommand command,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(command);
        cancellationToken.ThrowIfCancellationRequested();
        var acquired = await _acquisition.AcquireCachedAsync(
                "pos-floor-v3", request, cancellationToken)
            .ConfigureAwait(false);
        var envelope = acquired.VerifiedEnvelope;
        // The ETag must be the generation id in double quotes: a 64-character lowercase hex id X
        // must arrive as "\"X\"". Both the request and the manifest must be branchless. The
        // diagnostic reason separates a missing cache or envelope from any other mismatch.
        if (!acquired.IsAvailable || envelope is null ||
            acquired.Source is not { } source ||
            acquired.Freshness is not { } freshness ||
            acquired.ETag is not { } etag ||
            acquired.GenerationId is not { } generationId ||
            !IsSha(generationId) ||
            !string.Equals(etag, "\"" + generationId + "\"", StringComparison.Ordinal) ||
            !string.Equals(envelope.Manifest.BundleType, "pos-floor-v3", StringComparison.Ordinal) ||
            envelope.Manifest.BusinessId != request.BusinessId ||
            request.BranchId is not null ||
            envelope.Manifest.BranchId is not null ||
            !string.Equals(envelope.Manifest.UserScopeSha256,
                request.UserScopeSha256, StringComparison.Ordinal) ||
            envelope.Manifest.RoleVersion != request.RoleVersion ||
            !ResponseMatchesVerifiedEnvelope(acquired, envelope)) {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(
                "item-move",
                !acquired.IsAvailable || envelope is null
                    ? "floor-cache-unavailable" : "floor-envelope-mismatch");
            return null;
        }
        // Declared outside the try so the finally block can zero the decoded payload even when
        // mapping throws.
        byte[]? canonicalPayload = null;
        try {
            canonicalPayload = envelope.DecodeCanonicalPayloadUtf8();
            var snapshot = await _currentState.ReadItemMoveAsync(
                    request, canonicalPayload, envelope.PayloadSha256,
                    command, cancellationToken)
                .ConfigureAwait(false);
            // A checked cast, so a BusinessId outside int range throws OverflowException, which
            // the filter below reports as floor-map-failed.
            var businessId = checked((int)request.BusinessId);
            return new HybridEdgePosOrderItemMoveFloorEvidenceV3(
                snapshot,
                source,
                freshness,
                etag,
                generationId,
                envelope.Manifest.SnapshotVersion,
                envelope.PayloadSha256,
                acquired.PrincipalLeaseRotation,
                HybridEdgeCurrentTableTransferState.ReadTableName(
                    businessId, request.UserScopeSha256, request.RoleVersion,
                    canonicalPayload, command.SourceTableStableSyncId),
                HybridEdgeCurrentTableTransferState.ReadTableName(
                    businessId, request.UserScopeSha256, request.RoleVersion,
                    canonicalPayload, command.TargetTableStableSyncId));
        } catch (Exception exception) when (
            exception is PosFloorOpenOrderSnapshotMappingException
                or ArgumentException
                or InvalidOperationException
                or System.IO.InvalidDataException
                or System.Text.Json.JsonException
                or NotSupportedException
                or OverflowException
                or CryptographicException) {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(
                "item-move", "floor-map-failed", exception);
            return null;
        } finally {
            if (canonicalPayload is not null)
                CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Compares the served body with the envelope's canonical response in fixed time; differing
    /// lengths return false. Errors while building the expected bytes also return false, and the
    /// expected buffer is zeroed either way.
    /// </summary>
    private static bool ResponseMatchesVerifiedEnvelope(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope) {
        byte[]? expected = null;
        try {
            expected = envelope.GetCanonicalResponseJsonUtf8();
            var actual = acquired.CanonicalResponseBodyUtf8.Span;
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        } catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or
                System.Text.Json.JsonException or CryptographicException) {
            return false;
        } finally {
            if (expected is not null)
                CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, so an uppercase or shorter id fails the
    /// envelope checks.
    /// </summary>
    private static bool IsSha(string value)
        => value is not null && value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
