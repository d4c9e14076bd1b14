/*
 * Supplies the verified floor snapshot that a table move is checked against. AcquireAsync fetches
 * the cached or hydrated "pos-floor-v3" bundle and accepts it only when the acquisition agrees
 * with its verified envelope and with the requested scope. It then maps the floor either through
 * the optional current-state reader or directly from the canonical payload, and returns it as
 * evidence together with QR access facts. Mismatches and listed mapping failures are recorded as
 * unavailable and yield null. CreateVerifiedCurrentFloorSnapshot rebuilds the same snapshot from
 * exact, signature-verified journal generations after checking that the command is fenced to that
 * floor digest.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal interface IHybridEdgePosOrderTableMoveFloorSourceV3
{
    Task<HybridEdgePosOrderTableMoveFloorEvidenceV3?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        PosOrderTableMoveCommand command,
        CancellationToken cancellationToken);
}

internal sealed class HybridEdgePosOrderTableMoveFloorSourceV3 : IHybridEdgePosOrderTableMoveFloorSourceV3
{
    /// <summary>
    /// When this is set, the floor comes from the current table-transfer state instead of from
    /// mapping the bundle payload. It is assigned only in the constructor, and the returned
    /// evidence reports its presence as UsesLocalCurrentState.
    /// </summary>
    private HybridEdgeCurrentTableTransferState? _currentState;
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosOrderTableMoveFloorSourceV3(
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeCurrentTableTransferState? currentState = null)
    {
        _currentState = currentState;
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
    }

    public async Task<HybridEdgePosOrderTableMoveFloorEvidenceV3?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        PosOrderTableMoveCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(command);
        // Cancellation is checked before and after acquisition and throws instead of returning
        // null. OperationCanceledException is not in the IsFailClosed list, so cancellation inside
        // the mapping step propagates too.
        cancellationToken.ThrowIfCancellationRequested();

        var acquired = await AcquirePosFloorV3Async(request, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var envelope = acquired.VerifiedEnvelope;
        // The ETag must be the generation digest wrapped in double quotes: for a 64-character
        // lowercase generation g, only "\"" + g + "\"" passes, so a weak or unquoted tag fails.
        // The response body must match the envelope byte for byte. The manifest must match the
        // requested business, user scope and role, with no branch.
        if (acquired.IsAvailable && envelope is not null
            && acquired.Source is { } source
            && acquired.Freshness is { } freshness
            && acquired.ETag is { } eTag
            && acquired.GenerationId is { } generation
            && IsLowercaseSha256(generation)
            && string.Equals(eTag, "\"" + generation + "\"", StringComparison.Ordinal)
            && ResponseMatchesVerifiedEnvelope(acquired, envelope)
            && MatchesRequestedScope(envelope.Manifest, request))
        {
            byte[]? canonicalPayload = null;
            try
            {
                // The decoded payload is still intact while the evidence is built, including the
                // QR facts read from it. The finally block zeroes it after the return value is
                // formed, and also on the failure paths.
                canonicalPayload = envelope.DecodeCanonicalPayloadUtf8();
                PosOrderTableMoveSnapshot? floor;
                if (_currentState is not null)
                {
                    floor = await _currentState.ReadMoveAsync(
                        request,
                        canonicalPayload,
                        envelope.PayloadSha256,
                        command,
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // MatchesRequestedScope has already limited BusinessId to 1..2,147,483,647, so
                    // this checked cast fits; an OverflowException would be caught by IsFailClosed
                    // in any case.
                    floor = PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForTableMove(
                        canonicalPayload,
                        envelope.PayloadSha256,
                        checked((int)request.BusinessId),
                        request.UserScopeSha256,
                        request.RoleVersion,
                        command.OrderStableSyncId,
                        command.TargetTableStableSyncId);
                }
                return new HybridEdgePosOrderTableMoveFloorEvidenceV3(
                    floor,
                    source,
                    freshness,
                    eTag,
                    generation,
                    envelope.Manifest.SnapshotVersion,
                    envelope.PayloadSha256,
                    acquired.PrincipalLeaseRotation,
                    UsesLocalCurrentState: _currentState is not null,
                    HybridEdgePosOrderTableQrAccessFactsV3.Read(
                        canonicalPayload,
                        request,
                        command.SourceTableStableSyncId,
                        command.TargetTableStableSyncId));
            }
            catch (Exception exception) when (IsFailClosed(exception))
            {
                HybridEdgeTableTransferRuntimeDiagnostics.Unavailable("table-move", "floor-map-failed", exception);
            }
            finally
            {
                if (canonicalPayload is not null) CryptographicOperations.ZeroMemory(canonicalPayload);
            }
        }
        else
        {
            // A failed acquisition or a missing envelope is reported as floor-cache-unavailable,
            // and any other failed check as floor-envelope-mismatch.
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(
                "table-move",
                !acquired.IsAvailable || envelope is null ? "floor-cache-unavailable" : "floor-envelope-mismatch",
                null);
        }
        return null;
    }

    internal static PosOrderTableMoveSnapshot CreateVerifiedCurrentFloorSnapshot(
        DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        // Both the bootstrap and the floor generation are needed, and each envelope signature must
        // be verified; otherwise an InvalidDataException is thrown.
        var boot = exactGenerations.Require("pos-bootstrap-v1");
        var floor = exactGenerations.Require("pos-floor-v3");
        if (!boot.IsEnvelopeSignatureVerified || !floor.IsEnvelopeSignatureVerified)
        {
            throw new InvalidDataException("The exact table-move floor generation is not verified.");
        }

        // Starting from an empty array keeps the finally zeroing harmless if reading the command
        // payload throws.
        var commandPayload = Array.Empty<byte>();
        try
        {
            commandPayload = command.GetCanonicalPayloadJsonUtf8();
            var parsed = PosOrderTableMoveCommandPayloadParser.Parse(commandPayload);
            // The command must be a table move on an order aggregate. Its aggregate id and
            // expected version must equal the payload's order id and version, and its expected
            // floor digest must equal the pinned floor generation's digest. This ties the snapshot
            // to the exact floor the command was issued against.
            if (command.CommandType != "order.table-move-requested" ||
                !string.Equals(command.AggregateType, "order", StringComparison.Ordinal) ||
                !string.Equals(command.AggregateId, parsed.OrderStableSyncId, StringComparison.Ordinal) ||
                command.ExpectedAggregateVersion != parsed.ExpectedOrderVersion ||
                !string.Equals(parsed.ExpectedFloorSha256, floor.Pin.PayloadSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The exact table-move floor is outside its command fence.");
            }

            // The bootstrap is mapped against the same business, user scope and role. Its result
            // is not kept, so only a throw from this call changes the outcome.
            PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                boot.CanonicalPayloadUtf8,
                boot.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            return PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForTableMove(
                floor.CanonicalPayloadUtf8,
                floor.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion,
                parsed.OrderStableSyncId,
                parsed.TargetTableStableSyncId);
        }
        finally { CryptographicOperations.ZeroMemory(commandPayload); }
    }

    private Task<HybridEdgeBundleAcquisitionResult> AcquirePosFloorV3Async(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken) =>
        _acquisition.AcquireCachedOrHydrateSiblingManifestAsync(
            "pos-floor-v3", request, cancellationToken);

    /// <summary>
    /// BusinessId must lie in 1..2,147,483,647 so the later int cast holds, and the branch must be
    /// null on both the request and the manifest. Bundle type, user scope and role version must
    /// match exactly.
    /// </summary>
    private static bool MatchesRequestedScope(
        EdgeBundleManifestV1 manifest, HybridEdgeBundleAcquisitionRequest request) =>
        string.Equals(
            manifest.BundleType,
            "pos-floor-v3",
            StringComparison.Ordinal)
        && request.BusinessId is > 0 and <= 2_147_483_647L
        && manifest.BusinessId == request.BusinessId
        && request.BranchId is null && manifest.BranchId is null
        && string.Equals(
            manifest.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal)
        && manifest.RoleVersion == request.RoleVersion;

    /// <summary>
    /// FixedTimeEquals also returns false when the lengths differ. Listed exceptions while building
    /// the canonical response count as a mismatch, and the copy is zeroed on every path.
    /// </summary>
    private static bool ResponseMatchesVerifiedEnvelope(
        HybridEdgeBundleAcquisitionResult acquired, EdgeBundleEnvelopeV1 envelope)
    {
        byte[]? canonical = null;
        try
        {
            canonical = envelope.GetCanonicalResponseJsonUtf8();
            return CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span, canonical);
        }
        catch (Exception exception) when (IsFailClosed(exception)) { return false; }
        finally { if (canonical is not null) CryptographicOperations.ZeroMemory(canonical); }
    }

    /// <summary>
    /// These exception types are treated as an unusable floor rather than being allowed to
    /// propagate.
    /// </summary>
    private static bool IsFailClosed(Exception exception) =>
        exception is PosFloorOpenOrderSnapshotMappingException or ArgumentException
            or InvalidOperationException or System.Text.Json.JsonException
            or NotSupportedException or OverflowException
            or CryptographicException;

    private static bool IsLowercaseSha256(string value) =>
        value is { Length: 64 } && value.All(static character =>
            (character is >= '0' and <= '9') || (character is >= 'a' and <= 'f'));
}
