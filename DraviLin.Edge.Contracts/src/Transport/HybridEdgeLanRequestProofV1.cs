/*
 * Immutable positional record carrying one request proof: session and proof ids, method, canonical
 * path and query, body hash, issue time and signature; it checks none of them.
 */
namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeLanRequestProofV1(
    Guid SessionId,
    Guid ProofId,
    string Method,
    string CanonicalPathAndQuery,
    string BodySha256,
    DateTimeOffset IssuedAtUtc,
    string SignatureBase64Url);
