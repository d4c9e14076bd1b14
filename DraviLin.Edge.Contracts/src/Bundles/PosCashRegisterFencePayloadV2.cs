/*
 * Defines a record for one open cash-register fence and a validator that turns canonical UTF-8
 * JSON back into that record. The record's constructor rejects any header, id, epoch, currency,
 * status or time window outside the contract, so every instance, built in code or deserialized,
 * holds only valid values. The validator first bounds the byte length, then hands the JSON to the
 * shared bundle parser, which checks business id, user-scope hash and role version. It then
 * compares node, devices, bridge token, user, lease id, register id and both epochs against the
 * caller's expected values using exact ordinal or numeric equality. Canonical bytes and the
 * SHA-256 digest come from the shared canonicalizer.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Principal-bound authority for one cash-register lock or continuation.
/// Copyable fencing data for an existing register cannot authorize a
/// different operator, branch, role scope, or token binding.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashRegisterFencePayloadV2
{
    /// <summary>
    /// 64 * 1024 = 65,536 bytes, enforced by EnsureCanonicalPayloadSize before any parsing happens.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 64 * 1024;
    /// <summary>
    /// ValidateTime uses this value to cap the span from NotBeforeUtc to ExpiresAtUtc, so a fence
    /// window can never be longer than the branch authority lifetime.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime =
        DraviLin.Edge.Contracts.Transport.HybridEdgeBranchAuthorityStateV1
            .MaximumAuthorityLifetime;

    /// <summary>
    /// Supplies version 2 and the bundle type literal, then chains to the JSON constructor so
    /// code-built payloads pass exactly the same checks as parsed ones.
    /// </summary>
    public PosCashRegisterFencePayloadV2(
        PosCashRegisterFenceScopeV2 scope,
        string shiftSyncId,
        string registerSyncId,
        string authorizationLeaseId,
        long authorizationFencingEpoch,
        string currency,
        string status,
        long registerEpoch,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc
    )
        : this(
            2,
            "pos-cash-register-fence-v2",
            scope,
            shiftSyncId,
            registerSyncId,
            authorizationLeaseId,
            authorizationFencingEpoch,
            currency,
            status,
            registerEpoch,
            notBeforeUtc,
            expiresAtUtc)
    {
    }

    /// <summary>
    /// The deserializer builds instances through this constructor, so parsed JSON gets the same
    /// validation. Unmapped members are disallowed on the type, so unknown properties also fail.
    /// The header is checked first, so a wrong version or type fails before any field is examined.
    /// </summary>
    [JsonConstructor]
    public PosCashRegisterFencePayloadV2(
        int contractVersion,
        string bundleType,
        PosCashRegisterFenceScopeV2 scope,
        string shiftSyncId,
        string registerSyncId,
        string authorizationLeaseId,
        long authorizationFencingEpoch,
        string currency,
        string status,
        long registerEpoch,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc
    )
    {
        ValidateHeader(contractVersion, bundleType);
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        ShiftSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            shiftSyncId,
            nameof(shiftSyncId));
        RegisterSyncId =
            PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(registerSyncId, nameof(registerSyncId));
        AuthorizationLeaseId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            authorizationLeaseId,
            nameof(authorizationLeaseId));
        AuthorizationFencingEpoch = ValidateAdvanceableEpoch(
            authorizationFencingEpoch,
            nameof(authorizationFencingEpoch));
        Currency = PosBundleContractGuardV1.ValidateCurrency(currency, nameof(currency));
        // The comparison is ordinal and exact, so "open" or "OPEN" is rejected, and no instance
        // can carry a status other than Open.
        if (!string.Equals(status, "Open", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Only an exact open cash-register fence can be signed.",
                nameof(status));
        }
        Status = status;
        RegisterEpoch = ValidateAdvanceableEpoch(registerEpoch, nameof(registerEpoch));
        ValidateTime(notBeforeUtc, expiresAtUtc);
        NotBeforeUtc = notBeforeUtc;
        ExpiresAtUtc = expiresAtUtc;
    }

    /// <summary>
    /// These values are computed rather than stored because ValidateHeader accepts no other values.
    /// </summary>
    public int ContractVersion => 2;

    public string BundleType => "pos-cash-register-fence-v2";

    public PosCashRegisterFenceScopeV2 Scope { get; }

    public string ShiftSyncId { get; }

    public string RegisterSyncId { get; }

    public string AuthorizationLeaseId { get; }

    public long AuthorizationFencingEpoch { get; }

    public string Currency { get; }

    public string Status { get; }

    public long RegisterEpoch { get; }

    /// <summary>
    /// ValidateTime already demands a zero offset. This converter governs how the UTC instant is
    /// written and read.
    /// </summary>
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset NotBeforeUtc { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset ExpiresAtUtc { get; }

    public byte[] GetCanonicalJsonUtf8()
    {
        return PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);
    }

    /// <summary>
    /// Both this digest and GetCanonicalJsonUtf8 delegate to the same canonicalizer type, taking
    /// this whole record as input.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        return PosSignedPaymentPayloadCanonicalizerV1.ComputeSha256(this);
    }

    private static void ValidateHeader(int contractVersion, string bundleType)
    {
        if (contractVersion != 2)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The cash-register fence contract version is unsupported.");
        }

        if (!string.Equals(
                bundleType,
                "pos-cash-register-fence-v2",
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The cash-register fence bundle type is invalid.",
                nameof(bundleType));
        }
    }

    private static void ValidateTime(
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc
    )
    {
        // Rejects unset values, non-UTC offsets, empty or reversed windows, and windows over
        // MaximumLifetime. For example, notBefore 10:00Z with expires 10:00Z fails because the
        // window must be strictly positive. A span exactly equal to MaximumLifetime passes.
        if (notBeforeUtc == default ||
            expiresAtUtc == default ||
            notBeforeUtc.Offset != TimeSpan.Zero ||
            expiresAtUtc.Offset != TimeSpan.Zero ||
            expiresAtUtc <= notBeforeUtc ||
            expiresAtUtc - notBeforeUtc > MaximumLifetime)
        {
            throw new ArgumentException(
                "The cash-register fence time window is invalid.");
        }
    }

    private static long ValidateAdvanceableEpoch(long value, string parameterName)
    {
        // Accepts 1 through long.MaxValue - 1, so adding one to any accepted epoch cannot
        // overflow. For example, long.MaxValue - 1 passes, and its successor long.MaxValue is
        // rejected.
        if (value <= 0 || value == long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "The cash-register fencing epoch must remain advanceable.");
        }

        return value;
    }
}

public static class PosCashRegisterFencePayloadV2Validator
{
    /// <summary>
    /// Strictly parses V2 and immediately binds its scope, exact advanceable
    /// authorization lease, and register-state epoch. Registry work performed
    /// by the caller cannot be separated from this proof.
    /// </summary>
    public static PosCashRegisterFencePayloadV2 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedNodeId,
        string expectedLocalDeviceId,
        string expectedCloudBridgeDeviceId,
        string expectedBridgeTokenId,
        string expectedUserId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        string expectedAuthorizationLeaseId,
        long expectedAuthorizationFencingEpoch,
        string expectedRegisterSyncId,
        long expectedRegisterEpoch
    )
    {
        // Forwards every argument unchanged, so all checks live in ParseAndValidateCore.
        return ParseAndValidateCore(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedNodeId,
            expectedLocalDeviceId,
            expectedCloudBridgeDeviceId,
            expectedBridgeTokenId,
            expectedUserId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            expectedAuthorizationLeaseId,
            expectedAuthorizationFencingEpoch,
            expectedRegisterSyncId,
            expectedRegisterEpoch);
    }

    private static PosCashRegisterFencePayloadV2 ParseAndValidateCore(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedNodeId,
        string expectedLocalDeviceId,
        string expectedCloudBridgeDeviceId,
        string expectedBridgeTokenId,
        string expectedUserId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        string expectedAuthorizationLeaseId,
        long expectedAuthorizationFencingEpoch,
        string expectedRegisterSyncId,
        long expectedRegisterEpoch
    )
    {
        // Oversized or negative lengths are rejected before any JSON is read. This throws
        // ArgumentOutOfRangeException, not JsonException, because it sits outside the try block.
        EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        // Returns only a fully constructed payload, so constructor validation has already run. The
        // three lambdas tell the shared parser where business id, user-scope hash and role version
        // sit in this payload's scope.
        var payload = PosBundlePayloadParserV1.ParseAndValidate<PosCashRegisterFencePayloadV2>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            value => value.Scope.BusinessId,
            value => value.Scope.UserScopeSha256,
            value => value.Scope.RoleVersion,
            null);

        // Only ArgumentException and its subclasses, such as ArgumentOutOfRangeException from the
        // guards, are rewrapped here. JsonExceptions raised for mismatches pass through unchanged,
        // so callers see a JsonException either way.
        try
        {
            EnsureExpectedPrincipalMatches(
                payload.Scope,
                expectedNodeId,
                expectedLocalDeviceId,
                expectedCloudBridgeDeviceId,
                expectedBridgeTokenId,
                expectedUserId);
            var expectedLease =
                PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
                    expectedAuthorizationLeaseId,
                    nameof(expectedAuthorizationLeaseId));
            var expectedRegister =
                PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
                    expectedRegisterSyncId,
                    nameof(expectedRegisterSyncId));
            // Expected epochs must meet the same 1 to long.MaxValue - 1 range as the payload; an
            // out-of-range expected epoch is reported as a mismatch rather than an invalid
            // argument. Lease and register ids are canonicalized first, then compared ordinally.
            // Epochs must be equal, not merely ordered, so a payload carrying an older or newer
            // epoch is rejected.
            if (expectedAuthorizationFencingEpoch <= 0 ||
                expectedAuthorizationFencingEpoch == long.MaxValue ||
                expectedRegisterEpoch <= 0 ||
                expectedRegisterEpoch == long.MaxValue ||
                !string.Equals(
                    payload.AuthorizationLeaseId,
                    expectedLease,
                    StringComparison.Ordinal) ||
                payload.AuthorizationFencingEpoch !=
                    expectedAuthorizationFencingEpoch ||
                !string.Equals(
                    payload.RegisterSyncId,
                    expectedRegister,
                    StringComparison.Ordinal) ||
                payload.RegisterEpoch != expectedRegisterEpoch)
            {
                throw new JsonException(
                    "The offline cash authority does not match the exact authorization lease and cash register.");
            }
        }
        catch (ArgumentException ex)
        {
            throw new JsonException(
                "The expected cash-register fence scope is invalid.",
                ex);
        }

        return payload;
    }

    /// <summary>
    /// Bounds are inclusive: 0 and 65,536 pass, while -1 and 65,537 throw.
    /// </summary>
    public static void EnsureCanonicalPayloadSize(int canonicalPayloadBytes)
    {
        if (canonicalPayloadBytes < 0 ||
            canonicalPayloadBytes > PosCashRegisterFencePayloadV2.MaximumCanonicalPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(canonicalPayloadBytes),
                "The canonical cash-register fence payload exceeds its byte bound.");
        }
    }

    /// <summary>
    /// Each expected value is first validated by the guard for its kind, and an invalid one throws
    /// ArgumentException, which the caller rewraps. Only then is it compared ordinally with the
    /// signed scope. Any single field difference, including letter case, rejects the whole payload
    /// with a JsonException.
    /// </summary>
    private static void EnsureExpectedPrincipalMatches(
        PosCashRegisterFenceScopeV2 scope,
        string expectedNodeId,
        string expectedLocalDeviceId,
        string expectedCloudBridgeDeviceId,
        string expectedBridgeTokenId,
        string expectedUserId
    )
    {
        var node =
            PosSignedPaymentContractGuardV1.ValidateNodeId(expectedNodeId, nameof(expectedNodeId));
        var local = PosSignedPaymentContractGuardV1.ValidateDeviceId(
            expectedLocalDeviceId,
            nameof(expectedLocalDeviceId));
        var cloud = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            expectedCloudBridgeDeviceId,
            nameof(expectedCloudBridgeDeviceId));
        var token = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            expectedBridgeTokenId,
            nameof(expectedBridgeTokenId));
        var user = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            expectedUserId,
            nameof(expectedUserId));
        if (!string.Equals(scope.NodeId, node, StringComparison.Ordinal) ||
            !string.Equals(scope.LocalDeviceId, local, StringComparison.Ordinal) ||
            !string.Equals(scope.CloudBridgeDeviceId, cloud, StringComparison.Ordinal) ||
            !string.Equals(scope.BridgeTokenId, token, StringComparison.Ordinal) ||
            !string.Equals(scope.UserId, user, StringComparison.Ordinal))
        {
            throw new JsonException(
                "The cash-register fence scope does not match the active edge principal.");
        }
    }
}
