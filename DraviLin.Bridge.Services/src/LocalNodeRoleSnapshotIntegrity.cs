using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal static class LocalNodeRoleSnapshotIntegrity
{
    private const int MaximumPermissionCount = 256;
    private const int MaximumPermissionLength = 256;

    internal static string ComputeSha256(string snapshotJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotJson);
        // The hash covers the exact UTF-8 text, so any change of whitespace or property order
        // changes it.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(snapshotJson)));
    }

    internal static bool TryValidate(
        string snapshotJson,
        string expectedSha256,
        int? businessId,
        string userId,
        int? roleVersion,
        out JsonObject? snapshot)
    {
        snapshot = null;
        if (string.IsNullOrWhiteSpace(snapshotJson)
            || !IsLowercaseSha256(expectedSha256)
            || !businessId.HasValue || businessId.Value <= 0
            || string.IsNullOrWhiteSpace(userId)
            || !roleVersion.HasValue || roleVersion.Value <= 0)
        {
            return false;
        }

        // The hash is checked before parsing, so tampered text is rejected without parsing it.
        string actual = ComputeSha256(snapshotJson);
        // Both sides are 64 ASCII characters at this point, as the format check above guarantees
        // the expected length.
        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(actual),
            Encoding.ASCII.GetBytes(expectedSha256)))
        {
            return false;
        }

        JsonObject? parsed;
        try
        {
            parsed = JsonNode.Parse(snapshotJson) as JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
        // Four properties are required and a fifth is allowed only as the boolean owner flag
        // checked below; any other count fails.
        if (parsed is null || parsed.Count is not (4 or 5))
        {
            return false;
        }
        if (!TryReadInt32(parsed, "businessId", out int actualBusinessId)
            || actualBusinessId != businessId.Value
            || !TryReadString(parsed, "userId", out string actualUserId)
            || !string.Equals(actualUserId, userId, StringComparison.OrdinalIgnoreCase)
            || !TryReadInt32(parsed, "roleVersion", out int actualRoleVersion)
            || actualRoleVersion != roleVersion.Value
            || parsed["permissions"] is not JsonArray permissions
            || !HasCanonicalPermissions(permissions))
        {
            return false;
        }
        if (parsed.Count == 5
            && (!parsed.TryGetPropertyValue("isBusinessOwner", out JsonNode? ownerNode)
                || !TryReadBoolean(ownerNode, out _)))
        {
            return false;
        }
        snapshot = parsed;
        return true;
    }

    private static bool HasCanonicalPermissions(JsonArray permissions)
    {
        if (permissions.Count > MaximumPermissionCount)
        {
            return false;
        }
        string? previous = null;
        foreach (JsonNode? node in permissions)
        {
            if (node is not JsonValue value
                || !value.TryGetValue(out string? permission)
                || string.IsNullOrWhiteSpace(permission)
                || permission.Length > MaximumPermissionLength
                || !string.Equals(permission, permission.Trim(), StringComparison.Ordinal)
                || permission.Any(char.IsControl)
                || previous is not null && string.CompareOrdinal(previous, permission) >= 0)
            {
                return false;
            }
            previous = permission;
        }
        return true;
    }

    private static bool TryReadInt32(JsonObject snapshot, string propertyName, out int value)
    {
        value = 0;
        // A JSON number with a fraction or outside the Int32 range does not read as an integer and
        // fails validation.
        return snapshot[propertyName] is JsonValue node && node.TryGetValue(out value);
    }

    private static bool TryReadString(
        JsonObject snapshot,
        string propertyName,
        out string value)
    {
        value = string.Empty;
        if (snapshot[propertyName] is JsonValue node
            && node.TryGetValue(out string? text)
            && !string.IsNullOrWhiteSpace(text))
        {
            value = text;
            return true;
        }
        return false;
    }

    private static bool TryReadBoolean(JsonNode? node, out bool value)
    {
        value = false;
        return node is JsonValue valueNode && valueNode.TryGetValue(out value);
    }

    /// <summary>
    /// Only lowercase hex is accepted, matching the lowercase output of the hash method.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            (character is >= '0' and <= '9') || (character is >= 'a' and <= 'f'));
}
