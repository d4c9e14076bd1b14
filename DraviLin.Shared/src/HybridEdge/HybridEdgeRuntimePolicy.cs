/*
 * Builds and checks a content-hashed runtime policy record that ties feature switches to one
 * business, bridge device and node. The two Create overloads canonicalize the offline-write
 * command list and either derive or accept a profile binding. Both then hand off to CreateCore,
 * which validates the fields, normalizes the time and node id, and stores a SHA-256 over a
 * newline-joined canonical body. HasValidBindingAndIntegrity applies the same shape rules to an
 * existing instance and recomputes that hash. The field order in the shared ComputeSha256 is
 * therefore the contract both sides must agree on.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Shared.HybridEdge;

/// <summary>
/// Cloud-owned Hybrid Edge runtime policy (content-authenticated, target-bound).
///
/// This is intentionally shared between Cloud and Desktop so both sides can produce/verify
/// the exact same canonical SHA256 body hash.
/// </summary>
public sealed record HybridEdgeRuntimePolicyV1
{
    /// <summary>
    /// Every policy built by CreateCore gets this version, and HasValidBindingAndIntegrity requires
    /// it exactly. It is also the first hashed line, so policies carrying any other version fail
    /// verification.
    /// </summary>
    public const int CurrentContractVersion = 3;

    /// <summary>
    /// Assigns fields without any checking, so an instance made here can hold any values. Only
    /// HasValidBindingAndIntegrity decides whether such an instance is acceptable.
    /// </summary>
    public HybridEdgeRuntimePolicyV1(
        int ContractVersion,
        long PolicyRevision,
        DateTimeOffset IssuedAtUtc,
        int BusinessId,
        Guid BridgeDeviceId,
        string? NodeId,
        long DeviceSessionRevision,
        bool EdgeCacheReadsEnabled,
        bool OfflineWritesEnabled,
        ImmutableArray<string> OfflineWriteCommandTypes,
        string OfflineWriteProfileId,
        string OfflineWriteCommandContractSetSha256,
        bool SyncPushEnabled,
        bool PrinterDispatchEnabled,
        bool ManagedLanEnabled,
        string PolicySha256)
    {
        this.ContractVersion = ContractVersion;
        this.PolicyRevision = PolicyRevision;
        this.IssuedAtUtc = IssuedAtUtc;
        this.BusinessId = BusinessId;
        this.BridgeDeviceId = BridgeDeviceId;
        this.NodeId = NodeId;
        this.DeviceSessionRevision = DeviceSessionRevision;
        this.EdgeCacheReadsEnabled = EdgeCacheReadsEnabled;
        this.OfflineWritesEnabled = OfflineWritesEnabled;
        this.OfflineWriteCommandTypes = OfflineWriteCommandTypes;
        this.OfflineWriteProfileId = OfflineWriteProfileId;
        this.OfflineWriteCommandContractSetSha256 = OfflineWriteCommandContractSetSha256;
        this.SyncPushEnabled = SyncPushEnabled;
        this.PrinterDispatchEnabled = PrinterDispatchEnabled;
        this.ManagedLanEnabled = ManagedLanEnabled;
        this.PolicySha256 = PolicySha256;
    }

    public int ContractVersion { get; init; }
    public long PolicyRevision { get; init; }
    public DateTimeOffset IssuedAtUtc { get; init; }

    public int BusinessId { get; init; }
    public Guid BridgeDeviceId { get; init; }

    /// <summary>
    /// Zero-trust target binding. Must match the bridge edge node identity configured on this PC/NODE.
    /// </summary>
    public string? NodeId { get; init; }

    public long DeviceSessionRevision { get; init; }

    public bool EdgeCacheReadsEnabled { get; init; }
    public bool OfflineWritesEnabled { get; init; }
    public ImmutableArray<string> OfflineWriteCommandTypes { get; init; }
    public string OfflineWriteProfileId { get; init; }
    public string OfflineWriteCommandContractSetSha256 { get; init; }
    public bool SyncPushEnabled { get; init; }
    public bool PrinterDispatchEnabled { get; init; }
    public bool ManagedLanEnabled { get; init; }

    /// <summary>
    /// Lowercase hex SHA256 of the canonical body (excluding this field).
    /// </summary>
    public string PolicySha256 { get; init; }

    /// <summary>
    /// Returns the sixteen properties in constructor order, which allows positional deconstruction.
    /// </summary>
    public void Deconstruct(
        out int ContractVersion,
        out long PolicyRevision,
        out DateTimeOffset IssuedAtUtc,
        out int BusinessId,
        out Guid BridgeDeviceId,
        out string? NodeId,
        out long DeviceSessionRevision,
        out bool EdgeCacheReadsEnabled,
        out bool OfflineWritesEnabled,
        out ImmutableArray<string> OfflineWriteCommandTypes,
        out string OfflineWriteProfileId,
        out string OfflineWriteCommandContractSetSha256,
        out bool SyncPushEnabled,
        out bool PrinterDispatchEnabled,
        out bool ManagedLanEnabled,
        out string PolicySha256)
    {
        ContractVersion = this.ContractVersion;
        PolicyRevision = this.PolicyRevision;
        IssuedAtUtc = this.IssuedAtUtc;
        BusinessId = this.BusinessId;
        BridgeDeviceId = this.BridgeDeviceId;
        NodeId = this.NodeId;
        DeviceSessionRevision = this.DeviceSessionRevision;
        EdgeCacheReadsEnabled = this.EdgeCacheReadsEnabled;
        OfflineWritesEnabled = this.OfflineWritesEnabled;
        OfflineWriteCommandTypes = this.OfflineWriteCommandTypes;
        OfflineWriteProfileId = this.OfflineWriteProfileId;
        OfflineWriteCommandContractSetSha256 = this.OfflineWriteCommandContractSetSha256;
        SyncPushEnabled = this.SyncPushEnabled;
        PrinterDispatchEnabled = this.PrinterDispatchEnabled;
        ManagedLanEnabled = this.ManagedLanEnabled;
        PolicySha256 = this.PolicySha256;
    }

    /// <summary>
    /// Derives the profile binding from the command list. With offline writes off, both profile
    /// fields are empty strings; otherwise the binding comes from the catalog or a computed
    /// fallback. Command types keep the caller's order, so the same set in another order yields a
    /// different PolicySha256.
    /// </summary>
    public static HybridEdgeRuntimePolicyV1 Create(
        long policyRevision,
        DateTimeOffset issuedAtUtc,
        int businessId,
        Guid bridgeDeviceId,
        string? nodeId,
        long deviceSessionRevision,
        bool edgeCacheReadsEnabled,
        bool offlineWritesEnabled,
        IEnumerable<string>? offlineWriteCommandTypes,
        bool syncPushEnabled,
        bool printerDispatchEnabled,
        bool managedLanEnabled)
    {
        var canonicalCommandTypes = CanonicalizeCommandTypes(offlineWriteCommandTypes);
        var profileBinding = ResolveDefaultProfileBinding(offlineWritesEnabled, canonicalCommandTypes);
        return CreateCore(
            policyRevision,
            issuedAtUtc,
            businessId,
            bridgeDeviceId,
            nodeId,
            deviceSessionRevision,
            edgeCacheReadsEnabled,
            offlineWritesEnabled,
            canonicalCommandTypes,
            syncPushEnabled,
            printerDispatchEnabled,
            managedLanEnabled,
            profileBinding.ProfileId,
            profileBinding.CommandContractSetSha256);
    }

    /// <summary>
    /// Takes the profile id and contract-set hash from the caller instead of deriving them.
    /// CreateCore turns null into an empty string, which is only valid when offline writes are off.
    /// </summary>
    public static HybridEdgeRuntimePolicyV1 Create(
        long policyRevision,
        DateTimeOffset issuedAtUtc,
        int businessId,
        Guid bridgeDeviceId,
        string? nodeId,
        long deviceSessionRevision,
        bool edgeCacheReadsEnabled,
        bool offlineWritesEnabled,
        IEnumerable<string>? offlineWriteCommandTypes,
        bool syncPushEnabled,
        bool printerDispatchEnabled,
        bool managedLanEnabled,
        string? offlineWriteProfileId,
        string? offlineWriteCommandContractSetSha256)
    {
        return CreateCore(
            policyRevision,
            issuedAtUtc,
            businessId,
            bridgeDeviceId,
            nodeId,
            deviceSessionRevision,
            edgeCacheReadsEnabled,
            offlineWritesEnabled,
            CanonicalizeCommandTypes(offlineWriteCommandTypes),
            syncPushEnabled,
            printerDispatchEnabled,
            managedLanEnabled,
            offlineWriteProfileId,
            offlineWriteCommandContractSetSha256);
    }

    private static HybridEdgeRuntimePolicyV1 CreateCore(
        long policyRevision,
        DateTimeOffset issuedAtUtc,
        int businessId,
        Guid bridgeDeviceId,
        string? nodeId,
        long deviceSessionRevision,
        bool edgeCacheReadsEnabled,
        bool offlineWritesEnabled,
        ImmutableArray<string> canonicalCommandTypes,
        bool syncPushEnabled,
        bool printerDispatchEnabled,
        bool managedLanEnabled,
        string? offlineWriteProfileId,
        string? offlineWriteCommandContractSetSha256)
    {
        // Yields the trimmed node id, or null for null, empty or all-whitespace input, which the
        // guard below rejects. For example, "  node-7 " is stored as "node-7".
        var normalizedNodeId = NormalizeNodeId(nodeId);
        var normalizedProfileId = offlineWriteProfileId ?? string.Empty;
        var normalizedProfileHash = offlineWriteCommandContractSetSha256 ?? string.Empty;

        // Each clause is one binding rule. Revisions and ids must be positive, though the device
        // session revision may be zero, and the command list must have canonicalized. Offline
        // writes must be on exactly when at least one command type is listed, and the profile
        // fields must agree with that switch. IsDefault is tested before Length, so the length of
        // a rejected list is never read. Every failure throws the same message, so callers cannot
        // tell which rule broke.
        if (policyRevision <= 0 ||
            businessId <= 0 ||
            bridgeDeviceId == Guid.Empty ||
            deviceSessionRevision < 0 ||
            normalizedNodeId is null ||
            canonicalCommandTypes.IsDefault ||
            offlineWritesEnabled != canonicalCommandTypes.Length > 0 ||
            !HasValidProfileShape(offlineWritesEnabled, normalizedProfileId, normalizedProfileHash))
        {
            throw new ArgumentException("Hybrid Edge runtime policy binding is invalid.");
        }

        // Converts to offset zero for storing and hashing, which HasValidBindingAndIntegrity later
        // requires. For example, 10:00 at +02:00 becomes 08:00 at +00:00.
        var utc = issuedAtUtc.ToUniversalTime();
        // Hashes the normalized values rather than the raw arguments, so a verifier recomputing
        // from the stored fields gets the same string.
        var hash = ComputeSha256(
            CurrentContractVersion,
            policyRevision,
            utc,
            businessId,
            bridgeDeviceId,
            normalizedNodeId,
            deviceSessionRevision,
            edgeCacheReadsEnabled,
            offlineWritesEnabled,
            canonicalCommandTypes,
            normalizedProfileId,
            normalizedProfileHash,
            syncPushEnabled,
            printerDispatchEnabled,
            managedLanEnabled);

        return new HybridEdgeRuntimePolicyV1(
            ContractVersion: CurrentContractVersion,
            PolicyRevision: policyRevision,
            IssuedAtUtc: utc,
            BusinessId: businessId,
            BridgeDeviceId: bridgeDeviceId,
            NodeId: normalizedNodeId,
            DeviceSessionRevision: deviceSessionRevision,
            EdgeCacheReadsEnabled: edgeCacheReadsEnabled,
            OfflineWritesEnabled: offlineWritesEnabled,
            OfflineWriteCommandTypes: canonicalCommandTypes,
            OfflineWriteProfileId: normalizedProfileId,
            OfflineWriteCommandContractSetSha256: normalizedProfileHash,
            SyncPushEnabled: syncPushEnabled,
            PrinterDispatchEnabled: printerDispatchEnabled,
            ManagedLanEnabled: managedLanEnabled,
            PolicySha256: hash);
    }

    /// <summary>
    /// Returns false instead of throwing when any rule is broken. Otherwise it recomputes the body
    /// hash from the stored fields and compares it with PolicySha256. A with expression that
    /// changes a hashed field without recomputing the hash fails here.
    /// </summary>
    public bool HasValidBindingAndIntegrity()
    {
        // Normalizing and then requiring equality with the stored value rejects a NodeId with
        // surrounding whitespace. For example, " node-7" is rejected even though it would
        // normalize to a valid id.
        var normalizedNodeId = NormalizeNodeId(NodeId);
        var canonicalCommandTypes = CanonicalizeCommandTypes(OfflineWriteCommandTypes);
        // The default-time and zero-offset checks match what CreateCore produces through
        // ToUniversalTime. The 64-character check means a well-formed PolicySha256 decodes to the
        // same 32 bytes as the computed hash.
        if (ContractVersion != CurrentContractVersion ||
            PolicyRevision <= 0 ||
            IssuedAtUtc == default ||
            IssuedAtUtc.Offset != TimeSpan.Zero ||
            BusinessId <= 0 ||
            BridgeDeviceId == Guid.Empty ||
            DeviceSessionRevision < 0 ||
            normalizedNodeId is null ||
            !string.Equals(NodeId, normalizedNodeId, StringComparison.Ordinal) ||
            canonicalCommandTypes.IsDefault ||
            !OfflineWriteCommandTypes.SequenceEqual(canonicalCommandTypes, StringComparer.Ordinal) ||
            OfflineWritesEnabled != canonicalCommandTypes.Length > 0 ||
            !HasValidProfileShape(OfflineWritesEnabled, OfflineWriteProfileId, OfflineWriteCommandContractSetSha256) ||
            PolicySha256 is not { Length: 64 })
        {
            return false;
        }

        var expected = ComputeSha256(
            ContractVersion,
            PolicyRevision,
            IssuedAtUtc,
            BusinessId,
            BridgeDeviceId,
            normalizedNodeId,
            DeviceSessionRevision,
            EdgeCacheReadsEnabled,
            OfflineWritesEnabled,
            canonicalCommandTypes,
            OfflineWriteProfileId,
            OfflineWriteCommandContractSetSha256,
            SyncPushEnabled,
            PrinterDispatchEnabled,
            ManagedLanEnabled);

        try
        {
            // FixedTimeEquals takes the same time wherever the bytes differ. FromHexString accepts
            // either letter case, so an uppercase PolicySha256 with the right digits also matches.
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(expected),
                Convert.FromHexString(PolicySha256));
        }
        catch (FormatException)
        {
            // Reached when PolicySha256 contains a non-hex character; the computed value is always
            // valid hex.
            return false;
        }
    }

    /// <summary>
    /// Builds one line per value in a fixed order and hashes the newline-joined UTF-8 text. Numbers
    /// use the invariant culture and booleans become "1" or "0", so the bytes do not depend on the
    /// machine's locale.
    /// </summary>
    private static string ComputeSha256(
        int contractVersion,
        long policyRevision,
        DateTimeOffset issuedAtUtc,
        int businessId,
        Guid bridgeDeviceId,
        string nodeId,
        long deviceSessionRevision,
        bool edgeCacheReadsEnabled,
        bool offlineWritesEnabled,
        ImmutableArray<string> offlineWriteCommandTypes,
        string offlineWriteProfileId,
        string offlineWriteCommandContractSetSha256,
        bool syncPushEnabled,
        bool printerDispatchEnabled,
        bool managedLanEnabled)
    {
        // Capacity is fifteen scalar lines plus one per command type. The time line uses
        // UtcDateTime.Ticks, so two values naming the same instant hash alike whatever their
        // offset. The Guid "N" format is 32 hex digits without hyphens.
        var lines = new List<string>(15 + offlineWriteCommandTypes.Length)
        {
            contractVersion.ToString(CultureInfo.InvariantCulture),
            policyRevision.ToString(CultureInfo.InvariantCulture),
            issuedAtUtc.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture),
            businessId.ToString(CultureInfo.InvariantCulture),
            bridgeDeviceId.ToString("N"),
            nodeId,
            deviceSessionRevision.ToString(CultureInfo.InvariantCulture),
            edgeCacheReadsEnabled ? "1" : "0",
            offlineWritesEnabled ? "1" : "0",
            offlineWriteCommandTypes.Length.ToString(CultureInfo.InvariantCulture),
        };
        // The count line just before the types marks where the list ends. For example, two types
        // give "2", "pos.a", "pos.b", then the profile id and profile hash lines.
        lines.AddRange(offlineWriteCommandTypes);
        lines.AddRange(
        [
            offlineWriteProfileId,
            offlineWriteCommandContractSetSha256,
            syncPushEnabled ? "1" : "0",
            printerDispatchEnabled ? "1" : "0",
            managedLanEnabled ? "1" : "0",
        ]);

        // Command types and canonical profile ids cannot contain a newline, because both checks
        // reject whitespace and control characters.
        var payload = string.Join('\n', lines);
        // Lowercased to match the documented PolicySha256 format.
        return Convert
            .ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)))
            .ToLowerInvariant();
    }

    private static string? NormalizeNodeId(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Returns default, not an empty array, for null input, a default array, more than 128 entries,
    /// any non-canonical entry or an ordinal duplicate, and callers treat IsDefault as failure.
    /// Valid entries are neither trimmed nor sorted, so a good list comes back in its original
    /// order. An empty input gives an empty, non-default array.
    /// </summary>
    private static ImmutableArray<string> CanonicalizeCommandTypes(IEnumerable<string>? values)
    {
        // Checked before ToArray, because enumerating a default ImmutableArray through IEnumerable
        // throws.
        if (values is null or ImmutableArray<string> { IsDefault: true })
        {
            return default;
        }

        // Copies once so the three checks below enumerate the caller's sequence only a single
        // time.
        var source = values.ToArray();
        if (source.Length > 128 ||
            source.Any(static value => !IsCanonicalCommandType(value)) ||
            source.Distinct(StringComparer.Ordinal).Count() != source.Length)
        {
            return default;
        }

        // Builds a new immutable array, so later changes to the caller's collection cannot reach
        // the policy.
        return [.. source];
    }

    /// <summary>
    /// With offline writes on, uses the catalog profile when one is resolved. Otherwise it uses a
    /// fixed fallback id, hashed together with the type count and each type in order. The fallback
    /// id has no whitespace and its hash is lowercase hex, so it passes HasValidProfileShape.
    /// </summary>
    private static HybridEdgeRuntimePolicyProfileBinding ResolveDefaultProfileBinding(
        bool offlineWritesEnabled,
        ImmutableArray<string> commandTypes)
    {
        if (!offlineWritesEnabled)
        {
            return new HybridEdgeRuntimePolicyProfileBinding(
                string.Empty,
                string.Empty);
        }

        // The null test means a true result with no profile also takes the fallback.
        if (!commandTypes.IsDefault &&
            HybridEdgePosRuntimeReleaseProfileCatalogV1.TryResolve(
                commandTypes,
                out var profile) &&
            profile is not null)
        {
            return new HybridEdgeRuntimePolicyProfileBinding(
                profile.ProfileId,
                profile.CommandContractSetSha256);
        }

        var fallbackLines = new List<string>(2 + Math.Max(0, commandTypes.Length))
        {
            "unrecognized-runtime-command-profile-v1",
            Math.Max(0, commandTypes.Length).ToString(CultureInfo.InvariantCulture)
        };
        if (!commandTypes.IsDefault)
        {
            fallbackLines.AddRange(commandTypes);
        }

        return new HybridEdgeRuntimePolicyProfileBinding(
            "unrecognized-runtime-command-profile-v1",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join('\n', fallbackLines))))
                .ToLowerInvariant());
    }

    /// <summary>
    /// With offline writes off, both fields must be null or empty. With them on, there must be a
    /// canonical id and a 64-character lowercase hex hash. For example, a leftover profile id while
    /// offline writes are off fails both CreateCore and verification.
    /// </summary>
    private static bool HasValidProfileShape(
        bool offlineWritesEnabled,
        string? profileId,
        string? commandContractSetSha256)
    {
        if (!offlineWritesEnabled)
        {
            return string.IsNullOrEmpty(profileId) &&
                string.IsNullOrEmpty(commandContractSetSha256);
        }

        return IsCanonicalProfileId(profileId) &&
            IsLowercaseSha256(commandContractSetSha256);
    }

    private static bool IsCanonicalProfileId(string? value)
    {
        if (value is null)
        {
            return false;
        }

        var length = value.Length;
        // Accepts 1 to 128 characters with no whitespace or control character anywhere. For
        // example, "pos-core" passes and "pos core" fails.
        return length > 0 &&
            length <= 128 &&
            string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
            !value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character));
    }

    private static bool IsLowercaseSha256(string? value)
    {
        // Uppercase hex is rejected here, unlike in the PolicySha256 comparison.
        return value is { Length: 64 } &&
            value.All(static character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Uses the same rules as IsCanonicalProfileId. CanonicalizeCommandTypes applies it to every
    /// entry, so one bad type invalidates the whole list.
    /// </summary>
    internal static bool IsCanonicalCommandType(string? value)
    {
        if (value is null)
        {
            return false;
        }

        var length = value.Length;
        return length > 0 &&
            length <= 128 &&
            string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
            !value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character));
    }
}

/// <summary>
/// Pairs a profile id with its contract-set hash, as returned by ResolveDefaultProfileBinding.
/// </summary>
internal sealed record HybridEdgeRuntimePolicyProfileBinding(
    string ProfileId,
    string CommandContractSetSha256);
