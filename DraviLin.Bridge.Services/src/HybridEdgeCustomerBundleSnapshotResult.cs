/*
 * Holds the outcome of getting an edge customer bundle snapshot: either a success with kernel
 * snapshots, contacts, local create dependencies and evidence, or a failure with only a reason
 * code. The two factory methods set the payload fields together or leave them all null.
 */
using System.Collections.Generic;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel.Customers;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeCustomerBundleSnapshotResult(
    bool IsAvailable,
    string Reason,
    PosCustomerCreateSnapshot? KernelSnapshot,
    PosCustomerCreateSnapshot? ExactKernelSnapshot,
    IReadOnlyList<PosCustomerContactV1>? Contacts,
    IReadOnlyDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>? LocalCreateDependencies,
    HybridEdgeCustomerBundleEvidence? Evidence,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    /// <summary>
    /// Sets a fixed reason code and takes every payload argument, including the lease rotation, as
    /// non-nullable.
    /// </summary>
    internal static HybridEdgeCustomerBundleSnapshotResult Available(
        PosCustomerCreateSnapshot snapshot,
        PosCustomerCreateSnapshot exactSnapshot,
        IReadOnlyList<PosCustomerContactV1> contacts,
        IReadOnlyDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1> localCreateDependencies,
        HybridEdgeCustomerBundleEvidence evidence,
        HybridEdgePrincipalLeaseRotation rotation)
        => new(
            true,
            "edge_customer_contacts_available",
            snapshot,
            exactSnapshot,
            contacts,
            localCreateDependencies,
            evidence,
            rotation);

    /// <summary>
    /// Leaves every payload field null but can still pass along a principal lease rotation.
    /// </summary>
    internal static HybridEdgeCustomerBundleSnapshotResult Unavailable(
        string reason,
        HybridEdgePrincipalLeaseRotation? rotation = null)
        => new(false, reason, null, null, null, null, null, rotation);
}

/// <summary>
/// Records where the bundle came from, how fresh it was, and its tag, generation, version and hash
/// values.
/// </summary>
internal sealed record HybridEdgeCustomerBundleEvidence(
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256);
