/*
 * Defines two immutable contract records: one that lets an enrolled node check a user's password
 * while offline, and one that provisions that user onto the node. Both constructors validate every
 * field and throw ArgumentException on bad input. Each GetCanonicalPayloadUtf8 writes the fields
 * as JSON with keys in ordinal order and hands the bytes to CanonicalJsonV1. Each Parse
 * deserializes through the validating constructor, re-serializes the result and accepts the input
 * only if the two byte arrays match exactly. Temporary byte buffers that may hold credential
 * material are zeroed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Last-known user credential verifier bound to exactly one
/// enrolled EdgeNode. The verifier never carries or represents a bearer token;
/// it only lets the node locally verify the same user's password when the
/// online service is temporarily unreachable.
/// </summary>
public sealed class HybridEdgeOfflineUserNodeVerifierV1
{
    public const int CurrentContractVersion = 1;
    public const string PasswordAuthMethod = "password";
    public const string PasswordBcryptAuthMethod = "password-bcrypt";
    /// <summary>
    /// Inclusive bounds on the two-digit bcrypt cost read by IsBcryptHash: "$2b$12$..." gives cost
    /// 12 and passes, while "$2b$09$..." gives 9 and is rejected.
    /// </summary>
    public const int MinimumBcryptCost = 10;
    public const int MaximumBcryptCost = 15;

    /// <summary>
    /// System.Text.Json builds instances through this constructor, so Parse applies the same
    /// validation as direct construction. The parameter names bind to the camelCase JSON keys.
    /// </summary>
    [JsonConstructor]
    public HybridEdgeOfflineUserNodeVerifierV1(
        int contractVersion,
        string authMethod,
        int businessId,
        DateTimeOffset expiresAtUtc,
        string? fullName,
        ImmutableArray<string> identifierSha256s,
        DateTimeOffset issuedAtUtc,
        string nodeId,
        int pbkdf2Iterations,
        string? position,
        int roleVersion,
        string saltBase64,
        string userId,
        string username,
        string verifierBase64,
        string verifierId)
    {
        // ArgumentOutOfRangeException derives from ArgumentException, so Parse turns this into
        // InvalidDataException like every other constructor failure.
        if (contractVersion != CurrentContractVersion)
            throw new ArgumentOutOfRangeException(nameof(contractVersion));
        if (authMethod is not PasswordAuthMethod and not PasswordBcryptAuthMethod)
            throw new ArgumentException("authMethod is invalid.", nameof(authMethod));
        ContractVersion = contractVersion;
        AuthMethod = authMethod;
        // IsBcrypt reads AuthMethod, so the authMethod check and its assignment must come before
        // this line.
        var bcrypt = IsBcrypt;
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        BusinessId = businessId;
        ExpiresAtUtc = RequireUtc(expiresAtUtc, nameof(expiresAtUtc));
        FullName = fullName is null ? null : RequireIdentity(fullName, 200, nameof(fullName));
        IdentifierSha256s = RequireIdentifierHashes(identifierSha256s);
        IssuedAtUtc = RequireUtc(issuedAtUtc, nameof(issuedAtUtc));
        NodeId = RequireIdentity(nodeId, 128, nameof(nodeId));
        // The iteration count is tied to the method: it must be exactly 0 for bcrypt and exactly
        // the KDF constant for PBKDF2. Any other value throws.
        if (pbkdf2Iterations != (bcrypt ? 0 : HybridEdgeOfflineUserVerifierKdfV1.Iterations))
            throw new ArgumentOutOfRangeException(nameof(pbkdf2Iterations));
        Pbkdf2Iterations = pbkdf2Iterations;
        Position = position is null ? null : RequireIdentity(position, 100, nameof(position));
        if (roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(roleVersion));
        RoleVersion = roleVersion;
        // For bcrypt the salt must be the empty string, because a null salt fails the Length
        // pattern. For PBKDF2 it must be canonical base64 that decodes to exactly SaltLength
        // bytes.
        SaltBase64 = bcrypt
            ? saltBase64 is { Length: 0 } ? saltBase64 : throw new ArgumentException("saltBase64 is invalid.", nameof(saltBase64))
            : RequireCanonicalBase64(saltBase64, HybridEdgeOfflineUserVerifierKdfV1.SaltLength, nameof(saltBase64));
        if (!IsCanonicalUserId(userId))
            throw new ArgumentException("userId is invalid.", nameof(userId));
        UserId = userId;
        Username = RequireIdentity(username, 256, nameof(username));
        // For bcrypt the verifier is the base64 encoding of the ASCII bcrypt hash string. For
        // PBKDF2 it is canonical base64 of exactly VerifierLength bytes.
        VerifierBase64 = bcrypt
            ? IsCanonicalBcryptVerifierBase64(verifierBase64)
                ? verifierBase64
                : throw new ArgumentException("verifierBase64 is invalid.", nameof(verifierBase64))
            : RequireCanonicalBase64(verifierBase64, HybridEdgeOfflineUserVerifierKdfV1.VerifierLength, nameof(verifierBase64));
        if (!IsVerifierId(verifierId))
            throw new ArgumentException("verifierId is invalid.", nameof(verifierId));
        VerifierId = verifierId;
        // This runs after both timestamps are assigned. Expiry must be strictly later than issue
        // and at most 14 days after it. For example, issued 1 March 00:00 and expiring 15 March
        // 00:00 passes, but one second later fails.
        if (ExpiresAtUtc <= IssuedAtUtc
            || ExpiresAtUtc - IssuedAtUtc > MaximumDeliveryLifetime)
            throw new ArgumentException("The offline node verifier lifetime is invalid.", nameof(expiresAtUtc));
    }

    public int ContractVersion { get; }
    public string AuthMethod { get; }
    /// <summary>
    /// Derived from AuthMethod using an ordinal, case-sensitive match, so "Password-Bcrypt" would
    /// already have been rejected by the constructor.
    /// </summary>
    [JsonIgnore] public bool IsBcrypt => string.Equals(AuthMethod, PasswordBcryptAuthMethod, StringComparison.Ordinal);
    public int BusinessId { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public string? FullName { get; }
    public ImmutableArray<string> IdentifierSha256s { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public string NodeId { get; }
    public int Pbkdf2Iterations { get; }
    public string? Position { get; }
    public int RoleVersion { get; }
    public string SaltBase64 { get; }
    public string UserId { get; }
    public string Username { get; }
    public string VerifierBase64 { get; }
    public string VerifierId { get; }

    public static bool IsCanonicalBcryptVerifierBase64(string? value)
    {
        // A 60-character bcrypt hash encodes to exactly 80 base64 characters (60 / 3 × 4), so any
        // other length is rejected before decoding.
        if (value is null || value.Length != 80) return false;
        // The buffer starts as an empty array so the finally block can zero it even when decoding
        // throws.
        var raw = Array.Empty<byte>();
        try
        {
            raw = Convert.FromBase64String(value);
            // Re-encoding and comparing ordinally rejects inputs that decode but are not in
            // standard form, such as embedded whitespace. Encoding.ASCII maps non-ASCII bytes to
            // '?', and '?' is not accepted at any position of the hash.
            return string.Equals(Convert.ToBase64String(raw), value, StringComparison.Ordinal)
                && IsBcryptHash(System.Text.Encoding.ASCII.GetString(raw));
        }
        catch (FormatException) { return false; }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    public static bool IsBcryptHash(string? value)
    {
        // Checks the fixed prefix shape: '$', '2', a version letter a, b or y, '$', two ASCII
        // digits and '$' at index 6. The string must be exactly 60 characters long.
        if (value is null || value.Length != 60 || value[0] != '$' || value[1] != '2'
            || value[2] is not ('a' or 'b' or 'y') || value[3] != '$' || value[6] != '$'
            || !char.IsAsciiDigit(value[4]) || !char.IsAsciiDigit(value[5])) return false;
        // The cost is built from the two digit characters, so "$2y$15$" gives 1 × 10 + 5 = 15.
        var cost = (value[4] - '0') * 10 + (value[5] - '0');
        return cost is >= MinimumBcryptCost and <= MaximumBcryptCost
            && value.AsSpan(7).IndexOfAnyExcept("./ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789") < 0;
    }

    /// <summary>
    /// Requires the 32-character undashed form. Comparing with the round-tripped ToString("N")
    /// output rejects uppercase hex digits, and the all-zero Guid is refused.
    /// </summary>
    public static bool IsVerifierId(string? value) =>
        value is { Length: 32 } && Guid.TryParseExact(value, "N", out var guid)
        && guid != Guid.Empty && string.Equals(guid.ToString("N"), value, StringComparison.Ordinal);

    /// <summary>
    /// Same idea as IsVerifierId, but for the 36-character hyphenated "D" form, which must be
    /// lowercase and not the empty Guid.
    /// </summary>
    public static bool IsCanonicalUserId(string? value) =>
        value is { Length: 36 } && Guid.TryParseExact(value, "D", out var guid)
        && guid != Guid.Empty && string.Equals(guid.ToString("D"), value, StringComparison.Ordinal);

    public byte[] GetCanonicalPayloadUtf8()
    {
        // SortedDictionary with an ordinal comparer emits keys in ordinal order. Null FullName or
        // Position values are written as JSON nulls rather than dropped. Timestamps go through
        // CanonicalUtcTimestampV1.Format instead of the default DateTimeOffset encoding.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["authMethod"] = AuthMethod,
            ["businessId"] = BusinessId,
            ["contractVersion"] = ContractVersion,
            ["expiresAtUtc"] = CanonicalUtcTimestampV1.Format(ExpiresAtUtc),
            ["fullName"] = FullName,
            ["identifierSha256s"] = IdentifierSha256s,
            ["issuedAtUtc"] = CanonicalUtcTimestampV1.Format(IssuedAtUtc),
            ["nodeId"] = NodeId,
            ["pbkdf2Iterations"] = Pbkdf2Iterations,
            ["position"] = Position,
            ["roleVersion"] = RoleVersion,
            ["saltBase64"] = SaltBase64,
            ["userId"] = UserId,
            ["username"] = Username,
            ["verifierBase64"] = VerifierBase64,
            ["verifierId"] = VerifierId
        });
        // The intermediate serializer output is wiped whether or not canonicalization succeeds,
        // and only the canonical copy is returned to the caller.
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    public static HybridEdgeOfflineUserNodeVerifierV1 Parse(ReadOnlySpan<byte> canonicalPayloadUtf8)
    {
        // Empty input and input over 8 KiB are rejected before any parsing.
        if (canonicalPayloadUtf8.IsEmpty || canonicalPayloadUtf8.Length > 8 * 1024)
            throw new InvalidDataException("The offline node verifier is invalid.");
        // Copying the span gives a buffer this method owns and can zero afterwards. The caller's
        // memory is left untouched.
        var raw = canonicalPayloadUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            // Web defaults match property names case-insensitively. Unknown members are
            // disallowed, and a literal JSON null deserializes to null, which is turned into an
            // error here.
            var document = JsonSerializer.Deserialize<HybridEdgeOfflineUserNodeVerifierV1>(
                raw, ParseOptions)
                ?? throw new InvalidDataException("The offline node verifier is invalid.");
            canonical = document.GetCanonicalPayloadUtf8();
            // Re-serializing and comparing in fixed time rejects any byte difference, such as key
            // order, whitespace, different key casing or another timestamp spelling.
            // FixedTimeEquals also returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(raw, canonical)
                ? document
                : throw new InvalidDataException("The offline node verifier is not in its exact canonical form.");
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is ArgumentException or JsonException
            or NotSupportedException or OverflowException)
        {
            throw new InvalidDataException("The offline node verifier is invalid.", exception);
        }
        finally
        {
            // Wipe both the input snapshot and the outer re-encoded document.
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Only identifiers and versions are printed. Salt, verifier, identifier hashes, username and
    /// personal names are replaced by a fixed placeholder.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineUserNodeVerifierV1)} {{ " +
        $"BusinessId = {BusinessId}, NodeId = {NodeId}, UserId = {UserId}, " +
        $"RoleVersion = {RoleVersion}, VerifierId = {VerifierId}, " +
        "CredentialCommitment = [REDACTED] }";

    public static readonly TimeSpan MaximumDeliveryLifetime = TimeSpan.FromDays(14);
    /// <summary>
    /// Shared, read-only options used only by Parse. The depth limit of 16 bounds nesting, and
    /// Disallow makes any unexpected property a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions ParseOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private static ImmutableArray<string> RequireIdentifierHashes(
        ImmutableArray<string> values)
    {
        // Accepts between one and three hashes and rejects a default (uninitialized)
        // ImmutableArray.
        if (values.IsDefault || values.Length is <= 0 or > 3)
            throw new ArgumentException("Identifier hashes are invalid.", nameof(values));
        string? previous = null;
        foreach (var value in values)
        {
            // Each entry must pass the lowercase SHA-256 check and sort strictly after the
            // previous one by ordinal comparison. This rejects both duplicates and unsorted input,
            // so ["b…", "a…"] fails.
            if (!HybridEdgeOfflineUserVerifierKdfV1.IsLowercaseSha256(value)
                || previous is not null
                && string.CompareOrdinal(previous, value) >= 0)
                throw new ArgumentException("Identifier hashes are invalid.", nameof(values));
            previous = value;
        }
        return values;
    }

    private static string RequireCanonicalBase64(string value, int expectedLength, string parameterName)
    {
        var raw = Array.Empty<byte>();
        try
        {
            // A FormatException from malformed base64 is rethrown below as ArgumentException,
            // which Parse then maps to InvalidDataException.
            raw = Convert.FromBase64String(value);
            // Both the decoded length and the exact re-encoding are checked. A value with the
            // right byte count but non-standard padding or whitespace still fails.
            if (raw.Length != expectedLength
                || !string.Equals(Convert.ToBase64String(raw),
                    value, StringComparison.Ordinal))
                throw new ArgumentException("Value is not canonical base64.", parameterName);
            return value;
        }
        catch (FormatException exception)
        {
            throw new ArgumentException("Value is not canonical base64.", parameterName, exception);
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    private static string RequireIdentity(string value, int maximum, string name)
    {
        // Trimming is used only for comparison, and the original value must already equal its
        // trimmed form. So " alice" is rejected, not corrected. Null becomes empty and fails the
        // length test.
        var text = value?.Trim() ?? string.Empty;
        // Length is counted in UTF-16 code units after the trimmed-form check. Any control
        // character, including tab or newline inside the text, is rejected.
        if (text.Length <= 0 || text.Length > maximum
            || text.Any(char.IsControl)
            || !string.Equals(text, value, StringComparison.Ordinal))
            throw new ArgumentException($"{name} is invalid.", name);
        return text;
    }

    private static DateTimeOffset RequireUtc(DateTimeOffset value, string name)
    {
        // Requires a zero offset, not just a UTC instant: 10:00+02:00 is refused even though it
        // equals 08:00Z. The default value is also refused.
        if (value == default || value.Offset != TimeSpan.Zero)
            throw new ArgumentException($"{name} must be UTC.", name);
        return value;
    }
}

/// <summary>
/// Short-lived provisioning proof for one user onto one already-enrolled EdgeNode.
/// It carries a user verifier, but neither a bearer access token nor a refresh
/// token.
/// </summary>
public sealed class HybridEdgeOfflineUserProvisionProofV1
{
    public const int CurrentContractVersion = 1;
    public const string PasswordAuthMethod = "password";
    /// <summary>
    /// Provision proofs may live at most two minutes. Issued 10:00:00 with expiry 10:02:00 passes,
    /// and 10:02:01 fails.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(2);
    private static readonly JsonSerializerOptions ParseOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Deserialization goes through this constructor, so all checks below apply to parsed proofs
    /// too.
    /// </summary>
    [JsonConstructor]
    public HybridEdgeOfflineUserProvisionProofV1(
        int contractVersion,
        string authMethod,
        int businessId,
        string deviceId,
        DateTimeOffset expiresAtUtc,
        string? fullName,
        ImmutableArray<string> identifierSha256s,
        DateTimeOffset issuedAtUtc,
        string nodeId,
        string nonce,
        int pbkdf2Iterations,
        string? position,
        int roleVersion,
        string saltBase64,
        string userId,
        string username,
        string verifierBase64)
    {
        if (contractVersion != CurrentContractVersion)
            throw new ArgumentOutOfRangeException(nameof(contractVersion));
        ContractVersion = contractVersion;
        // Only the PBKDF2 "password" method is accepted here. The bcrypt method that the node
        // verifier allows has no place in a provision proof.
        AuthMethod = RequireExact(authMethod, PasswordAuthMethod, nameof(authMethod));
        BusinessId = RequirePositive(businessId, nameof(businessId));
        // The device identity follows the same trimmed, control-free rule as the node identity,
        // with a limit of 128 characters.
        DeviceId = RequireIdentity(deviceId, 128, nameof(deviceId));
        ExpiresAtUtc = RequireUtc(expiresAtUtc, nameof(expiresAtUtc));
        FullName = NormalizeOptional(fullName, 200, nameof(fullName));
        IdentifierSha256s = RequireIdentifierHashes(identifierSha256s);
        IssuedAtUtc = RequireUtc(issuedAtUtc, nameof(issuedAtUtc));
        NodeId = RequireIdentity(nodeId, 128, nameof(nodeId));
        // The nonce must be a lowercase, undashed, non-empty Guid string.
        Nonce = RequireNonce(nonce);
        // The iteration count must equal the KDF constant exactly. There is no zero-iteration case
        // here.
        if (pbkdf2Iterations != HybridEdgeOfflineUserVerifierKdfV1.Iterations)
            throw new ArgumentOutOfRangeException(nameof(pbkdf2Iterations));
        Pbkdf2Iterations = pbkdf2Iterations;
        Position = NormalizeOptional(position, 100, nameof(position));
        RoleVersion = RequirePositive(roleVersion, nameof(roleVersion));
        SaltBase64 = RequireCanonicalBase64(saltBase64, HybridEdgeOfflineUserVerifierKdfV1.SaltLength, nameof(saltBase64));
        UserId = RequireUserId(userId);
        Username = RequireIdentity(username, 256, nameof(username));
        VerifierBase64 = RequireCanonicalBase64(verifierBase64, HybridEdgeOfflineUserVerifierKdfV1.VerifierLength, nameof(verifierBase64));
        // Runs after both timestamps are set: expiry must be strictly after issue and no more than
        // MaximumLifetime later.
        if (ExpiresAtUtc <= IssuedAtUtc || ExpiresAtUtc - IssuedAtUtc > MaximumLifetime)
            throw new ArgumentException("The offline provision proof lifetime is invalid.", nameof(expiresAtUtc));
    }

    public int ContractVersion { get; }
    public string AuthMethod { get; }
    public int BusinessId { get; }
    public string DeviceId { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public string? FullName { get; }
    public ImmutableArray<string> IdentifierSha256s { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public string NodeId { get; }
    public string Nonce { get; }
    public int Pbkdf2Iterations { get; }
    public string? Position { get; }
    public int RoleVersion { get; }
    public string SaltBase64 { get; }
    public string UserId { get; }
    public string Username { get; }
    public string VerifierBase64 { get; }

    public byte[] GetCanonicalPayloadUtf8()
    {
        // Same canonical layout as the node verifier, with two extra keys, deviceId and nonce, and
        // no verifierId key.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["authMethod"] = AuthMethod,
            ["businessId"] = BusinessId,
            ["contractVersion"] = ContractVersion,
            ["deviceId"] = DeviceId,
            ["expiresAtUtc"] = CanonicalUtcTimestampV1.Format(ExpiresAtUtc),
            ["fullName"] = FullName,
            ["identifierSha256s"] = IdentifierSha256s,
            ["issuedAtUtc"] = CanonicalUtcTimestampV1.Format(IssuedAtUtc),
            ["nodeId"] = NodeId,
            ["nonce"] = Nonce,
            ["pbkdf2Iterations"] = Pbkdf2Iterations,
            ["position"] = Position,
            ["roleVersion"] = RoleVersion,
            ["saltBase64"] = SaltBase64,
            ["userId"] = UserId,
            ["username"] = Username,
            ["verifierBase64"] = VerifierBase64
        });
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    public static HybridEdgeOfflineUserProvisionProofV1 Parse(ReadOnlySpan<byte> canonicalPayloadUtf8)
    {
        // Same 8 KiB ceiling and empty-input rejection as the node verifier.
        if (canonicalPayloadUtf8.IsEmpty || canonicalPayloadUtf8.Length > 8 * 1024)
            throw new InvalidDataException("The offline provision proof is invalid.");
        var raw = canonicalPayloadUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        var nested = Array.Empty<byte>();
        try
        {
            // The raw bytes must already equal their own canonical form before any typed
            // deserialization is attempted.
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (!CryptographicOperations.FixedTimeEquals(raw, canonical))
                throw new InvalidDataException("The offline provision proof is not canonical.");
            var document = JsonSerializer.Deserialize<HybridEdgeOfflineUserProvisionProofV1>(raw, ParseOptions)
                ?? throw new InvalidDataException("The offline provision proof is invalid.");
            if (document.ContractVersion != CurrentContractVersion)
                throw new InvalidDataException("The offline provision proof is invalid.");
            // Constructor validation is semantic; require a byte-for-byte
            // round trip under the same deterministic serializer.
            nested = document.GetCanonicalPayloadUtf8();
            // The second comparison checks that the typed fields reproduce the input exactly, for
            // instance that timestamps are spelled the way CanonicalUtcTimestampV1.Format writes
            // them.
            return CryptographicOperations.FixedTimeEquals(raw, nested)
                ? document
                : throw new InvalidDataException("The offline provision proof is not in its exact canonical form.");
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is ArgumentException or JsonException
            or NotSupportedException or OverflowException)
        {
            throw new InvalidDataException("The offline provision proof is invalid.", exception);
        }
        finally
        {
            // All three buffers start as empty arrays, so zeroing them is valid whichever step
            // failed.
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
            CryptographicOperations.ZeroMemory(nested);
        }
    }

    /// <summary>
    /// Prints no salt, verifier, nonce, device, username or identifier hashes.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeOfflineUserProvisionProofV1)} {{ " +
        $"BusinessId = {BusinessId}, UserId = {UserId}, " +
        $"RoleVersion = {RoleVersion}, NodeId = {NodeId}, " +
        "CredentialCommitment = [REDACTED] }";

    private static ImmutableArray<string> RequireIdentifierHashes(
        ImmutableArray<string> values)
    {
        // Same one-to-three, strictly ascending, lowercase SHA-256 rule as the node verifier.
        if (values.IsDefault || values.Length is <= 0 or > 3)
            throw new ArgumentException("Identifier hashes are invalid.", nameof(values));
        string? previous = null;
        foreach (var value in values)
        {
            if (!HybridEdgeOfflineUserVerifierKdfV1.IsLowercaseSha256(value)
                || previous is not null
                && string.CompareOrdinal(previous, value) >= 0)
                throw new ArgumentException("Identifier hashes are invalid.", nameof(values));
            previous = value;
        }
        return values;
    }

    private static string RequireCanonicalBase64(string value, int expectedLength, string parameterName)
    {
        var raw = Array.Empty<byte>();
        try
        {
            raw = Convert.FromBase64String(value);
            if (raw.Length != expectedLength
                || !string.Equals(Convert.ToBase64String(raw),
                    value, StringComparison.Ordinal))
                throw new ArgumentException("Value is not canonical base64.", parameterName);
            return value;
        }
        catch (FormatException exception)
        {
            throw new ArgumentException("Value is not canonical base64.", parameterName, exception);
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Guid.TryParseExact with "N" accepts only 32 hex digits without dashes. The round-trip
    /// comparison then rejects uppercase, and the empty Guid is refused.
    /// </summary>
    private static string RequireNonce(string value)
    {
        if (!Guid.TryParseExact(value, "N", out var guid)
            || guid == Guid.Empty
            || !string.Equals(guid.ToString("N"), value, StringComparison.Ordinal))
            throw new ArgumentException("Nonce is invalid.", nameof(value));
        return value;
    }

    private static string RequireUserId(string value)
    {
        // Requires the hyphenated lowercase "D" form and rejects the empty Guid.
        if (!Guid.TryParseExact(value, "D", out var guid)
            || guid == Guid.Empty
            || !string.Equals(guid.ToString("D"), value, StringComparison.Ordinal))
            throw new ArgumentException("UserId is invalid.", nameof(value));
        return value;
    }

    private static string RequireIdentity(string value, int maximum, string name)
    {
        // The value is rejected, not normalized, when it has surrounding whitespace. Null becomes
        // empty and fails the length test.
        var text = value?.Trim() ?? string.Empty;
        if (text.Length <= 0 || text.Length > maximum || text.Any(char.IsControl)
            || !string.Equals(text, value, StringComparison.Ordinal))
            throw new ArgumentException($"{name} is invalid.", name);
        return text;
    }

    /// <summary>
    /// Null stays null and is serialized as JSON null. An empty string is not treated as absent; it
    /// fails RequireIdentity.
    /// </summary>
    private static string? NormalizeOptional(string? value, int maximum, string name) =>
        value is null ? null : RequireIdentity(value, maximum, name);

    /// <summary>
    /// Zero and negative values throw. For example, a roleVersion of 0 is rejected.
    /// </summary>
    private static int RequirePositive(int value, string name) =>
        value <= 0 ? throw new ArgumentOutOfRangeException(name) : value;

    private static DateTimeOffset RequireUtc(DateTimeOffset value, string name)
    {
        if (value == default || value.Offset != TimeSpan.Zero)
            throw new ArgumentException($"{name} must be UTC.", name);
        return value;
    }

    /// <summary>
    /// Ordinal and case-sensitive, so "Password" fails. On success the constant is stored rather
    /// than the caller's string.
    /// </summary>
    private static string RequireExact(string? value, string expected, string name) =>
        string.Equals(value, expected, StringComparison.Ordinal) ? expected : throw new ArgumentException($"{name} is invalid.", name);
}
