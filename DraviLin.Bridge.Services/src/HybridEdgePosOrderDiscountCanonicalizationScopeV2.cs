/*
 * Immutable record with value equality that holds business, node, device and user identity, a role
 * version and a first local sequence.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderDiscountCanonicalizationScopeV2(
    int BusinessId,
    string NodeId,
    string LocalDeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    long FirstLocalSequence);
