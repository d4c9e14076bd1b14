/*
 * Holds one validated shift activation record and converts it to and from a single canonical UTF-8
 * JSON form. The constructor is the one gate for every invariant, so instances built directly and
 * instances produced by Parse obey the same rules. GetCanonicalJsonUtf8 writes the properties in
 * sorted key order, passes them through CanonicalJsonV1 and caps the size, and
 * ComputeCanonicalSha256 hashes that output. Parse accepts only bytes identical to what
 * GetCanonicalJsonUtf8 produces for the decoded values, so an accepted payload round-trips byte
 * for byte. IsCurrentFor then checks an instance against a scope and a trusted clock.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class FullOfflineProvisionalShiftActivationV1
{
    /// <summary>
    /// Written as contractVersion, and Parse rejects any other value before it calls the
    /// constructor.
    /// </summary>
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// 32 * 1024 = 32768 bytes. Parse applies it to its input and GetCanonicalJsonUtf8 applies it
    /// to its output.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 32 * 1024;
    /// <summary>
    /// The 25 keys a payload must carry, no more and no fewer. RequireExactObject uses the list
    /// only for membership. Adding a property means changing this list, WriteCanonical, Parse and
    /// the constructor together.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "activatedAtUtc", "authorityExpiresAtUtc", "authorityId", "authorityPayloadSha256",
        "bridgeTokenId", "businessId", "cashShiftStableSyncId", "cashShiftVersion",
        "cloudBridgeDeviceId", "contractVersion", "deterministicResultSha256",
        "deviceSessionRevision", "fullOfflineProfileId", "fullOfflineProfileTupleSha256",
        "isOpen", "localDeviceId", "nodeId", "parentPrincipalLeaseId", "receiptId",
        "registerStableSyncId", "reservedRegisterEpoch", "roleVersion", "runtimePolicyRevision",
        "sourceLifecycleLeaseId", "userId"
    ];

    public FullOfflineProvisionalShiftActivationV1(
        Guid authorityId,
        string authorityPayloadSha256,
        int businessId,
        Guid userId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid parentPrincipalLeaseId,
        int roleVersion,
        Guid sourceLifecycleLeaseId,
        long deviceSessionRevision,
        long runtimePolicyRevision,
        string fullOfflineProfileId,
        string fullOfflineProfileTupleSha256,
        Guid registerStableSyncId,
        long reservedRegisterEpoch,
        Guid cashShiftStableSyncId,
        long cashShiftVersion,
        bool isOpen,
        string receiptId,
        string deterministicResultSha256,
        DateTimeOffset activatedAtUtc,
        DateTimeOffset authorityExpiresAtUtc)
    {
        // Each free-form identity string is delegated to ValidateBoundedIdentity with a limit of
        // 128.
        ValidateIdentity(nodeId, nameof(nodeId));
        ValidateIdentity(localDeviceId, nameof(localDeviceId));
        ValidateIdentity(receiptId, nameof(receiptId));
        ValidateIdentity(fullOfflineProfileId, nameof(fullOfflineProfileId));
        // The three hash strings go through the guard's SHA-256 format check before the combined
        // range check below.
        HybridEdgeCommandTransportGuardV1.ValidateSha256(authorityPayloadSha256, nameof(authorityPayloadSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(deterministicResultSha256, nameof(deterministicResultSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(fullOfflineProfileTupleSha256, nameof(fullOfflineProfileTupleSha256));
        // One combined check. Every Guid must be non-empty, and businessId, roleVersion and
        // runtimePolicyRevision must be positive, while deviceSessionRevision may be 0.
        // reservedRegisterEpoch must lie in 1..long.MaxValue-1. Only cashShiftVersion 1 with
        // isOpen true can be represented. Both timestamps need a zero offset, activatedAtUtc
        // cannot be default and must be strictly earlier than expiry, so 10:00Z to 10:00Z fails.
        // The profile id is fixed, and the tuple hash must match the profile constant under a
        // fixed-time compare.
        if (authorityId == Guid.Empty || businessId <= 0 || userId == Guid.Empty ||
            cloudBridgeDeviceId == Guid.Empty || bridgeTokenId == Guid.Empty ||
            parentPrincipalLeaseId == Guid.Empty || roleVersion <= 0 ||
            sourceLifecycleLeaseId == Guid.Empty || deviceSessionRevision < 0 ||
            runtimePolicyRevision <= 0 || registerStableSyncId == Guid.Empty ||
            reservedRegisterEpoch <= 0 || reservedRegisterEpoch == long.MaxValue ||
            cashShiftStableSyncId == Guid.Empty || cashShiftVersion != 1 || !isOpen ||
            activatedAtUtc == default || activatedAtUtc.Offset != TimeSpan.Zero || authorityExpiresAtUtc.Offset != TimeSpan.Zero ||
            authorityExpiresAtUtc <= activatedAtUtc ||
            !string.Equals(fullOfflineProfileId, "HybridEdgePosBranchOperationsCurrent", StringComparison.Ordinal) ||
            !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                fullOfflineProfileTupleSha256,
                FullOfflineShiftAuthorityProfileV1.CommandTupleSha256))
        {
            // The message names no field. Parse turns this ArgumentException into
            // InvalidDataException.
            throw new ArgumentException("The provisional shift activation is invalid.");
        }

        AuthorityId = authorityId;
        AuthorityPayloadSha256 = authorityPayloadSha256;
        BusinessId = businessId;
        UserId = userId;
        NodeId = nodeId;
        LocalDeviceId = localDeviceId;
        CloudBridgeDeviceId = cloudBridgeDeviceId;
        BridgeTokenId = bridgeTokenId;
        ParentPrincipalLeaseId = parentPrincipalLeaseId;
        RoleVersion = roleVersion;
        SourceLifecycleLeaseId = sourceLifecycleLeaseId;
        DeviceSessionRevision = deviceSessionRevision;
        RuntimePolicyRevision = runtimePolicyRevision;
        FullOfflineProfileId = fullOfflineProfileId;
        FullOfflineProfileTupleSha256 = fullOfflineProfileTupleSha256;
        RegisterStableSyncId = registerStableSyncId;
        ReservedRegisterEpoch = reservedRegisterEpoch;
        CashShiftStableSyncId = cashShiftStableSyncId;
        CashShiftVersion = cashShiftVersion;
        IsOpen = isOpen;
        ReceiptId = receiptId;
        DeterministicResultSha256 = deterministicResultSha256;
        ActivatedAtUtc = activatedAtUtc;
        AuthorityExpiresAtUtc = authorityExpiresAtUtc;
    }

    /// <summary>
    /// Not stored. It always reports CurrentContractVersion, so a constructed instance cannot carry
    /// another version.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;
    public Guid AuthorityId { get; }
    public string AuthorityPayloadSha256 { get; }
    public int BusinessId { get; }
    public Guid UserId { get; }
    public string NodeId { get; }
    public string LocalDeviceId { get; }
    public Guid CloudBridgeDeviceId { get; }
    public Guid BridgeTokenId { get; }
    public Guid ParentPrincipalLeaseId { get; }
    public int RoleVersion { get; }
    public Guid SourceLifecycleLeaseId { get; }
    public long DeviceSessionRevision { get; }
    public long RuntimePolicyRevision { get; }
    public string FullOfflineProfileId { get; }
    public string FullOfflineProfileTupleSha256 { get; }
    public Guid RegisterStableSyncId { get; }
    public long ReservedRegisterEpoch { get; }
    public Guid CashShiftStableSyncId { get; }
    public long CashShiftVersion { get; }
    public bool IsOpen { get; }
    public string ReceiptId { get; }
    public string DeterministicResultSha256 { get; }
    public DateTimeOffset ActivatedAtUtc { get; }
    public DateTimeOffset AuthorityExpiresAtUtc { get; }

    /// <summary>
    /// Answers false instead of throwing, whether the scope is null, the clock is unusable or any
    /// field differs.
    /// </summary>
    public bool IsCurrentFor(FullOfflineRegisterOpenAuthorityScopeV1 scope, DateTimeOffset trustedNowUtc)
    {
        // The clock must be a non-default UTC value, and the window is half-open, [ActivatedAtUtc,
        // AuthorityExpiresAtUtc). For an activation from 10:00Z to 12:00Z, now = 10:00Z passes and
        // now = 12:00Z fails.
        if (scope is null || !IsOpen || CashShiftVersion != 1 || trustedNowUtc == default || trustedNowUtc.Offset != TimeSpan.Zero ||
            ActivatedAtUtc > trustedNowUtc || trustedNowUtc >= AuthorityExpiresAtUtc)
        {
            return false;
        }

        // Every listed scope field must match exactly, with ordinal string comparison and a
        // fixed-time compare for the tuple hash. AuthorityId, the payload and result hashes,
        // ReceiptId and CashShiftStableSyncId are not part of this comparison.
        return scope.BusinessId == BusinessId &&
            scope.UserId == UserId &&
            string.Equals(scope.NodeId, NodeId, StringComparison.Ordinal) &&
            string.Equals(scope.LocalDeviceId, LocalDeviceId, StringComparison.Ordinal) &&
            scope.CloudBridgeDeviceId == CloudBridgeDeviceId &&
            scope.BridgeTokenId == BridgeTokenId &&
            scope.ParentPrincipalLeaseId == ParentPrincipalLeaseId &&
            scope.RoleVersion == RoleVersion &&
            scope.SourceLifecycleLeaseId == SourceLifecycleLeaseId &&
            scope.RegisterStableSyncId == RegisterStableSyncId &&
            scope.ReservedRegisterEpoch == ReservedRegisterEpoch &&
            scope.DeviceSessionRevision == DeviceSessionRevision &&
            scope.RuntimePolicyRevision == RuntimePolicyRevision &&
            string.Equals(scope.FullOfflineProfileId, FullOfflineProfileId, StringComparison.Ordinal) &&
            HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                scope.FullOfflineProfileTupleSha256,
                FullOfflineProfileTupleSha256);
    }

    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        byte[] payload;
        // The writer is disposed in its own block so its buffered output is flushed into the
        // stream before ToArray reads it. Without this the captured bytes could be incomplete.
        using (var writer = new Utf8JsonWriter(stream))
        {
            WriteCanonical(writer, this);
        }

        payload = stream.ToArray();
        try
        {
            // The length check applies to the canonicalized output, not the raw writer output. An
            // empty or oversized result is zeroed before the throw so it is not left in memory.
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            if (canonical.Length is <= 0 or > MaximumCanonicalPayloadBytes)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
                throw InvalidPayload();
            }

            return canonical;
        }
        finally
        {
            // Zeroes the intermediate writer bytes on success and failure alike. Only the returned
            // canonical array survives, and the caller owns it.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }

    public string ComputeCanonicalSha256()
    {
        // The canonical buffer exists only to be hashed. It is zeroed once the hex digest has been
        // computed, even if hashing throws.
        var payload = GetCanonicalJsonUtf8();
        try
        {
            return CanonicalJsonV1.ComputeSha256Hex(payload);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }

    public static FullOfflineProvisionalShiftActivationV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Size is checked before anything is copied or parsed, so oversized input is refused
        // cheaply.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalPayloadBytes)
        {
            throw InvalidPayload();
        }

        // The input is copied so the finally block can zero it. recanonicalized starts as an empty
        // array so zeroing it is harmless if the constructor throws first.
        var payload = canonicalJsonUtf8.ToArray();
        var recanonicalized = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // The key set is checked before any value is read, so every later GetProperty call
            // finds its property.
            RequireExactObject(root);
            if (Int32(root, "contractVersion") != CurrentContractVersion)
            {
                throw InvalidPayload();
            }

            // The typed helpers below check JSON kinds and formats, and the constructor then
            // enforces the value rules.
            var activation = new FullOfflineProvisionalShiftActivationV1(
                GuidValue(root, "authorityId"),
                String(root, "authorityPayloadSha256"),
                Int32(root, "businessId"),
                GuidValue(root, "userId"),
                String(root, "nodeId"),
                String(root, "localDeviceId"),
                GuidValue(root, "cloudBridgeDeviceId"),
                GuidValue(root, "bridgeTokenId"),
                GuidValue(root, "parentPrincipalLeaseId"),
                Int32(root, "roleVersion"),
                GuidValue(root, "sourceLifecycleLeaseId"),
                Int64(root, "deviceSessionRevision"),
                Int64(root, "runtimePolicyRevision"),
                String(root, "fullOfflineProfileId"),
                String(root, "fullOfflineProfileTupleSha256"),
                GuidValue(root, "registerStableSyncId"),
                Int64(root, "reservedRegisterEpoch"),
                GuidValue(root, "cashShiftStableSyncId"),
                Int64(root, "cashShiftVersion"),
                Boolean(root, "isOpen"),
                String(root, "receiptId"),
                String(root, "deterministicResultSha256"),
                Timestamp(root, "activatedAtUtc"),
                Timestamp(root, "authorityExpiresAtUtc"));
            // Re-encodes the decoded instance and requires an exact byte match. Input that decodes
            // to valid values but differs from their re-encoding in any byte is rejected, so each
            // value set has only one accepted form. FixedTimeEquals also returns false when the
            // lengths differ.
            recanonicalized = activation.GetCanonicalJsonUtf8();
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(payload, recanonicalized))
            {
                throw InvalidPayload();
            }

            return activation;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or FormatException or InvalidOperationException or JsonException or OverflowException)
        {
            throw InvalidPayload(exception);
        }
        finally
        {
            // Both buffers are cleared on every path, including after a successful return.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(recanonicalized);
        }
    }

    /// <summary>
    /// Keys are written in ordinal alphabetical order, the same order as ExactPropertyNames. Guids
    /// use lowercase "D" form and timestamps use CanonicalUtcTimestampV1.Format, which keeps the
    /// Parse round-trip comparison stable.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, FullOfflineProvisionalShiftActivationV1 value)
    {
        writer.WriteStartObject();
        writer.WriteString("activatedAtUtc", CanonicalUtcTimestampV1.Format(value.ActivatedAtUtc));
        writer.WriteString("authorityExpiresAtUtc", CanonicalUtcTimestampV1.Format(value.AuthorityExpiresAtUtc));
        writer.WriteString("authorityId", value.AuthorityId.ToString("D"));
        writer.WriteString("authorityPayloadSha256", value.AuthorityPayloadSha256);
        writer.WriteString("bridgeTokenId", value.BridgeTokenId.ToString("D"));
        writer.WriteNumber("businessId", value.BusinessId);
        writer.WriteString("cashShiftStableSyncId", value.CashShiftStableSyncId.ToString("D"));
        writer.WriteNumber("cashShiftVersion", value.CashShiftVersion);
        writer.WriteString("cloudBridgeDeviceId", value.CloudBridgeDeviceId.ToString("D"));
        writer.WriteNumber("contractVersion", value.ContractVersion);
        writer.WriteString("deterministicResultSha256", value.DeterministicResultSha256);
        writer.WriteNumber("deviceSessionRevision", value.DeviceSessionRevision);
        writer.WriteString("fullOfflineProfileId", value.FullOfflineProfileId);
        writer.WriteString("fullOfflineProfileTupleSha256", value.FullOfflineProfileTupleSha256);
        writer.WriteBoolean("isOpen", value.IsOpen);
        writer.WriteString("localDeviceId", value.LocalDeviceId);
        writer.WriteString("nodeId", value.NodeId);
        writer.WriteString("parentPrincipalLeaseId", value.ParentPrincipalLeaseId.ToString("D"));
        writer.WriteString("receiptId", value.ReceiptId);
        writer.WriteString("registerStableSyncId", value.RegisterStableSyncId.ToString("D"));
        writer.WriteNumber("reservedRegisterEpoch", value.ReservedRegisterEpoch);
        writer.WriteNumber("roleVersion", value.RoleVersion);
        writer.WriteNumber("runtimePolicyRevision", value.RuntimePolicyRevision);
        writer.WriteString("sourceLifecycleLeaseId", value.SourceLifecycleLeaseId.ToString("D"));
        writer.WriteString("userId", value.UserId.ToString("D"));
        writer.WriteEndObject();
    }

    private static void RequireExactObject(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw InvalidPayload();
        }

        // EnumerateObject yields repeated keys separately, so duplicates stay visible to the
        // checks below.
        var actual = root.EnumerateObject().Select(static item => item.Name).ToArray();
        // Equal count, no duplicates and every name known together mean the payload has exactly
        // the expected key set. For example, 25 keys where one is repeated and another is missing
        // fail the distinct check.
        if (actual.Length != ExactPropertyNames.Length ||
            actual.Distinct(StringComparer.Ordinal).Count() != actual.Length ||
            actual.Any(name => !ExactPropertyNames.Contains(name, StringComparer.Ordinal)))
        {
            throw InvalidPayload();
        }
    }

    /// <summary>
    /// A JSON null or non-string value is rejected rather than converted.
    /// </summary>
    private static string String(JsonElement root, string name)
        => root.GetProperty(name).ValueKind == JsonValueKind.String
            ? root.GetProperty(name).GetString() ?? throw InvalidPayload()
            : throw InvalidPayload();

    /// <summary>
    /// Fractional or out-of-range numbers make TryGetInt32 return false. A non-number makes it
    /// throw InvalidOperationException, which Parse wraps.
    /// </summary>
    private static int Int32(JsonElement root, string name)
        => root.GetProperty(name).TryGetInt32(out var value) ? value : throw InvalidPayload();

    private static long Int64(JsonElement root, string name)
        => root.GetProperty(name).TryGetInt64(out var value) ? value : throw InvalidPayload();

    /// <summary>
    /// Only JSON true or false is accepted. Strings such as "true" and numbers are rejected.
    /// </summary>
    private static bool Boolean(JsonElement root, string name)
        => root.GetProperty(name).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw InvalidPayload()
        };

    /// <summary>
    /// The text must be exact "D" form and equal to its own lowercase re-rendering, so uppercase or
    /// braced Guids are refused. The empty Guid is also rejected here, before the constructor sees
    /// it.
    /// </summary>
    private static Guid GuidValue(JsonElement root, string name)
    {
        var value = String(root, name);
        if (!Guid.TryParseExact(value, "D", out var parsed) ||
            parsed == Guid.Empty ||
            !string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal))
        {
            throw InvalidPayload();
        }

        return parsed;
    }

    /// <summary>
    /// Format and UTC rules are left to CanonicalUtcTimestampV1.TryParse, and a failure becomes the
    /// payload exception.
    /// </summary>
    private static DateTimeOffset Timestamp(JsonElement root, string name)
        => CanonicalUtcTimestampV1.TryParse(String(root, name), out var parsed)
            ? parsed
            : throw InvalidPayload();

    private static void ValidateIdentity(string? value, string parameterName)
        => HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(value, 128, parameterName);

    /// <summary>
    /// Every rejection in parsing and encoding uses this one message, with an optional inner
    /// exception.
    /// </summary>
    private static InvalidDataException InvalidPayload(Exception? inner = null)
        => new("The provisional shift activation payload is invalid.", inner);

    /// <summary>
    /// Returns fixed text, so no field values appear when an instance is logged or formatted.
    /// </summary>
    public override string ToString() => "FullOfflineProvisionalShiftActivationV1 { Scope = [REDACTED], Authority = [PROTECTED] }";
}
