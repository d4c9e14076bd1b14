namespace DraviLin.Bridge.Services;

/// <summary>
/// Version 6 of the operational identity status contract: its media type, protocol and schema
/// headers, and how an identity is bound to the authority and route it is read under.
/// </summary>
internal static class HybridEdgeOperationalIdentityCommandStatusContractV6
{
    internal const string ContentType = "application/vnd.renbevex.operational-identity-status.v6+json";
    internal const string RequestProtocolVersionHeader = "X-Hybrid-Edge-Protocol-Version";
    internal const int ProtocolVersion = 6;
    internal const string RequestSchemaHeader = "X-Hybrid-Edge-Request-Schema";
    internal const string RequestSchema = "operational-identity-status.v6";
    internal const string BindingMismatchReason = "operational_identity_binding_mismatch";

    /// <summary>
    /// The identity's tenant must be the authority's; its branch must match the authority's branch
    /// and the route's branch when those are given. The result carries the route's branch. A
    /// missing identity is malformed (FormatException); a mismatch throws
    /// HybridEdgeOperationalIdentityBindingMismatchException.
    /// </summary>
    internal static HybridEdgeOperationalCommandStatusIdentityV6 NormalizeAndIngestIdentity(
        HybridEdgeOperationalCommandStatusIdentityV6? identity,
        string authorityTenantId,
        int? authorityBranchId,
        int? routeScopeBranchId)
    {
        if (identity is null)
        {
            throw new FormatException("The operational identity is missing.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(authorityTenantId);
        if (!string.Equals(identity.TenantId, authorityTenantId, StringComparison.Ordinal) ||
            (authorityBranchId is { } authorityBranch && identity.BranchId != authorityBranch) ||
            (routeScopeBranchId is { } routeBranch && identity.BranchId is { } identityBranch && identityBranch != routeBranch))
        {
            throw new HybridEdgeOperationalIdentityBindingMismatchException(BindingMismatchReason);
        }

        return identity with { BranchId = routeScopeBranchId ?? identity.BranchId };
    }

    /// <summary>
    /// A version 7 identity seen through this contract: the same identity in V6 canonical form.
    /// </summary>
    internal static HybridEdgeOperationalCommandStatusIdentityV6 CompatibilityIdentity(
        HybridEdgeOperationalCommandStatusIdentityV6 current)
        => HybridEdgeOperationalCommandStatusIdentityV6.Normalize(current);
}
