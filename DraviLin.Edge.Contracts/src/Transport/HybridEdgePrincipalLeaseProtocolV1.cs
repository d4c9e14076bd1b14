/*
 * Constants for principal lease tokens, which are JWTs signed with HS256, an HMAC-SHA-256
 * shared-key signature. They fix the issuer and audience, which use the same text, along with the
 * token type and lease domain. They also name the claims that carry the bridge token, the bridge,
 * node and local device ids, the business, the role version and the allowed bundle types.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePrincipalLeaseProtocolV1
{
    public const string Issuer = "DraviLin.HybridEdge.PrincipalLease";
    public const string Audience = "DraviLin.HybridEdge.PrincipalLease";
    public const string TokenType = "hybrid_edge_principal_lease_v1";
    public const string Domain = "DraviLin.HybridEdge.PrincipalLease.v1";
    public const string Algorithm = "HS256";
    public const string HeaderType = "JWT";
    public const string BridgeTokenIdClaim = "bridge_token_id";
    public const string CloudBridgeDeviceIdClaim = "bridge_device_id";
    public const string NodeIdClaim = "node_id";
    public const string LocalDeviceIdClaim = "local_device_id";
    public const string BusinessIdClaim = "BusinessId";
    public const string RoleVersionClaim = "RoleVersion";
    public const string TokenTypeClaim = "token_type";
    public const string DomainClaim = "lease_domain";
    public const string AllowedBundleTypesClaim = "allowed_bundle_types";
}
