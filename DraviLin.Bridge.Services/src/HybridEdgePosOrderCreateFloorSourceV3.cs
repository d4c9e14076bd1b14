/*
 * Loads the signed pos-floor-v3 bundle and confirms that one table can accept a new order. Both
 * public entry points go through `AcquireCoreAsync`. A pin selects an exact generation and payload
 * hash; without one, a cached bundle or a hydrated sibling manifest is used. The result must pass
 * field, ETag, canonical-response, scope and payload-hash checks before the payload is parsed.
 * Exactly one matching table must then be available, judged either live through `_currentTables`
 * or from the snapshot alone. Every rejection returns null, and decoded buffers are zeroed before
 * returning.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Pairs the provenance of the accepted bundle with the principal lease rotation reported by the
/// same acquisition.
/// </summary>
internal sealed record HybridEdgePosOrderCreateFloorAcquisitionV3(
    HybridEdgePosOrderCreateBundleEvidence Evidence,
    HybridEdgePrincipalLeaseRotation PrincipalLeaseRotation);

internal interface IHybridEdgePosOrderCreateFloorSourceV3
{
    Task<HybridEdgePosOrderCreateFloorAcquisitionV3?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string tableStableSyncId,
        CancellationToken cancellationToken,
        string? exactRetryOrderStableSyncId = null);

    /// <summary>
    /// The default body returns null, so an implementation that does not override this rejects
    /// every pinned request.
    /// </summary>
    Task<HybridEdgePosOrderCreateFloorAcquisitionV3?> AcquirePinnedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string tableStableSyncId,
        HybridEdgeCommandDispatchBundlePinV2 pin,
        CancellationToken cancellationToken,
        string? exactRetryOrderStableSyncId = null)
        => Task.FromResult<HybridEdgePosOrderCreateFloorAcquisitionV3?>(null);
}

internal sealed class HybridEdgePosOrderCreateFloorSourceV3
    : IHybridEdgePosOrderCreateFloorSourceV3
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    /// <summary>
    /// Optional; when it is null, availability is decided only from the table state inside the
    /// signed snapshot.
    /// </summary>
    private readonly HybridEdgeCurrentTableAvailability? _currentTables;

    public HybridEdgePosOrderCreateFloorSourceV3(
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeCurrentTableAvailability? currentTables = null)
    {
        _currentTables = currentTables;
        _acquisition = acquisition
            ?? throw new ArgumentNullException(nameof(acquisition));
    }

    public async Task<HybridEdgePosOrderCreateFloorAcquisitionV3?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string tableStableSyncId,
        CancellationToken cancellationToken,
        string? exactRetryOrderStableSyncId = null)
        => await AcquireCoreAsync(
            request,
            tableStableSyncId,
            pin: null,
            cancellationToken,
            exactRetryOrderStableSyncId).ConfigureAwait(false);

    public async Task<HybridEdgePosOrderCreateFloorAcquisitionV3?> AcquirePinnedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string tableStableSyncId,
        HybridEdgeCommandDispatchBundlePinV2 pin,
        CancellationToken cancellationToken,
        string? exactRetryOrderStableSyncId = null)
        => await AcquireCoreAsync(
            request,
            tableStableSyncId,
            pin,
            cancellationToken,
            exactRetryOrderStableSyncId).ConfigureAwait(false);

    private async Task<HybridEdgePosOrderCreateFloorAcquisitionV3?> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string tableStableSyncId,
        HybridEdgeCommandDispatchBundlePinV2? pin,
        CancellationToken cancellationToken,
        string? exactRetryOrderStableSyncId)
    {
        // These three preconditions throw instead of returning null, unlike every later rejection.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(tableStableSyncId);
        cancellationToken.ThrowIfCancellationRequested();
        // The request must be valid for this bundle type, and a supplied pin must name the same
        // type.
        if (!request.IsValidForBundleType("pos-floor-v3")
            || pin is not null
                && !string.Equals(
                    pin.BundleType,
                    "pos-floor-v3",
                    StringComparison.Ordinal))
        {
            return null;
        }

        HybridEdgeBundleAcquisitionResult acquired;
        try
        {
            // The pinned path passes the pin's generation id and payload hash, so only that exact
            // generation is acceptable.
            acquired = pin is null
                ? await _acquisition
                    .AcquireCachedOrHydrateSiblingManifestAsync(
                        "pos-floor-v3",
                        request,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _acquisition.AcquirePinnedAsync(
                    "pos-floor-v3",
                    pin.GenerationId,
                    pin.PayloadSha256,
                    request,
                    cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizable(exception))
        {
            // `IsSanitizable` turns every exception except cancellation and the listed fatal ones
            // into null, so cancellation still reaches the caller.
            return null;
        }

        // Checked again after the await so that a cancelled call never proceeds to validation.
        cancellationToken.ThrowIfCancellationRequested();
        var envelope = acquired.VerifiedEnvelope;
        // The ETag must be the generation wrapped in double quotes. For example, a 64-character
        // lowercase hex generation g requires the ETag `"g"`, including the quotes. An unquoted or
        // uppercase value is rejected.
        if (!acquired.IsAvailable
            || envelope is null
            || acquired.Source is not { } source
            || acquired.Freshness is not { } freshness
            || acquired.ETag is null or { Length: 0 }
            || acquired.GenerationId is not { } generation
            || !IsLowercaseSha256(generation)
            || !string.Equals(
                acquired.ETag,
                "\"" + generation + "\"",
                StringComparison.Ordinal)
            || !ResponseMatchesVerifiedEnvelope(acquired, envelope)
            || !MatchesScope(envelope.Manifest, request))
        {
            return null;
        }

        byte[]? payloadUtf8 = null;
        try
        {
            // The SHA-256 of the decoded payload is recomputed and compared in fixed time against
            // the hash the envelope declares.
            payloadUtf8 = envelope.DecodeCanonicalPayloadUtf8();
            var payloadSha256 = Convert.ToHexStringLower(SHA256.HashData(payloadUtf8));
            if (!FixedSha256(payloadSha256, envelope.PayloadSha256))
            {
                return null;
            }
            // The checked cast throws `OverflowException` when `BusinessId` exceeds the int range;
            // `IsFailClosed` catches that and the method returns null.
            var pos = PosFloorPayloadV3Validator.ParseAndValidate(
                payloadUtf8,
                checked((int)request.BusinessId),
                request.UserScopeSha256,
                request.RoleVersion);
            // If the board has no data, the result is an empty array. Zero matches, or two tables
            // sharing the id, both fail the length check that follows.
            var matchingTables = pos.Board.Data?.Tables
                .Where(table => string.Equals(
                    table.SyncId,
                    tableStableSyncId,
                    StringComparison.Ordinal))
                .ToArray() ?? [];
            // The live check receives the retry order id and the signed bills derived from this
            // payload and its hash, alongside the table itself.
            if (matchingTables.Length != 1
                || !matchingTables[0].IsActive
                || matchingTables[0].IsClosed
                || (_currentTables is null
                    ? !IsAvailable(matchingTables[0])
                    : !await _currentTables.IsAvailableAsync(
                        checked((int)request.BusinessId),
                        request.NodeId,
                        matchingTables[0],
                        cancellationToken,
                        exactRetryOrderStableSyncId,
                        HybridEdgeCurrentTableAvailability.SignedBillsFrom(
                            pos,
                            payloadSha256,
                            tableStableSyncId)).ConfigureAwait(false)))
            {
                return null;
            }

            // The evidence records the source, freshness, ETag, generation, snapshot version and
            // payload hash of the bundle that passed every check.
            return new HybridEdgePosOrderCreateFloorAcquisitionV3(
                new HybridEdgePosOrderCreateBundleEvidence(
                    source,
                    freshness,
                    acquired.ETag,
                    generation,
                    envelope.Manifest.SnapshotVersion,
                    envelope.PayloadSha256),
                acquired.PrincipalLeaseRotation);
        }
        catch (Exception exception) when (IsFailClosed(exception))
        {
            // Only the exception types listed in `IsFailClosed` become null here; any other
            // exception propagates after the finally block.
            return null;
        }
        finally
        {
            if (payloadUtf8 is not null)
            {
                // Clears the decoded payload on every exit path once decoding has produced a
                // buffer.
                CryptographicOperations.ZeroMemory(payloadUtf8);
            }
        }
    }

    /// <summary>
    /// The table must have no active order and no order version, and its status must be exactly
    /// "Free" or "Available"; the comparison is case-sensitive.
    /// </summary>
    private static bool IsAvailable(PosFloorTableV3 table)
        => table.IsActive
            && !table.IsClosed
            && table.ActiveOrderSyncId is null
            && table.OrderVersion is null
            && (string.Equals(table.Status, "Free", StringComparison.Ordinal)
                || string.Equals(table.Status, "Available", StringComparison.Ordinal));

    /// <summary>
    /// Both branch ids must be null. The snapshot version must be 1 to 256 characters long, and the
    /// manifest hash must be lowercase hex.
    /// </summary>
    private static bool MatchesScope(
        EdgeBundleManifestV1 manifest,
        HybridEdgeBundleAcquisitionRequest request)
        => string.Equals(
            manifest.BundleType,
            "pos-floor-v3",
            StringComparison.Ordinal)
            && manifest.BusinessId == request.BusinessId
            && manifest.BranchId is null
            && request.BranchId is null
            && manifest.RoleVersion == request.RoleVersion
            && string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal)
            && manifest.SnapshotVersion is { Length: > 0 and <= 256 }
            && IsLowercaseSha256(manifest.PayloadSha256);

    /// <summary>
    /// `FixedTimeEquals` returns false when the lengths differ, so a truncated response body fails
    /// without throwing.
    /// </summary>
    private static bool ResponseMatchesVerifiedEnvelope(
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
        catch (Exception exception) when (IsFailClosed(exception))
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
    /// Both strings are format-checked first, so an uppercase hash is rejected even when it equals
    /// the other ignoring case.
    /// </summary>
    private static bool FixedSha256(string left, string right)
    {
        if (!IsLowercaseSha256(left) || !IsLowercaseSha256(right))
        {
            return false;
        }
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                leftBytes,
                rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Requires exactly 64 characters, each 0-9 or a-f; a null value fails the property pattern.
    /// </summary>
    private static bool IsLowercaseSha256(string value)
        => value is { Length: 64 }
            && value.All(static character =>
                (character is >= '0' and <= '9')
                || (character is >= 'a' and <= 'f'));

    private static bool IsFailClosed(Exception exception)
        => exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or JsonException
            or NotSupportedException
            or OverflowException
            or CryptographicException;

    /// <summary>
    /// Cancellation, out-of-memory, stack-overflow and access-violation exceptions are excluded so
    /// they propagate rather than becoming a null result.
    /// </summary>
    private static bool IsSanitizable(Exception exception)
        => exception is not OperationCanceledException
            and not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException;
}
