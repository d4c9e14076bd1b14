/*
 * Derives PBKDF2-SHA256 password verifiers whose salt is a SHA-256 digest over a domain tag, the
 * random salt and identity fields, and computes domain-tagged lowercase hex SHA-256 digests of
 * identifiers and user ids. Both derive methods validate their input, canonicalize the ids, hash a
 * length-prefixed big-endian encoding into a 32-byte salt, run 310,000 iterations and zero their
 * temporary buffers in finally blocks. The only shared state is the static readonly domain-tag
 * arrays. The records carry transport envelopes whose ToString hides the payload, plus a
 * held-verifier sync request that is checked for size, per-item validity and unique user ids.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgeOfflineUserVerifierKdfV1
{
    /// <summary>
    /// Changing any of these three constants changes every derived verifier, so verifiers stored
    /// earlier would no longer match.
    /// </summary>
    public const int Iterations = 310_000;
    public const int SaltLength = 32;
    public const int VerifierLength = 32;
    private const int MaximumPasswordCharacters = 128;
    private const int MaximumPasswordBytes = 512;
    /// <summary>
    /// Each tag is distinct and ends with a NUL byte, so the same bytes hashed for different
    /// purposes give different digests.
    /// </summary>
    private static readonly byte[] IdentifierDomain =
        Encoding.UTF8.GetBytes("DraviLin.HybridEdge.OfflineUserIdentifier.v1\0");
    private static readonly byte[] SaltDomain =
        Encoding.UTF8.GetBytes("DraviLin.HybridEdge.OfflineUserVerifierSalt.v1\0");
    private static readonly byte[] UserScopeDomain =
        Encoding.UTF8.GetBytes("DraviLin.HybridEdge.OfflineUserScope.v1\0");
    private static readonly byte[] NodeSaltDomain =
        Encoding.UTF8.GetBytes("DraviLin.HybridEdge.OfflineUserNodeVerifierSalt.v1\0");

    /// <summary>
    /// Binds the verifier to business, node, device, user and role version; changing any one of
    /// them, such as a role version bump from 1 to 2, yields a different salt and so a different
    /// verifier.
    /// </summary>
    public static byte[] DeriveVerifier(
        string password,
        ReadOnlySpan<byte> randomSalt,
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        int roleVersion)
    {
        // The null test comes first so GetByteCount never receives null; an empty password or one
        // of 129 characters fails here.
        if (password is null
            || password.Length is <= 0 or > MaximumPasswordCharacters
            || Encoding.UTF8.GetByteCount(password) > MaximumPasswordBytes
            || randomSalt.Length != SaltLength
            || businessId <= 0
            || roleVersion <= 0)
        {
            throw new ArgumentException("Offline verifier input is invalid.");
        }
        // Padded ids are rejected rather than trimmed, so " node1" throws instead of becoming
        // "node1".
        var normalizedNodeId = RequireIdentity(nodeId, nameof(nodeId));
        var normalizedDeviceId = RequireIdentity(deviceId, nameof(deviceId));
        // TryParseExact accepts upper- or lowercase hex, and ToString("D") always emits lowercase,
        // so both spellings of one GUID bind to the same salt.
        if (!Guid.TryParseExact(userId, "D", out var parsedUserId) || parsedUserId == Guid.Empty)
        {
            throw new ArgumentException("UserId is invalid.", nameof(userId));
        }
        var normalizedUserId = parsedUserId.ToString("D");

        // Declared outside the try so the finally block can zero whatever was allocated before an
        // exception.
        byte[]? passwordBytes = null;
        byte[]? boundSalt = null;
        try
        {
            passwordBytes = Encoding.UTF8.GetBytes(password);
            boundSalt = CreateBoundSalt(randomSalt, businessId, normalizedNodeId,
                normalizedDeviceId, normalizedUserId, roleVersion);
            return Rfc2898DeriveBytes.Pbkdf2(
                passwordBytes,
                boundSalt,
                Iterations,
                HashAlgorithmName.SHA256,
                VerifierLength);
        }
        finally
        {
            // Only the temporaries are cleared; the returned verifier array belongs to the caller.
            Zero(passwordBytes);
            Zero(boundSalt);
        }
    }


    public static byte[] DeriveNodeVerifier(
        string password,
        ReadOnlySpan<byte> randomSalt,
        int businessId,
        string nodeId,
        string userId,
        int roleVersion)
    {
        if (password is null || password.Length is <= 0 or > MaximumPasswordCharacters
            || Encoding.UTF8.GetByteCount(password) > MaximumPasswordBytes
            || randomSalt.Length != SaltLength || businessId <= 0 || roleVersion <= 0)
        {
            throw new ArgumentException("Offline verifier input is invalid.");
        }
        var normalizedNodeId = RequireIdentity(nodeId, nameof(nodeId));
        if (!Guid.TryParseExact(userId, "D", out var parsedUserId) || parsedUserId == Guid.Empty)
        {
            throw new ArgumentException("UserId is invalid.", nameof(userId));
        }
        var normalizedUserId = parsedUserId.ToString("D");
        byte[]? passwordBytes = null;
        byte[]? boundSalt = null;
        try
        {
            passwordBytes = Encoding.UTF8.GetBytes(password);
            // Same encoding as CreateBoundSalt, but with NodeSaltDomain and no device id, so node
            // verifiers are not tied to a device.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(NodeSaltDomain);
            Append(hash, randomSalt);
            AppendInt32(hash, businessId);
            AppendString(hash, normalizedNodeId);
            AppendString(hash, normalizedUserId);
            AppendInt32(hash, roleVersion);
            boundSalt = hash.GetHashAndReset();
            return Rfc2898DeriveBytes.Pbkdf2(passwordBytes, boundSalt, Iterations,
                HashAlgorithmName.SHA256, VerifierLength);
        }
        finally
        {
            Zero(passwordBytes);
            Zero(boundSalt);
        }
    }

    public static string ComputeIdentifierSha256(string value)
    {
        // NFKC, trimming and invariant lowercasing make variants hash alike: " Alice@X " becomes
        // "alice@x", and a fullwidth "Ａ" becomes "a". A null value becomes empty and is rejected
        // below.
        var normalized = value?.Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant()
            ?? string.Empty;
        // The 256 limit counts UTF-16 characters after normalization, not UTF-8 bytes.
        if (normalized.Length is <= 0 or > 256 || normalized.Any(char.IsControl))
        {
            throw new ArgumentException("Identifier is invalid.", nameof(value));
        }
        byte[]? bytes = null;
        byte[]? input = null;
        try
        {
            bytes = Encoding.UTF8.GetBytes(normalized);
            input = new byte[IdentifierDomain.Length + bytes.Length];
            IdentifierDomain.CopyTo(input, 0);
            bytes.CopyTo(input, IdentifierDomain.Length);
            // Produces 64 lowercase hex characters, the form IsLowercaseSha256 accepts.
            return Convert.ToHexStringLower(SHA256.HashData(input));
        }
        finally
        {
            Zero(bytes);
            Zero(input);
        }
    }

    public static string ComputeUserScopeSha256(string userId)
    {
        // Only the canonical "D" form of a non-empty GUID is hashed; there is no Unicode
        // normalization because the re-formatted GUID is plain ASCII.
        if (!Guid.TryParseExact(userId, "D", out var parsed) || parsed == Guid.Empty)
        {
            throw new ArgumentException("UserId is invalid.", nameof(userId));
        }
        var normalized = parsed.ToString("D");
        var bytes = Encoding.UTF8.GetBytes(normalized);
        var input = new byte[UserScopeDomain.Length + bytes.Length];
        try
        {
            UserScopeDomain.CopyTo(input, 0);
            bytes.CopyTo(input, UserScopeDomain.Length);
            return Convert.ToHexStringLower(SHA256.HashData(input));
        }
        finally
        {
            Zero(bytes);
            Zero(input);
        }
    }

    /// <summary>
    /// Uppercase hex or any length other than 64 returns false, and so does null.
    /// </summary>
    public static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static byte[] CreateBoundSalt(
        ReadOnlySpan<byte> randomSalt,
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        int roleVersion)
    {
        // The field order is part of the encoding; reordering these calls changes every salt.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(SaltDomain);
        Append(hash, randomSalt);
        AppendInt32(hash, businessId);
        AppendString(hash, nodeId);
        AppendString(hash, deviceId);
        AppendString(hash, userId);
        AppendInt32(hash, roleVersion);
        return hash.GetHashAndReset();
    }

    private static void Append(IncrementalHash hash, ReadOnlySpan<byte> value)
    {
        // The 4-byte length prefix keeps field boundaries unambiguous: "ab","c" hashes as 00000002
        // 61 62 00000001 63, while "a","bc" hashes as 00000001 61 00000002 62 63.
        AppendInt32(hash, value.Length);
        hash.AppendData(value);
    }

    private static void AppendString(IncrementalHash hash, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        try { Append(hash, bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static void AppendInt32(IncrementalHash hash, int value)
    {
        Span<byte> bytes = stackalloc byte[sizeof(int)];
        // Big-endian keeps the bytes the same on every platform: 5 is always written as 00 00 00
        // 05.
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        hash.AppendData(bytes);
        CryptographicOperations.ZeroMemory(bytes);
    }

    private static string RequireIdentity(string value, string name)
    {
        var normalized = value?.Trim() ?? string.Empty;
        // Reuses the 128-character limit. The ordinal comparison fails whenever Trim removed
        // anything, so surrounding whitespace is an error rather than being silently stripped.
        if (normalized.Length is <= 0 or > MaximumPasswordCharacters
            || normalized.Any(char.IsControl)
            || !string.Equals(normalized, value, StringComparison.Ordinal))
        {
            throw new ArgumentException(name + " is invalid.", name);
        }
        return normalized;
    }

    private static void Zero(byte[]? value)
    {
        // Tolerates null because the finally blocks can run before a buffer was allocated.
        if (value is not null) CryptographicOperations.ZeroMemory(value);
    }
}

/// <summary>
/// Overriding ToString keeps the base64 envelope out of logs and string interpolation; the record's
/// equality still compares the envelope.
/// </summary>
public sealed record HybridEdgeOfflineUserProvisionProofTransportV1(
    string CanonicalEnvelopeBase64)
{
    public override string ToString()
        => "HybridEdgeOfflineUserProvisionProofTransportV1 { CanonicalEnvelope = [REDACTED] }";
}

public sealed record HybridEdgeOfflineUserNodeVerifierTransportV1(
    string CanonicalEnvelopeBase64)
{
    public override string ToString()
        => "HybridEdgeOfflineUserNodeVerifierTransportV1 { CanonicalEnvelope = [REDACTED] }";
}

public sealed record HybridEdgeOfflineUserHeldVerifierV1(
    string UserId,
    string VerifierId,
    int RoleVersion);

public sealed record HybridEdgeOfflineUserVerifierSyncRequestV1(
    HybridEdgeOfflineUserHeldVerifierV1[] Held,
    bool AcceptsRosterVerifiers = false)
{
    /// <summary>
    /// The upper bound on entries accepted by IsValid.
    /// </summary>
    public const int MaximumHeldCount = 512;

    /// <summary>
    /// A null request, a null Held array or more than 512 entries is invalid; an empty array
    /// passes.
    /// </summary>
    public static bool IsValid(HybridEdgeOfflineUserVerifierSyncRequestV1? request)
    {
        var held = request?.Held;
        if (held is null || held.Length > MaximumHeldCount)
        {
            return false;
        }
        // Ordinal comparison, so only exactly equal user id strings count as duplicates.
        var userIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var item in held)
        {
            // The null test short-circuits before any member access, and Add runs last, so only
            // items that passed the other checks are recorded; the first failure returns false at
            // once.
            if (item is null || !HybridEdgeOfflineUserNodeVerifierV1.IsCanonicalUserId(item.UserId)
                || !HybridEdgeOfflineUserNodeVerifierV1.IsVerifierId(item.VerifierId)
                || item.RoleVersion <= 0
                || !userIds.Add(item.UserId))
            {
                return false;
            }
        }
        return true;
    }
}

public sealed record HybridEdgeOfflineUserVerifierRevocationV1(
    string UserId,
    string VerifierId,
    string Reason);
