/*
 * Parses a three-part, dot-separated JWT-shaped principal lease token and reads its claims without
 * checking the signature against any key; the third segment only has to decode to exactly 32
 * bytes. TryLocate also checks a caller expectation and returns a located or rejected result with
 * a reason code. TryReadAllowedBundleTypes, TryReadScopeFingerprint and TryReadCloudLifetime read
 * parts of the same claims. All of them run the payload through TryReadClaims, so its rules apply
 * to every reader, but the fingerprint and lifetime readers decode only the payload and skip the
 * header, signature-size and whitespace checks. Decoded byte arrays are zeroed in finally blocks
 * once the claims have been copied out.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads ordinary principal lease JWT claims without granting cryptographic trust.
/// </summary>
internal static class HybridEdgePrincipalLeaseLocatorParser
{
    /// <summary>
    /// Upper bound on exp minus iat, enforced in TryReadClaims; a lifetime of exactly 24 hours
    /// passes and one second more fails.
    /// </summary>
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// Caps on raw token characters and on decoded segment bytes; TryDecodeSegment also rejects an
    /// encoded segment longer than twice its decoded cap before decoding it.
    /// </summary>
    private const int MaximumTokenLength = 8_192;
    private const int MaximumHeaderLength = 1_024;
    private const int MaximumPayloadLength = 7_168;
    /// <summary>
    /// Longest node_id that HasSafeBinding accepts, for both the expectation and the claim.
    /// </summary>
    private const int MaximumBindingLength = 128;

    internal static HybridEdgePrincipalLeaseLocatorResult TryLocate(
        string token,
        HybridEdgePrincipalLeaseLocatorExpectation expectation)
    {
        // The expectation is checked before the token, so a bad caller request gets
        // request_invalid even when the token is well formed; leading or trailing whitespace is
        // rejected, not trimmed.
        if (!IsValidExpectation(expectation)
            || string.IsNullOrWhiteSpace(token)
            || token.Length > MaximumTokenLength
            || !string.Equals(token, token.Trim(), StringComparison.Ordinal))
        {
            return Reject("edge_principal_lease_locator_request_invalid");
        }

        // These start as empty arrays so the finally block can zero them even when decoding stops
        // early and a segment is never decoded.
        var headerBytes = Array.Empty<byte>();
        var payloadBytes = Array.Empty<byte>();
        var signatureBytes = Array.Empty<byte>();
        try
        {
            // Exactly three segments are required; a token with an empty segment, such as "a..c",
            // then fails in TryDecodeSegment.
            var segments = token.Split('.');
            // The signature is only decoded and checked to be 32 bytes long, the size of an
            // HMAC-SHA256 output; no key is applied here. Its 43 base64url characters fit under
            // the 64-byte cap.
            if (segments.Length != 3
                || !TryDecodeSegment(segments[0], MaximumHeaderLength, out headerBytes)
                || !TryDecodeSegment(segments[1], MaximumPayloadLength, out payloadBytes)
                || !TryDecodeSegment(segments[2], 64, out signatureBytes)
                || signatureBytes.Length != 32)
            {
                return Reject("edge_principal_lease_locator_malformed");
            }

            // Header and claim failures share the malformed reason here, unlike
            // TryReadAllowedBundleTypes, which reports them separately.
            if (!HasExpectedHeader(headerBytes)
                || !TryReadClaims(payloadBytes, out var claims))
            {
                return Reject("edge_principal_lease_locator_malformed");
            }

            // Scopes are checked before the expectation, so a token missing pos-bootstrap-v1 or
            // pos-catalog-v1 reports scope_denied even if its bindings also differ.
            if (!HasRequiredScopes(claims.AllowedBundleTypes))
            {
                return Reject("edge_principal_lease_locator_scope_denied");
            }

            if (!MatchesExpectation(claims, expectation))
            {
                return Reject("edge_principal_lease_locator_binding_mismatch");
            }

            // The locator carries the jti claim as the parent lease id; the bridge token id and
            // issued time come from the token alone and are not compared with the expectation.
            return HybridEdgePrincipalLeaseLocatorResult.Located(
                new HybridEdgePrincipalLeaseLocator(
                    claims.ParentPrincipalLeaseId,
                    claims.BridgeTokenId,
                    claims.CloudBridgeDeviceId,
                    claims.BusinessId,
                    claims.NodeId,
                    claims.LocalDeviceId,
                    claims.UserId,
                    claims.RoleVersion,
                    claims.AllowedBundleTypes,
                    claims.IssuedAtUtc,
                    claims.ExpiresAtUtc));
        }
        finally
        {
            // Zeroing runs on every return after decoding starts, rejections included; it clears
            // only these byte arrays, not the token string or values copied into the claims.
            CryptographicOperations.ZeroMemory(headerBytes);
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(signatureBytes);
        }
    }

    /// <summary>
    /// Overload that drops the reason code.
    /// </summary>
    internal static bool TryReadAllowedBundleTypes(
        string token,
        out IReadOnlySet<string> allowedBundleTypes)
    {
        return TryReadAllowedBundleTypes(token, out allowedBundleTypes, out _);
    }

    /// <summary>
    /// Runs the same structural, header, claim and scope checks as TryLocate but with no
    /// expectation, and gives a distinct reason for each stage. On failure the set is empty; on
    /// success the reason is edge_principal_lease_locator_read.
    /// </summary>
    internal static bool TryReadAllowedBundleTypes(
        string token,
        out IReadOnlySet<string> allowedBundleTypes,
        out string reason)
    {
        // Defaults are set first so every false return leaves an empty set and request_invalid
        // unless a later stage overrides the reason.
        allowedBundleTypes = new HashSet<string>(StringComparer.Ordinal);
        reason = "edge_principal_lease_locator_request_invalid";
        if (string.IsNullOrWhiteSpace(token)
            || token.Length > MaximumTokenLength
            || !string.Equals(token, token.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        var headerBytes = Array.Empty<byte>();
        var payloadBytes = Array.Empty<byte>();
        var signatureBytes = Array.Empty<byte>();
        try
        {
            var segments = token.Split('.');
            if (segments.Length != 3)
            {
                reason = "edge_principal_lease_locator_malformed";
                return false;
            }
            if (!TryDecodeSegment(segments[0], MaximumHeaderLength, out headerBytes)
                || !TryDecodeSegment(segments[1], MaximumPayloadLength, out payloadBytes)
                || !TryDecodeSegment(segments[2], 64, out signatureBytes)
                || signatureBytes.Length != 32)
            {
                reason = "edge_principal_lease_locator_malformed";
                return false;
            }

            if (!HasExpectedHeader(headerBytes))
            {
                reason = "edge_principal_lease_header_invalid";
                return false;
            }

            if (!TryReadClaims(payloadBytes, out var claims))
            {
                reason = "edge_principal_lease_claims_invalid";
                return false;
            }

            if (!HasRequiredScopes(claims.AllowedBundleTypes))
            {
                reason = "edge_principal_lease_locator_scope_denied";
                return false;
            }

            // This is the ordinal set built in TryReadBundleTypes.
            allowedBundleTypes = claims.AllowedBundleTypes;
            reason = "edge_principal_lease_locator_read";
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(headerBytes);
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(signatureBytes);
        }
    }

    /// <summary>
    /// Computes a non-secret comparison value from locally parsed claims without accepting a token.
    /// </summary>
    internal static bool TryReadScopeFingerprint(string token, out string fingerprint)
    {
        // Unlike TryLocate, this path does not reject surrounding whitespace and does not decode
        // the header or signature; only the payload is decoded, and it must pass TryReadClaims.
        fingerprint = string.Empty;
        if (string.IsNullOrWhiteSpace(token) || token.Length > MaximumTokenLength)
        {
            return false;
        }

        var segments = token.Split('.');
        byte[] payloadBytes;
        if (segments.Length != 3
            || !TryDecodeSegment(segments[1], MaximumPayloadLength, out payloadBytes))
        {
            return false;
        }
        try
        {
            if (!TryReadClaims(payloadBytes, out var claims))
            {
                return false;
            }
            // Fields are joined with the ASCII unit separator (char 31). Bundle types are sorted
            // ordinally and comma-joined, so two tokens that list the same scopes in a different
            // order give the same value. The jti, iat and exp claims are left out, so a lease
            // reissued with the same bindings and scopes fingerprints identically.
            fingerprint = string.Join(
                (char)31,
                claims.BridgeTokenId.ToString("D"),
                claims.CloudBridgeDeviceId.ToString("D"),
                claims.BusinessId.ToString(CultureInfo.InvariantCulture),
                claims.NodeId,
                claims.LocalDeviceId,
                claims.UserId.ToString("D"),
                claims.RoleVersion.ToString(CultureInfo.InvariantCulture),
                string.Join(',', claims.AllowedBundleTypes.Order(StringComparer.Ordinal)));
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Reads cloud-issued lifetime authority without comparing it against a local device binding.
    /// </summary>
    internal static bool TryReadCloudLifetime(
        string token,
        out Guid principalLeaseId,
        out DateTimeOffset issuedAtUtc,
        out DateTimeOffset expiresAtUtc)
    {
        // The outs are reset first so a false return never leaves partial values.
        principalLeaseId = Guid.Empty;
        issuedAtUtc = default;
        expiresAtUtc = default;
        if (string.IsNullOrWhiteSpace(token) || token.Length > MaximumTokenLength)
        {
            return false;
        }

        // Only the payload segment is decoded; the segment count is checked, but the header and
        // signature shape are not.
        var segments = token.Split('.');
        byte[] payloadBytes;
        if (segments.Length != 3
            || !TryDecodeSegment(segments[1], MaximumPayloadLength, out payloadBytes))
        {
            return false;
        }

        try
        {
            if (!TryReadClaims(payloadBytes, out var claims))
            {
                return false;
            }

            // The lease id is the jti claim, parsed in the 32-hex-digit N format.
            principalLeaseId = claims.ParentPrincipalLeaseId;
            issuedAtUtc = claims.IssuedAtUtc;
            expiresAtUtc = claims.ExpiresAtUtc;
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Accepts only a non-null expectation with a positive business id and role version, non-empty
    /// bridge and user GUIDs, a node id that passes HasSafeBinding, a local device id already in
    /// the canonical form returned by TryNormalizeLocalDeviceId, and a non-default UTC expiry. A
    /// non-canonical device id is rejected rather than normalized, so the later ordinal comparison
    /// with the claim sees the same spelling on both sides.
    /// </summary>
    private static bool IsValidExpectation(HybridEdgePrincipalLeaseLocatorExpectation? value)
    {
        return value is
        {
            BusinessId: > 0,
            UserId: var userId,
            RoleVersion: > 0,
            CloudBridgeDeviceId: var bridgeId,
            ExpiresAtUtc: var expiresAt,
        } requestExpectation
            && bridgeId != Guid.Empty
            && userId != Guid.Empty
            && HasSafeBinding(requestExpectation.NodeId)
            && HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                requestExpectation.LocalDeviceId,
                out var canonicalLocalDeviceId)
            && string.Equals(
                requestExpectation.LocalDeviceId,
                canonicalLocalDeviceId,
                StringComparison.Ordinal)
            && IsStrictUtc(expiresAt);
    }

    /// <summary>
    /// Requires a JSON object header whose alg is exactly HS256 and whose typ is exactly JWT; other
    /// properties are ignored. The document is disposed only after both reads, because the property
    /// elements point into it.
    /// </summary>
    private static bool HasExpectedHeader(ReadOnlyMemory<byte> utf8)
    {
        if (!TryParseObject(utf8, out var document, out var properties))
        {
            return false;
        }
        using var scopedDocument = document;

        return TryReadExactString(properties, "alg", "HS256")
            && TryReadExactString(properties, "typ", "JWT");
    }

    /// <summary>
    /// Builds PrincipalClaims only when every listed claim is present and well formed; any missing,
    /// mistyped or non-canonical claim returns false and leaves claims null. Extra properties are
    /// ignored. GetString copies strings out, so the claims stay usable after the document is
    /// disposed.
    /// </summary>
    private static bool TryReadClaims(
        ReadOnlyMemory<byte> utf8,
        out PrincipalClaims? claims)
    {
        claims = null;
        if (!TryParseObject(utf8, out var document, out var properties)
            || document is null)
        {
            return false;
        }
        using var scopedDocument = document;

        // GUIDs must be lowercase in their format: hyphenated D for sub and the bridge ids, the
        // 32-digit N form for jti. The last checks need nbf equal to iat and 0 < exp − iat ≤ 24
        // hours; iat 1700000000 with exp 1700086400 is exactly 86400 seconds and passes, while exp
        // 1700086401 fails.
        if (!TryReadCanonicalGuid(properties, "sub", "D", out var userId)
            || !TryReadPositiveInt(properties, "BusinessId", out var businessId)
            || !TryReadPositiveInt(properties, "RoleVersion", out var roleVersion)
            || !TryReadCanonicalGuid(properties, "bridge_token_id", "D", out var bridgeTokenId)
            || !TryReadCanonicalGuid(properties, "bridge_device_id", "D", out var bridgeDeviceId)
            || !TryReadSafeBinding(properties, "node_id", out var nodeId)
            || !TryReadLocalDeviceId(properties, out var localDeviceId)
            || !TryReadExactString(properties, "token_type", "hybrid_edge_principal_lease_v1")
            || !TryReadExactString(
                properties,
                "lease_domain",
                "DraviLin.HybridEdge.PrincipalLease.v1")
            || !TryReadBundleTypes(properties, out var allowedBundleTypes)
            || !TryReadCanonicalGuid(properties, "jti", "N", out var jwtId)
            || !TryReadUnixSeconds(properties, "iat", out var issuedAt)
            || !TryReadUnixSeconds(properties, "nbf", out var notBefore)
            || !TryReadUnixSeconds(properties, "exp", out var expiresAt)
            || !TryReadExactString(
                properties,
                "iss",
                "DraviLin.HybridEdge.PrincipalLease")
            || !TryReadExactString(
                properties,
                "aud",
                "DraviLin.HybridEdge.PrincipalLease")
            || issuedAt != notBefore
            || expiresAt <= issuedAt
            || expiresAt - issuedAt > MaximumLifetime)
        {
            return false;
        }

        // The jti value fills ParentPrincipalLeaseId, the first record field.
        claims = new PrincipalClaims(
            jwtId,
            bridgeTokenId,
            bridgeDeviceId,
            businessId,
            nodeId,
            localDeviceId,
            userId,
            roleVersion,
            allowedBundleTypes,
            issuedAt,
            expiresAt);
        return true;
    }

    /// <summary>
    /// Compares every binding the expectation carries with exact equality: ordinal strings, GUIDs,
    /// integers, and DateTimeOffset equality for the expiry, which compares instants, so an exp
    /// that differs by one second is a mismatch.
    /// </summary>
    private static bool MatchesExpectation(
        PrincipalClaims claims,
        HybridEdgePrincipalLeaseLocatorExpectation expected)
    {
        return claims.CloudBridgeDeviceId == expected.CloudBridgeDeviceId
            && claims.BusinessId == expected.BusinessId
            && claims.UserId == expected.UserId
            && claims.RoleVersion == expected.RoleVersion
            && claims.ExpiresAtUtc == expected.ExpiresAtUtc
            && string.Equals(claims.NodeId, expected.NodeId, StringComparison.Ordinal)
            && string.Equals(
                claims.LocalDeviceId,
                expected.LocalDeviceId,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Both the bootstrap and catalog bundle types must be present; any other allowed types are
    /// optional.
    /// </summary>
    private static bool HasRequiredScopes(IReadOnlySet<string> bundleTypes)
    {
        return bundleTypes.Contains("pos-bootstrap-v1")
            && bundleTypes.Contains("pos-catalog-v1");
    }

    /// <summary>
    /// Parsed payload; ParentPrincipalLeaseId holds the jti value and the timestamps are UTC
    /// instants from iat and exp, while nbf is only checked and not kept.
    /// </summary>
    private sealed record PrincipalClaims(
        Guid ParentPrincipalLeaseId,
        Guid BridgeTokenId,
        Guid CloudBridgeDeviceId,
        int BusinessId,
        string NodeId,
        string LocalDeviceId,
        Guid UserId,
        int RoleVersion,
        IReadOnlySet<string> AllowedBundleTypes,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Parses strict JSON with no comments, no trailing commas and a depth of at most 8, and
    /// requires an object root. Properties are copied into an ordinal dictionary, so a repeated
    /// name such as two "sub" entries fails the whole parse instead of letting one value win. On
    /// success the caller owns the document and must keep it alive while it uses the elements; on
    /// failure the document is disposed and set to null.
    /// </summary>
    private static bool TryParseObject(
        ReadOnlyMemory<byte> utf8,
        out JsonDocument? document,
        out Dictionary<string, JsonElement> properties)
    {
        document = null;
        properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        try
        {
            document = JsonDocument.Parse(
                utf8,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 8,
                });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                document.Dispose();
                document = null;
                return false;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!properties.TryAdd(property.Name, property.Value))
                {
                    document.Dispose();
                    document = null;
                    properties.Clear();
                    return false;
                }
            }

            return true;
        }
        catch (JsonException)
        {
            // document is still null here when Parse itself threw, hence the null-conditional
            // dispose.
            document?.Dispose();
            document = null;
            properties.Clear();
            return false;
        }
    }

    /// <summary>
    /// Requires a JSON string that equals the expected text ordinally; a number or a value cased
    /// differently fails.
    /// </summary>
    private static bool TryReadExactString(
        IReadOnlyDictionary<string, JsonElement> properties,
        string name,
        string expected)
    {
        return properties.TryGetValue(name, out var value)
            && value.ValueKind == JsonValueKind.String
            && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32, or a string of 1 to 10 plain digits with no
    /// leading zero; either form must be above zero. For example "42" and 42 pass, "042", "+42" and
    /// "-1" fail, and "2147483648" passes the length check but fails int.TryParse.
    /// </summary>
    private static bool TryReadPositiveInt(
        IReadOnlyDictionary<string, JsonElement> properties,
        string name,
        out int value)
    {
        value = 0;
        if (!properties.TryGetValue(name, out var element))
        {
            return false;
        }
        if (element.ValueKind == JsonValueKind.Number)
        {
            return element.TryGetInt32(out value) && value > 0;
        }

        if (element.ValueKind != JsonValueKind.String
            || element.GetString() is not { } text
            || text.Length is < 1 or > 10
            || text[0] == '0'
            || text.Any(character => character is < '0' or > '9')
            || !int.TryParse(text, out value))
        {
            return false;
        }

        return value > 0;
    }

    /// <summary>
    /// Parses with TryParseExact in the given format, rejects the empty GUID, then requires the
    /// text to equal its lowercase re-rendering, so uppercase hex fails even when the GUID itself
    /// is valid.
    /// </summary>
    private static bool TryReadCanonicalGuid(
        IReadOnlyDictionary<string, JsonElement> properties,
        string name,
        string format,
        out Guid value)
    {
        value = Guid.Empty;
        return properties.TryGetValue(name, out var element)
            && element.ValueKind == JsonValueKind.String
            && element.GetString() is { } text
            && Guid.TryParseExact(text, format, out value)
            && value != Guid.Empty
            && string.Equals(
                text,
                value.ToString(format).ToLowerInvariant(),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Copies a string claim only when it passes HasSafeBinding.
    /// </summary>
    private static bool TryReadSafeBinding(
        IReadOnlyDictionary<string, JsonElement> properties,
        string name,
        out string value)
    {
        value = string.Empty;
        if (!properties.TryGetValue(name, out var element)
            || element.ValueKind != JsonValueKind.String
            || element.GetString() is not { } text
            || !HasSafeBinding(text))
        {
            return false;
        }

        value = text;
        return true;
    }

    /// <summary>
    /// The claim must already be canonical: TryNormalizeLocalDeviceId must succeed and return the
    /// same text, so a value it would change is rejected, not normalized.
    /// </summary>
    private static bool TryReadLocalDeviceId(
        IReadOnlyDictionary<string, JsonElement> properties,
        out string value)
    {
        value = string.Empty;
        if (!properties.TryGetValue("local_device_id", out var element)
            || element.ValueKind != JsonValueKind.String
            || element.GetString() is not { } text
            || !HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(text, out var canonical)
            || !string.Equals(text, canonical, StringComparison.Ordinal))
        {
            return false;
        }

        value = canonical;
        return true;
    }

    /// <summary>
    /// allowed_bundle_types is a JSON string whose content is itself a JSON array, such as
    /// ["pos-bootstrap-v1","pos-catalog-v1"]; the encoded string is capped at the 1,024-character
    /// header limit before the inner parse.
    /// </summary>
    private static bool TryReadBundleTypes(
        IReadOnlyDictionary<string, JsonElement> properties,
        out IReadOnlySet<string> bundleTypes)
    {
        bundleTypes = new HashSet<string>(StringComparer.Ordinal);
        if (!properties.TryGetValue("allowed_bundle_types", out var element)
            || element.ValueKind != JsonValueKind.String
            || element.GetString() is not { Length: > 0 and <= MaximumHeaderLength } encoded)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(encoded);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            // Any non-string, unknown or repeated entry rejects the whole list rather than being
            // skipped, and the final set must hold 1 to 32 entries, so an empty array fails.
            var values = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String
                    || item.GetString() is not { } bundleType
                    || !IsKnownBundleType(bundleType)
                    || !values.Add(bundleType))
                {
                    return false;
                }
            }

            if (values.Count is < 1 or > 32)
            {
                return false;
            }

            bundleTypes = values;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Closed list of bundle types a payload may name; a token naming any type outside it fails
    /// claim parsing as a whole.
    /// </summary>
    private static bool IsKnownBundleType(string value) => value is
        "pos-bootstrap-v1"
        or "pos-cash-read-v1"
        or "pos-catalog-v1"
        or "pos-floor-v1"
        or "pos-floor-v2"
        or "pos-floor-v3"
        or "pos-floor-screen-read-v1"
        or "pos-stock-recipe-read-v1"
        or "pos-payment-policy-v1"
        or "pos-payment-open-orders-v1"
        or "pos-inventory-authority-v1"
        or "pos-payment-reversal-targets-v1"
        or "pos-payment-reversal-targets-v2"
        or "pos-discount-ledger-v1"
        or "pos-inventory-order-lifecycle-catalog-v2"
        or "pos-customer-read-v1"
        or "pos-payments-read-v1"
        or "pos-finance-read-v1"
        or "pos-qr-menu-read-v1"
        or "pos-payment-state-read-v1"
        or "pos-printer-settings-read-v1"
        or "pos-identity-settings-read-v1"
        or "pos-cash-shift-lifecycle-snapshot-v1";

    /// <summary>
    /// Accepts a JSON number that fits in Int64, or a string of 1 to 16 digits with no leading
    /// zero, as seconds since the Unix epoch. Values past the end of year 9999 make
    /// FromUnixTimeSeconds throw, which is caught and returned as false. A numeric 0 passes as the
    /// epoch, but the string "0" fails the leading-zero rule.
    /// </summary>
    private static bool TryReadUnixSeconds(
        IReadOnlyDictionary<string, JsonElement> properties,
        string name,
        out DateTimeOffset value)
    {
        value = default;
        if (!properties.TryGetValue(name, out var element))
        {
            return false;
        }

        long seconds;
        if (element.ValueKind == JsonValueKind.Number)
        {
            if (!element.TryGetInt64(out seconds))
            {
                return false;
            }
        }
        else if (element.ValueKind != JsonValueKind.String
            || element.GetString() is not { } text
            || text.Length is < 1 or > 16
            || text[0] == '0'
            || text.Any(character => character is < '0' or > '9')
            || !long.TryParse(text, out seconds))
        {
            return false;
        }

        try
        {
            value = DateTimeOffset.FromUnixTimeSeconds(seconds);
            // FromUnixTimeSeconds yields a zero offset, so in practice this only rejects the
            // DateTimeOffset default.
            return IsStrictUtc(value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Allows 1 to 128 characters drawn only from ASCII letters, digits and - _ . ~, so whitespace
    /// anywhere fails through the character set.
    /// </summary>
    private static bool HasSafeBinding(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= MaximumBindingLength
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && value.All(character => character is
                (>= 'A' and <= 'Z')
                or (>= 'a' and <= 'z')
                or (>= '0' and <= '9')
                or '-'
                or '_'
                or '.'
                or '~');
    }

    /// <summary>
    /// Requires a zero offset and rejects default(DateTimeOffset), which is treated as an unset
    /// time.
    /// </summary>
    private static bool IsStrictUtc(DateTimeOffset value)
    {
        return value != default && value.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// Decodes unpadded base64url. The text may use only letters, digits, - and _, must be no
    /// longer than twice the decoded cap, and must re-encode to exactly itself. For example "AA"
    /// decodes to one zero byte and passes, but "AB" decodes to the same byte, re-encodes as "AA"
    /// and fails, so each byte string has only one accepted spelling.
    /// </summary>
    private static bool TryDecodeSegment(
        string encoded,
        int maximumDecodedLength,
        out byte[] value)
    {
        value = [];
        if (string.IsNullOrEmpty(encoded)
            || encoded.Length > maximumDecodedLength * 2
            || encoded.Any(character => character is not
                ((>= 'A' and <= 'Z')
                or (>= 'a' and <= 'z')
                or (>= '0' and <= '9')
                or '-'
                or '_')))
        {
            return false;
        }

        var base64 = encoded.Replace('-', '+').Replace('_', '/');
        // Restores padding from the length mod 4. A remainder of 1 can never be valid base64, so a
        // NUL sentinel is appended and caught by the next check. A 43-character signature segment
        // has remainder 3 and gets one "=".
        base64 += (base64.Length % 4) switch
        {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => "\0",
        };
        if (base64.EndsWith('\0'))
        {
            return false;
        }

        try
        {
            value = Convert.FromBase64String(base64);
            // The decoded length is checked here because the earlier cap only bounds the encoded
            // text; on a false result value still holds the decoded bytes, so callers that zero it
            // clear them.
            return value.Length <= maximumDecodedLength
                && string.Equals(encoded, EncodeCanonical(value), StringComparison.Ordinal);
        }
        catch (FormatException)
        {
            value = [];
            return false;
        }
    }

    /// <summary>
    /// Produces unpadded base64url, the inverse of the decoding in TryDecodeSegment.
    /// </summary>
    private static string EncodeCanonical(ReadOnlySpan<byte> value)
    {
        return Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Wraps a reason code in a rejected result; TryLocate passes request_invalid, malformed,
    /// scope_denied or binding_mismatch.
    /// </summary>
    private static HybridEdgePrincipalLeaseLocatorResult Reject(string reason)
    {
        return HybridEdgePrincipalLeaseLocatorResult.Rejected(reason);
    }
}
