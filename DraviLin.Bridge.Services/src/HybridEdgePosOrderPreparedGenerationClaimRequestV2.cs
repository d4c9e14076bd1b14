/*
 * Holds the identifiers, payload hash, command creation time, descriptor and authority binding
 * that travel together as one request, as an immutable record with value equality.
 */
using DraviLin.Edge.Contracts.Transport;

using System.Text.Encodings.Web;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderPreparedGenerationClaimRequestV2(
    string PreparedGenerationContextId,
    string OperationId,
    string IdempotencyKey,
    string CanonicalPayloadSha256,
    DateTimeOffset CommandCreatedAtUtc,
    HybridEdgePosCommandDescriptorV2 Descriptor,
    HybridEdgeBundleAcquisitionAuthorityBinding CurrentAuthority)
{
    /// <summary>
    /// Overrides the record's default ToString, which would list every member value, so that
    /// logging shows only fixed placeholders instead of the identifiers, key, hash or authority.
    /// </summary>
    public override string ToString() =>
        "HybridEdgePosOrderPreparedGenerationClaimRequestV2 { PreparedGeneration = [REDACTED], Operation = [REDACTED], Payload = [PROTECTED], Authority = [PROTECTED] }";
}
