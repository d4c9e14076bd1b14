/*
 * Holds the stored state of one offline capability lease, and a set of such leases in which one is
 * marked active. State Create copies every scope value, computes TokenSha256 from the raw token
 * through the contract type, and only returns the state after the contract's ValidateState has
 * checked the assembled record. The set's Create snapshots the leases and rejects the set unless
 * exactly the active id and epoch pair appear together on some non-null lease. Both ToString
 * overrides return fixed redacted text, so logging either record prints no field values.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The constructor and Deconstruct use the same 26 values in the same order. Adding or moving a
/// property means updating both, plus the argument list in Create, in matching positions.
/// </summary>
internal sealed record HybridEdgeOfflineCapabilityLeaseStateV2
{
    /// <summary>
    /// Assigns values as given without any checks, so a state built here directly skips the
    /// ValidateState call that Create makes.
    /// </summary>
    public HybridEdgeOfflineCapabilityLeaseStateV2(
        string Token,
        string ScopeKey,
        string Capability,
        string Permission,
        string CommandType,
        int CommandContractVersion,
        Guid LeaseId,
        long FencingEpoch,
        int BusinessId,
        int? BranchId,
        string NodeId,
        string LocalDeviceId,
        Guid CloudBridgeDeviceId,
        Guid BridgeTokenId,
        Guid UserId,
        string UserScopeSha256,
        int RoleVersion,
        string EngineVersion,
        Guid ParentPrincipalLeaseId,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentBranchAuthority,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset NotBeforeUtc,
        DateTimeOffset ExpiresAtUtc,
        string TokenSha256,
        ImmutableArray<string> RequiredUserPermissions,
        string RequiredUserPermissionsSha256)
    {
        this.Token = Token;
        this.ScopeKey = ScopeKey;
        this.Capability = Capability;
        this.Permission = Permission;
        this.CommandType = CommandType;
        this.CommandContractVersion = CommandContractVersion;
        this.LeaseId = LeaseId;
        this.FencingEpoch = FencingEpoch;
        this.BusinessId = BusinessId;
        this.BranchId = BranchId;
        this.NodeId = NodeId;
        this.LocalDeviceId = LocalDeviceId;
        this.CloudBridgeDeviceId = CloudBridgeDeviceId;
        this.BridgeTokenId = BridgeTokenId;
        this.UserId = UserId;
        this.UserScopeSha256 = UserScopeSha256;
        this.RoleVersion = RoleVersion;
        this.EngineVersion = EngineVersion;
        this.ParentPrincipalLeaseId = ParentPrincipalLeaseId;
        this.ParentBranchAuthority = ParentBranchAuthority;
        this.IssuedAtUtc = IssuedAtUtc;
        this.NotBeforeUtc = NotBeforeUtc;
        this.ExpiresAtUtc = ExpiresAtUtc;
        this.TokenSha256 = TokenSha256;
        this.RequiredUserPermissions = RequiredUserPermissions;
        this.RequiredUserPermissionsSha256 = RequiredUserPermissionsSha256;
    }

    /// <summary>
    /// System.Text.Json leaves the raw token out of serialized output, so persisted JSON carries
    /// TokenSha256 but not Token itself.
    /// </summary>
    [JsonIgnore]
    public string Token { get; init; }

    public string ScopeKey { get; init; }

    public string Capability { get; init; }

    public string Permission { get; init; }

    public string CommandType { get; init; }

    public int CommandContractVersion { get; init; }

    public Guid LeaseId { get; init; }

    public long FencingEpoch { get; init; }

    public int BusinessId { get; init; }

    public int? BranchId { get; init; }

    public string NodeId { get; init; }

    public string LocalDeviceId { get; init; }

    public Guid CloudBridgeDeviceId { get; init; }

    public Guid BridgeTokenId { get; init; }

    public Guid UserId { get; init; }

    public string UserScopeSha256 { get; init; }

    public int RoleVersion { get; init; }

    public string EngineVersion { get; init; }

    public Guid ParentPrincipalLeaseId { get; init; }

    public HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentBranchAuthority { get; init; }

    public DateTimeOffset IssuedAtUtc { get; init; }

    public DateTimeOffset NotBeforeUtc { get; init; }

    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>
    /// Create derives this from the token argument rather than reading it from the scope, so the
    /// hash always matches the token the state was built with.
    /// </summary>
    public string TokenSha256 { get; init; }

    public ImmutableArray<string> RequiredUserPermissions { get; init; }

    public string RequiredUserPermissionsSha256 { get; init; }

    internal static HybridEdgeOfflineCapabilityLeaseStateV2 Create(
        string token,
        HybridEdgeOfflineCapabilityLeaseScopeV2 scope)
    {
        // Only the scope is null-checked here; the token goes straight to ComputeTokenSha256 and
        // the constructor.
        ArgumentNullException.ThrowIfNull(scope);
        var state = new HybridEdgeOfflineCapabilityLeaseStateV2(
            token,
            scope.ScopeKey,
            scope.Capability,
            scope.Permission,
            scope.CommandType,
            scope.CommandContractVersion,
            scope.LeaseId,
            scope.FencingEpoch,
            scope.BusinessId,
            scope.BranchId,
            scope.NodeId,
            scope.LocalDeviceId,
            scope.CloudBridgeDeviceId,
            scope.BridgeTokenId,
            scope.UserId,
            scope.UserScopeSha256,
            scope.RoleVersion,
            scope.EngineVersion,
            scope.ParentPrincipalLeaseId,
            scope.ParentBranchAuthority,
            scope.IssuedAtUtc,
            scope.NotBeforeUtc,
            scope.ExpiresAtUtc,
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ComputeTokenSha256(token),
            scope.RequiredUserPermissions,
            scope.RequiredUserPermissionsSha256);
        // Validation runs on the finished record, so it also sees the freshly computed token hash.
        // If it throws, the caller gets no state.
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(state);
        return state;
    }

    /// <summary>
    /// Enables positional deconstruction such as var (token, scopeKey, …) = state. The out
    /// parameters follow the constructor order exactly.
    /// </summary>
    public void Deconstruct(
        out string Token,
        out string ScopeKey,
        out string Capability,
        out string Permission,
        out string CommandType,
        out int CommandContractVersion,
        out Guid LeaseId,
        out long FencingEpoch,
        out int BusinessId,
        out int? BranchId,
        out string NodeId,
        out string LocalDeviceId,
        out Guid CloudBridgeDeviceId,
        out Guid BridgeTokenId,
        out Guid UserId,
        out string UserScopeSha256,
        out int RoleVersion,
        out string EngineVersion,
        out Guid ParentPrincipalLeaseId,
        out HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentBranchAuthority,
        out DateTimeOffset IssuedAtUtc,
        out DateTimeOffset NotBeforeUtc,
        out DateTimeOffset ExpiresAtUtc,
        out string TokenSha256,
        out ImmutableArray<string> RequiredUserPermissions,
        out string RequiredUserPermissionsSha256)
    {
        Token = this.Token;
        ScopeKey = this.ScopeKey;
        Capability = this.Capability;
        Permission = this.Permission;
        CommandType = this.CommandType;
        CommandContractVersion = this.CommandContractVersion;
        LeaseId = this.LeaseId;
        FencingEpoch = this.FencingEpoch;
        BusinessId = this.BusinessId;
        BranchId = this.BranchId;
        NodeId = this.NodeId;
        LocalDeviceId = this.LocalDeviceId;
        CloudBridgeDeviceId = this.CloudBridgeDeviceId;
        BridgeTokenId = this.BridgeTokenId;
        UserId = this.UserId;
        UserScopeSha256 = this.UserScopeSha256;
        RoleVersion = this.RoleVersion;
        EngineVersion = this.EngineVersion;
        ParentPrincipalLeaseId = this.ParentPrincipalLeaseId;
        ParentBranchAuthority = this.ParentBranchAuthority;
        IssuedAtUtc = this.IssuedAtUtc;
        NotBeforeUtc = this.NotBeforeUtc;
        ExpiresAtUtc = this.ExpiresAtUtc;
        TokenSha256 = this.TokenSha256;
        RequiredUserPermissions = this.RequiredUserPermissions;
        RequiredUserPermissionsSha256 = this.RequiredUserPermissionsSha256;
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise list every property,
    /// including Token, in the output.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeOfflineCapabilityLeaseStateV2 { Token = [REDACTED], Lease = [REDACTED], " +
        "Authority = [REDACTED], Binding = [REDACTED] }";
}

/// <summary>
/// ActiveLeaseId and ActiveFencingEpoch together name the current lease among Leases. The primary
/// constructor is reachable directly and skips the checks in Create.
/// </summary>
internal sealed record HybridEdgeOfflineCapabilityLeaseStateSetV2(
    Guid ActiveLeaseId,
    long ActiveFencingEpoch,
    ImmutableArray<HybridEdgeOfflineCapabilityLeaseStateV2> Leases)
{
    internal static HybridEdgeOfflineCapabilityLeaseStateSetV2 Create(
        Guid activeLeaseId,
        long activeFencingEpoch,
        IEnumerable<HybridEdgeOfflineCapabilityLeaseStateV2> leases)
    {
        ArgumentNullException.ThrowIfNull(leases);
        // CreateRange enumerates the source once. The checks below and the stored array therefore
        // see the same items, and later changes to the source sequence do not reach the set.
        var immutableLeases = ImmutableArray.CreateRange(leases);
        // Rejects an empty id, an epoch that fails IsValidMonotonicCounter, an empty lease list,
        // or a list with no lease matching both values. For example, active id A with epoch 5
        // fails when the only lease with id A has epoch 4. Null entries are skipped by the match
        // but stay in the stored array.
        if (activeLeaseId == Guid.Empty ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsValidMonotonicCounter(activeFencingEpoch) ||
            immutableLeases.IsDefaultOrEmpty ||
            !immutableLeases.Any(lease => lease is not null &&
                lease.LeaseId == activeLeaseId &&
                lease.FencingEpoch == activeFencingEpoch))
        {
            // One generic message covers every failing condition, attributed to the leases
            // parameter.
            throw new ArgumentException(
                "The protected V2 offline capability lease state set is invalid.",
                nameof(leases));
        }

        return new HybridEdgeOfflineCapabilityLeaseStateSetV2(
            activeLeaseId,
            activeFencingEpoch,
            immutableLeases);
    }

    /// <summary>
    /// Fixed text, so neither the active lease values nor the contained leases appear when the set
    /// is logged.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeOfflineCapabilityLeaseStateSetV2 { ActiveLease = [REDACTED], Leases = [REDACTED] }";
}
