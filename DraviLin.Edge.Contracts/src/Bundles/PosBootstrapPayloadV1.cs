using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Represents the fail-closed POS bootstrap payload v1.
/// </summary>
/// <remarks>
/// The canonical JSON form of this payload is the encrypted content of a
/// bootstrap bundle; nothing here seals a payload. Decrypted payload bytes
/// are parsed with <see cref="PosBundlePayloadParserV1"/>.
///
/// Strict deserialization (<see cref="JsonUnmappedMemberHandling.Disallow"/>)
/// rejects unmapped members, so a payload cannot carry a second identity,
/// credential, or role list that the record silently ignores.
/// </remarks>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosBootstrapPayloadV1
{
    /// <summary>Defines the maximum canonical payload size in bytes.</summary>
    public const int MaximumCanonicalPayloadBytes = 4_194_304;

    /// <summary>
    /// Initializes a validated v1 payload.
    /// </summary>
    /// <param name="scope">The required binding scope fields.</param>
    /// <param name="business">The required validated business snapshot.</param>
    /// <param name="principal">The authenticated endpoint-user snapshot.</param>
    /// <param name="offlineUsers">The complete empty offline local user set.</param>
    public PosBootstrapPayloadV1(
        PosBootstrapScopeV1 scope,
        PosBootstrapBusinessSnapshotV1 business,
        PosBootstrapPrincipalSnapshotV1 principal,
        PosOfflineUserSetV1 offlineUsers)
        : this(1, "pos-bootstrap-v1", scope, business, principal, offlineUsers)
    {
    }

    /// <summary>
    /// Initializes a strict v1 payload from trusted JSON inputs.
    /// </summary>
    /// <param name="contractVersion">The exact synced contract version.</param>
    /// <param name="bundleType">The exact bootstrap bundle type.</param>
    /// <param name="scope">The required binding scope fields.</param>
    /// <param name="business">The required validated business snapshot.</param>
    /// <param name="principal">The authenticated endpoint-user snapshot.</param>
    /// <param name="offlineUsers">The complete empty offline local user set.</param>
    [JsonConstructor]
    public PosBootstrapPayloadV1(
        int contractVersion,
        string bundleType,
        PosBootstrapScopeV1 scope,
        PosBootstrapBusinessSnapshotV1 business,
        PosBootstrapPrincipalSnapshotV1 principal,
        PosOfflineUserSetV1 offlineUsers)
    {
        // Both constructors route through these checks, so the convenience overload cannot bypass
        // them; the version and type are fixed literals that the getters also return.
        if (contractVersion != 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The POS bootstrap contract version is unsupported.");
        }
        // The ordinal comparison rejects case variants such as "POS-bootstrap-v1".
        if (!string.Equals(bundleType, "pos-bootstrap-v1", StringComparison.Ordinal))
        {
            throw new ArgumentException("The POS bootstrap bundle type is invalid.", nameof(bundleType));
        }
        // Null checks come before the cross-checks because the comparisons below dereference every
        // part.
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(business);
        ArgumentNullException.ThrowIfNull(principal);
        ArgumentNullException.ThrowIfNull(offlineUsers);
        // The business snapshot must describe the same business the scope names; a payload mixing
        // one business's data with another's scope fails here.
        if (business.Id != scope.BusinessId)
        {
            throw new ArgumentException(
                "The business snapshot must match the payload scope.",
                nameof(business));
        }
        // Both the role-scope hash and the role version must agree with the scope, so a principal
        // snapshot from an older role assignment is rejected even when its hash matches.
        if (!string.Equals(principal.UserScopeSha256, scope.UserScopeSha256, StringComparison.Ordinal) ||
            principal.RoleVersion != scope.RoleVersion)
        {
            throw new ArgumentException(
                "The principal snapshot must match the payload scope.",
                nameof(principal));
        }
        // The offline user set must name the scope's business both as its owner and as its branch
        // business; either mismatch fails.
        if (offlineUsers.BusinessId != scope.BusinessId || offlineUsers.BranchBusinessId != scope.BusinessId)
        {
            throw new ArgumentException(
                "The offline user set must match the payload scope.",
                nameof(offlineUsers));
        }

        // Properties are assigned only after every check passes, so no partly validated payload
        // can be observed.
        Scope = scope;
        Business = business;
        Principal = principal;
        OfflineUsers = offlineUsers;
    }

    /// <summary>Gets the contract JSON field <c>contractVersion</c>.</summary>
    public int ContractVersion => 1;

    /// <summary>Gets the contract JSON field <c>bundleType</c>.</summary>
    public string BundleType => "pos-bootstrap-v1";

    /// <summary>Gets the payload JSON field <c>scope</c>.</summary>
    public PosBootstrapScopeV1 Scope { get; }

    /// <summary>Gets the payload JSON field <c>business</c>.</summary>
    public PosBootstrapBusinessSnapshotV1 Business { get; }

    /// <summary>Gets the payload JSON field <c>principal</c>.</summary>
    public PosBootstrapPrincipalSnapshotV1 Principal { get; }

    /// <summary>Gets the payload JSON field <c>offlineUsers</c>.</summary>
    public PosOfflineUserSetV1 OfflineUsers { get; }
}
