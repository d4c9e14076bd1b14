using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Body of an operational identity status request: the tenant of record and the identity itself.
/// Identity members this contract does not name are kept apart, so duplicates can be refused.
/// </summary>
internal sealed class HybridEdgeOperationalCommandStatusIdentityJson
{
    public string? TenantId { get; init; }

    public IdentityJson Identity { get; init; } = new();

    internal HybridEdgeOperationalCommandStatusIdentityV6? ToIdentity()
        => TenantId is null || Identity.OperationId is null || Identity.IdempotencyKey is null ||
           Identity.OperationalEnvelopeSha256 is null
            ? null
            : new HybridEdgeOperationalCommandStatusIdentityV6(
                TenantId,
                Identity.BranchId,
                Identity.OperationId,
                Identity.IdempotencyKey,
                Identity.OperationalEnvelopeSha256);

    internal sealed class IdentityJson
    {
        public int? BranchId { get; init; }

        public string? OperationId { get; init; }

        public string? IdempotencyKey { get; init; }

        public string? OperationalEnvelopeSha256 { get; init; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? ExtensionData { get; init; }
    }
}
