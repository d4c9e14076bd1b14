/*
 * Defines the result record and the service interface for acquiring v2 inventory artifacts for a
 * POS command. Unavailable results are built only through the factory. The factory accepts just
 * three of the reason constants and always gives an empty pin list and no lease rotation. ToString
 * hides pins and lease rotation details. The interface's cached acquisition has a default body
 * that reports the artifact as unavailable unless an implementer overrides it.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosInventoryArtifactAcquisitionResultV2
{
    /// <summary>
    /// AvailableReason is not one of the codes that Unavailable accepts.
    /// </summary>
    internal const string AvailableReason = "edge_pos_inventory_artifacts_available";
    internal const string InvalidRequestReason = "edge_pos_inventory_artifact_request_invalid";
    internal const string ArtifactUnavailableReason = "edge_pos_inventory_artifact_unavailable";
    internal const string ArtifactIntegrityInvalidReason = "edge_pos_inventory_artifact_integrity_invalid";

    public HybridEdgePosInventoryArtifactAcquisitionResultV2(
        bool IsAvailable,
        string Reason,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
        HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
    {
        this.IsAvailable = IsAvailable;
        this.Reason = Reason;
        this.BundlePins = BundlePins;
        this.PrincipalLeaseRotation = PrincipalLeaseRotation;
    }

    public bool IsAvailable { get; init; }

    public string Reason { get; init; }

    public ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins { get; init; }

    public HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; init; }

    /// <summary>
    /// The out parameters come in the same order as the constructor parameters, so positional
    /// deconstruction mirrors construction.
    /// </summary>
    public void Deconstruct(
        out bool IsAvailable,
        out string Reason,
        out ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
        out HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
    {
        IsAvailable = this.IsAvailable;
        Reason = this.Reason;
        BundlePins = this.BundlePins;
        PrincipalLeaseRotation = this.PrincipalLeaseRotation;
    }

    /// <summary>
    /// Only IsAvailable and Reason are printed; pins and lease rotation are replaced by fixed
    /// placeholder text.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosInventoryArtifactAcquisitionResultV2)} {{ "
            + $"IsAvailable = {IsAvailable}, Reason = {Reason}, "
            + "BundlePins = [PROTECTED], PrincipalLeaseRotation = [REDACTED] }";

    internal static HybridEdgePosInventoryArtifactAcquisitionResultV2 Unavailable(string reason)
    {
        // Any other reason, including AvailableReason, throws ArgumentOutOfRangeException. This
        // keeps unavailable results limited to the known failure codes.
        if (reason is not InvalidRequestReason
            and not ArtifactUnavailableReason
            and not ArtifactIntegrityInvalidReason)
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }
        return new HybridEdgePosInventoryArtifactAcquisitionResultV2(
            false,
            reason,
            ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty,
            null);
    }
}

internal interface IHybridEdgePosInventoryArtifactAcquisitionServiceV2
{
    Task<HybridEdgePosInventoryArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken);

    /// <summary>
    /// Default interface implementation: without an override it always returns
    /// ArtifactUnavailableReason and ignores every argument, including
    /// expectedInventoryPayloadSha256.
    /// </summary>
    Task<HybridEdgePosInventoryArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken,
        string? expectedInventoryPayloadSha256 = null)
        => Task.FromResult(
            HybridEdgePosInventoryArtifactAcquisitionResultV2.Unavailable(
                HybridEdgePosInventoryArtifactAcquisitionResultV2.ArtifactUnavailableReason));
}
