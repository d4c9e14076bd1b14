/*
 * Encrypts a principal lease token so that it can only be read back with the same binding context.
 * Both directions derive the same entropy from the context: its fields are trimmed and checked,
 * written in a fixed order with length prefixes, and hashed with SHA-256. Protect throws on bad
 * input. TryUnprotect turns bad input, bad context, cryptographic failures and malformed UTF-8
 * into a false result. Every intermediate byte buffer holding the token or the encoded context is
 * zeroed in a finally block, on both success and failure.
 */
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

public sealed record HybridEdgePrincipalLeaseProtectionContext(
    string NodeId,
    string DeviceId,
    int BusinessId,
    string UserId,
    int RoleVersion,
    DateTimeOffset ExpiresAtUtc,
    string? PermissionSnapshotSha256 = null);

/// <summary>
/// Server-only capability protection for the optional Hybrid Edge principal grant.
/// DPAPI supplies the confidentiality primitive; this class supplies authenticated
/// Edge/device/session/role binding and refuses uncertain failures.
/// </summary>
public sealed class HybridEdgePrincipalLeaseProtector
{
    /// <summary>
    /// Counted in UTF-8 bytes, not characters, so a token of non-ASCII text reaches the limit with
    /// fewer characters.
    /// </summary>
    public const int MaxTokenSizeBytes = 8 * 1024;
    /// <summary>
    /// Checked against the raw protected input before any entropy is built or decryption is
    /// attempted.
    /// </summary>
    private const int MaxProtectedTokenSizeBytes = 32 * 1024;
    /// <summary>
    /// Measured in UTF-16 characters after trimming.
    /// </summary>
    private const int MaxBindingValueLength = 256;
    /// <summary>
    /// Written first into every entropy buffer, so changing this text makes every previously
    /// protected token unreadable.
    /// </summary>
    private const string ProtectionDomain = "DraviLin.HybridEdge.PrincipalLease.v1";
    /// <summary>
    /// With throwOnInvalidBytes, decoding malformed UTF-8 throws an ArgumentException subtype,
    /// which TryUnprotect catches and reports as false. Encoding a lone surrogate also throws.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    public byte[] Protect(string principalLeaseToken, HybridEdgePrincipalLeaseProtectionContext context)
    {
        ArgumentNullException.ThrowIfNull(principalLeaseToken);
        ArgumentNullException.ThrowIfNull(context);
        // Rejects whitespace-only tokens as well as empty ones, before any bytes are produced.
        if (string.IsNullOrWhiteSpace(principalLeaseToken))
            throw new ArgumentException("The principal lease token is required.", nameof(principalLeaseToken));

        var tokenBytes = StrictUtf8.GetBytes(principalLeaseToken);
        // For example, a token of 9000 ASCII characters encodes to 9000 bytes and is rejected.
        if (tokenBytes.Length is 0 or > MaxTokenSizeBytes)
        {
            // Zeroed before throwing, because the finally block below has not been entered yet.
            CryptographicOperations.ZeroMemory(tokenBytes);
            throw new ArgumentOutOfRangeException(
                nameof(principalLeaseToken),
                $"The principal lease token must contain between 1 and {MaxTokenSizeBytes} UTF-8 bytes.");
        }

        byte[]? entropy = null;
        try
        {
            // Built inside the try block, so an invalid context still reaches the finally block
            // that zeroes tokenBytes.
            entropy = CreateBindingEntropy(context);
            return BridgeSecretProtection.Current.Protect(tokenBytes, entropy);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(tokenBytes);
            if (entropy is not null) CryptographicOperations.ZeroMemory(entropy);
        }
    }

