using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local bridge configuration.
/// </summary>
public class Configuration
{
    /// <summary>
    /// JsonInclude lets the internal setter be filled on load, so the revision survives a save and
    /// reload.
    /// </summary>
    [JsonInclude]
    public long ConfigurationRevision { get; internal set; }

    /// <summary>
    /// Same as above: restored from JSON despite the internal setter.
    /// </summary>
    [JsonInclude]
    public long DeviceSessionRevision { get; internal set; }

    /// <summary>
    /// Device token
    /// </summary>
    public string? DeviceToken { get; set; }

    /// <summary>
    /// API URL
    /// </summary>
    public string? ApiUrl { get; set; }

    /// <summary>
    /// Last token save time
    /// </summary>
    public DateTime? TokenSavedAt { get; set; }

    /// <summary>
    /// Device ID assigned by backend
    /// </summary>
    public Guid? DeviceId { get; set; }

    /// <summary>
    /// Business ID assigned by backend
    /// </summary>
    public int? BusinessId { get; set; }

    /// <summary>
    /// Business name
    /// </summary>
    public string? BusinessName { get; set; }

    /// <summary>
    /// Last used environment/stand
    /// </summary>
    public string? LastEnvironment { get; set; }

    /// <summary>
    /// Start with Windows
    /// </summary>
    public bool StartWithWindows { get; set; } = true;

    /// <summary>
    /// Minimize to tray on close
    /// </summary>
    public bool MinimizeToTray { get; set; } = true;

    /// <summary>
    /// Local runtime configuration.
    /// Recreated by EnsureDefaults when missing from config.json.
    /// </summary>
    public LocalNodeConfiguration LocalNode { get; set; } = new();

    /// <summary>
    /// Optional cloud/remote mode configuration.
    /// </summary>
    public HybridEdgeConfiguration HybridEdge { get; set; } = new();

    /// <summary>
    /// Update feed/server URL
    /// </summary>
    public string? UpdateUrl { get; set; }

    /// <summary>
    /// Details about an unreadable configuration that required recovery.
    /// </summary>
    public BridgeConfigurationRecovery? UnreadableConfiguration { get; set; }

    // Window state persistence
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>
    /// Heals optional, non-enforcement configuration over previously released
    /// local schemas.
    /// </summary>
    public bool EnsureDefaults()
    {
        // A null here means the section was missing from the stored JSON; recreating it counts as
        // a change so the caller knows to save.
        var createdLocalNode = LocalNode is null;
        var createdHybridEdge = HybridEdge is null;
        LocalNode ??= new LocalNodeConfiguration();
        HybridEdge ??= new HybridEdgeConfiguration();

        // Both child EnsureDefaults calls must run, so they are evaluated before the OR rather
        // than short-circuited inside it.
        var featureMigrated = LocalNode.EnsureDefaults();
        var healedOptionalDefaults = HybridEdge.EnsureDefaults();
        // True when anything was created or healed, signalling that the healed settings differ
        // from what was loaded.
        return featureMigrated || healedOptionalDefaults || createdLocalNode || createdHybridEdge;
    }
}

public sealed record BridgeConfigurationRecovery(
    string Reason,
    string PreservedFileName,
    DateTimeOffset DetectedAtUtc);

public sealed class HybridEdgeConfiguration
{
    public bool EdgeCacheReadsEnabled { get; set; }

    public bool OfflineWritesEnabled { get; set; }

    public bool SyncPushEnabled { get; set; }

    public bool PrinterDispatchEnabled { get; set; }

    public bool ManagedLanEnabled { get; set; }

    // Optional offline-write profile.
    public string[] OfflineWriteCommandTypes { get; set; } = [];
    public string OfflineWriteProfileId { get; set; } = string.Empty;
    public string OfflineWriteCommandContractSetSha256 { get; set; } = string.Empty;

    public long? RuntimePolicyRevision { get; set; }

    public DateTimeOffset? RuntimePolicyIssuedAtUtc { get; set; }

