/*
 * Acquires the two bundles a cash-shift command needs, a POS bootstrap and a cash-shift lifecycle
 * snapshot, and turns each into a dispatch pin that records its generation id, snapshot version
 * and payload hash. Every public entry point calls one core method. The entry points differ only
 * in whether fresh fetches are allowed and whether the snapshot bundle comes from a
 * caller-supplied exact snapshot. The core method checks the descriptor, node id, user id and
 * user-scope hash before any fetch. It then fetches the bundles in a fixed order, passing any
 * principal lease rotation from one result into the request for the next. Failed checks and most
 * fetch errors return an Unavailable result carrying a reason code instead of throwing.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Only AcquireAsync has no default body. The two cache-only overloads fall back to bodies that
/// report the artifact unavailable, so an implementer that leaves them out never serves cached
/// bundles.
/// </summary>
internal interface IHybridEdgePosCashShiftArtifactAcquisitionServiceV2
{
    Task<HybridEdgePosCashShiftArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken);

    public Task<HybridEdgePosCashShiftArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgePosCashShiftArtifactAcquisitionResultV2.Unavailable(
            "edge_pos_cash_shift_artifact_unavailable"));

    /// <summary>
    /// This overload also takes an exact snapshot. Its default ignores the snapshot and reports
    /// unavailable, like the overload above.
    /// </summary>
    public Task<HybridEdgePosCashShiftArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeExactCashShiftSnapshotArtifactV2 exactSnapshot,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgePosCashShiftArtifactAcquisitionResultV2.Unavailable(
            "edge_pos_cash_shift_artifact_unavailable"));
}

/// <summary>
/// Connection-free Bridge artifact adapter. The journal-v2 transaction verifies exact generation
/// bytes; this reader recovers the same manifest/payload pins from the retained envelopes.
/// </summary>
internal sealed class HybridEdgePosCashShiftArtifactAcquisitionServiceV2
    : IHybridEdgePosCashShiftArtifactAcquisitionServiceV2
{
    /// <summary>
    /// The order matters. Pins come out in this order, descriptors must list exactly this sequence
    /// under ordinal comparison, and a lease rotation returned with the bootstrap applies to the
    /// snapshot fetch.
    /// </summary>
    private static readonly ImmutableArray<string> RequiredBundleTypes = ImmutableArray.Create(
        "pos-bootstrap-v1",
        "pos-cash-shift-lifecycle-snapshot-v1");

    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosCashShiftArtifactAcquisitionServiceV2(
        ILocalNodeEdgeBundleAcquisition acquisition)
    {
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
    }

    public Task<HybridEdgePosCashShiftArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(request, nodeId, currentUserId, descriptor, cacheOnly: false, cancellationToken);
    }

    public Task<HybridEdgePosCashShiftArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(request, nodeId, currentUserId, descriptor, cacheOnly: true, cancellationToken);
    }

    public Task<HybridEdgePosCashShiftArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeExactCashShiftSnapshotArtifactV2 exactSnapshot,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            nodeId,
            currentUserId,
            descriptor,
            cacheOnly: true,
            cancellationToken,
            exactSnapshot);
    }

    /// <summary>
    /// When exactSnapshot is given, it replaces only the lifecycle snapshot fetch; the bootstrap
    /// bundle still comes from the cache. The first failing bundle ends the loop, so a caller never
    /// receives a partial pin list.
    /// </summary>
    private async Task<HybridEdgePosCashShiftArtifactAcquisitionResultV2> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool cacheOnly,
        CancellationToken cancellationToken,
        HybridEdgeExactCashShiftSnapshotArtifactV2? exactSnapshot = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(descriptor);
        cancellationToken.ThrowIfCancellationRequested();
        // The user id must be a hyphenated "D"-format GUID and not all zeros. Its scope hash must
        // equal the one the request carries, which ties the request to the current user. For
        // example, "not-a-guid" fails to parse and returns request_invalid before any fetch.
        if (!IsSupportedDescriptor(descriptor)
            || !IsCanonical(nodeId, 128)
            || !Guid.TryParseExact(currentUserId, "D", out var parsedUserId)
            || parsedUserId == Guid.Empty
            || !string.Equals(
                request.UserScopeSha256,
                EdgeUserScopeV1.ComputeSha256(parsedUserId),
                StringComparison.Ordinal)
            || RequiredBundleTypes.Any(bundleType => !request.IsValidForBundleType(bundleType)))
        {
            return Unavailable("edge_pos_cash_shift_artifact_request_invalid");
        }

        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(RequiredBundleTypes.Length);
        var effectiveRequest = request;
        HybridEdgePrincipalLeaseRotation? latestRotation = null;
        foreach (var bundleType in RequiredBundleTypes)
        {
            HybridEdgeBundleAcquisitionResult result;
            try
            {
                // An exact snapshot whose Bundle is null becomes an unavailable result. That
                // result then fails the IsAvailable check below, so the caller sees the
                // integrity_invalid reason, not this inner one.
                result = exactSnapshot is not null && bundleType == "pos-cash-shift-lifecycle-snapshot-v1"
                    ? exactSnapshot.Bundle ?? HybridEdgeBundleAcquisitionResult.Unavailable(
                        "cash_shift_exact_snapshot_unavailable")
                    : await (cacheOnly
                        ? _acquisition.AcquireCachedAsync(bundleType, effectiveRequest, cancellationToken)
                        : _acquisition.AcquireAsync(bundleType, effectiveRequest, cancellationToken))
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can tell it apart from a missing artifact.
                throw;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
            {
                // Any other exception from the acquisition port, except the three process-level
                // ones filtered above, becomes a plain unavailable result.
                return Unavailable("edge_pos_cash_shift_artifact_unavailable");
            }

            // A bundle is pinned only if it is available, its canonical payload extracts against
            // the current effective request, it yields an envelope, and it has a generation id.
            if (!result.IsAvailable
                || !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                    result,
                    effectiveRequest,
                    bundleType,
                    out var envelope,
                    out var canonicalPayload)
                || envelope is null
                || result.GenerationId is not { } generationId)
            {
                return Unavailable("edge_pos_cash_shift_artifact_integrity_invalid");
            }

            try
            {
                // The checked cast throws OverflowException when BusinessId is outside the int
                // range, and that exception is not caught here. Scope hash and role version come
                // from the original request, while the payload was validated against
                // effectiveRequest.
                pins.Add(new HybridEdgeCommandDispatchBundlePinV2(
                    bundleType,
                    checked((int)request.BusinessId),
                    branchId: null,
                    request.UserScopeSha256,
                    request.RoleVersion,
                    nodeId,
                    request.LocalDeviceId,
                    generationId,
                    envelope.Manifest.SnapshotVersion,
                    envelope.PayloadSha256));
            }
            finally
            {
                // The canonical payload bytes are wiped once the pin is built, even if building it
                // threw. Only the envelope's payload hash stays in the pin.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalPayload);
            }

            if (result.PrincipalLeaseRotation is { } rotation)
            {
                // Only the last rotation seen is returned. Later fetches use its token through
                // WithPrincipalLease.
                latestRotation = rotation;
                effectiveRequest = effectiveRequest.WithPrincipalLease(rotation.Token);
            }
        }

        // MoveToImmutable needs the count to equal the capacity. This line is reached only after
        // both bundle types added a pin, so the count is 2.
        return new HybridEdgePosCashShiftArtifactAcquisitionResultV2(
            IsAvailable: true,
            "edge_pos_cash_shift_artifacts_available",
            pins.MoveToImmutable(),
            latestRotation);
    }

    /// <summary>
    /// Two command shapes are accepted: lifecycle contract 2 on the lifecycle kernel, or movement
    /// contract 1 on the movement kernel. Either must also declare exactly the required bundle
    /// types.
    /// </summary>
    private static bool IsSupportedDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        var lifecycle = descriptor.CommandType == "cash-shift.lifecycle"
            && descriptor.CommandContractVersion == 2
            && descriptor.EngineVersion == "pos-cash-shift-lifecycle-kernel-v1";
        var movement = descriptor.CommandType == "cash-movement.created"
            && descriptor.CommandContractVersion == 1
            && descriptor.EngineVersion == "pos-cash-movement-kernel-v1";
        if ((!lifecycle && !movement) || !descriptor.RequiredBundleTypes.SequenceEqual(
            RequiredBundleTypes,
            StringComparer.Ordinal))
        {
            return false;
        }
        // A capability descriptor is not eligible merely by carrying kernel strings; it must be the
        // exact code-owned immutable descriptor, never a same-shaped forgery.
        return ReferenceEquals(
            HybridEdgePosCommandRegistryV2.Require(
                descriptor.CommandType,
                descriptor.CommandContractVersion,
                descriptor.EngineVersion),
            descriptor);
    }

    /// <summary>
    /// Null or empty values fail. So do values longer than the maximum, values with leading or
    /// trailing whitespace (" n1" fails), and values containing any control character.
    /// </summary>
    private static bool IsCanonical(string value, int maximum)
    {
        return value is { Length: > 0 }
            && value.Length <= maximum
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && value.All(character => !char.IsControl(character));
    }

    private static HybridEdgePosCashShiftArtifactAcquisitionResultV2 Unavailable(string reason)
    {
        return HybridEdgePosCashShiftArtifactAcquisitionResultV2.Unavailable(reason);
    }
}
