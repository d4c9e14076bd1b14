/*
 * Turns a user GUID into a lowercase 64-character hex SHA-256 value. The hashed input is a fixed
 * domain string, a NUL separator and the GUID in hyphenated "D" form, so the same GUID always
 * gives the same value.
 */
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Domain-separated, one-way commitment to an Edge user identity.</summary>
public static class EdgeUserScopeV1
{
    private const string Domain = "DraviLin.Edge.UserScope.v1";

    public static string ComputeSha256(Guid userId)
    {
        if (userId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(userId), "User id must not be empty.");
        var bytes = Encoding.UTF8.GetBytes($"{Domain}\0{userId:D}");
        // The UTF-8 input buffer is zeroed after hashing, whether the hash succeeds or throws.
        try { return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
