/*
 * Defines immutable LAN contract records: a principal session binding that checks its inputs when
 * built and can be matched against a leader descriptor, an operation admission decision, and a
 * readiness snapshot that combines gateway, cloud, LAN, leader and session state. The binding
 * sends its string checks to HybridEdgeLanLeaderDescriptorV1.NormalizeIdentity. It accepts a
 * leader only when business, node, fencing epoch and leader currency all match, inside the
 * binding's own validity window.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Principal ve business anahtarlarıyla bağlanmış oturum kanıtı yalnız aktif leader için kabul edilir.
/// </summary>
public sealed record HybridEdgeLanPrincipalSessionBindingV1
{
    /// <summary>
    /// Arguments are checked in order and the first invalid one throws, so any built binding has a
    /// non-empty user, a positive business id, role version and epoch, at least one permission and
    /// a positive window.
    /// </summary>
    public HybridEdgeLanPrincipalSessionBindingV1(
        Guid userId,
        int businessId,
        int roleVersion,
        string clientDeviceId,
        string clientKeyThumbprint,
        string nodeId,
        long fencingEpoch,
        IEnumerable<string> permissions,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc)
    {
        if (userId == Guid.Empty) throw new ArgumentException("User identity is required.", nameof(userId));
        UserId = userId;
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        BusinessId = businessId;
        if (roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(roleVersion));
        RoleVersion = roleVersion;
        // Device id, key thumbprint and node id share the identity normalizer with a cap of 128,
        // and the parameter name is passed along so that its exceptions name the offending
        // argument.
        ClientDeviceId = HybridEdgeLanLeaderDescriptorV1.NormalizeIdentity(clientDeviceId, 128, nameof(clientDeviceId));
        ClientKeyThumbprint = HybridEdgeLanLeaderDescriptorV1.NormalizeIdentity(clientKeyThumbprint, 128, nameof(clientKeyThumbprint));
        NodeId = HybridEdgeLanLeaderDescriptorV1.NormalizeIdentity(nodeId, 128, nameof(nodeId));
        if (fencingEpoch <= 0) throw new ArgumentOutOfRangeException(nameof(fencingEpoch));
        FencingEpoch = fencingEpoch;
        Permissions = NormalizePermissions(permissions);
        // A zero-length window throws, so issued and expiring both at 10:00 fails, and a default
        // issue time is rejected even when the expiry is later.
        if (issuedAtUtc == default || expiresAtUtc <= issuedAtUtc) throw new ArgumentException("The LAN principal binding window must be positive.", nameof(expiresAtUtc));
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
    }

    /// <summary>
    /// Computed rather than stored, so every instance reports 1.
    /// </summary>
    public int ContractVersion => 1;
    public Guid UserId { get; }
    public int BusinessId { get; }
    public int RoleVersion { get; }
    public string ClientDeviceId { get; }
    public string ClientKeyThumbprint { get; }
    public string NodeId { get; }
    public long FencingEpoch { get; }
    public ImmutableArray<string> Permissions { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>
    /// Node ids compare ordinally, so a case difference fails the match. The window is half-open: a
    /// binding issued at 10:00 and expiring at 11:00 matches at 10:00 but not at 11:00.
    /// </summary>
    public bool MatchesLeader(HybridEdgeLanLeaderDescriptorV1 leader, DateTimeOffset nowUtc)
        => leader.BusinessId == BusinessId &&
           string.Equals(leader.NodeId, NodeId, StringComparison.Ordinal) &&
           leader.FencingEpoch == FencingEpoch &&
           leader.IsCurrent(nowUtc) &&
           IssuedAtUtc <= nowUtc.ToUniversalTime() &&
           ExpiresAtUtc > nowUtc.ToUniversalTime();

    /// <summary>
    /// Values are normalized with a cap of 256, deduplicated, then sorted ordinally, so the stored
    /// array does not depend on input order and inputs that normalize to the same string keep one
    /// copy.
    /// </summary>
    private static ImmutableArray<string> NormalizePermissions(IEnumerable<string> permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        var normalized = permissions
            .Select(value => HybridEdgeLanLeaderDescriptorV1.NormalizeIdentity(value, 256, nameof(permissions)))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToImmutableArray();
        // Emptiness is tested after deduplication: a null sequence has already thrown above, and
        // an empty sequence throws here.
        if (normalized.Length == 0) throw new ArgumentException("At least one permission is required.", nameof(permissions));
        return normalized;
    }
}

/// <summary>Offline işlem başlamadan önce hangi operasyonun kabul edileceğini açıklar.</summary>
public sealed record HybridEdgeOperationAdmissionV1(
    string Operation,
    bool Allowed,
    string Reason,
    DateTimeOffset? ValidUntilUtc);

/// <summary>
/// Edge makinesinin managed gateway, bulut, leader ve oturum durumunu tek görüntü olarak taşır.
/// </summary>
public sealed record HybridEdgeLanReadinessV1(
    string State,
    string Reason,
    string ManagedGatewayState,
    bool CloudReachable,
    bool LanReachable,
    string? LeaderNodeId,
    long? LeaderFencingEpoch,
    int PendingCount,
    int AckUncertainCount,
    DateTimeOffset? LastCloudSuccessUtc,
    DateTimeOffset? LastCloudSyncUtc,
    bool IsReconciling,
    string? QuarantineReason,
    bool VersionCompatible,
    HybridEdgeLanSessionScopeV1? Session,
    IReadOnlyList<HybridEdgeOperationAdmissionV1> Admissions);
