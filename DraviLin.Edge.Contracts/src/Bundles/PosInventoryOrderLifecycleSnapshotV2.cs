/*
 * Derives stable device identities and checks inventory catalog payloads against the scope a
 * caller expects. Normalize either returns a caller-supplied GUID in canonical text or builds a
 * deterministic GUID from a SHA-256 digest of the node and device ids. The validator caps payload
 * size and passes parsing plus the business, user-scope and role checks to the shared bundle
 * parser. It then compares the remaining scope fields ordinally.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

public static class PosInventoryOrderLifecycleDeviceIdentityV2
{
    public static string Normalize(string nodeId, string localDeviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(localDeviceId);
        // Any non-empty GUID format that Guid.TryParse accepts, such as braced or uppercase text,
        // comes back as lowercase hyphenated text, and nodeId then plays no part.
        if (Guid.TryParse(localDeviceId, out var exactIdentity) && exactIdentity != Guid.Empty)
        {
            return exactIdentity.ToString("D");
        }

        // The same node and device pair always hashes to the same digest, and so to the same GUID;
        // '|' separates the fixed prefix and the two ids.
        var uuidInput = Encoding.UTF8.GetBytes("pos-inventory-order-lifecycle-device|" + nodeId + '|' + localDeviceId);
        var uuidDigest = SHA256.HashData(uuidInput);
        try
        {
            Span<byte> uuidBytes = stackalloc byte[16];
            uuidDigest.AsSpan(0, 16).CopyTo(uuidBytes);
            // Guid(Span) reads its first three fields little-endian, so byte 7 is the high byte of
            // the third field. Setting its top nibble to 5 makes the third group of the text start
            // with 5, and byte 8 gets the RFC 4122 variant bits 10.
            uuidBytes[7] = (byte)((uuidBytes[7] & 0x0f) | 0x50);
            uuidBytes[8] = (byte)((uuidBytes[8] & 0x3f) | 0x80);
            var identity = new Guid(uuidBytes);
            return identity.ToString("D");
        }
        finally
        {
            // Both buffers are cleared even when Guid construction or formatting throws.
            CryptographicOperations.ZeroMemory(uuidInput);
            CryptographicOperations.ZeroMemory(uuidDigest);
        }
    }
}

public static class PosInventoryOrderLifecycleCatalogPayloadV2Validator
{
    public static PosInventoryOrderLifecycleCatalogPayloadV2 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedBranchId,
        string expectedNodeId,
        string expectedDeviceStableSyncId,
        string expectedUserStableSyncId,
        string expectedUserScopeSha256,
        long expectedRoleVersion)
    {
        // Rejects empty input and anything over 16 MiB before parsing. An expectedRoleVersion
        // above int.MaxValue throws OverflowException at the checked cast below.
        if (canonicalUtf8Json.Length is <= 0 or > 16_777_216) throw new ArgumentOutOfRangeException(nameof(canonicalUtf8Json));
        var payload = PosBundlePayloadParserV1.ParseAndValidate<PosInventoryOrderLifecycleCatalogPayloadV2>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            checked((int)expectedRoleVersion),
            value => value.Scope.BusinessId,
            value => value.Scope.UserScopeSha256,
            value => checked((int)value.Scope.RoleVersion));
        var scope = payload.Scope;
        // Ordinal comparison makes any case difference fail the binding. The role version is
        // checked again here as a long.
        if (!string.Equals(scope.BranchId, expectedBranchId, StringComparison.Ordinal)
            || !string.Equals(scope.NodeId, expectedNodeId, StringComparison.Ordinal)
            || !string.Equals(scope.DeviceStableSyncId, expectedDeviceStableSyncId, StringComparison.Ordinal)
            || !string.Equals(scope.UserStableSyncId, expectedUserStableSyncId, StringComparison.Ordinal)
            || scope.RoleVersion != expectedRoleVersion) throw new InvalidDataException("Inventory catalog scope binding is invalid.");
        return payload;
    }
}

internal static class PosInventoryOrderLifecycleCatalogGuardV2
{
    internal static string StableId(string value, string name)
    {
        // The round-trip comparison admits only lowercase hyphenated text, so an uppercase or
        // braced GUID is rejected even though it parses.
        if (!Guid.TryParseExact(value, "D", out var identity) || identity == Guid.Empty || !string.Equals(value, identity.ToString("D"), StringComparison.Ordinal)) throw new ArgumentException("Stable identity is invalid.", name);
        return value;
    }

    internal static string Sha(string value, string name)
    {
        // Requires exactly 64 lowercase hex characters; uppercase digests are rejected, not
        // lowered.
        if (value is null || value.Length != 64 || !value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f')) throw new ArgumentException("Digest is invalid.", name);
        return value;
    }

    internal static string Identity(string value, int max, string name)
    {
        // Rejects empty or over-length values, leading or trailing whitespace, and any control
        // character; valid input is returned unchanged.
        if (value is null || value.Length <= 0 || value.Length > max || !string.Equals(value, value.Trim(), StringComparison.Ordinal) || value.Any(char.IsControl)) throw new ArgumentException("Identity is invalid.", name);
        return value;
    }

    internal static string? OptionalIdentity(string? value, int max, string name) => value is null ? null : Identity(value, max, name);

    /// <summary>
    /// A default value or any non-zero offset throws, even when the offset value names the same
    /// instant.
    /// </summary>
    internal static DateTimeOffset Utc(DateTimeOffset value, string name) => value == default || value.Offset != TimeSpan.Zero ? throw new ArgumentException("Timestamp must be UTC.", name) : value;
}