    public bool TryUnprotect(
        byte[]? protectedPrincipalLeaseToken,
        HybridEdgePrincipalLeaseProtectionContext context,
        out string? principalLeaseToken)
    {
        // Set first so that every false return, including the early one below, leaves the out
        // value null.
        principalLeaseToken = null;
        // These checks run before CreateBindingEntropy, so a null context yields false instead of
        // an exception.
        if (protectedPrincipalLeaseToken is null
            || protectedPrincipalLeaseToken.Length is 0
            || protectedPrincipalLeaseToken.Length > MaxProtectedTokenSizeBytes
            || context is null)
        {
            return false;
        }

        byte[]? entropy = null;
        byte[]? tokenBytes = null;
        try
        {
            // An invalid context field throws ArgumentException here, and the catch below turns it
            // into false.
            entropy = CreateBindingEntropy(context);
            tokenBytes = HybridEdgeProtectedReadCache.Unprotect(protectedPrincipalLeaseToken, entropy);
            // The decrypted size is checked again with the same limit that Protect enforced.
            if (tokenBytes.Length is 0 or > MaxTokenSizeBytes) return false;
            var decoded = StrictUtf8.GetString(tokenBytes);
            if (string.IsNullOrWhiteSpace(decoded)) return false;
            principalLeaseToken = decoded;
            return true;
        }
        catch (Exception exception) when (exception is CryptographicException
            or ArgumentException or PlatformNotSupportedException)
        {
            // Only these three exception families become false; any other exception type
            // propagates to the caller.
            principalLeaseToken = null;
            return false;
        }
        finally
        {
            if (tokenBytes is not null) CryptographicOperations.ZeroMemory(tokenBytes);
            if (entropy is not null) CryptographicOperations.ZeroMemory(entropy);
        }
    }

    /// <summary>
    /// Returns a 32-byte SHA-256 digest. A change to any bound field, including a one-tick change
    /// to ExpiresAtUtc, produces different entropy, so unprotecting with that context fails.
    /// </summary>
    private static byte[] CreateBindingEntropy(HybridEdgePrincipalLeaseProtectionContext context)
    {
        var nodeId = NormalizeBindingValue(context.NodeId, nameof(context.NodeId));
        var deviceId = NormalizeBindingValue(context.DeviceId, nameof(context.DeviceId));
        var userId = NormalizeBindingValue(context.UserId, nameof(context.UserId));
        // Both integers are validated before anything is written, so zero or negative values never
        // reach the encoding.
        if (context.BusinessId <= 0)
            throw new ArgumentOutOfRangeException(nameof(context.BusinessId), context.BusinessId, "BusinessId must be positive.");
        if (context.RoleVersion <= 0)
            throw new ArgumentOutOfRangeException(nameof(context.RoleVersion), context.RoleVersion, "RoleVersion must be positive.");

        using var stream = new MemoryStream();
        byte[]? encoded = null;
        try
        {
            // leaveOpen lets the using declaration keep ownership of the stream. Disposing the
            // writer here flushes it before ToArray reads the bytes.
            using (var writer = new BinaryWriter(stream, StrictUtf8, leaveOpen: true))
            {
                // Length prefixes keep field boundaries unambiguous. Node "ab" with device "c"
                // encodes differently from node "a" with device "bc".
                WriteLengthPrefixed(writer, ProtectionDomain);
                WriteLengthPrefixed(writer, nodeId);
                WriteLengthPrefixed(writer, deviceId);
                writer.Write(context.BusinessId);
                WriteLengthPrefixed(writer, userId);
                writer.Write(context.RoleVersion);
                // Converted to UTC ticks, so the same instant expressed with different offsets
                // binds identically.
                writer.Write(context.ExpiresAtUtc.UtcDateTime.Ticks);
                // A null snapshot writes nothing. A context that has a snapshot therefore never
                // matches the same context without one.
                if (context.PermissionSnapshotSha256 is not null)
                    WriteLengthPrefixed(writer, NormalizeSha256(context.PermissionSnapshotSha256, nameof(context.PermissionSnapshotSha256)));
            }
            encoded = stream.ToArray();
            return SHA256.HashData(encoded);
        }
        finally
        {
            if (encoded is not null) CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>
    /// Writes a 4-byte byte count followed by the UTF-8 bytes, and zeroes the temporary array
    /// afterwards.
    /// </summary>
    private static void WriteLengthPrefixed(BinaryWriter writer, string value)
    {
        var bytes = StrictUtf8.GetBytes(value);
        try
        {
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static string NormalizeBindingValue(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{parameterName} is required.", parameterName);
        // Because of the trim, " node1 " and "node1" produce the same binding.
        var normalized = value.Trim();
        if (normalized.Length > MaxBindingValueLength)
            throw new ArgumentOutOfRangeException(parameterName, $"{parameterName} cannot exceed {MaxBindingValueLength} characters.");
        return normalized;
    }

    private static string NormalizeSha256(string value, string parameterName)
    {
        // Requires exactly 64 characters of 0–9 or a–f. Uppercase hex is rejected, not lowercased.
        if (value is null || value.Length != 64 || value.Any(character =>
                character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new ArgumentException($"{parameterName} must be a lowercase SHA-256 value.", parameterName);
        return value;
    }
}
