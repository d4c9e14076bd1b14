/*
 * Builds, checks, serializes and parses one register-open permit in a single canonical JSON form.
 * The constructor stores every field and then calls Validate, so a constructed instance has passed
 * every rule. GetCanonicalJsonUtf8 writes the fields through WriteCanonicalPayload and
 * canonicalizes the result. ComputeCanonicalSha256 and GetSignatureInput both build on those
 * bytes. Parse reads the JSON, rebuilds the permit through the constructor and accepts the input
 * only if it matches the re-serialized bytes exactly, so each permit has one accepted byte form.
 * Intermediate byte buffers are zeroed once they are used.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// One HQ-signed conditional register-open permit: a register-open authority for one scope,
/// issued in a numbered batch under one issuance nonce and bound to the branch authority that was
/// current when it was asked for.
/// </summary>
public sealed class FullOfflineRegisterOpenPermitV2
{
    /// <summary>
    /// Not stored per instance; Parse rejects any other contractVersion before it builds anything.
    /// </summary>
    public const int CurrentContractVersion = 2;
    /// <summary>
    /// GetSignatureInput puts these UTF-8 bytes and one zero byte in front of the payload, so
    /// changing this string changes every signature input.
    /// </summary>
    public const string SignatureDomain =
        "DraviLin.HybridEdge.FullOfflineRegisterOpenPermit.v2";
    /// <summary>
    /// Parse checks this bound on its input before parsing, and GetCanonicalJsonUtf8 checks it
    /// again on its output.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 32_768;
    /// <summary>
    /// Validate accepts ordinals 1 through 8.
    /// </summary>
    public const int MaximumPermitOrdinal = 8;
    /// <summary>
    /// Validate measures this from IssuedAtUtc to ExpiresAtUtc, not from NotBeforeUtc.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Ordinal order, the order WriteCanonicalPayload writes them in.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "authorityId",
        "branchAuthorityDigestSha256",
        "branchAuthorityEpoch",
        "branchAuthorityId",
        "branchStateDigestSha256",
        "contractVersion",
        "expiresAtUtc",
        "issuanceNonce",
        "issuedAtUtc",
        "notBeforeUtc",
        "permitOrdinal",
        "scope",
        "signingKeyId",
    ];

    /// <summary>
    /// RequireExactObject only checks membership, count and duplicates against this list; key order
    /// is enforced by the final byte comparison in Parse.
    /// </summary>
    private static readonly string[] ExactScopePropertyNames =
    [
        "bridgeTokenId",
        "businessId",
        "cloudBridgeDeviceId",
        "deviceSessionRevision",
        "fullOfflineProfileId",
        "fullOfflineProfileTupleSha256",
        "localDeviceId",
        "nodeId",
        "parentPrincipalLeaseId",
        "registerStableSyncId",
        "reservedRegisterEpoch",
        "roleVersion",
        "runtimePolicyRevision",
        "sourceLifecycleLeaseId",
        "userId",
    ];

    /// <summary>
    /// Invalid arguments make Validate throw ArgumentException, so no instance is produced.
    /// </summary>
    public FullOfflineRegisterOpenPermitV2(
        Guid authorityId,
        int permitOrdinal,
        Guid issuanceNonce,
        FullOfflineRegisterOpenAuthorityScopeV1 scope,
        Guid branchAuthorityId,
        long branchAuthorityEpoch,
        string branchAuthorityDigestSha256,
        string branchStateDigestSha256,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        string signingKeyId)
    {
        AuthorityId = authorityId;
        PermitOrdinal = permitOrdinal;
        IssuanceNonce = issuanceNonce;
        Scope = scope;
        BranchAuthorityId = branchAuthorityId;
        BranchAuthorityEpoch = branchAuthorityEpoch;
        BranchAuthorityDigestSha256 = branchAuthorityDigestSha256;
        BranchStateDigestSha256 = branchStateDigestSha256;
        IssuedAtUtc = issuedAtUtc;
        NotBeforeUtc = notBeforeUtc;
        ExpiresAtUtc = expiresAtUtc;
        SigningKeyId = signingKeyId;
        Validate();
    }

    /// <summary>
    /// Fixed at 2 and not a constructor argument, so a permit cannot claim another version.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;
    public Guid AuthorityId { get; }
    public int PermitOrdinal { get; }
    public Guid IssuanceNonce { get; }
    public FullOfflineRegisterOpenAuthorityScopeV1 Scope { get; }
    public Guid BranchAuthorityId { get; }
    public long BranchAuthorityEpoch { get; }
    public string BranchAuthorityDigestSha256 { get; }
    public string BranchStateDigestSha256 { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset NotBeforeUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public string SigningKeyId { get; }

    /// <summary>
    /// Checks every rule again and returns this permit; throws ArgumentException otherwise. The
    /// branch authority epoch is the register epoch the scope reserved, as in the permit request.
    /// </summary>
    public FullOfflineRegisterOpenPermitV2 Validate()
    {
        // Checked first because every later rule dereferences Scope.
        if (Scope is null)
            throw new ArgumentException("The register-open permit scope is missing.");
        // Each identity must be 1 to 128 characters, non-blank, with no surrounding whitespace and
        // no control characters.
        ValidateIdentity(Scope.NodeId, nameof(Scope.NodeId));
        ValidateIdentity(Scope.LocalDeviceId, nameof(Scope.LocalDeviceId));
        ValidateIdentity(Scope.FullOfflineProfileId, nameof(Scope.FullOfflineProfileId));
        // Each of these must be exactly 64 lowercase hex characters, and that includes
        // SigningKeyId.
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            Scope.FullOfflineProfileTupleSha256, nameof(Scope.FullOfflineProfileTupleSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            BranchAuthorityDigestSha256, nameof(BranchAuthorityDigestSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            BranchStateDigestSha256, nameof(BranchStateDigestSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(SigningKeyId, nameof(SigningKeyId));
        // For example, PermitOrdinal 9 fails, and BranchAuthorityEpoch 5 with
        // ReservedRegisterEpoch 6 fails. ReservedRegisterEpoch must be positive and below
        // long.MaxValue. DeviceSessionRevision may be 0, while RoleVersion and
        // RuntimePolicyRevision must be at least 1.
        if (AuthorityId == Guid.Empty ||
            PermitOrdinal is <= 0 or > MaximumPermitOrdinal ||
            IssuanceNonce == Guid.Empty ||
            BranchAuthorityId == Guid.Empty ||
            BranchAuthorityEpoch != Scope.ReservedRegisterEpoch ||
            Scope.BusinessId <= 0 ||
            Scope.UserId == Guid.Empty ||
            Scope.CloudBridgeDeviceId == Guid.Empty ||
            Scope.BridgeTokenId == Guid.Empty ||
            Scope.ParentPrincipalLeaseId == Guid.Empty ||
            Scope.RoleVersion <= 0 ||
            Scope.SourceLifecycleLeaseId == Guid.Empty ||
            Scope.RegisterStableSyncId == Guid.Empty ||
            Scope.ReservedRegisterEpoch is <= 0 or long.MaxValue ||
            Scope.DeviceSessionRevision < 0 ||
            Scope.RuntimePolicyRevision <= 0)
        {
            throw new ArgumentException("The register-open permit scope is invalid.");
        }

        // A permit may start later than it was issued, but its whole window, from issue to
        // expiry, stays within 24 hours.
        if (IssuedAtUtc == default ||
            IssuedAtUtc.Offset != TimeSpan.Zero ||
            NotBeforeUtc.Offset != TimeSpan.Zero ||
            ExpiresAtUtc.Offset != TimeSpan.Zero ||
            NotBeforeUtc < IssuedAtUtc ||
            ExpiresAtUtc <= NotBeforeUtc ||
            ExpiresAtUtc - IssuedAtUtc > MaximumLifetime)
        {
            // Example: issued 00:00Z, not-before 06:00Z and expiry 00:00Z the next day passes at
            // exactly 24 hours; expiry one second later fails. A value with a +02:00 offset fails
            // even when it names the same instant.
            throw new ArgumentException("The register-open permit lifetime is invalid.");
        }

        // Returning this lets a caller re-check the permit and use it in one expression.
        return this;
    }

    /// <summary>
    /// Current while the UTC clock is in [NotBeforeUtc, ExpiresAtUtc) and the scope is the
    /// signed one.
    /// </summary>
    public bool IsCurrentFor(
        FullOfflineRegisterOpenAuthorityScopeV1 scope,
        DateTimeOffset trustedNowUtc) =>
        scope is not null &&
        trustedNowUtc != default &&
        trustedNowUtc.Offset == TimeSpan.Zero &&
        NotBeforeUtc <= trustedNowUtc &&
        trustedNowUtc < ExpiresAtUtc &&
        scope == Scope;

    public byte[] GetCanonicalJsonUtf8()
    {
        // The writer sits in its own inner using block so that its Dispose flushes into the buffer
        // before ToArray reads it.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            WriteCanonicalPayload(writer, this);
        }

        var structure = buffer.ToArray();
        try
        {
            // The writer's raw output goes through CanonicalJsonV1. What is returned, hashed and
            // compared is CanonicalJsonV1's output.
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(structure);
            // Empty or over-32,768-byte output is wiped before the throw, because the caller never
            // receives it.
            if (canonical.Length <= 0 || canonical.Length > MaximumCanonicalPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw new InvalidDataException("The register-open permit payload is oversized.");
            }

            return canonical;
        }
        finally
        {
            // The uncanonicalized copy is wiped whether canonicalization succeeds or throws.
            CryptographicOperations.ZeroMemory(structure);
        }
    }

    public string ComputeCanonicalSha256()
    {
        // The hash covers the same bytes Parse accepts. The payload copy is wiped after hashing.
        var payload = GetCanonicalJsonUtf8();
        try
        {
            return CanonicalJsonV1.ComputeSha256Hex(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// SHA-256 of the domain, one zero byte, then the canonical payload; the 32 bytes that are
    /// signed and verified.
    /// </summary>
    public byte[] GetSignatureInput()
    {
        // Example: with a domain of N bytes and a payload of P bytes, the input array has N+1+P
        // bytes. Index N stays 0 because a new array starts zeroed.
        var domain = Encoding.UTF8.GetBytes(SignatureDomain);
        var payload = GetCanonicalJsonUtf8();
        var input = new byte[domain.Length + 1 + payload.Length];
        try
        {
            domain.CopyTo(input, 0);
            payload.CopyTo(input, domain.Length + 1);
            return SHA256.HashData(input);
        }
        finally
        {
            // Only the hash leaves this method; the payload and the assembled input are both
            // wiped.
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// Accepts only the exact bytes GetCanonicalJsonUtf8 would write for the parsed permit; any
    /// failure is an InvalidDataException.
    /// </summary>
    public static FullOfflineRegisterOpenPermitV2 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Empty or oversized input is rejected before any copy or parse is made.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalPayloadBytes)
            throw InvalidPayload();
        // The caller's span is copied so it can be compared with the re-serialized bytes and wiped
        // afterwards.
        var original = canonicalJsonUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(original);
            var root = document.RootElement;
            RequireExactObject(root, ExactPropertyNames);
            // A different version fails before any field is read.
            if (RequiredInt32(root, "contractVersion") != CurrentContractVersion)
                throw InvalidPayload();
            var scope = root.GetProperty("scope");
            RequireExactObject(scope, ExactScopePropertyNames);
            var permit = new FullOfflineRegisterOpenPermitV2(
                RequiredGuid(root, "authorityId"),
                RequiredInt32(root, "permitOrdinal"),
                RequiredGuid(root, "issuanceNonce"),
                new FullOfflineRegisterOpenAuthorityScopeV1(
                    RequiredInt32(scope, "businessId"),
                    RequiredGuid(scope, "userId"),
                    RequiredString(scope, "nodeId"),
                    RequiredString(scope, "localDeviceId"),
                    RequiredGuid(scope, "cloudBridgeDeviceId"),
                    RequiredGuid(scope, "bridgeTokenId"),
                    RequiredGuid(scope, "parentPrincipalLeaseId"),
                    RequiredInt32(scope, "roleVersion"),
                    RequiredGuid(scope, "sourceLifecycleLeaseId"),
                    RequiredGuid(scope, "registerStableSyncId"),
                    RequiredInt64(scope, "reservedRegisterEpoch"),
                    RequiredInt64(scope, "deviceSessionRevision"),
                    RequiredInt64(scope, "runtimePolicyRevision"),
                    RequiredString(scope, "fullOfflineProfileId"),
                    RequiredString(scope, "fullOfflineProfileTupleSha256")),
                RequiredGuid(root, "branchAuthorityId"),
                RequiredInt64(root, "branchAuthorityEpoch"),
                RequiredString(root, "branchAuthorityDigestSha256"),
                RequiredString(root, "branchStateDigestSha256"),
                RequiredTimestamp(root, "issuedAtUtc"),
                RequiredTimestamp(root, "notBeforeUtc"),
                RequiredTimestamp(root, "expiresAtUtc"),
                RequiredString(root, "signingKeyId"));
            // The round trip rejects any spelling other than the canonical one, such as extra
            // whitespace, reordered keys, other number forms or different string escapes, because
            // the regenerated bytes differ.
            canonical = permit.GetCanonicalJsonUtf8();
            // FixedTimeEquals returns false when the lengths differ, so a length mismatch also
            // fails.
            if (!CryptographicOperations.FixedTimeEquals(original, canonical))
                throw InvalidPayload();
            return permit;
        }
        catch (InvalidDataException)
        {
            // Errors already raised as InvalidDataException, including the oversize error from
            // GetCanonicalJsonUtf8, pass through unchanged.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or FormatException or
                InvalidOperationException or JsonException or OverflowException or
                KeyNotFoundException)
        {
            // Only these exception types are wrapped with the generic message; any other exception
            // propagates as it is.
            throw InvalidPayload(exception);
        }
        finally
        {
            // Both the input copy and the regenerated bytes are wiped on every path.
            CryptographicOperations.ZeroMemory(original);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Keys in ordinal order; Guids in lowercase "D" form and timestamps through
    /// CanonicalUtcTimestampV1, the forms Parse demands.
    /// </summary>
    internal static void WriteCanonicalPayload(
        Utf8JsonWriter writer,
        FullOfflineRegisterOpenPermitV2 value)
    {
        // Scope is used without a null check, which relies on the constructor having already run
        // Validate.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        var scope = value.Scope;
        // Keys are written in the order of ExactPropertyNames. "scope" falls between
        // "permitOrdinal" and "signingKeyId" in ordinal order.
        writer.WriteStartObject();
        // Format "D" gives 36 lowercase hex characters with hyphens, the only Guid form
        // RequiredGuid accepts.
        writer.WriteString("authorityId", value.AuthorityId.ToString("D"));
        writer.WriteString("branchAuthorityDigestSha256", value.BranchAuthorityDigestSha256);
        writer.WriteNumber("branchAuthorityEpoch", value.BranchAuthorityEpoch);
        writer.WriteString("branchAuthorityId", value.BranchAuthorityId.ToString("D"));
        writer.WriteString("branchStateDigestSha256", value.BranchStateDigestSha256);
        writer.WriteNumber("contractVersion", value.ContractVersion);
        // Timestamps are written with CanonicalUtcTimestampV1.Format, and Parse reads them back
        // with CanonicalUtcTimestampV1.TryParse.
        writer.WriteString("expiresAtUtc", CanonicalUtcTimestampV1.Format(value.ExpiresAtUtc));
        writer.WriteString("issuanceNonce", value.IssuanceNonce.ToString("D"));
        writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(value.IssuedAtUtc));
        writer.WriteString("notBeforeUtc", CanonicalUtcTimestampV1.Format(value.NotBeforeUtc));
        writer.WriteNumber("permitOrdinal", value.PermitOrdinal);
        // Nested keys follow the order of ExactScopePropertyNames.
        writer.WriteStartObject("scope");
        writer.WriteString("bridgeTokenId", scope.BridgeTokenId.ToString("D"));
        writer.WriteNumber("businessId", scope.BusinessId);
        writer.WriteString("cloudBridgeDeviceId", scope.CloudBridgeDeviceId.ToString("D"));
        writer.WriteNumber("deviceSessionRevision", scope.DeviceSessionRevision);
        writer.WriteString("fullOfflineProfileId", scope.FullOfflineProfileId);
        writer.WriteString("fullOfflineProfileTupleSha256", scope.FullOfflineProfileTupleSha256);
        writer.WriteString("localDeviceId", scope.LocalDeviceId);
        writer.WriteString("nodeId", scope.NodeId);
        writer.WriteString("parentPrincipalLeaseId", scope.ParentPrincipalLeaseId.ToString("D"));
        writer.WriteString("registerStableSyncId", scope.RegisterStableSyncId.ToString("D"));
        writer.WriteNumber("reservedRegisterEpoch", scope.ReservedRegisterEpoch);
        writer.WriteNumber("roleVersion", scope.RoleVersion);
        writer.WriteNumber("runtimePolicyRevision", scope.RuntimePolicyRevision);
        writer.WriteString("sourceLifecycleLeaseId", scope.SourceLifecycleLeaseId.ToString("D"));
        writer.WriteString("userId", scope.UserId.ToString("D"));
        writer.WriteEndObject();
        writer.WriteString("signingKeyId", value.SigningKeyId);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The same 128-character limit applies to NodeId, LocalDeviceId and FullOfflineProfileId.
    /// </summary>
    private static void ValidateIdentity(string value, string parameterName)
        => HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(value, 128, parameterName);

    /// <summary>
    /// Example: a scope with 15 names where "nodeId" appears twice and "userId" is missing passes
    /// the count check but fails the distinct-count check.
    /// </summary>
    private static void RequireExactObject(JsonElement value, IReadOnlyCollection<string> names)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw InvalidPayload();
        var observed = value.EnumerateObject().Select(item => item.Name).ToArray();
        if (observed.Length != names.Count ||
            observed.Distinct(StringComparer.Ordinal).Count() != observed.Length ||
            observed.Any(name => !names.Contains(name, StringComparer.Ordinal)))
        {
            throw InvalidPayload();
        }
    }

    /// <summary>
    /// A missing key makes GetProperty throw KeyNotFoundException, and a non-string value throws
    /// here; Parse maps both to InvalidDataException.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
        => root.GetProperty(name).ValueKind == JsonValueKind.String &&
           root.GetProperty(name).GetString() is { } value
            ? value
            : throw InvalidPayload();

    /// <summary>
    /// Fractions and out-of-range numbers such as 2147483648 fail. A non-number makes TryGetInt32
    /// throw InvalidOperationException, which Parse maps.
    /// </summary>
    private static int RequiredInt32(JsonElement root, string name)
        => root.GetProperty(name).TryGetInt32(out var value) ? value : throw InvalidPayload();

    private static long RequiredInt64(JsonElement root, string name)
        => root.GetProperty(name).TryGetInt64(out var value) ? value : throw InvalidPayload();

    /// <summary>
    /// The text must be in "D" form, non-empty and lowercase. The round-trip comparison rejects
    /// uppercase text that TryParseExact alone would accept.
    /// </summary>
    private static Guid RequiredGuid(JsonElement root, string name)
    {
        var text = RequiredString(root, name);
        return Guid.TryParseExact(text, "D", out var value) &&
               value != Guid.Empty &&
               string.Equals(text, value.ToString("D"), StringComparison.Ordinal)
            ? value
            : throw InvalidPayload();
    }

    /// <summary>
    /// The text must be a string that CanonicalUtcTimestampV1.TryParse accepts; anything else is
    /// invalid.
    /// </summary>
    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name)
        => CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out var value)
            ? value
            : throw InvalidPayload();

    /// <summary>
    /// Every parse failure carries the same message, and the cause, when there is one, is kept as
    /// the inner exception.
    /// </summary>
    private static InvalidDataException InvalidPayload(Exception? inner = null)
        => new("The register-open permit payload is invalid.", inner);

    /// <summary>
    /// Only the type name and contract version are printed; the scope and the permit fields are
    /// masked.
    /// </summary>
    public override string ToString()
        => $"{nameof(FullOfflineRegisterOpenPermitV2)} {{ ContractVersion = {ContractVersion}, " +
           "Scope = [REDACTED], Permit = [PROTECTED] }";
}
