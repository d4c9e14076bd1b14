/*
 * Models a bounded roster of users who may act offline for one business. Each record validates and
 * normalizes its inputs in its only constructor, which is also the JSON constructor. The set
 * checks its lifetime window, size and ordering, then recomputes the roster version digest from
 * its members and compares it with the declared one. That digest comes from serializing an
 * ordinally keyed projection, canonicalizing it with CanonicalJsonV1 and hashing the result.
 * Principals lowercase their digests and reject duplicate identifiers or permissions.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Unknown JSON members make deserialization fail instead of being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosOfflineUserSetV1
{
    public const int MaximumUserCount = 128;
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);

    [JsonConstructor]
    public PosOfflineUserSetV1(
        int businessId,
        int branchBusinessId,
        DateTimeOffset capturedAtUtc,
        DateTimeOffset validUntilUtc,
        string rosterVersionSha256,
        ImmutableArray<PosOfflineUserPrincipalV1> users)
    {
        // The branch business id must equal businessId, so a set covers exactly one positive
        // business id.
        if (businessId <= 0 || branchBusinessId != businessId) throw new ArgumentException("The offline user set branch scope is invalid.");
        // The window must be in UTC, have a non-default start, and end strictly after that start,
        // within 24 hours. For example, captured at 08:00Z and valid until 08:00Z the next day
        // passes, but 08:00:01Z fails.
        if (capturedAtUtc == default || capturedAtUtc.Offset != TimeSpan.Zero
            || validUntilUtc.Offset != TimeSpan.Zero
            || validUntilUtc <= capturedAtUtc || validUntilUtc - capturedAtUtc > MaximumLifetime)
        {
            throw new ArgumentException("The offline user set lifetime is invalid.");
        }
        // Both a default, uninitialized array and an empty one are rejected, as is any array with
        // more than 128 users.
        if (users.IsDefault || users.Length is <= 0 or > MaximumUserCount) throw new ArgumentException("The offline user set size is invalid.", nameof(users));
        string? previousSubject = null;
        foreach (var user in users)
        {
            ArgumentNullException.ThrowIfNull(user);
            // Each scope digest must sort strictly after the one before it, which enforces ordinal
            // order and also rejects duplicate users. Each principal has already lowercased its
            // own digest.
            if (previousSubject is not null && string.CompareOrdinal(previousSubject, user.UserScopeSha256) >= 0)
            {
                throw new ArgumentException("The offline user set is not canonical.", nameof(users));
            }

            previousSubject = user.UserScopeSha256;
        }

        var normalizedDeclaredVersion = NormalizeSha256(rosterVersionSha256, nameof(rosterVersionSha256));
        var expectedVersion = ComputeRosterVersionSha256(businessId, branchBusinessId, users);
        // The declared digest is normalized first, so uppercase or padded hex still matches. The
        // comparison runs in fixed time on the decoded 32 bytes.
        if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(normalizedDeclaredVersion),
                Convert.FromHexString(expectedVersion)))
        {
            throw new ArgumentException("The offline user set version does not match its members.", nameof(rosterVersionSha256));
        }
        BusinessId = businessId;
        BranchBusinessId = branchBusinessId;
        CapturedAtUtc = capturedAtUtc;
        ValidUntilUtc = validUntilUtc;
        // Stores the normalized lowercase form, not the caller's text.
        RosterVersionSha256 = normalizedDeclaredVersion;
        Users = users;
    }

    public int BusinessId { get; }
    public int BranchBusinessId { get; }
    public DateTimeOffset CapturedAtUtc { get; }
    public DateTimeOffset ValidUntilUtc { get; }
    public string RosterVersionSha256 { get; }
    public ImmutableArray<PosOfflineUserPrincipalV1> Users { get; }

    /// <summary>
    /// It can be called without a set instance, which is why it repeats the scope and size checks.
    /// It does not check user ordering.
    /// </summary>
    public static string ComputeRosterVersionSha256(
        int businessId,
        int branchBusinessId,
        ImmutableArray<PosOfflineUserPrincipalV1> users)
    {
        if (businessId <= 0 || branchBusinessId != businessId || users.IsDefault || users.Length is <= 0 or > MaximumUserCount)
        {
            throw new ArgumentException("The offline user set version input is invalid.");
        }

        // The ordinal SortedDictionary fixes the key order as branchBusinessId, businessId, users.
        // Principals are serialized through their public properties with the default serializer
        // options.
        var projection = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["branchBusinessId"] = branchBusinessId,
            ["businessId"] = businessId,
            ["users"] = users
        };
        // Starting from empty arrays lets the finally block call ZeroMemory without null checks if
        // serialization throws first.
        var serialized = Array.Empty<byte>();
        var canonical = Array.Empty<byte>();
        try
        {
            serialized = JsonSerializer.SerializeToUtf8Bytes(projection);
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(serialized);
            return CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(serialized);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static string NormalizeSha256(string value, string parameterName)
    {
        // Trims and lowercases, so null becomes empty and fails the length check. Uri.IsHexDigit
        // would accept uppercase, but none is left after lowering.
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.Length != 64 || !normalized.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("The SHA-256 value is invalid.", parameterName);
        }

        return normalized;
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosOfflineUserPrincipalV1
{
    /// <summary>
    /// Normalizing every property here means deserialized principals already hold lowercase digests
    /// and sorted, duplicate-free lists.
    /// </summary>
    [JsonConstructor]
    public PosOfflineUserPrincipalV1(
        string userScopeSha256,
        int roleVersion,
        bool isBusinessOwner,
        string position,
        bool passwordCredentialConfigured,
        ImmutableArray<string> identifierSha256s,
        ImmutableArray<string> grantedPermissions)
    {
        UserScopeSha256 = NormalizeSha256(userScopeSha256, nameof(userScopeSha256));
        if (roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(roleVersion));
        RoleVersion = roleVersion;
        IsBusinessOwner = isBusinessOwner;
        Position = PosBootstrapContractGuard.NormalizeOptionalPosition(position);
        PasswordCredentialConfigured = passwordCredentialConfigured;
        IdentifierSha256s = NormalizeHashes(identifierSha256s);
        GrantedPermissions = NormalizePermissions(grantedPermissions);
    }

    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
    public bool IsBusinessOwner { get; }
    public string? Position { get; }
    public bool PasswordCredentialConfigured { get; }
    public ImmutableArray<string> IdentifierSha256s { get; }
    public ImmutableArray<string> GrantedPermissions { get; }

    private static ImmutableArray<string> NormalizeHashes(ImmutableArray<string> values)
    {
        // Allows one to three digests. Normalizing before Distinct makes "AB…" and "ab…" collapse
        // into one entry; the length then drops and the input is rejected. Input order does not
        // matter, since the output is sorted.
        if (values.IsDefault || values.Length is <= 0 or > 3) throw new ArgumentException("The offline user identifier digests are invalid.", nameof(values));
        var result = values.Select(value => NormalizeSha256(value, nameof(values)))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToImmutableArray();
        if (result.Length != values.Length) throw new ArgumentException("The offline user identifier digests are not canonical.", nameof(values));
        return result;
    }

    private static ImmutableArray<string> NormalizePermissions(ImmutableArray<string> values)
    {
        // Unlike identifiers, the permission list may be empty and may hold up to 256 entries.
        // Each entry passes through ValidatePermission, and duplicates are caught by the same
        // length comparison.
        if (values.IsDefault || values.Length > 256) throw new ArgumentException("The offline user permission set is invalid.", nameof(values));
        var result = values.Select(PosBootstrapContractGuard.ValidatePermission)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToImmutableArray();
        if (result.Length != values.Length) throw new ArgumentException("The offline user permission set is not canonical.", nameof(values));
        return result;
    }

    private static string NormalizeSha256(string value, string parameterName)
    {
        var normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.Length != 64 || !normalized.All(Uri.IsHexDigit)) throw new ArgumentException("The SHA-256 value is invalid.", parameterName);
        return normalized;
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosOperationalAggregateVersionV1
{
    [JsonConstructor]
    public PosOperationalAggregateVersionV1(string aggregateType, string aggregateId, long version)
    {
        // Accepts only the "order" aggregate type. The id must be lowercase hyphenated GUID text
        // that round-trips exactly, and the version must be positive.
        if (!string.Equals(aggregateType, "order", StringComparison.Ordinal)
            || !Guid.TryParseExact(aggregateId, "D", out var identity)
            || !string.Equals(identity.ToString("D"), aggregateId, StringComparison.Ordinal)
            || version <= 0)
        {
            throw new ArgumentException("The operational aggregate version is invalid.");
        }

        AggregateType = aggregateType;
        AggregateId = aggregateId;
        Version = version;
    }

    public string AggregateType { get; }
    public string AggregateId { get; }
    public long Version { get; }
}
