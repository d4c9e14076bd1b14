/*
 * Fetches a cached or freshly hydrated "pos-floor-v3" bundle and checks it before use: it must be
 * available, carry all its metadata, have a matching generation and ETag, fit the request's scope,
 * and equal the response body byte for byte. Only then is the canonical payload decoded and mapped
 * into a table operational state snapshot for the command's table. Without current table
 * availability the payload alone is mapped; with it, the snapshot is read together with that
 * availability and needs a node id. A failed check or a sanitized exception yields null, and
 * decoded payload buffers are zeroed afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using JsonException = System.Text.Json.JsonException;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosTableOperationalStateFloorSourceV3 : IHybridEdgePosTableOperationalStateFloorSourceV3
{
    /// <summary>
    /// Optional; when null, the snapshot is mapped from the bundle payload alone and no node id is
    /// needed.
    /// </summary>
    private readonly HybridEdgeCurrentTableAvailability? _currentTables;

    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosTableOperationalStateFloorSourceV3(
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeCurrentTableAvailability? currentTables = null)
    {
        _currentTables = currentTables;
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
    }

    public async Task<HybridEdgePosTableOperationalStateFloorEvidenceV3?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        PosTableOperationalStateCommand command,
        CancellationToken cancellationToken)
    {
        HybridEdgeBundleAcquisitionResult acquired = await _acquisition
            .AcquireCachedOrHydrateSiblingManifestAsync(
                "pos-floor-v3",
                request,
                cancellationToken)
            .ConfigureAwait(false);
        EdgeBundleEnvelopeV1? envelope = acquired.VerifiedEnvelope;
        // Source, freshness and ETag are captured here because the evidence record needs all
        // three, so a missing one rejects the bundle.
        if (!acquired.IsAvailable
            || envelope is null
            || acquired.Source is not { } source
            || acquired.Freshness is not { } freshness
            || acquired.ETag is not { } eTag)
        {
            return null;
        }
        // The generation must be 64 lowercase hex characters, and the ETag must be that value in
        // double quotes, so generation abc…0 requires ETag "abc…0" exactly, quotes included.
        if (acquired.GenerationId is not { } generation
            || !IsSha(generation)
            || !string.Equals(eTag, "\"" + generation + "\"", StringComparison.Ordinal)
            || !MatchesScope(envelope.Manifest, request)
            || !MatchesResponse(acquired, envelope))
        {
            return null;
        }

        // Declared outside the try so the finally block can zero the decoded bytes even when
        // mapping throws.
        byte[]? canonical = null;
        try
        {
            canonical = envelope.DecodeCanonicalPayloadUtf8();
            PosTableOperationalStateSnapshot snapshot =
                _currentTables is null
                    ? PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForTableState(
                        canonical,
                        envelope.PayloadSha256,
                        checked((int)request.BusinessId),
                        request.UserScopeSha256,
                        request.RoleVersion,
                        command.TableStableSyncId)
                    : await HybridEdgeCurrentTableOperationalState.ReadAsync(
                        _currentTables,
                        checked((int)request.BusinessId),
                        request.NodeId ?? throw new InvalidDataException(
                            "The current table node binding is unavailable."),
                        request.UserScopeSha256,
                        request.RoleVersion,
                        canonical,
                        envelope.PayloadSha256,
                        command.TableStableSyncId,
                        cancellationToken).ConfigureAwait(false);
            return new HybridEdgePosTableOperationalStateFloorEvidenceV3(
                snapshot,
                source,
                freshness,
                eTag,
                generation,
                envelope.Manifest.SnapshotVersion,
                envelope.PayloadSha256,
                acquired.PrincipalLeaseRotation);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            // Only the exception types Sanitize lists become null; any other exception,
            // cancellation included, still propagates to the caller.
            return null;
        }
        finally
        {
            if (canonical is not null)
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
    }

    /// <summary>
    /// Accepts only branchless bundles: both the request and the manifest must lack a BranchId, and
    /// BusinessId must be in 1..int.MaxValue.
    /// </summary>
    private static bool MatchesScope(
        EdgeBundleManifestV1 manifest,
        HybridEdgeBundleAcquisitionRequest request)
    {
        return string.Equals(
                manifest.BundleType,
                "pos-floor-v3",
                StringComparison.Ordinal)
            && request.BusinessId is > 0 and <= int.MaxValue
            && manifest.BusinessId == request.BusinessId
            && !request.BranchId.HasValue
            && !manifest.BranchId.HasValue
            && string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal)
            && manifest.RoleVersion == request.RoleVersion;
    }

    /// <summary>
    /// Rebuilds the canonical response JSON from the envelope and compares it with the received
    /// body in constant time; a listed exception counts as a mismatch.
    /// </summary>
    private static bool MatchesResponse(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope)
    {
        byte[]? canonical = null;
        try
        {
            canonical = envelope.GetCanonicalResponseJsonUtf8();
            return CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span,
                canonical);
        }
        catch (Exception exception) when (Sanitize(exception))
        {
            return false;
        }
        finally
        {
            if (canonical is not null)
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
    }

    /// <summary>
    /// Used as an exception filter, so true marks the exception as bad bundle data and it is
    /// handled rather than rethrown.
    /// </summary>
    private static bool Sanitize(Exception exception)
    {
        return exception is PosFloorOpenOrderSnapshotMappingException
            or InvalidDataException
            or ArgumentException
            or InvalidOperationException
            or JsonException
            or NotSupportedException
            or OverflowException
            or CryptographicException;
    }

    /// <summary>
    /// Uppercase hex fails, so a generation containing 'A' is rejected even though it is valid
    /// hexadecimal.
    /// </summary>
    private static bool IsSha(string value)
    {
        return value is { Length: 64 } && value.All(character =>
            character is >= 'a' and <= 'f' or >= '0' and <= '9');
    }
}
