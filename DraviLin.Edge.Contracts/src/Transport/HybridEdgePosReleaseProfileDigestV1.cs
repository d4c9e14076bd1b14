/*
 * Hashes a profile ID and its ordered command contracts into a lowercase hexadecimal SHA-256
 * string used as the release digest.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Shared release-manifest digest calculation.
/// </summary>
internal static class HybridEdgePosReleaseProfileDigestV1
{
    internal static string Compute(
        string profileId,
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1> contracts)
    {
        // Lines are the profile ID, the contract count, then type, version and engine version for
        // each contract, joined with newlines. Two contracts give eight lines. Versions use
        // invariant culture so the text is identical on any machine.
        var lines = new List<string>(2 + contracts.Count * 3)
        {
            profileId,
            contracts.Count.ToString(CultureInfo.InvariantCulture)
        };
        foreach (var contract in contracts)
        {
            lines.Add(contract.CommandType);
            lines.Add(contract.CommandContractVersion.ToString(
                CultureInfo.InvariantCulture));
            lines.Add(contract.EngineVersion);
        }

        // Produces 64 lowercase hexadecimal characters.
        return Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Join('\n', lines)))).ToLowerInvariant();
    }
}
