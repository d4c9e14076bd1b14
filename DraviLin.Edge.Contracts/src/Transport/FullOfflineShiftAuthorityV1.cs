/*
 * Models one signed grant that lets an edge device run a cash shift fully offline. The grant is
 * bound to a business, an optional branch, a user, devices, a bridge token, a lease, shift
 * revisions and a release profile of command and read contracts. Both constructors funnel into one
 * private constructor, which checks scope, a UTC lifetime of at most 24 hours and an exact or
 * accepted historical profile binding before storing immutable values. GetCanonicalJsonUtf8
 * serializes through WriteCanonicalPayload and canonicalization, and ComputeCanonicalSha256 and
 * GetSignatureInput hash those bytes. Parse reverses this strictly, rebuilding the object and
 * requiring its canonical bytes to equal the input. Scratch buffers are zeroed after use.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The exact, fleet-transferable offline payload that the Cloud Brain signs
/// for the backend Full-Offline authority pair. The outer signing domain is
/// applied at transport time to <see cref="GetCanonicalJsonUtf8"/>.
///
/// <para>Contract V1 is immutable historical evidence only. Contract V2, the
/// only issuable version, binds a nullable Business Branch and the exact
/// profile set and tuple without changing the frozen command or read grants.</para>
/// </summary>
public sealed class FullOfflineShiftAuthorityV1
{
    /// <summary>
    /// Member names of a version 1 payload, 23 in all. RequireExactObject sorts them ordinally, so
    /// Parse accepts a version 1 object only if it has exactly these members, each once, in ordinal
    /// order.
    /// </summary>
    private static readonly string[] LegacyPayloadPropertyNames =
    [
        "allowedReadBundleContracts",
        "bridgeTokenId",
        "businessId",
        "cashShiftId",
        "cashShiftIsOpen",
        "cashShiftSyncId",
        "cashShiftVersion",
        "cloudBridgeDeviceId",
        "commandContracts",
        "contractVersion",
        "deviceSessionRevision",
        "expiresAtUtc",
        "fullOfflineProfileId",
        "fullOfflineProfileTupleSha256",
        "issuedAtUtc",
        "localDeviceId",
        "nodeId",
        "notBeforeUtc",
        "parentPrincipalLeaseId",
        "roleVersion",
        "runtimePolicyRevision",
        "signingKeyId",
        "userId"
    ];

    /// <summary>
    /// Version 2 member set: the version 1 names plus branchId, which every version 2 payload
    /// carries as a positive number or null. Parse picks this list for any contractVersion other
    /// than 1, so an unknown version passes the shape check and is then rejected by the
    /// constructor.
    /// </summary>
    private static readonly string[] CurrentPayloadPropertyNames =
    [
        "allowedReadBundleContracts",
        "branchId",
        "bridgeTokenId",
        "businessId",
        "cashShiftId",
        "cashShiftIsOpen",
        "cashShiftSyncId",
        "cashShiftVersion",
        "cloudBridgeDeviceId",
        "commandContracts",
        "contractVersion",
        "deviceSessionRevision",
        "expiresAtUtc",
        "fullOfflineProfileId",
        "fullOfflineProfileTupleSha256",
        "issuedAtUtc",
        "localDeviceId",
        "nodeId",
        "notBeforeUtc",
        "parentPrincipalLeaseId",
        "roleVersion",
        "runtimePolicyRevision",
        "signingKeyId",
        "userId"
    ];

    /// <summary>
    /// Version 1 payloads can only be produced through Parse; the public constructor always builds
    /// version 2.
    /// </summary>
    public const int LegacyContractVersion = 1;
    public const int CurrentContractVersion = 2;

    /// <summary>
    /// A 65536-byte cap that is checked on both sides: GetCanonicalJsonUtf8 refuses to emit more,
    /// and Parse refuses larger input before any JSON work.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 64 * 1024;
    /// <summary>
    /// Placed before the canonical payload, followed by one zero byte, when GetSignatureInput
    /// builds the bytes to hash; changing it changes every signature input.
    /// </summary>
    public const string SignatureDomain =
        "DraviLin.HybridEdge.FullOfflineShiftAuthority.v1";
    /// <summary>
    /// Upper bound on expiresAtUtc minus issuedAtUtc. A span of exactly 24 hours passes; 24 hours
    /// plus one tick fails.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Issuing path that always builds a version 2 authority. A historical profile binding is
    /// tolerated only when the profile class reports the given tuple digest as an issuable
    /// predecessor; otherwise the payload must match the current profile exactly. branchId defaults
    /// to null, which is later written as an explicit null member.
    /// </summary>
    public FullOfflineShiftAuthorityV1(
        int businessId,
        Guid userId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid parentPrincipalLeaseId,
        int roleVersion,
        int cashShiftId,
        Guid cashShiftSyncId,
        long cashShiftVersion,
        bool cashShiftIsOpen,
        long deviceSessionRevision,
        long runtimePolicyRevision,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        string fullOfflineProfileId,
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1> commandContracts,
        string fullOfflineProfileTupleSha256,
        IReadOnlyList<FullOfflineReadBundleContractV1> allowedReadBundleContracts,
        string signingKeyId,
        int? branchId = null)
        : this(
            CurrentContractVersion,
            businessId,
            branchId,
            userId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            parentPrincipalLeaseId,
            roleVersion,
            cashShiftId,
            cashShiftSyncId,
            cashShiftVersion,
            cashShiftIsOpen,
            deviceSessionRevision,
            runtimePolicyRevision,
            issuedAtUtc,
            notBeforeUtc,
            expiresAtUtc,
            fullOfflineProfileId,
            commandContracts,
            fullOfflineProfileTupleSha256,
            allowedReadBundleContracts,
            signingKeyId,
            FullOfflineShiftAuthorityProfileV1.IsIssuablePredecessor(
                fullOfflineProfileTupleSha256))
    {
    }

    /// <summary>
    /// Single validation point shared by the issuing constructor and Parse. Every rule runs before
    /// any property is assigned, so an instance never exists half-checked.
    /// </summary>
    private FullOfflineShiftAuthorityV1(
        int contractVersion,
        int businessId,
        int? branchId,
        Guid userId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid parentPrincipalLeaseId,
        int roleVersion,
        int cashShiftId,
        Guid cashShiftSyncId,
        long cashShiftVersion,
        bool cashShiftIsOpen,
        long deviceSessionRevision,
        long runtimePolicyRevision,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        string fullOfflineProfileId,
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1> commandContracts,
        string fullOfflineProfileTupleSha256,
        IReadOnlyList<FullOfflineReadBundleContractV1> allowedReadBundleContracts,
        string signingKeyId,
        bool allowCompatibleHistoricalProfile)
    {
        // Only versions 1 and 2 exist, and version 1 has no branch member. Version 1 with a branch
        // is refused; version 1 with a null branch, or version 2 with or without a branch, is
        // accepted.
        if (contractVersion is not (LegacyContractVersion or CurrentContractVersion) ||
            contractVersion == LegacyContractVersion && branchId.HasValue)
            throw new ArgumentException(
                "The full-offline shift authority version binding is invalid.",
                nameof(contractVersion));
        // Checks run in this order: scope, lifetime, profile id, the two digests, then the lists.
        // The first broken rule decides which ArgumentException the caller sees, and Parse turns
        // any of them into InvalidDataException.
        ValidateScope(
            businessId,
            branchId,
            userId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            parentPrincipalLeaseId,
            roleVersion,
            cashShiftId,
            cashShiftSyncId,
            cashShiftVersion,
            cashShiftIsOpen,
            deviceSessionRevision,
            runtimePolicyRevision);
        ValidateLifetime(issuedAtUtc, notBeforeUtc, expiresAtUtc);
        // The profile id goes through the guard's bounded identity check with a limit of 128, the
        // same limit used for nodeId.
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            fullOfflineProfileId,
            128,
            nameof(fullOfflineProfileId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            fullOfflineProfileTupleSha256,
            nameof(fullOfflineProfileTupleSha256));
        // signingKeyId is validated by the same SHA-256 format check as the tuple digest.
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            signingKeyId,
            nameof(signingKeyId));
        // The lists are checked only after the string checks, so a null list together with a bad
        // digest reports the digest.
        ArgumentNullException.ThrowIfNull(commandContracts);
        ArgumentNullException.ThrowIfNull(allowedReadBundleContracts);

        // Snapshots the lists into immutable arrays, so later changes to the caller's lists cannot
        // alter what is checked below and stored.
        var normalizedCommandContracts =
            commandContracts.ToImmutableArray();
        var normalizedReadContracts =
            allowedReadBundleContracts.ToImmutableArray();
        // An exact current binding needs all four conditions: the literal current profile id, the
        // exact command set, the exact read set, and a fixed-time match of the tuple digest
        // against the profile's command tuple digest. Any single mismatch leaves only the
        // historical check.
        var isExactCurrentProfile =
            string.Equals(
                fullOfflineProfileId,
                "HybridEdgePosBranchOperationsCurrent",
                StringComparison.Ordinal) &&
            FullOfflineShiftAuthorityProfileV1.HasExactCommandContracts(
                normalizedCommandContracts) &&
            FullOfflineShiftAuthorityProfileV1.HasExactReadBundleContracts(
                normalizedReadContracts) &&
            HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                FullOfflineShiftAuthorityProfileV1.CommandTupleSha256,
                fullOfflineProfileTupleSha256);
        // Historical bindings are considered only when the caller allows them. Parse always allows
        // them; the issuing constructor does so only for an issuable predecessor digest. Otherwise
        // the short-circuit skips the historical lookup.
        var isCompatibleHistoricalProfile = allowCompatibleHistoricalProfile &&
            FullOfflineShiftAuthorityProfileV1.HasCompatibleHistoricalBinding(
                fullOfflineProfileId,
                normalizedCommandContracts,
                fullOfflineProfileTupleSha256,
                normalizedReadContracts);
        // If neither binding holds, the payload is rejected, so a stored authority always carries
        // a profile binding the profile class accepts.
        if (!isExactCurrentProfile && !isCompatibleHistoricalProfile)
            throw new ArgumentException(
                "The full-offline release profile binding is not exact.");

        // Assignment happens only after all validation has passed. The stored lists are the
        // normalized immutable arrays, not the caller's lists.
        ContractVersion = contractVersion;
        BusinessId = businessId;
        BranchId = branchId;
        UserId = userId;
        NodeId = nodeId;
        LocalDeviceId = localDeviceId;
        CloudBridgeDeviceId = cloudBridgeDeviceId;
        BridgeTokenId = bridgeTokenId;
        ParentPrincipalLeaseId = parentPrincipalLeaseId;
        RoleVersion = roleVersion;
        CashShiftId = cashShiftId;
        CashShiftSyncId = cashShiftSyncId;
        CashShiftVersion = cashShiftVersion;
        CashShiftIsOpen = cashShiftIsOpen;
        DeviceSessionRevision = deviceSessionRevision;
        RuntimePolicyRevision = runtimePolicyRevision;
        IssuedAtUtc = issuedAtUtc;
        NotBeforeUtc = notBeforeUtc;
        ExpiresAtUtc = expiresAtUtc;
        FullOfflineProfileId = fullOfflineProfileId;
        CommandContracts = normalizedCommandContracts;
        FullOfflineProfileTupleSha256 = fullOfflineProfileTupleSha256;
        AllowedReadBundleContracts = normalizedReadContracts;
        SigningKeyId = signingKeyId;
    }

    public int ContractVersion { get; }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public Guid UserId { get; }
    public string NodeId { get; }
    public string LocalDeviceId { get; }
    public Guid CloudBridgeDeviceId { get; }
    public Guid BridgeTokenId { get; }
    public Guid ParentPrincipalLeaseId { get; }
    public int RoleVersion { get; }
    public int CashShiftId { get; }
    public Guid CashShiftSyncId { get; }
    public long CashShiftVersion { get; }
    public bool CashShiftIsOpen { get; }
    public long DeviceSessionRevision { get; }
    public long RuntimePolicyRevision { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset NotBeforeUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public string FullOfflineProfileId { get; }
    public ImmutableArray<HybridEdgePosReleaseCommandContractV1> CommandContracts { get; }
    public string FullOfflineProfileTupleSha256 { get; }
    public ImmutableArray<FullOfflineReadBundleContractV1> AllowedReadBundleContracts { get; }
    public string SigningKeyId { get; }

    /// <summary>
    /// The window is half-open [NotBeforeUtc, ExpiresAtUtc), so at exactly ExpiresAtUtc the
    /// authority is no longer active. The trusted time must be non-default and have a zero offset.
    /// The same instant given as +01:00 returns false instead of being converted.
    /// </summary>
    public bool IsActiveAt(DateTimeOffset trustedNowUtc) =>
        trustedNowUtc != default &&
        trustedNowUtc.Offset == TimeSpan.Zero &&
        NotBeforeUtc <= trustedNowUtc &&
        trustedNowUtc < ExpiresAtUtc;

    /// <summary>
    /// Compares every bound identity and revision against the runtime scope; timestamps, the
    /// contract version and the contract lists are not part of it. A null scope returns false
    /// instead of throwing.
    /// </summary>
    public bool MatchesScope(FullOfflineShiftAuthorityScopeV1 scope)
    {
        // branchId uses lifted int? comparison: null matches null, and a null on only one side is
        // a mismatch. Strings compare ordinally, so a difference in case fails.
        if (scope is null ||
            scope.BusinessId != BusinessId ||
            scope.BranchId != BranchId ||
            scope.UserId != UserId ||
            !string.Equals(scope.NodeId, NodeId, StringComparison.Ordinal) ||
            !string.Equals(scope.LocalDeviceId, LocalDeviceId, StringComparison.Ordinal) ||
            scope.CloudBridgeDeviceId != CloudBridgeDeviceId ||
            scope.BridgeTokenId != BridgeTokenId ||
            scope.ParentPrincipalLeaseId != ParentPrincipalLeaseId ||
            scope.RoleVersion != RoleVersion ||
            scope.CashShiftId != CashShiftId ||
            scope.CashShiftSyncId != CashShiftSyncId ||
            scope.CashShiftVersion != CashShiftVersion ||
            scope.CashShiftIsOpen != CashShiftIsOpen ||
            scope.DeviceSessionRevision != DeviceSessionRevision ||
            scope.RuntimePolicyRevision != RuntimePolicyRevision ||
            !string.Equals(
                scope.FullOfflineProfileId,
                FullOfflineProfileId,
                StringComparison.Ordinal))
            return false;

        // The profile digest is compared last, in fixed time, and a malformed digest in the scope
        // yields false.
        return IsExactProfileDigest(scope.FullOfflineProfileTupleSha256);
    }

    /// <summary>
    /// Both the time window and the scope match must hold; the time check runs first.
    /// </summary>
    public bool IsCurrentFor(
        FullOfflineShiftAuthorityScopeV1 scope,
        DateTimeOffset nowUtc) =>
        IsActiveAt(nowUtc) && MatchesScope(scope);

    /// <summary>
    /// Requires an exact triple of command type, version and engine version, with strings compared
    /// ordinally. A version of zero or less is refused before the list is scanned.
    /// </summary>
    public bool AllowsCommandContract(
        string commandType,
        int commandContractVersion,
        string engineVersion) =>
        commandContractVersion > 0 &&
        CommandContracts.Any(contract =>
            string.Equals(contract.CommandType, commandType, StringComparison.Ordinal) &&
            contract.CommandContractVersion == commandContractVersion &&
            string.Equals(contract.EngineVersion, engineVersion, StringComparison.Ordinal));

    /// <summary>
    /// Requires an exact ordinal bundle type and version pair; a non-positive version fails before
    /// the list is scanned.
    /// </summary>
    public bool AllowsReadBundleContract(string bundleType, int contractVersion) =>
        contractVersion > 0 &&
        AllowedReadBundleContracts.Any(contract =>
            string.Equals(contract.BundleType, bundleType, StringComparison.Ordinal) &&
            contract.ContractVersion == contractVersion);

    /// <summary>
    /// Two gates must agree. The profile's continuation table must map the bundle type to exactly
    /// this version, and this authority's read list must grant that same pair. Example: if the
    /// table maps a bundle to 3 and the read list holds it at 3, a request for 3 passes and a
    /// request for 2 fails at the table.
    /// </summary>
    public bool AllowsShiftReadContinuation(
        string bundleType,
        int semanticContractVersion) =>
        semanticContractVersion > 0 &&
        FullOfflineShiftAuthorityProfileV1.TryGetShiftContinuationContractVersion(
            bundleType,
            out var allowedContractVersion) &&
        allowedContractVersion == semanticContractVersion &&
        AllowsReadBundleContract(bundleType, semanticContractVersion);

    /// <summary>
    /// Returns a fresh buffer that the caller owns; callers inside this class zero it when they are
    /// done.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own scope so that it flushes into the stream before
        // ToArray reads it. Reading while the writer is still alive could return incomplete JSON.
        using (var writer = new Utf8JsonWriter(stream))
            WriteCanonicalPayload(writer, this);

        var raw = stream.ToArray();
        try
        {
            // The writer output passes through the shared canonicalizer. The size limit applies to
            // the canonical form, which is the form that is hashed and compared by Parse.
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (canonical.Length > MaximumCanonicalPayloadBytes)
            {
                // Oversized output is wiped before the exception is thrown, so no copy of it
                // survives.
                CryptographicOperations.ZeroMemory(canonical);
                throw new InvalidDataException(
                    "The full-offline shift authority payload is oversized.");
            }
            return canonical;
        }
        finally
        {
            // The intermediate serialization is wiped on every path, whether the call succeeds or
            // fails.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Hex SHA-256 of the canonical bytes; the canonical buffer is wiped after hashing, even if
    /// hashing throws.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var canonical = GetCanonicalJsonUtf8();
        try
        {
            return CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Returns a 32-byte SHA-256 digest, not the raw input. The digest covers the domain prefix, a
    /// single zero separator and the canonical payload, so for a prefix of n bytes and a payload of
    /// m bytes the hashed buffer is n + 1 + m bytes long.
    /// </summary>
    public byte[] GetSignatureInput()
    {
        var prefix = Encoding.UTF8.GetBytes(SignatureDomain);
        var payload = GetCanonicalJsonUtf8();
        var input = new byte[prefix.Length + 1 + payload.Length];
        try
        {
            prefix.CopyTo(input, 0);
            // The zero byte separates the domain from the payload. A new byte array already holds
            // zeros, so this assignment only states the separator explicitly.
            input[prefix.Length] = 0;
            payload.CopyTo(input, prefix.Length + 1);
            return SHA256.HashData(input);
        }
        finally
        {
            // All three working buffers are wiped, also on failure; the returned digest is a
            // separate array.
            CryptographicOperations.ZeroMemory(prefix);
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// Strict parse of either contract version: exact member set, every constructor rule (a
    /// historical profile binding is accepted), then the exact canonical bytes. Any failure is an
    /// InvalidDataException.
    /// </summary>
    public static FullOfflineShiftAuthorityV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Empty or over-limit input fails before any copy or parsing.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalPayloadBytes)
            throw new InvalidDataException("The full-offline shift authority payload size is invalid.");
        // The input is copied so it can be both parsed and compared byte for byte, and the copy is
        // wiped in finally. canonical starts empty, so wiping it is harmless if failure comes
        // before re-serialization.
        var original = canonicalJsonUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(original);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("A full-offline authority object is invalid.");
            // contractVersion is read first because it selects the expected member set; a missing
            // or non-integer value fails here.
            var contractVersion = RequiredInt32(root, "contractVersion");
            // The shape is checked before any other field is read: exact members, each once, in
            // ordinal order. Duplicated or extra members are rejected here.
            RequireExactObject(
                root,
                contractVersion == LegacyContractVersion
                    ? LegacyPayloadPropertyNames
                    : CurrentPayloadPropertyNames);
            // Rebuilds the object through the private constructor with historical bindings
            // allowed. For version 1, branchId is forced to null because that member is absent.
            var authority = new FullOfflineShiftAuthorityV1(
                contractVersion,
                RequiredInt32(root, "businessId"),
                contractVersion == LegacyContractVersion
                    ? null
                    : RequiredNullableInt32(root, "branchId"),
                RequiredGuid(root, "userId"),
                RequiredString(root, "nodeId"),
                RequiredString(root, "localDeviceId"),
                RequiredGuid(root, "cloudBridgeDeviceId"),
                RequiredGuid(root, "bridgeTokenId"),
                RequiredGuid(root, "parentPrincipalLeaseId"),
                RequiredInt32(root, "roleVersion"),
                RequiredInt32(root, "cashShiftId"),
                RequiredGuid(root, "cashShiftSyncId"),
                RequiredInt64(root, "cashShiftVersion"),
                RequiredBoolean(root, "cashShiftIsOpen"),
                RequiredInt64(root, "deviceSessionRevision"),
                RequiredInt64(root, "runtimePolicyRevision"),
                RequiredTimestamp(root, "issuedAtUtc"),
                RequiredTimestamp(root, "notBeforeUtc"),
                RequiredTimestamp(root, "expiresAtUtc"),
                RequiredString(root, "fullOfflineProfileId"),
                ParseCommandContracts(root.GetProperty("commandContracts")),
                RequiredString(root, "fullOfflineProfileTupleSha256"),
                ParseReadBundleContracts(root.GetProperty("allowedReadBundleContracts")),
                RequiredString(root, "signingKeyId"),
                allowCompatibleHistoricalProfile: true);
            // Round-trip check: re-serializing must reproduce the input byte for byte, compared in
            // fixed time. Whitespace, escapes, number spellings or key order that differ from the
            // canonical form are rejected even when every value is valid.
            canonical = authority.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(original, canonical))
                throw new InvalidDataException("The full-offline shift authority payload is not canonical.");
            return authority;
        }
        catch (InvalidDataException)
        {
            // Already the contract's exception type, so it is rethrown unchanged rather than
            // wrapped twice.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or
            InvalidOperationException or FormatException or OverflowException or KeyNotFoundException)
        {
            // Constructor ArgumentExceptions, JSON syntax errors, GetProperty's
            // KeyNotFoundException for a missing member and its InvalidOperationException for a
            // non-object all surface as one InvalidDataException, with the cause attached.
            throw new InvalidDataException("The full-offline shift authority payload is invalid.", exception);
        }
        finally
        {
            // Both buffers are wiped whether parsing succeeded or failed.
            CryptographicOperations.ZeroMemory(original);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Scope, profile and key id are masked, so logging an authority exposes only its contract
    /// version.
    /// </summary>
    public override string ToString() =>
        $"{nameof(FullOfflineShiftAuthorityV1)} {{ " +
        $"ContractVersion = {ContractVersion}, Scope = [REDACTED], " +
        "Profile = [PROTECTED], SigningKeyId = [PROTECTED] }";

    /// <summary>
    /// Writes every payload member once. branchId is written only for version 2, and as null when
    /// absent, so version 2 output always carries it and version 1 output never does, matching the
    /// two member lists Parse checks.
    /// </summary>
    internal static void WriteCanonicalPayload(
        Utf8JsonWriter writer,
        FullOfflineShiftAuthorityV1 value)
    {
        writer.WriteStartObject();

        writer.WritePropertyName("allowedReadBundleContracts");
        writer.WriteStartArray();
        // List order is written as stored, and Parse rebuilds the lists in document order, so the
        // round trip keeps the order.
        foreach (var contract in value.AllowedReadBundleContracts)
        {
            writer.WriteStartObject();
            writer.WriteString("bundleType", contract.BundleType);
            writer.WriteNumber("contractVersion", contract.ContractVersion);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        // UUIDs use the hyphenated D form, which is the only form RequiredGuid accepts back.
        writer.WriteString("bridgeTokenId", value.BridgeTokenId.ToString("D"));
        writer.WriteNumber("businessId", value.BusinessId);
        if (value.ContractVersion == CurrentContractVersion)
        {
            if (value.BranchId.HasValue)
                writer.WriteNumber("branchId", value.BranchId.Value);
            else
                writer.WriteNull("branchId");
        }
        writer.WriteNumber("cashShiftId", value.CashShiftId);
        writer.WriteBoolean("cashShiftIsOpen", value.CashShiftIsOpen);
        writer.WriteString("cashShiftSyncId", value.CashShiftSyncId.ToString("D"));
        writer.WriteNumber("cashShiftVersion", value.CashShiftVersion);
        writer.WriteString(
            "cloudBridgeDeviceId",
            value.CloudBridgeDeviceId.ToString("D"));

        writer.WritePropertyName("commandContracts");
        writer.WriteStartArray();
        foreach (var contract in value.CommandContracts)
        {
            writer.WriteStartObject();
            writer.WriteNumber(
                "commandContractVersion",
                contract.CommandContractVersion);
            writer.WriteString("commandType", contract.CommandType);
            writer.WriteString("engineVersion", contract.EngineVersion);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteNumber("contractVersion", value.ContractVersion);
        writer.WriteNumber(
            "deviceSessionRevision",
            value.DeviceSessionRevision);
        // Timestamps use CanonicalUtcTimestampV1.Format, and RequiredTimestamp reads them back
        // with the same type's TryParse.
        writer.WriteString(
            "expiresAtUtc",
            CanonicalUtcTimestampV1.Format(value.ExpiresAtUtc));
        writer.WriteString(
            "fullOfflineProfileId",
            value.FullOfflineProfileId);
        writer.WriteString(
            "fullOfflineProfileTupleSha256",
            value.FullOfflineProfileTupleSha256);
        writer.WriteString(
            "issuedAtUtc",
            CanonicalUtcTimestampV1.Format(value.IssuedAtUtc));
        writer.WriteString("localDeviceId", value.LocalDeviceId);
        writer.WriteString("nodeId", value.NodeId);
        writer.WriteString(
            "notBeforeUtc",
            CanonicalUtcTimestampV1.Format(value.NotBeforeUtc));
        writer.WriteString(
            "parentPrincipalLeaseId",
            value.ParentPrincipalLeaseId.ToString("D"));
        writer.WriteNumber("roleVersion", value.RoleVersion);
        writer.WriteNumber(
            "runtimePolicyRevision",
            value.RuntimePolicyRevision);
        writer.WriteString("signingKeyId", value.SigningKeyId);
        writer.WriteString("userId", value.UserId.ToString("D"));

        writer.WriteEndObject();
    }

    /// <summary>
    /// Every numeric id and version must be positive except deviceSessionRevision, which may be 0.
    /// branchId may be null but not 0 or negative, and every UUID must be non-empty.
    /// </summary>
    private static void ValidateScope(
        int businessId,
        int? branchId,
        Guid userId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid parentPrincipalLeaseId,
        int roleVersion,
        int cashShiftId,
        Guid cashShiftSyncId,
        long cashShiftVersion,
        bool cashShiftIsOpen,
        long deviceSessionRevision,
        long runtimePolicyRevision)
    {
        // cashShiftIsOpen must be true, so an authority can only be built for an open shift.
        if (businessId <= 0 ||
            (branchId.HasValue && branchId.Value <= 0) ||
            roleVersion <= 0 ||
            userId == Guid.Empty ||
            cloudBridgeDeviceId == Guid.Empty ||
            bridgeTokenId == Guid.Empty ||
            parentPrincipalLeaseId == Guid.Empty ||
            cashShiftId <= 0 ||
            cashShiftSyncId == Guid.Empty ||
            cashShiftVersion <= 0L ||
            !cashShiftIsOpen ||
            deviceSessionRevision < 0L ||
            runtimePolicyRevision <= 0L)
            throw new ArgumentException(
                "The full-offline shift authority scope is invalid.");

        // nodeId gets the bounded identity check with limit 128, while localDeviceId uses the
        // guard's separate device id rule.
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            nodeId,
            128,
            nameof(nodeId));
        HybridEdgeCommandTransportGuardV1.ValidateDeviceId(
            localDeviceId,
            nameof(localDeviceId));
    }

    /// <summary>
    /// All three times must be set and in UTC (zero offset), ordered issued &lt;= notBefore &lt;
    /// expires, and span at most MaximumLifetime from issue. Example: issued T, notBefore T,
    /// expires T+24h passes. Expires equal to notBefore fails, and notBefore earlier than issued
    /// fails.
    /// </summary>
    private static void ValidateLifetime(
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc)
    {
        if (issuedAtUtc == default ||
            notBeforeUtc == default ||
            expiresAtUtc == default ||
            issuedAtUtc.Offset != TimeSpan.Zero ||
            notBeforeUtc.Offset != TimeSpan.Zero ||
            expiresAtUtc.Offset != TimeSpan.Zero ||
            issuedAtUtc > notBeforeUtc ||
            notBeforeUtc >= expiresAtUtc ||
            expiresAtUtc - issuedAtUtc > MaximumLifetime)
            throw new ArgumentException(
                "The full-offline shift authority UTC lifetime is invalid.",
                nameof(expiresAtUtc));
    }

    /// <summary>
    /// Fixed-time digest comparison that answers false for null or malformed input instead of
    /// throwing, so MatchesScope only ever returns true or false.
    /// </summary>
    private bool IsExactProfileDigest(string? value)
    {
        try
        {
            return value is not null &&
                HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                    value,
                    FullOfflineProfileTupleSha256);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each element must be an object with exactly the three command members; the contract type's
    /// own constructor then applies its rules, and Parse maps any ArgumentException it throws.
    /// </summary>
    private static ImmutableArray<HybridEdgePosReleaseCommandContractV1>
        ParseCommandContracts(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException(
                "The full-offline command tuple set is invalid.");

        // Select is lazy, but ToImmutableArray enumerates at once, so element errors surface
        // inside Parse's try block.
        return value.EnumerateArray().Select(item =>
        {
            RequireExactObject(
                item,
                ["commandContractVersion", "commandType", "engineVersion"]);
            return new HybridEdgePosReleaseCommandContractV1(
                RequiredString(item, "commandType"),
                RequiredInt32(item, "commandContractVersion"),
                RequiredString(item, "engineVersion"));
        }).ToImmutableArray();
    }

    /// <summary>
    /// Same pattern as the command list, with a two-member shape for each read bundle.
    /// </summary>
    private static ImmutableArray<FullOfflineReadBundleContractV1>
        ParseReadBundleContracts(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException(
                "The full-offline read bundle set is invalid.");

        return value.EnumerateArray().Select(item =>
        {
            RequireExactObject(item, ["bundleType", "contractVersion"]);
            return new FullOfflineReadBundleContractV1(
                RequiredString(item, "bundleType"),
                RequiredInt32(item, "contractVersion"));
        }).ToImmutableArray();
    }

    /// <summary>
    /// actual keeps document order while required is sorted ordinally, so equality also enforces
    /// key order, and a duplicated key makes actual longer and fails. Example: an object with keys
    /// b then a, checked against a and b, fails on order alone.
    /// </summary>
    internal static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(
                "A full-offline authority object is invalid.");
        var actual = value.EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        var required = expected.OrderBy(name => name, StringComparer.Ordinal).ToArray();
        if (!actual.SequenceEqual(required, StringComparer.Ordinal))
            throw new InvalidDataException(
                "A full-offline authority object shape is invalid.");
    }

    /// <summary>
    /// Only a JSON string is accepted. A missing member throws KeyNotFoundException from
    /// GetProperty, which Parse wraps.
    /// </summary>
    internal static string RequiredString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.String && value.GetString() is { } text
            ? text
            : throw new InvalidDataException(
                $"The full-offline authority '{name}' member is invalid.");
    }

    /// <summary>
    /// Requires a number that fits Int32; 2147483648 or a fractional value fails TryGetInt32 and is
    /// rejected.
    /// </summary>
    private static int RequiredInt32(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out var result)
                ? result
                : throw new InvalidDataException(
                    $"The full-offline authority '{name}' member is invalid.");
    }

    /// <summary>
    /// Requires a number that fits Int64; larger or fractional values are rejected.
    /// </summary>
    private static long RequiredInt64(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var result)
                ? result
                : throw new InvalidDataException(
                    $"The full-offline authority '{name}' member is invalid.");
    }

    /// <summary>
    /// Accepts null or a positive Int32. Zero, negatives and any non-number fall to the throwing
    /// arm.
    /// </summary>
    private static int? RequiredNullableInt32(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var result) && result > 0 =>
                result,
            JsonValueKind.Null => null,
            _ => throw new InvalidDataException(
                $"The full-offline authority '{name}' member is invalid.")
        };
    }

    /// <summary>
    /// Only the true and false literals are accepted; the string "true" or the numbers 0 and 1 are
    /// rejected.
    /// </summary>
    private static bool RequiredBoolean(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidDataException(
                $"The full-offline authority '{name}' member is invalid.")
        };
    }

    /// <summary>
    /// Accepts only the hyphenated D form that reproduces itself exactly. Uppercase hex parses, but
    /// ToString("D") writes lowercase, so such input is rejected; braces fail TryParseExact, and
    /// Guid.Empty is refused.
    /// </summary>
    private static Guid RequiredGuid(JsonElement owner, string name)
    {
        var value = RequiredString(owner, name);
        return Guid.TryParseExact(value, "D", out var result) &&
            result != Guid.Empty &&
            string.Equals(
                result.ToString("D"),
                value,
                StringComparison.Ordinal)
                ? result
                : throw new InvalidDataException(
                    $"The full-offline authority '{name}' UUID is invalid.");
    }

    /// <summary>
    /// Requires a string member that CanonicalUtcTimestampV1.TryParse accepts. Any failure,
    /// including a non-string value, ends as InvalidDataException.
    /// </summary>
    private static DateTimeOffset RequiredTimestamp(
        JsonElement owner,
        string name)
    {
        if (!CanonicalUtcTimestampV1.TryParse(
                RequiredString(owner, name),
                out var result))
            throw new InvalidDataException(
                $"The full-offline authority '{name}' timestamp is invalid.");
        return result;
    }
}
