/*
 * Header names carried on LAN transport requests: a session id, a proof made of an id, an issue
 * time and a signature, and an internal-gateway marker. Each is a compile-time constant, so every
 * user of a header reads exactly the same string.
 */
namespace DraviLin.Bridge.Services;

static class HybridEdgeLanTransportHeadersV1
{
    internal const string SessionId = "X-RenbeVex-Edge-Session-Id";
    internal const string ProofId = "X-RenbeVex-Edge-Proof-Id";
    internal const string ProofIssuedAt = "X-RenbeVex-Edge-Proof-Issued-At";
    internal const string ProofSignature = "X-RenbeVex-Edge-Proof-Signature";
    internal const string InternalGateway = "X-RenbeVex-Edge-Internal-Gateway";
}
