/*
 * Holds a time-limited authority record that ties one business, user, device and register scope to
 * a single register-open command profile, and converts it to and from canonical JSON bytes. Every
 * constructor path validates every field and then requires the profile tuple to match an exact
 * binding, or a compatible historical binding when that allowance is granted. GetCanonicalJsonUtf8
 * writes the properties in ordinal order and passes them through CanonicalJsonV1; the same bytes
 * feed the SHA-256 hex digest and the domain-separated signature input. Parse accepts only input
 * that reproduces those canonical bytes exactly after a round trip. Callers then gate use with
 * IsCurrentFor, using a trusted clock and the expected scope.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class FullOfflineRegisterOpenAuthorityV1
{
    /// <summary>
    /// Written into every payload, and Parse rejects any other value before building the record.
    /// </summary>
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// Prefixed to the canonical payload in GetSignatureInput, so a signature over this record
    /// cannot be reused for a payload of another kind with the same bytes.
    /// </summary>
    public const string SignatureDomain =
        "DraviLin.HybridEdge.FullOfflineRegisterOpenAuthority.v1";
    /// <summary>
    /// Upper bound, in bytes, applied both to input accepted by Parse and to output produced by
    /// GetCanonicalJsonUtf8.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 32_768;
    /// <summary>
    /// Longest allowed gap between issue and expiry; ValidateLifetime accepts exactly 24 hours and
    /// rejects anything longer.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// The 27 JSON property names, in ordinal order, that a payload must contain exactly once each.
    /// This list must stay in step with WriteCanonicalPayload and the RequiredX calls in Parse, or
    /// every round trip will fail.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    {
        "activeShiftState",
        "authorityId",
        "bridgeTokenId",
        "businessId",
        "cloudBridgeDeviceId",
        "commandContractVersion",
        "commandType",
        "contractVersion",
        "deviceSessionRevision",
        "engineVersion",
        "expiresAtUtc",
        "fullOfflineProfileId",
        "fullOfflineProfileTupleSha256",
        "issuedAtUtc",
        "localDeviceId",
        "nodeId",
        "notBeforeUtc",
        "operation",
        "parentPrincipalLeaseId",
        "registerStableSyncId",
        "requiredPermission",
        "reservedRegisterEpoch",
        "roleVersion",
        "runtimePolicyRevision",
        "signingKeyId",
        "sourceLifecycleLeaseId",
        "userId",
    };

    /// <summary>
    /// Public entry point for issuing a record. Whether a historical profile binding is acceptable
    /// depends on FullOfflineShiftAuthorityProfileV1.IsIssuablePredecessor applied to the tuple
    /// hash, whereas Parse always allows it.
    /// </summary>
    public FullOfflineRegisterOpenAuthorityV1(
        Guid authorityId,
        int businessId,
        Guid userId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid parentPrincipalLeaseId,
        int roleVersion,
        Guid sourceLifecycleLeaseId,
        Guid registerStableSyncId,
        long reservedRegisterEpoch,
        long deviceSessionRevision,
        long runtimePolicyRevision,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        string fullOfflineProfileId,
        string fullOfflineProfileTupleSha256,
        string requiredPermission,
        string commandType,
        int commandContractVersion,
        string engineVersion,
        string operation,
        string activeShiftState,
        string signingKeyId)
        : this(
            authorityId,
            businessId,
            userId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            parentPrincipalLeaseId,
            roleVersion,
            sourceLifecycleLeaseId,
            registerStableSyncId,
            reservedRegisterEpoch,
            deviceSessionRevision,
            runtimePolicyRevision,
            issuedAtUtc,
            notBeforeUtc,
            expiresAtUtc,
            fullOfflineProfileId,
            fullOfflineProfileTupleSha256,
            requiredPermission,
            commandType,
            commandContractVersion,
            engineVersion,
            operation,
            activeShiftState,
            signingKeyId,
            FullOfflineShiftAuthorityProfileV1.IsIssuablePredecessor(
                fullOfflineProfileTupleSha256))
    {
    }

    /// <summary>
    /// Shared constructor. All validation runs before any property is assigned, so a record that
    /// fails a check is never observable. Each failure raises ArgumentException, which Parse
    /// rewraps as InvalidDataException.
    /// </summary>
    private FullOfflineRegisterOpenAuthorityV1(
        Guid authorityId,
        int businessId,
        Guid userId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid parentPrincipalLeaseId,
        int roleVersion,
        Guid sourceLifecycleLeaseId,
        Guid registerStableSyncId,
        long reservedRegisterEpoch,
        long deviceSessionRevision,
        long runtimePolicyRevision,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        string fullOfflineProfileId,
        string fullOfflineProfileTupleSha256,
        string requiredPermission,
        string commandType,
        int commandContractVersion,
        string engineVersion,
        string operation,
        string activeShiftState,
        string signingKeyId,
        bool allowCompatibleHistoricalProfile)
    {
        ValidateScope(
            authorityId,
            businessId,
            userId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            parentPrincipalLeaseId,
            roleVersion,
            sourceLifecycleLeaseId,
            registerStableSyncId,
            reservedRegisterEpoch,
            deviceSessionRevision,
            runtimePolicyRevision);
        ValidateLifetime(issuedAtUtc, notBeforeUtc, expiresAtUtc);
        ValidateIdentity(fullOfflineProfileId, nameof(fullOfflineProfileId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            fullOfflineProfileTupleSha256,
            nameof(fullOfflineProfileTupleSha256));
        ValidateIdentity(requiredPermission, nameof(requiredPermission));
        ValidateIdentity(commandType, nameof(commandType));
        ValidateIdentity(engineVersion, nameof(engineVersion));
        ValidateIdentity(operation, nameof(operation));
        ValidateIdentity(activeShiftState, nameof(activeShiftState));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            signingKeyId,
            nameof(signingKeyId));

        // Checks all eight profile fields together, not only the profile id, so a known id paired
        // with a different command type or version fails.
        var exact = FullOfflineRegisterOpenAuthorityProfileV1.IsExact(
            fullOfflineProfileId,
            fullOfflineProfileTupleSha256,
            requiredPermission,
            commandType,
            commandContractVersion,
            engineVersion,
            operation,
            activeShiftState);
        // The && short-circuits, so the historical check runs only when the caller allows it.
        var compatiblePredecessor = allowCompatibleHistoricalProfile &&
            FullOfflineRegisterOpenAuthorityProfileV1
                .IsCompatibleHistoricalSignedBinding(
                    fullOfflineProfileId,
                    fullOfflineProfileTupleSha256,
                    requiredPermission,
                    commandType,
                    commandContractVersion,
                    engineVersion,
                    operation,
                    activeShiftState);
        if (!exact && !compatiblePredecessor)
        {
            throw new ArgumentException(
                "The register-open authority binding is not exact.");
        }

        AuthorityId = authorityId;
        BusinessId = businessId;
        UserId = userId;
        NodeId = nodeId;
        LocalDeviceId = localDeviceId;
        CloudBridgeDeviceId = cloudBridgeDeviceId;
        BridgeTokenId = bridgeTokenId;
        ParentPrincipalLeaseId = parentPrincipalLeaseId;
        RoleVersion = roleVersion;
        SourceLifecycleLeaseId = sourceLifecycleLeaseId;
        RegisterStableSyncId = registerStableSyncId;
        ReservedRegisterEpoch = reservedRegisterEpoch;
        DeviceSessionRevision = deviceSessionRevision;
        RuntimePolicyRevision = runtimePolicyRevision;
        IssuedAtUtc = issuedAtUtc;
        NotBeforeUtc = notBeforeUtc;
        ExpiresAtUtc = expiresAtUtc;
        FullOfflineProfileId = fullOfflineProfileId;
        FullOfflineProfileTupleSha256 = fullOfflineProfileTupleSha256;
        RequiredPermission = requiredPermission;
        CommandType = commandType;
        CommandContractVersion = commandContractVersion;
        EngineVersion = engineVersion;
        Operation = operation;
        ActiveShiftState = activeShiftState;
        SigningKeyId = signingKeyId;
    }

    /// <summary>
    /// Derived from the constant rather than stored, so a constructed record always serializes the
    /// current version.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;
    public Guid AuthorityId { get; }
    public int BusinessId { get; }
    public Guid UserId { get; }
    public string NodeId { get; }
    public string LocalDeviceId { get; }
    public Guid CloudBridgeDeviceId { get; }
    public Guid BridgeTokenId { get; }
    public Guid ParentPrincipalLeaseId { get; }
    public int RoleVersion { get; }
    public Guid SourceLifecycleLeaseId { get; }
    public Guid RegisterStableSyncId { get; }
    public long ReservedRegisterEpoch { get; }
    public long DeviceSessionRevision { get; }
    public long RuntimePolicyRevision { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset NotBeforeUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public string FullOfflineProfileId { get; }
    public string FullOfflineProfileTupleSha256 { get; }
    public string RequiredPermission { get; }
    public string CommandType { get; }
    public int CommandContractVersion { get; }
    public string EngineVersion { get; }
    public string Operation { get; }
    public string ActiveShiftState { get; }
    public string SigningKeyId { get; }

    /// <summary>
    /// Rechecks the profile tuple against the recognized signed bindings at the time of the call.
    /// MatchesScope requires this check to pass.
    /// </summary>
    public bool AllowsOnlyCashShiftOpenV2 =>
        FullOfflineRegisterOpenAuthorityProfileV1.IsRecognizedSignedBinding(
            FullOfflineProfileId,
            FullOfflineProfileTupleSha256,
            RequiredPermission,
            CommandType,
            CommandContractVersion,
            EngineVersion,
            Operation,
            ActiveShiftState);

    /// <summary>
    /// Uses a half-open window. For a record issued at 10:00Z and expiring at 11:00Z, 10:00Z is
    /// active but 11:00Z is not. A default value, or any non-zero offset, is rejected even when it
    /// names an instant inside the window.
    /// </summary>
    public bool IsActiveAt(DateTimeOffset trustedNowUtc) =>
        trustedNowUtc != default &&
        trustedNowUtc.Offset == TimeSpan.Zero &&
        NotBeforeUtc <= trustedNowUtc &&
        trustedNowUtc < ExpiresAtUtc;

    /// <summary>
    /// Compares every scope field with ordinal string equality, and compares the tuple hash through
    /// the fixed-time helper. AuthorityId, the timestamps and SigningKeyId are not part of the
    /// scope comparison. A null scope returns false instead of throwing.
    /// </summary>
    public bool MatchesScope(FullOfflineRegisterOpenAuthorityScopeV1 scope) =>
        scope is not null &&
        scope.BusinessId == BusinessId &&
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
        string.Equals(
            scope.FullOfflineProfileId,
            FullOfflineProfileId,
            StringComparison.Ordinal) &&
        HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
            scope.FullOfflineProfileTupleSha256,
            FullOfflineProfileTupleSha256) &&
        AllowsOnlyCashShiftOpenV2;

    /// <summary>
    /// Both conditions must hold; the time check runs first and short-circuits.
    /// </summary>
    public bool IsCurrentFor(
        FullOfflineRegisterOpenAuthorityScopeV1 scope,
        DateTimeOffset trustedNowUtc) =>
        IsActiveAt(trustedNowUtc) && MatchesScope(scope);

    /// <summary>
    /// Returns a new array that the caller owns and may zero. Accepted lengths run from 1 to 32,768
    /// bytes.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var buffer = new MemoryStream();
        byte[] structure;
        // The writer is disposed at the end of this block, which flushes it into the buffer;
        // ToArray must run afterwards, or the buffer could be incomplete.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            WriteCanonicalPayload(writer, this);
        }

        structure = buffer.ToArray();
        try
        {
            byte[] canonical = CanonicalJsonV1.CanonicalizeToUtf8(structure);
            // An empty or oversized result is zeroed before the throw, so no copy of the payload
            // is left behind.
            if (canonical.Length <= 0 || canonical.Length > MaximumCanonicalPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw new InvalidDataException(
                    "The register-open authority payload is oversized.");
            }

            return canonical;
        }
        finally
        {
            // The intermediate writer output is always wiped, whether canonicalization succeeds or
            // throws.
            CryptographicOperations.ZeroMemory(structure);
        }
    }

    /// <summary>
    /// Hex SHA-256 of the same canonical bytes that Parse compares against. The temporary payload
    /// is zeroed once it has been hashed.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        byte[] payload = GetCanonicalJsonUtf8();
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
    /// Returns the 32-byte SHA-256 of: domain bytes, one zero byte, then the canonical payload. For
    /// a domain of N bytes, index N stays zero because new arrays are zero-filled, and the payload
    /// starts at N+1. All three buffers are wiped afterwards.
    /// </summary>
    public byte[] GetSignatureInput()
    {
        byte[] domain = Encoding.UTF8.GetBytes(SignatureDomain);
        byte[] payload = GetCanonicalJsonUtf8();
        byte[] input = new byte[domain.Length + 1 + payload.Length];
        try
        {
            domain.CopyTo(input, 0);
            payload.CopyTo(input, domain.Length + 1);
            return SHA256.HashData(input);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(domain);
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// Rejects empty or oversized input before allocating anything. Every recognized failure
    /// surfaces as InvalidDataException with one generic message.
    /// </summary>
    public static FullOfflineRegisterOpenAuthorityV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty ||
            canonicalJsonUtf8.Length > MaximumCanonicalPayloadBytes)
        {
            throw InvalidPayload();
        }

        // Copies the input so it can be compared against the re-derived canonical form and then
        // wiped in finally.
        byte[] original = canonicalJsonUtf8.ToArray();
        // Starts as an empty array so the ZeroMemory call in finally is a no-op when parsing fails
        // before serialization.
        byte[] canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(original);
            JsonElement root = document.RootElement;
            // Runs before any GetProperty call. Every name is then known to be present, so
            // GetProperty cannot fail with a missing key.
            RequireExactObject(root, ExactPropertyNames);
            if (RequiredInt32(root, "contractVersion") != CurrentContractVersion)
                throw InvalidPayload();

            // Routes the values through the full constructor validation and enables the
            // historical-binding allowance.
            var authority = new FullOfflineRegisterOpenAuthorityV1(
                RequiredGuid(root, "authorityId"),
                RequiredInt32(root, "businessId"),
                RequiredGuid(root, "userId"),
                RequiredString(root, "nodeId"),
                RequiredString(root, "localDeviceId"),
                RequiredGuid(root, "cloudBridgeDeviceId"),
                RequiredGuid(root, "bridgeTokenId"),
                RequiredGuid(root, "parentPrincipalLeaseId"),
                RequiredInt32(root, "roleVersion"),
                RequiredGuid(root, "sourceLifecycleLeaseId"),
                RequiredGuid(root, "registerStableSyncId"),
                RequiredInt64(root, "reservedRegisterEpoch"),
                RequiredInt64(root, "deviceSessionRevision"),
                RequiredInt64(root, "runtimePolicyRevision"),
                RequiredTimestamp(root, "issuedAtUtc"),
                RequiredTimestamp(root, "notBeforeUtc"),
                RequiredTimestamp(root, "expiresAtUtc"),
                RequiredString(root, "fullOfflineProfileId"),
                RequiredString(root, "fullOfflineProfileTupleSha256"),
                RequiredString(root, "requiredPermission"),
                RequiredString(root, "commandType"),
                RequiredInt32(root, "commandContractVersion"),
                RequiredString(root, "engineVersion"),
                RequiredString(root, "operation"),
                RequiredString(root, "activeShiftState"),
                RequiredString(root, "signingKeyId"),
                allowCompatibleHistoricalProfile: true);
            canonical = authority.GetCanonicalJsonUtf8();
            // Rejects any input whose bytes differ from the canonical output, for example a
            // different encoding of the same values; a length mismatch also returns false.
            if (!CryptographicOperations.FixedTimeEquals(original, canonical))
                throw InvalidPayload();
            return authority;
        }
        catch (InvalidDataException)
        {
            // Passes InvalidDataException through unchanged, including the oversize error from
            // GetCanonicalJsonUtf8, so it is not wrapped twice.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or FormatException or
                InvalidOperationException or JsonException or OverflowException)
        {
            // Converts constructor and reader failures into the uniform payload error while
            // keeping the cause as the inner exception. Exception types not listed here propagate
            // unchanged.
            throw InvalidPayload(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(original);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Writes properties in the same ordinal order as ExactPropertyNames. Guids use the lowercase
    /// "D" form that RequiredGuid demands, and timestamps use CanonicalUtcTimestampV1.Format, which
    /// RequiredTimestamp reads back.
    /// </summary>
    internal static void WriteCanonicalPayload(
        Utf8JsonWriter writer,
        FullOfflineRegisterOpenAuthorityV1 value)
    {
        writer.WriteStartObject();
        writer.WriteString("activeShiftState", value.ActiveShiftState);
        writer.WriteString("authorityId", value.AuthorityId.ToString("D"));
        writer.WriteString("bridgeTokenId", value.BridgeTokenId.ToString("D"));
        writer.WriteNumber("businessId", value.BusinessId);
        writer.WriteString("cloudBridgeDeviceId", value.CloudBridgeDeviceId.ToString("D"));
        writer.WriteNumber("commandContractVersion", value.CommandContractVersion);
        writer.WriteString("commandType", value.CommandType);
        writer.WriteNumber("contractVersion", value.ContractVersion);
        writer.WriteNumber("deviceSessionRevision", value.DeviceSessionRevision);
        writer.WriteString("engineVersion", value.EngineVersion);
        writer.WriteString(
            "expiresAtUtc",
            CanonicalUtcTimestampV1.Format(value.ExpiresAtUtc));
        writer.WriteString("fullOfflineProfileId", value.FullOfflineProfileId);
        writer.WriteString(
            "fullOfflineProfileTupleSha256",
            value.FullOfflineProfileTupleSha256);
        writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(value.IssuedAtUtc));
        writer.WriteString("localDeviceId", value.LocalDeviceId);
        writer.WriteString("nodeId", value.NodeId);
        writer.WriteString(
            "notBeforeUtc",
            CanonicalUtcTimestampV1.Format(value.NotBeforeUtc));
        writer.WriteString("operation", value.Operation);
        writer.WriteString(
            "parentPrincipalLeaseId",
            value.ParentPrincipalLeaseId.ToString("D"));
        writer.WriteString(
            "registerStableSyncId",
            value.RegisterStableSyncId.ToString("D"));
        writer.WriteString("requiredPermission", value.RequiredPermission);
        writer.WriteNumber("reservedRegisterEpoch", value.ReservedRegisterEpoch);
        writer.WriteNumber("roleVersion", value.RoleVersion);
        writer.WriteNumber("runtimePolicyRevision", value.RuntimePolicyRevision);
        writer.WriteString("signingKeyId", value.SigningKeyId);
        writer.WriteString(
            "sourceLifecycleLeaseId",
            value.SourceLifecycleLeaseId.ToString("D"));
        writer.WriteString("userId", value.UserId.ToString("D"));
        writer.WriteEndObject();
    }

    /// <summary>
    /// Requires bounded, non-empty identities and non-empty Guids. Most counters must be positive.
    /// deviceSessionRevision may be zero. reservedRegisterEpoch must lie between 1 and
    /// long.MaxValue − 1, so an epoch of 5 passes while long.MaxValue fails.
    /// </summary>
    private static void ValidateScope(
        Guid authorityId,
        int businessId,
        Guid userId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid parentPrincipalLeaseId,
        int roleVersion,
        Guid sourceLifecycleLeaseId,
        Guid registerStableSyncId,
        long reservedRegisterEpoch,
        long deviceSessionRevision,
        long runtimePolicyRevision)
    {
        ValidateIdentity(nodeId, nameof(nodeId));
        ValidateIdentity(localDeviceId, nameof(localDeviceId));
        if (authorityId == Guid.Empty ||
            businessId <= 0 ||
            userId == Guid.Empty ||
            cloudBridgeDeviceId == Guid.Empty ||
            bridgeTokenId == Guid.Empty ||
            parentPrincipalLeaseId == Guid.Empty ||
            roleVersion <= 0 ||
            sourceLifecycleLeaseId == Guid.Empty ||
            registerStableSyncId == Guid.Empty ||
            reservedRegisterEpoch <= 0 ||
            reservedRegisterEpoch == long.MaxValue ||
            deviceSessionRevision < 0 ||
            runtimePolicyRevision <= 0)
        {
            throw new ArgumentException(
                "The register-open authority scope is invalid.");
        }
    }

    /// <summary>
    /// Not-before must equal the issue instant, both stamps must carry a zero offset, and expiry
    /// must be strictly later. For example, 08:00Z to 08:00Z the next day passes, while a record
    /// that expires one tick later fails.
    /// </summary>
    private static void ValidateLifetime(
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc)
    {
        if (issuedAtUtc == default ||
            issuedAtUtc.Offset != TimeSpan.Zero ||
            notBeforeUtc != issuedAtUtc ||
            expiresAtUtc.Offset != TimeSpan.Zero ||
            expiresAtUtc <= issuedAtUtc ||
            expiresAtUtc - issuedAtUtc > MaximumLifetime)
        {
            throw new ArgumentException(
                "The register-open authority lifetime is invalid.");
        }
    }

    /// <summary>
    /// Applies the shared 128-character limit through the transport guard.
    /// </summary>
    private static void ValidateIdentity(string value, string parameterName)
    {
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            value,
            128,
            parameterName);
    }

    /// <summary>
    /// Together, the three tests prove the observed names are exactly the expected set. For
    /// example, 27 names with one duplicated and one missing pass the count test but fail the
    /// distinct test.
    /// </summary>
    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> names)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw InvalidPayload();
        string[] observed = value.EnumerateObject().Select(item => item.Name).ToArray();
        if (observed.Length != names.Count ||
            observed.Distinct(StringComparer.Ordinal).Count() != observed.Length ||
            observed.Any(name => !names.Contains(name, StringComparer.Ordinal)))
        {
            throw InvalidPayload();
        }
    }

    private static string RequiredString(JsonElement root, string name)
    {
        // The kind check rejects JSON null, numbers and other non-string kinds before GetString is
        // read.
        return root.GetProperty(name).ValueKind == JsonValueKind.String &&
               root.GetProperty(name).GetString() is { } value
            ? value
            : throw InvalidPayload();
    }

    private static int RequiredInt32(JsonElement root, string name)
    {
        // Returns false for fractional or out-of-range numbers; a non-number kind throws
        // InvalidOperationException, which Parse wraps.
        if (!root.GetProperty(name).TryGetInt32(out int value))
            throw InvalidPayload();
        return value;
    }

    private static long RequiredInt64(JsonElement root, string name)
    {
        // Same rules as RequiredInt32, applied over the 64-bit range.
        if (!root.GetProperty(name).TryGetInt64(out long value))
            throw InvalidPayload();
        return value;
    }

    private static Guid RequiredGuid(JsonElement root, string name)
    {
        string text = RequiredString(root, name);
        // Accepts only the lowercase hyphenated form. An uppercase Guid parses here but fails the
        // round-trip string comparison, and an all-zero Guid is refused outright.
        if (!Guid.TryParseExact(text, "D", out Guid value) ||
            value == Guid.Empty ||
            !string.Equals(text, value.ToString("D"), StringComparison.Ordinal))
        {
            throw InvalidPayload();
        }

        return value;
    }

    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name)
    {
        // Parsing and its format rules are left entirely to CanonicalUtcTimestampV1.TryParse.
        return CanonicalUtcTimestampV1.TryParse(
            RequiredString(root, name),
            out DateTimeOffset value)
            ? value
            : throw InvalidPayload();
    }

    /// <summary>
    /// Returns, rather than throws, the exception so callers can use it in throw expressions. The
    /// inner exception is kept when one is supplied.
    /// </summary>
    private static InvalidDataException InvalidPayload(Exception? inner = null) =>
        new(
            "The register-open authority payload is invalid.",
            inner);

    /// <summary>
    /// Shows only the contract version, so logging a record does not expose scope identifiers or
    /// authority fields.
    /// </summary>
    public override string ToString() =>
        $"{nameof(FullOfflineRegisterOpenAuthorityV1)} {{ " +
        $"ContractVersion = {ContractVersion}, Scope = [REDACTED], " +
        "Authority = [PROTECTED] }";
}
