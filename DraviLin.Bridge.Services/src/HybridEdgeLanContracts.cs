/*
 * Declares how LAN access is resolved and checked: binding a device lease to a LAN principal
 * session, supplying the managed gateway's environment, and registering sessions and authorizing
 * individual requests. The session resolver is public, while the gateway environment and session
 * seams are internal to the assembly.
 */
using System.Net;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    public interface IHybridEdgeLanPrincipalSessionResolver
    {
        /// <summary>
        /// The result may be null, and lanSessionId is optional with a default of null.
        /// </summary>
        HybridEdgeLanPrincipalSessionBindingV1? Resolve(
            LocalNodeDeviceLeaseValidationResult legacyLease,
            string? lanSessionId = null);

        bool IsCurrent(HybridEdgeLanPrincipalSessionBindingV1 binding);
    }

    internal interface IHybridEdgeManagedLanGatewayEnvironment
    {
        Configuration GetConfiguration();

        Task<HybridEdgeManagedLanCertificateMaterial> ResolveInstalledMaterialAsync(
            string nodeId,
            string endpointBaseUrl,
            string spkiSha256,
            CancellationToken cancellationToken);

        HybridEdgeManagedLanFirewallVerdict EnsureFirewallRule(int port);

        IPAddress? TryParseBindAddress(string value);

        Uri InnerHostBaseUri { get; }
    }

    internal interface IHybridEdgeManagedLanGatewaySessions
    {
        Task<HybridEdgeLanSessionRegistrationResult> RegisterAsync(
            ReadOnlyMemory<byte> canonicalEnvelope,
            CancellationToken cancellationToken);

        /// <summary>
        /// Authorization receives the session and proof ids, the issue time, the signature, the
        /// method, the path with query, and the body bytes together, so all of them form the input
        /// being checked.
        /// </summary>
        Task<HybridEdgeLanRequestAuthorization> AuthorizeAsync(
            Guid sessionId,
            Guid proofId,
            DateTimeOffset issuedAtUtc,
            string signatureBase64Url,
            string method,
            string pathAndQuery,
            ReadOnlyMemory<byte> body,
            CancellationToken cancellationToken);
    }
}
