/*
 * Defines the signed payload that pins one open cash register's shift, snapshot version, currency
 * and fencing epoch to a short UTC time window, plus a validator that reads that payload from
 * canonical UTF-8 JSON. Both constructors check the fields as the record is built, so an instance
 * made in code or by JSON deserialization through the attributed constructor already meets the
 * field rules. ParseAndValidate first bounds the byte length, then hands the bytes to the shared
 * bundle parser with the expected business, user scope hash and role version, and finally compares
 * node, device and user in the scope against the caller's expected principal.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Signed authority for serializing local cash effects around an advanceable cloud cash epoch.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashRegisterFencePayloadV1
{
    /// <summary>
    /// Inclusive upper bound on the canonical JSON byte length accepted by
    /// EnsureCanonicalPayloadSize.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 65536;
    /// <summary>
    /// Longest allowed span from NotBeforeUtc to ExpiresAtUtc; ValidateTime rejects any longer
    /// window.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Convenience constructor that supplies contract version 1 and the fixed bundle type, then
    /// runs the same checks as the JSON constructor.
    /// </summary>
    public PosCashRegisterFencePayloadV1(
        PosCashRegisterFenceScopeV1 scope,
        string shiftSyncId,
        string registerSyncId,
        string snapshotSyncId,
        long snapshotVersion,
        string currency,
        string status,
        long fencingEpoch,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc)
        : this(
            1,
            "pos-cash-register-fence-v1",
            scope,
            shiftSyncId,
            registerSyncId,
            snapshotSyncId,
            snapshotVersion,
            currency,
            status,
            fencingEpoch,
            notBeforeUtc,
            expiresAtUtc)
    {
    }

    /// <summary>
    /// Used by System.Text.Json; the header values from the document are checked and then dropped,
    /// because ContractVersion and BundleType are computed constants that ValidateHeader has just
    /// shown to be equal to them.
    /// </summary>
    [JsonConstructor]
    public PosCashRegisterFencePayloadV1(
        int contractVersion,
        string bundleType,
        PosCashRegisterFenceScopeV1 scope,
        string shiftSyncId,
        string registerSyncId,
        string snapshotSyncId,
        long snapshotVersion,
        string currency,
        string status,
        long fencingEpoch,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc)
    {
        ValidateHeader(contractVersion, bundleType);
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        ShiftSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(shiftSyncId, nameof(shiftSyncId));
        RegisterSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(registerSyncId, nameof(registerSyncId));
        SnapshotSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(snapshotSyncId, nameof(snapshotSyncId));
        SnapshotVersion = PosSignedPaymentContractGuardV1.ValidatePositive(snapshotVersion, nameof(snapshotVersion));
        Currency = PosBundleContractGuardV1.ValidateCurrency(currency, nameof(currency));
        // Ordinal comparison, so only the exact text Open is accepted; open or OPEN throw.
        if (!string.Equals(status, "Open", StringComparison.Ordinal))
        {
            throw new ArgumentException("Only an exact open cash-register fence can be signed.", nameof(status));
        }

        Status = status;
        FencingEpoch = ValidateAdvanceableEpoch(fencingEpoch);
        ValidateTime(notBeforeUtc, expiresAtUtc);
        NotBeforeUtc = notBeforeUtc;
        ExpiresAtUtc = expiresAtUtc;
    }

    public int ContractVersion => 1;
    public string BundleType => "pos-cash-register-fence-v1";
    public PosCashRegisterFenceScopeV1 Scope { get; }
    public string ShiftSyncId { get; }
    public string RegisterSyncId { get; }
    public string SnapshotSyncId { get; }
    public long SnapshotVersion { get; }
    public string Currency { get; }
    public string Status { get; }
    public long FencingEpoch { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset NotBeforeUtc { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>
    /// Both the byte form and the hash delegate to the shared canonicalizer used for signed payment
    /// payloads.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);

    public string ComputeCanonicalSha256() => PosSignedPaymentPayloadCanonicalizerV1.ComputeSha256(this);

    private static void ValidateHeader(int contractVersion, string bundleType)
    {
        if (contractVersion != 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The cash-register fence contract version is unsupported.");
        }

        if (!string.Equals(bundleType, "pos-cash-register-fence-v1", StringComparison.Ordinal))
        {
            throw new ArgumentException("The cash-register fence bundle type is invalid.", nameof(bundleType));
        }
    }

    private static void ValidateTime(DateTimeOffset notBeforeUtc, DateTimeOffset expiresAtUtc)
    {
        // Rejects unset values, any non-zero offset, an empty or reversed window and a window
        // longer than MaximumLifetime; the current clock is not consulted here. Example: 12:00:00Z
        // to 12:05:00Z passes because the span equals five minutes exactly, while 12:05:01Z fails.
        if (notBeforeUtc == default
            || expiresAtUtc == default
            || notBeforeUtc.Offset != TimeSpan.Zero
            || expiresAtUtc.Offset != TimeSpan.Zero
            || expiresAtUtc <= notBeforeUtc
            || expiresAtUtc - notBeforeUtc > MaximumLifetime)
        {
            throw new ArgumentException("The cash-register fence time window is invalid.");
        }
    }

    private static long ValidateAdvanceableEpoch(long value)
    {
        // Zero and negatives are refused, and long.MaxValue is refused so that the epoch plus one
        // still fits in a long.
        if (value <= 0 || value == long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "The cash-register fencing epoch must remain advanceable.");
        }

        return value;
    }
}

public static class PosCashRegisterFencePayloadV1Validator
{
    public static PosCashRegisterFencePayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedNodeId,
        string expectedDeviceId,
        string expectedUserId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // Length is checked before any parsing, so an oversized buffer is refused without being
        // deserialized.
        EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        // Business id, user scope hash and role version are handed to the shared parser with
        // selectors into Scope; node, device and user are compared separately below.
        var expectation = PosBundlePayloadParserV1.ParseAndValidate<PosCashRegisterFencePayloadV1>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            value => value.Scope.BusinessId,
            value => value.Scope.UserScopeSha256,
            value => value.Scope.RoleVersion);

        string normalizedUserId;
        string normalizedNodeId;
        string normalizedDeviceId;
        try
        {
            normalizedUserId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
                expectedUserId,
                nameof(expectedUserId));
            normalizedNodeId = PosSignedPaymentContractGuardV1.ValidateNodeId(
                expectedNodeId,
                nameof(expectedNodeId));
            normalizedDeviceId = PosSignedPaymentContractGuardV1.ValidateDeviceId(
                expectedDeviceId,
                nameof(expectedDeviceId));
        }
        catch (ArgumentException ex)
        {
            // Turning guard failures into JsonException gives callers the same exception type as
            // the scope mismatch thrown below.
            throw new JsonException("The expected fence scope is invalid.", ex);
        }

        // Compares against the values returned by the guards rather than the raw arguments; a
        // mismatch in any one of the three rejects the whole payload.
        if (!string.Equals(expectation.Scope.NodeId, normalizedNodeId, StringComparison.Ordinal)
            || !string.Equals(expectation.Scope.DeviceId, normalizedDeviceId, StringComparison.Ordinal)
            || !string.Equals(expectation.Scope.UserId, normalizedUserId, StringComparison.Ordinal))
        {
            throw new JsonException("The cash-register fence scope does not match the active edge principal.");
        }

        return expectation;
    }

    public static void EnsureCanonicalPayloadSize(int canonicalPayloadBytes)
    {
        // Accepts 0 through 65536 inclusive: 65536 passes, 65537 throws.
        if (canonicalPayloadBytes < 0
            || canonicalPayloadBytes > PosCashRegisterFencePayloadV1.MaximumCanonicalPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(canonicalPayloadBytes),
                "The canonical cash-register fence payload exceeds its byte bound.");
        }
    }
}
