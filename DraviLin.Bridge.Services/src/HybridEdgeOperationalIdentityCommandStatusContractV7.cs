using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Version 7 of the operational identity status contract. It accepts tenant ids longer than
/// version 6 allows by keying them by the SHA-256 of the tenant id.
/// </summary>
internal static class HybridEdgeOperationalIdentityCommandStatusContractV7
{
    internal const string TenantDigestPrefix = "sha256:";

    internal static Normalization Normalize(HybridEdgeOperationalCommandStatusIdentityV6 identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var tenantId = identity.TenantId?.Trim();
        if (string.IsNullOrEmpty(tenantId))
        {
            throw new FormatException("The operational identity tenant is missing.");
        }

        var keyedTenant = tenantId.Length <= HybridEdgeOperationalCommandStatusIdentityV6.MaximumTenantIdLength
            ? tenantId
            : TenantDigestPrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tenantId))).ToLowerInvariant();
        return new Normalization(identity with { TenantId = keyedTenant }, tenantId);
    }

    /// <summary>
    /// The identity keyed for lookup, and the tenant id as it was given.
    /// </summary>
    internal sealed record Normalization(
        HybridEdgeOperationalCommandStatusIdentityV6 Current,
        string OriginalTenantId);
}
