namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The part of a LAN principal session that readiness reports: who, for which business and role
/// version, on which client device and node, under which fencing epoch, until when. The client key
/// and permissions stay out.
/// </summary>
public sealed record HybridEdgeLanSessionScopeV1(
    Guid UserId,
    int BusinessId,
    int RoleVersion,
    string ClientDeviceId,
    string NodeId,
    long FencingEpoch,
    DateTimeOffset ExpiresAtUtc);
