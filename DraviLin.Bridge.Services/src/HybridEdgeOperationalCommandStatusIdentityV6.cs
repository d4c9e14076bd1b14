namespace DraviLin.Bridge.Services;

/// <summary>
/// The operational identity of one command as a status lookup key: tenant, optional branch,
/// operation id, idempotency key and the SHA-256 of its operational envelope.
/// </summary>
internal sealed record HybridEdgeOperationalCommandStatusIdentityV6(
    string TenantId,
    int? BranchId,
    string OperationId,
    string IdempotencyKey,
    string OperationalEnvelopeSha256)
{
    internal const int MaximumTenantIdLength = 128;
    internal const int MaximumIdempotencyKeyLength = 256;

    /// <summary>
    /// The canonical form: tenant trimmed (1 to 128 characters), operation id as a lowercase
    /// non-empty Guid, idempotency key trimmed (1 to 256), envelope hash as 64 lowercase hex
    /// digits, branch positive when present. Anything else throws FormatException.
    /// </summary>
    internal static HybridEdgeOperationalCommandStatusIdentityV6 Normalize(HybridEdgeOperationalCommandStatusIdentityV6 identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var tenantId = identity.TenantId?.Trim();
        var idempotencyKey = identity.IdempotencyKey?.Trim();
        var envelopeSha256 = identity.OperationalEnvelopeSha256?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(tenantId) || tenantId.Length > MaximumTenantIdLength ||
            !Guid.TryParse(identity.OperationId, out var operationId) || operationId == Guid.Empty ||
            string.IsNullOrEmpty(idempotencyKey) || idempotencyKey.Length > MaximumIdempotencyKeyLength ||
            envelopeSha256 is not { Length: 64 } || !envelopeSha256.All(Uri.IsHexDigit) ||
            identity.BranchId is <= 0)
        {
            throw new FormatException("The operational command status identity is malformed.");
        }

        return new HybridEdgeOperationalCommandStatusIdentityV6(
            tenantId,
            identity.BranchId,
            operationId.ToString("D"),
            idempotencyKey,
            envelopeSha256);
    }
}
