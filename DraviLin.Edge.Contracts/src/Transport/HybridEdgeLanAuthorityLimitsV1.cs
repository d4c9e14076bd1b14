/*
 * Fixed limits for LAN Leader leases, sessions, request proofs, identifiers, endpoints,
 * certificates, public keys and permission lists.
 */
namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Strict LAN Leader lease and response-defense-in-depth limits.</summary>
public static class HybridEdgeLanAuthorityLimitsV1
{
    public static readonly TimeSpan MaximumLeaderLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan MaximumSessionLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// A request proof older than 45 seconds falls outside this limit.
    /// </summary>
    public static readonly TimeSpan MaximumRequestProofAge = TimeSpan.FromSeconds(45);

    public const int MaximumNodeIdLength = 128;
    public const int MaximumClientDeviceIdLength = 128;
    public const int MaximumEndpointLength = 512;
    /// <summary>
    /// Sizes are in bytes: 32 KiB for DER certificates and 1 KiB for SPKI keys.
    /// </summary>
    public const int MaximumCertificateDerBytes = 32 * 1024;
    public const int MaximumPublicKeySpkiBytes = 1024;
    public const int MaximumPermissions = 256;
    public const int MaximumPermissionLength = 256;
}
