/*
 * Reports a cloud snapshot fetch either as a success holding the canonical bytes and the
 * descriptor, or as a failure holding only a disposition.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeBranchReconciliationCloudSnapshotFetchResult(
    bool Succeeded,
    string Disposition,
    ImmutableArray<byte> CanonicalDescriptor,
    HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1? Descriptor)
{
    /// <summary>
    /// A success always carries the fixed disposition reconciliation_cloud_snapshot_downloaded,
    /// together with the caller's bytes and descriptor.
    /// </summary>
    internal static HybridEdgeBranchReconciliationCloudSnapshotFetchResult Ready(
        ImmutableArray<byte> canonical,
        HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 descriptor) =>
        new(
            true,
            "reconciliation_cloud_snapshot_downloaded",
            canonical,
            descriptor);

    /// <summary>
    /// A failure uses an empty array rather than a default one and a null descriptor, so check
    /// Succeeded first.
    /// </summary>
    internal static HybridEdgeBranchReconciliationCloudSnapshotFetchResult Denied(
        string disposition) =>
        new(
            false,
            disposition,
            ImmutableArray<byte>.Empty,
            null);
}
