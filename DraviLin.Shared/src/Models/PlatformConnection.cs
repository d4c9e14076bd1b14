/*
 * Stores one business's connection to a store on an external ordering channel. It keeps identity
 * fields, key material held only as a hash and ciphertext, and operating settings. It also keeps
 * timestamps and text recording what was last sent to, read from or seen on the platform. A
 * Version field acts as an optimistic concurrency check, and a companion static class names the
 * three health states and ranks them by severity.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

[Table("PlatformConnections")]
public class PlatformConnection : ITenantScopedEntity
{
    [Key]
    public int Id { get; set; }

    public int BusinessId { get; set; }

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;

    [Required]
    [MaxLength(32)]
    public string Channel { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string DisplayName { get; set; } = string.Empty;

    [Required]
    [MaxLength(128)]
    public string ExternalStoreId { get; set; } = string.Empty;

    /// <summary>
    /// Sixty-four characters is exactly the length of a hex-encoded SHA-256 digest.
    /// WorkingHoursSentSha256 uses the same bound.
    /// </summary>
    [Required]
    [MaxLength(64)]
    public string ConnectionKeySha256 { get; set; } = string.Empty;

    [Required]
    public string ConnectionKeyCiphertext { get; set; } = string.Empty;

    public string? CredentialsCiphertext { get; set; }

    [Required]
    [MaxLength(16)]
    public string Status { get; set; } = "Active";

    [Required]
    [MaxLength(16)]
    public string Environment { get; set; } = "Production";

    public bool AutoAccept { get; set; }

    public decimal? CommissionPercent { get; set; }

    /// <summary>
    /// A new connection assumes 25 minutes of preparation unless a caller sets another value.
    /// </summary>
    public int DefaultPrepMinutes { get; set; } = 25;

    public DateTime? PausedUntilUtc { get; set; }

    public bool IsStoreOpen { get; set; } = true;

    public bool CloseWhenUnreachable { get; set; } = true;

    public DateTime? LastWebhookAtUtc { get; set; }

    public DateTime? LastPolledAtUtc { get; set; }

    [MaxLength(500)]
    public string? LastError { get; set; }

    [MaxLength(2000)]
    public string? PollCursor { get; set; }

    public int? BusyExtraMinutes { get; set; }

    public string? AvailabilitySentJson { get; set; }

    [MaxLength(64)]
    public string? WorkingHoursSentSha256 { get; set; }

    public DateTime? WorkingHoursSentAtUtc { get; set; }

    public bool? PlatformStoreOpen { get; set; }

    [MaxLength(200)]
    public string? PlatformStoreReason { get; set; }

    public DateTime? PlatformStoreUntilUtc { get; set; }

    public DateTime? PlatformStoreSeenAtUtc { get; set; }

    public DateTime? MenuReadAtUtc { get; set; }

    [MaxLength(500)]
    public string? MenuReadText { get; set; }

    [MaxLength(1000)]
    public string? MenuResultText { get; set; }

    public DateTime? MenuResultAtUtc { get; set; }

    public DateTime? LastPollOkAtUtc { get; set; }

    [MaxLength(16)]
    public string? HealthState { get; set; }

    [MaxLength(32)]
    public string? HealthCode { get; set; }

    [MaxLength(500)]
    public string? HealthText { get; set; }

    public string? HealthChecksJson { get; set; }

    public DateTime? HealthCheckedAtUtc { get; set; }

    public DateTime? HealthChangedAtUtc { get; set; }

    public DateTime? UnreachableClosedAtUtc { get; set; }

    public DateTime? UnreachableReopenedAtUtc { get; set; }

    public DateTime? StoreChangedAtUtc { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// EF puts the loaded Version into the update's WHERE clause and throws a concurrency exception
    /// when no row matches. EF does not change the value itself, so code must increment it on each
    /// save for a concurrent writer to be detected.
    /// </summary>
    [ConcurrencyCheck]
    public int Version { get; set; } = 1;
}

public static class PlatformConnectionHealthStates
{
    public const string Healthy = "Healthy";
    public const string Warning = "Warning";
    public const string Failing = "Failing";

    /// <summary>
    /// Failing ranks 2, Warning ranks 1, and Healthy, null or any unknown text ranks 0. The worse
    /// of two states is therefore the one with the higher rank; for example, Rank("Warning") is 1
    /// against 0 for Healthy.
    /// </summary>
    public static int Rank(string? state) => state switch
    {
        Failing => 2,
        Warning => 1,
        _ => 0
    };
}
