using DraviLin.Edge.Contracts;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local admitted print-lane result. Only <see cref="IsAvailable"/> is the
/// admission bit generic print layers may evaluate; failure reasons remain
/// diagnostic and cannot be reinterpreted as print permission.
/// </summary>
internal sealed record HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1(
    bool IsAvailable,
    string Reason,
    HybridEdgeOperationBoundPrintAuthoritySnapshotV1? PrintAuthority,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation = null,
    HybridEdgePrincipalLeaseRotation? IdentityPrincipalLeaseRotation = null)
{
    /// <summary>
    /// The reason strings are diagnostic values only; code deciding whether to print must read
    /// IsAvailable, never compare against these.
    /// </summary>
    internal const string AvailableReason = "edge_operation_bound_print_authority_available";
    internal const string InvalidRequestReason = "edge_operation_bound_print_authority_request_invalid";
    internal const string BundleUnavailableReason = "edge_operation_bound_print_authority_bundle_unavailable";
    internal const string PendingReason = "edge_operation_bound_print_authority_pending";
    internal const string IntegrityInvalidReason = "edge_operation_bound_print_authority_integrity_invalid";

    /// <summary>
    /// Always denies with no authority snapshot and no lease rotations; the reason is passed
    /// through unchecked, so callers should pass one of the constants above other than
    /// AvailableReason.
    /// </summary>
    internal static HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1 Unavailable(string reason)
        => new(false, reason, null, null, null);
}
