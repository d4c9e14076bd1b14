/*
 * Records one guest payment attempt against a provider account. Each row holds integer amounts for
 * the charge, capture, recording and refund stages, together with provider references, timestamps
 * and optional guest details. Provider events whose merchant reference matches no attempt are kept
 * separately as orphan rows that count repeat sightings. Status is a free string taken from the
 * constants class at the end, which also groups the statuses into named sets.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

/// <summary>
/// One guest payment attempt.
/// </summary>
[Table("GuestPayments")]
public class GuestPayment : ITenantScopedEntity
{
    [Key]
    public int Id { get; set; }

    public int BusinessId { get; set; }
    public int ProviderAccountId { get; set; }
    public int CredentialsVersionId { get; set; }

    [MaxLength(128)]
    public string? AttemptKey { get; set; }

    [MaxLength(128)]
    public string? CheckoutGroupKey { get; set; }

    public DateTime? IntakeDeadlineUtc { get; set; }

    public DateTime? NextIntakeAtUtc { get; set; }

    public int IntakeAttempts { get; set; }

    [MaxLength(64)]
    public string? LastIntakeCode { get; set; }

    public int? QrSessionId { get; set; }
    public int? TableId { get; set; }

    /// <summary>
    /// Every constructed instance gets a new GUID, so a caller must assign SyncId explicitly to
    /// reuse an existing identity.
    /// </summary>
    public Guid SyncId { get; set; } = Guid.NewGuid();

    [Required]
    [MaxLength(32)]
    public string PublicRef { get; set; } = string.Empty;

    [Required]
    [MaxLength(20)]
    public string Provider { get; set; } = "paytr";

    [Required]
    [MaxLength(64)]
    public string MerchantOid { get; set; } = string.Empty;

    [Required]
    [MaxLength(20)]
    public string Purpose { get; set; } = "settings-test";

    /// <summary>
    /// New attempts start as Created. The longest status constant, "captured-mismatch", is 17
    /// characters, so every value in GuestPaymentStatuses fits this 20-character column.
    /// </summary>
    [Required]
    [MaxLength(20)]
    public string Status { get; set; } = GuestPaymentStatuses.Created;

    /// <summary>
    /// The five amounts are whole long values, not decimals. Nothing in this class ties them
    /// together, so any relation between the captured, recorded, reserved and refunded totals has
    /// to be kept by the code that writes them.
    /// </summary>
    public long AmountKurus { get; set; }
    public long CapturedKurus { get; set; }
    public long RecordedAmountKurus { get; set; }
    public long ReservedRefundKurus { get; set; }
    public long RefundedKurus { get; set; }

    [Required]
    [MaxLength(3)]
    public string Currency { get; set; } = "TRY";

    public bool TestMode { get; set; }

    /// <summary>
    /// Like PayloadCiphertext and EmailCiphertext, this is left out of System.Text.Json output, so
    /// serialising the entity does not include the token.
    /// </summary>
    [MaxLength(200)]
    [JsonIgnore]
    public string? ProviderToken { get; set; }

    public DateTime? TokenIssuedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime? FormSucceededAtUtc { get; set; }

    [JsonIgnore]
    public string? PayloadCiphertext { get; set; }

    public DateTime? PayloadPurgedAtUtc { get; set; }

    public int? InboundOrderId { get; set; }
    public int? OrderId { get; set; }
    public int? PaymentId { get; set; }

    public DateTime? RecordedAtUtc { get; set; }
    public DateTime? CapturedAtUtc { get; set; }

    [MaxLength(20)]
    public string? CapturedVia { get; set; }

    public Guid? RequestedByUserId { get; set; }

    [MaxLength(100)]
    public string? GuestName { get; set; }

    [MaxLength(20)]
    public string? GuestPhone { get; set; }

    [JsonIgnore]
    public string? EmailCiphertext { get; set; }

    [MaxLength(30)]
    public string? MaskedPan { get; set; }

    [MaxLength(20)]
    public string? FailureCode { get; set; }

    [MaxLength(300)]
    public string? FailureText { get; set; }

    [MaxLength(64)]
    public string? ClientIpHash { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A provider event for an unknown merchant_oid.</summary>
[Table("GuestPaymentOrphans")]
public class GuestPaymentOrphan : ITenantScopedEntity
{
    [Key]
    public int Id { get; set; }

    public int BusinessId { get; set; }
    public int ProviderAccountId { get; set; }
    [Required]
    [MaxLength(64)]
    public string MerchantOid { get; set; } = string.Empty;
    [Required]
    [MaxLength(20)]
    public string ProviderStatus { get; set; } = string.Empty;
    public long AmountKurus { get; set; }
    public DateTime FirstSeenAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    /// <summary>
    /// SeenCount and the first and last seen times track repeats of the same merchant reference.
    /// GuestPaymentId is nullable, so an orphan row can exist with no linked attempt.
    /// </summary>
    public int SeenCount { get; set; }
    public int? GuestPaymentId { get; set; }
}

public static class GuestPaymentStatuses
{
    public const string Created = "created";
    public const string TokenIssued = "token-issued";
    public const string Captured = "captured";
    public const string Recorded = "recorded";
    public const string IntakeRefused = "intake-refused";
    public const string CapturedLate = "captured-late";
    public const string CapturedMismatch = "captured-mismatch";
    public const string TestOnLive = "test-on-live";
    public const string Failed = "failed";
    public const string Expired = "expired";
    public const string Superseded = "superseded";
    public const string Refunded = "refunded";
    public const string PartlyRefunded = "partly-refunded";

    /// <summary>
    /// Holds only Created and TokenIssued. Unlike Open, it excludes Captured.
    /// </summary>
    public static readonly string[] CaptureFrom =
    {
        Created, TokenIssued
    };

    /// <summary>
    /// Open adds Captured to the two CaptureFrom statuses. Recorded, IntakeRefused, the refund
    /// statuses and the late, mismatch and test-on-live statuses appear in none of the three
    /// arrays.
    /// </summary>
    public static readonly string[] Open = { Created, TokenIssued, Captured };
    public static readonly string[] TerminalWithoutMoney = { Failed, Expired, Superseded };
}
