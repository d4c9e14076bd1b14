using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Scope digests that bind managed LAN authority bundles to one business.
/// </summary>
internal static class HybridEdgeLanAuthorityScopeV1
{
    /// <summary>
    /// The domain prefix keeps the leader scope apart from every other SHA-256 scope.
    /// </summary>
    internal static string ComputeLeaderScopeSha256(int businessId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(businessId);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "DraviLin.HybridEdge.LanLeader.v1\n" +
            businessId.ToString(CultureInfo.InvariantCulture))));
    }
}
