/*
 * Maps POS bundle route segments to versioned bundle type names and back, and defines the
 * validated, immutable manifest that describes one edge bundle. EdgeBundleManifestV1.Create is the
 * checked entry point: it trims and pattern-checks each string, lowercases digests, converts
 * timestamps to UTC and enforces their order before calling the private constructor.
 * GetUnsignedCanonicalJsonUtf8 turns the manifest into sorted, canonical UTF-8 JSON.
 * ComputeUnsignedManifestSha256 hashes that JSON, and the signature protocol builds its signing
 * input from it. The two route lookup tables must stay exact mirrors of each other.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Stable route identifiers for the bundle slice and their bundle contract types.
/// </summary>
public static class EdgeBundleRouteSegments
{
    /// <summary>
    /// Resolves a POS bundle route segment to its immutable bundle contract type.
    /// </summary>
    public static bool TryResolveCurrentBundleType(string routeSegment, out string bundleType)
    {
        // Each route segment maps to exactly one bundle type; for example "pos-floor" resolves to
        // "pos-floor-v3", while "pos-order-item-floor" and "pos-order-workflow-floor" map to v1
        // and v2. Unknown or null input falls through to the discard arm, and its empty result is
        // what makes the method return false.
        bundleType = routeSegment switch
        {
            "pos-bootstrap" => "pos-bootstrap-v1",
            "pos-catalog" => "pos-catalog-v1",
            "pos-order-item-floor" => "pos-floor-v1",
            "pos-order-workflow-floor" => "pos-floor-v2",
            "pos-floor" => "pos-floor-v3",
            "pos-floor-screen" => "pos-floor-screen-read-v1",
            "pos-payment-policy" => "pos-payment-policy-v1",
            "pos-payment-open-orders" => "pos-payment-open-orders-v1",
            "pos-manual-payment-reversal-targets" =>
                "pos-payment-reversal-targets-v2",
            "pos-discount-ledger" => "pos-discount-ledger-v1",
            "pos-inventory-authority" => "pos-inventory-authority-v1",
            "pos-inventory-order-lifecycle-catalog" =>
                "pos-inventory-order-lifecycle-catalog-v2",
            "pos-cash-shift-lifecycle-snapshot" =>
                "pos-cash-shift-lifecycle-snapshot-v1",
            "pos-cash" => "pos-cash-read-v1",
            "pos-customer" => "pos-customer-read-v1",
            "pos-finance" => "pos-finance-read-v1",
            "pos-payments" => "pos-payments-read-v1",
            "pos-payment-state" => "pos-payment-state-read-v1",
            "pos-printer-settings" => "pos-printer-settings-read-v1",
            "pos-qr-menu" => "pos-qr-menu-read-v1",
            "pos-identity-settings" => "pos-identity-settings-read-v1",
            "pos-stock-recipe" => "pos-stock-recipe-read-v1",
            _ => string.Empty
        };
        // True only when a table arm matched, since every mapped bundle type is non-empty.
        return bundleType.Length > 0;
    }

    /// <summary>
    /// Reverse of TryResolveCurrentBundleType: each of the 22 pairs appears in both tables with its
    /// sides swapped, so adding, renaming or removing a route means editing both switches, or the
    /// round trip from segment to type and back breaks.
    /// </summary>
    public static bool TryGetCurrentRouteSegment(string bundleType, out string routeSegment)
    {
        routeSegment = bundleType switch
        {
            "pos-bootstrap-v1" => "pos-bootstrap",
            "pos-catalog-v1" => "pos-catalog",
            "pos-floor-v1" => "pos-order-item-floor",
            "pos-floor-v2" => "pos-order-workflow-floor",
            "pos-floor-v3" => "pos-floor",
            "pos-floor-screen-read-v1" => "pos-floor-screen",
            "pos-payment-policy-v1" => "pos-payment-policy",
            "pos-payment-open-orders-v1" => "pos-payment-open-orders",
            "pos-payment-reversal-targets-v2" =>
                "pos-manual-payment-reversal-targets",
            "pos-discount-ledger-v1" => "pos-discount-ledger",
            "pos-inventory-authority-v1" => "pos-inventory-authority",
            "pos-inventory-order-lifecycle-catalog-v2" =>
                "pos-inventory-order-lifecycle-catalog",
            "pos-cash-shift-lifecycle-snapshot-v1" =>
                "pos-cash-shift-lifecycle-snapshot",
            "pos-cash-read-v1" => "pos-cash",
            "pos-customer-read-v1" => "pos-customer",
            "pos-finance-read-v1" => "pos-finance",
            "pos-payments-read-v1" => "pos-payments",
            "pos-payment-state-read-v1" => "pos-payment-state",
            "pos-printer-settings-read-v1" => "pos-printer-settings",
            "pos-qr-menu-read-v1" => "pos-qr-menu",
            "pos-identity-settings-read-v1" =>
                "pos-identity-settings",
            "pos-stock-recipe-read-v1" => "pos-stock-recipe",
            _ => string.Empty
        };
        return routeSegment.Length > 0;
    }
}

/// <summary>
/// Canonical JSON-safe manifest for a local edge bundle. The manifest covers only
/// approved integrity metadata; consumers and local execution must bind its signature,
/// payload digest, scope, and freshness before payload projection.
/// </summary>
public sealed record EdgeBundleManifestV1
{
    /// <summary>
    /// Lower-case hyphen-separated tokens starting with a letter, such as "pos-floor-v3"; capitals
    /// and leading, trailing or doubled hyphens fail. NonBacktracking keeps matching time linear in
    /// the input length.
    /// </summary>
    private static readonly Regex BundleTypePattern = new(
        "^[a-z][a-z0-9]*(?:-[a-z0-9]+)*$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Allows 1 to 128 characters: the first is alphanumeric, and the rest may also be '.', '_',
    /// ':' or '-'.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Allows 1 to 80 lower-case characters; a key id from
    /// EdgeBundleSignatureProtocolV1.ComputeKeyId is 64 lower-case hex digits and so fits.
    /// </summary>
    private static readonly Regex KeyIdPattern = new(
        "^[a-z0-9][a-z0-9._-]{0,79}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Accepts either hex case; RequireSha256 lowercases after the match, so stored digests compare
    /// ordinally with lower-case hex.
    /// </summary>
    private static readonly Regex Sha256Pattern = new(
        "^[0-9a-fA-F]{64}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Used by JSON deserialization and by Create; it stores its arguments exactly as given, so
    /// Create is the path that validates and normalizes them.
    /// </summary>
    [JsonConstructor]
    private EdgeBundleManifestV1(
        string bundleType,
        long businessId,
        long? branchId,
        string? userScopeSha256,
        int roleVersion,
        string snapshotVersion,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset freshUntilUtc,
        DateTimeOffset staleUntilUtc,
        string payloadSha256,
        string signingKeyId)
    {
        BundleType = bundleType;
        BusinessId = businessId;
        BranchId = branchId;
        UserScopeSha256 = userScopeSha256;
        RoleVersion = roleVersion;
        SnapshotVersion = snapshotVersion;
        IssuedAtUtc = issuedAtUtc;
        FreshUntilUtc = freshUntilUtc;
        StaleUntilUtc = staleUntilUtc;
        PayloadSha256 = payloadSha256;
        SigningKeyId = signingKeyId;
    }

    /// <summary>
    /// Fixed at 1 and written into the canonical JSON, so it falls under the signature. It has no
    /// constructor parameter and is not read back from JSON.
    /// </summary>
    public int ContractVersion => 1;

    public string BundleType { get; }

    public long BusinessId { get; }

    public long? BranchId { get; }

    /// <summary>Business-level broad scope uses null. User/node bundles use lower-case SHA-256.</summary>
    public string? UserScopeSha256 { get; }

    public int RoleVersion { get; }

    public string SnapshotVersion { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset IssuedAtUtc { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset FreshUntilUtc { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset StaleUntilUtc { get; }

    public string PayloadSha256 { get; }

    public string SigningKeyId { get; }

    /// <summary>
    /// Validates in a fixed order and throws ArgumentException at the first failure: bundle type,
    /// business id, branch id, role version, user scope digest, snapshot version, payload digest,
    /// key id, then the timestamp ordering.
    /// </summary>
    public static EdgeBundleManifestV1 Create(
        string bundleType, long businessId, long? branchId, string? userScopeSha256,
        int roleVersion, string snapshotVersion, DateTimeOffset issuedAtUtc,
        DateTimeOffset freshUntilUtc, DateTimeOffset staleUntilUtc,
        string payloadSha256, string signingKeyId)
    {
        var normalizedBundleType = RequireMatch(
            bundleType, BundleTypePattern, nameof(bundleType));

        if (businessId <= 0)
        {
            throw new ArgumentException(
                "Business scope must be positive.", nameof(businessId));
        }

        // The property pattern does not match null, so a missing branch passes, while 0 or -5
        // throws.
        if (branchId is <= 0)
        {
            throw new ArgumentException(
                "Branch scope must be positive when present.", nameof(branchId));
        }

        if (roleVersion <= 0)
        {
            throw new ArgumentException(
                "Role version must be positive.", nameof(roleVersion));
        }

        var normalizedUserScopeSha256 = NormalizeOptionalSha256(
            userScopeSha256, nameof(userScopeSha256));
        var normalizedSnapshot = RequireMatch(
            snapshotVersion, VersionPattern, nameof(snapshotVersion));
        var normalizedPayloadSha256 = RequireSha256(
            payloadSha256, nameof(payloadSha256));
        var normalizedKeyId = RequireMatch(
            signingKeyId, KeyIdPattern, nameof(signingKeyId));

        // Converting all three to UTC first keeps the comparisons and the stored values
        // independent of the caller's offsets; for example 12:00+02:00 is stored as 10:00+00:00.
        var normalizedIssuedAt = issuedAtUtc.ToUniversalTime();
        var normalizedFreshUntil = freshUntilUtc.ToUniversalTime();
        var normalizedStaleUntil = staleUntilUtc.ToUniversalTime();

        // The check is strict: issued at 10:00 with fresh until 10:00 throws, while fresh until
        // 10:05 passes.
        if (normalizedFreshUntil <= normalizedIssuedAt)
        {
            throw new ArgumentException(
                "Bundle freshUntilUtc must be after issuedAtUtc.",
                nameof(freshUntilUtc));
        }

        // The check is inclusive: fresh until 10:05 and stale until 10:05 is accepted, which gives
        // a zero-length stale window.
        if (normalizedStaleUntil < normalizedFreshUntil)
        {
            throw new ArgumentException(
                "Bundle staleUntilUtc must be at or after freshUntilUtc.",
                nameof(staleUntilUtc));
        }

        return new EdgeBundleManifestV1(
            normalizedBundleType, businessId, branchId, normalizedUserScopeSha256,
            roleVersion, normalizedSnapshot, normalizedIssuedAt,
            normalizedFreshUntil, normalizedStaleUntil,
            normalizedPayloadSha256, normalizedKeyId);
    }

    // Timestamps are formatted as canonical UTC strings before the sorted
    // member set is canonicalized.
    public byte[] GetUnsignedCanonicalJsonUtf8() =>
        CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.SerializeToUtf8Bytes(
            new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["branchId"] = BranchId,
                ["bundleType"] = BundleType,
                ["businessId"] = BusinessId,
                ["contractVersion"] = ContractVersion,
                ["freshUntilUtc"] = FormatUtc(FreshUntilUtc),
                ["issuedAtUtc"] = FormatUtc(IssuedAtUtc),
                ["payloadSha256"] = PayloadSha256,
                ["roleVersion"] = RoleVersion,
                ["signingKeyId"] = SigningKeyId,
                ["snapshotVersion"] = SnapshotVersion,
                ["staleUntilUtc"] = FormatUtc(StaleUntilUtc),
                ["userScopeSha256"] = UserScopeSha256,
            }));

    /// <summary>
    /// Hashes exactly the bytes that GetUnsignedCanonicalJsonUtf8 returns, so any change to its
    /// keys, values or timestamp formatting changes this digest and the signing input.
    /// </summary>
    public string ComputeUnsignedManifestSha256() =>
        CanonicalJsonV1.ComputeSha256Hex(GetUnsignedCanonicalJsonUtf8());

    private static string? NormalizeOptionalSha256(string? value, string parameterName)
    {
        // Only null means no user scope; any other value, blank or not, must pass the full SHA-256
        // check and is lowercased.
        return value is null ? null : RequireSha256(value, parameterName);
    }

    private static string RequireSha256(string value, string parameterName) =>
        RequireMatch(value, Sha256Pattern, parameterName).ToLowerInvariant();

    /// <summary>
    /// Rejects null, empty and whitespace-only input, then trims before matching, so " pos-floor "
    /// is stored as "pos-floor". The error message names the parameter but not the value.
    /// </summary>
    private static string RequireMatch(string value, Regex pattern, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        var normalized = value.Trim();
        if (!pattern.IsMatch(normalized))
        {
            throw new ArgumentException(
                $"{parameterName} is not in the canonical contract format.",
                parameterName);
        }

        return normalized;
    }

    private static string FormatUtc(DateTimeOffset value) =>
        CanonicalUtcTimestampV1.Format(value);
}
