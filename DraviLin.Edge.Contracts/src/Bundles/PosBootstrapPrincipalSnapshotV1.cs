using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Immutable device-held RBAC observation of the bootstrap principal. It
/// carries no principal or business identifier, only a user scope hash.
/// </summary>
public sealed record PosBootstrapPrincipalSnapshotV1
{
    /// <summary>
    /// Initializes a canonical snapshot, normalizing and bounding the granted permissions.
    /// </summary>
    [JsonConstructor]
    public PosBootstrapPrincipalSnapshotV1(
        string userScopeSha256,
        int roleVersion,
        bool isBusinessOwner,
        string? position,
        ImmutableArray<string> grantedPermissions)
    {
        // Rejects zero and negative versions up front, before any normalization work runs.
        if (roleVersion <= 0)
            throw new ArgumentOutOfRangeException(nameof(roleVersion), "Role version must be positive.");

        // Stored trimmed and lower-case, so equal hashes compare ordinally regardless of input
        // casing or padding.
        UserScopeSha256 = PosBootstrapContractGuard.NormalizeSha256(
            userScopeSha256, nameof(userScopeSha256));
        RoleVersion = roleVersion;
        IsBusinessOwner = isBusinessOwner;
        Position = PosBootstrapContractGuard.NormalizeOptionalPosition(position);
        // The set holds at most one entry past the bound, so exceeding it is detectable without
        // materializing a huge input.
        var normalizedPermissions = NormalizeGrantedPermissions(grantedPermissions);
        // Counted after de-duplication: 300 copies of one permission yield a single entry and
        // pass.
        if (normalizedPermissions.Length > PosBootstrapContractGuard.MaximumPermissionCount)
            throw new ArgumentException(
                "The granted permission count exceeds the v1 contract bound.",
                nameof(grantedPermissions));
        GrantedPermissions = normalizedPermissions;
    }

    /// <summary>
    /// Convenience overload for constructing from any sequence.
    /// Internally converts to ImmutableArray for validation.
    /// </summary>
    public PosBootstrapPrincipalSnapshotV1(
        string userScopeSha256,
        int roleVersion,
        bool isBusinessOwner,
        string? position,
        IEnumerable<string> grantedPermissions)
        : this(
            userScopeSha256,
            roleVersion,
            isBusinessOwner,
            position,
            NormalizeGrantedPermissions(grantedPermissions))
    {
    }

    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
    public bool IsBusinessOwner { get; }
    public string? Position { get; }
    public ImmutableArray<string> GrantedPermissions { get; }

    /// <summary>
    /// Validated, distinct, ordinal-sorted permission set, taken up to one past
    /// the bound so that an oversized set can be detected. Sorting removes
    /// construction-order and culture ambiguity.
    /// </summary>
    private static ImmutableArray<string> NormalizeGrantedPermissions(
        IEnumerable<string> grantedPermissions)
    {
        // Guards the IEnumerable overload; a default ImmutableArray in the JSON constructor is not
        // checked here.
        ArgumentNullException.ThrowIfNull(grantedPermissions, nameof(grantedPermissions));
        return grantedPermissions
                .Select(PosBootstrapContractGuard.ValidatePermission)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(permission => permission, StringComparer.Ordinal)
                .Take(PosBootstrapContractGuard.MaximumPermissionCount + 1)
                .ToImmutableArray();
    }
}
