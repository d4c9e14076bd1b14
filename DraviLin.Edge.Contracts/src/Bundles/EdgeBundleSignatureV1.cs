/*
 * Carries a detached signature's protocol version, algorithm, key id and base64url value.
 */
namespace DraviLin.Edge.Contracts.Bundles;

public sealed record EdgeBundleSignatureV1(
    int Version,
    string Algorithm,
    string KeyId,
    string SignatureBase64Url);