    public string? RuntimePolicySha256 { get; set; }

    /// <summary>
    /// Operation-admission V3 evidence.
    /// </summary>
    public long? OperationAdmissionV3DeviceSessionRevision { get; set; }

    public long? OperationAdmissionV3KeyGeneration { get; set; }

    public string? OperationAdmissionV3ActivationReceiptSha256 { get; set; }

    /// <summary>
    /// Persisted session resume recovery state.
    /// </summary>
    public BridgeSessionResumePendingStateV1? SessionResumePending { get; set; }

    public bool SimpleTrust { get; set; }

    public long? SimpleTrustDeviceSessionRevision { get; set; }

    public bool SimpleTrustSignedWindows { get; set; }

    public bool EnsureDefaults()
    {
        var healed = false;
        // Deserialized JSON can hold explicit nulls despite the initializers; each one is reset
        // and reported as healed.
        if (OfflineWriteCommandTypes is null)
        {
            OfflineWriteCommandTypes = [];
            healed = true;
        }

        if (OfflineWriteProfileId is null)
        {
            OfflineWriteProfileId = string.Empty;
            healed = true;
        }

        if (OfflineWriteCommandContractSetSha256 is null)
        {
            OfflineWriteCommandContractSetSha256 = string.Empty;
            healed = true;
        }

        // LAN access is forced back on at every heal, so a stored false never survives
        // EnsureDefaults.
        if (!LanAccessEnabled)
        {
            LanAccessEnabled = true;
            healed = true;
        }

        return healed;
    }

    internal bool IsOfflineWriteCommandTypeAllowed(string commandType)
    {
        // Names with padding, whitespace, control characters, an empty string or more than 128
        // characters are always refused, before any profile lookup.
        if (!IsCanonicalCommandType(commandType)) return false;

        // An explicitly supplied profile is exact and exclusive; otherwise
        // fall back to the release admission.
        if (HasExactConfiguredOfflineWriteProfile(out var configuredProfile))
        {
            // Ordinal match: a name differing only in case is not allowed.
            return configuredProfile.Contains(commandType, StringComparer.Ordinal);
        }

        return HybridEdgePosFullOfflineReleaseAdmissionV1
            .IsOfflineWriteCommandTypeEnabled(commandType);
    }

    internal bool HasExactConfiguredOfflineWriteProfile([NotNullWhen(true)] out string[] commandTypes)
    {
        commandTypes = OfflineWriteCommandTypes;
        // A configured profile only counts when offline writes are on and the list has 1 to 128
        // canonical, ordinally distinct names; for example ["a","a"] is rejected as a duplicate.
        if (!OfflineWritesEnabled || commandTypes is null ||
            commandTypes.Length is <= 0 or > 128 ||
            !commandTypes.All(IsCanonicalCommandType) ||
            commandTypes.Distinct(StringComparer.Ordinal).Count() != commandTypes.Length)
        {
            return false;
        }

        // The list must also bind exactly to the profile id and contract-set hash in the release
        // catalog, or the release admission applies instead.
        return HybridEdgePosRuntimeReleaseProfileCatalogV1.HasExactBinding(
            OfflineWriteProfileId,
            OfflineWriteCommandContractSetSha256,
            commandTypes);
    }

    /// <summary>
    /// For example " sale" fails because trimming changes it, and "a b" fails on the inner space.
    /// </summary>
    private static bool IsCanonicalCommandType(string? value) =>
        value is { Length: > 0 and <= 128 } &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character));

    // LAN access is on by default and re-enabled by EnsureDefaults.
    public bool LanAccessEnabled { get; set; } = true;

    /// <summary>
    /// These two default on, while the two below default off.
    /// </summary>
    public bool SettledOperationReadExclusion { get; set; } = true;
    public bool SettledStockLineRetirement { get; set; } = true;

    public bool CloudInventoryStockDeltaRebase { get; set; } = false;
    public bool SettledInventoryWalkExclusion { get; set; } = false;
}
