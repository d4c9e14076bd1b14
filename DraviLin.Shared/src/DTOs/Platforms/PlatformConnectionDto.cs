using System.Text.Json.Serialization;

namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// Positional record, so constructor parameter order is the contract for every caller; insert new
/// parameters only at the end with defaults. Only TakeawayWarning is omitted from JSON when null;
/// other nullable members serialise as null. CloseWhenUnreachable defaults to true even when
/// CloseWhenUnreachableSupported is false, so read it together with that flag.
/// </summary>
public sealed record PlatformConnectionDto(
    int Id,
    string Channel,
    string? ChannelName,
    string? DisplayName,
    string? ExternalStoreId,
    string Status,
    bool AutoAccept,
    int DefaultPrepMinutes,
    decimal? CommissionPercent,
    bool IsStoreOpen,
    DateTime? PausedUntilUtc,
    DateTime? LastWebhookAtUtc,
    string? LastError,
    bool HasCredentials,
    bool AdapterAvailable,
    string WebhookUrl,
    int Version,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    string Environment = "Production",
    PlatformConnectionHealthDto? Health = null,
    bool CloseWhenUnreachable = true,
    bool CloseWhenUnreachableSupported = false,
    DateTime? UnreachableClosedAtUtc = null,
    DateTime? UnreachableReopenedAtUtc = null,
    /// <summary>Pre-computed takeaway warning text. Only serialised when non-null.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TakeawayWarning = null,
    /// <summary>Pre-computed webhook mode: true when the adapter
    /// receives orders through a webhook address, false for polling adapters.</summary>
    bool UsesWebhookAddress = false,
    /// <summary>True when auto-accept may be enabled for this
    /// connection.</summary>
    bool AutoAcceptAllowed = true,
    /// <summary>Human-readable reason why auto-accept is not
    /// available.</summary>
    string? AutoAcceptNote = null,
    /// <summary>Human-readable reason why the connection is
    /// disconnected.</summary>
    string? DisconnectNote = null);
