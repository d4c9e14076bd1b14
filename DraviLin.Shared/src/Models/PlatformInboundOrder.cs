/*
 * Records one order that arrived from an external channel for a connection. It holds a hash and an
 * optional ciphertext of the raw payload, money and item totals, timing, the staff decision, the
 * optional local order it became, courier tracking and the platform's own status. State strings
 * come from PlatformInboundOrderStates, starting at Received. PlatformOrderSteps names the
 * fulfilment steps and gives each a numeric rank for comparing progress. Version is an optimistic
 * concurrency check and, like any ConcurrencyCheck column, must be changed by the code that saves
 * the row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

[Table("PlatformInboundOrders")]
public class PlatformInboundOrder : ITenantScopedEntity
{
    [Key]
    public int Id { get; set; }

    public int BusinessId { get; set; }

    public int ConnectionId { get; set; }

    [JsonIgnore]
    public virtual PlatformConnection? Connection { get; set; }

    [Required]
    [MaxLength(32)]
    public string Channel { get; set; } = string.Empty;

    [Required]
    [MaxLength(100)]
    public string ExternalOrderId { get; set; } = string.Empty;

    [MaxLength(32)]
    public string? ExternalDisplayCode { get; set; }

    [Required]
    [MaxLength(24)]
    public string State { get; set; } = PlatformInboundOrderStates.Received;

    [MaxLength(100)]
    public string? CustomerName { get; set; }
    [Required]
    [MaxLength(64)]
    public string PayloadSha256 { get; set; } = string.Empty;

    /// <summary>
    /// This field is nullable, so it can be empty while the required PayloadSha256 still holds the
    /// hash of the payload.
    /// </summary>
    public string? PayloadCiphertext { get; set; }

    public bool IsPrePaid { get; set; }

    [MaxLength(32)]
    public string? PaymentMethod { get; set; }

    public bool IsPlatformCourier { get; set; }

    [MaxLength(16)]
    public string? PlatformFulfilment { get; set; }

    [MaxLength(24)]
    public string? PlatformCollection { get; set; }

    public decimal? CourierPaysAmount { get; set; }

    public decimal PlatformTotal { get; set; }
    public decimal ItemsTotal { get; set; }
    public int ItemCount { get; set; }
    public int UnmappedItemCount { get; set; }

    public DateTime PlacedAtUtc { get; set; }
    public DateTime ReceivedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ScheduledForUtc { get; set; }
    public DateTime? AcceptDeadlineUtc { get; set; }
    public int? PrepMinutes { get; set; }

    public int? OrderId { get; set; }

    [JsonIgnore]
    public virtual Order? Order { get; set; }

    public Guid? DecidedByUserId { get; set; }

    [MaxLength(200)]
    public string? DecidedByName { get; set; }

    public DateTime? DecidedAtUtc { get; set; }

    [MaxLength(24)]
    public string? LastProjectedStep { get; set; }

    public DateTime? PayloadPurgedAtUtc { get; set; }

    [MaxLength(500)]
    public string? LastError { get; set; }

    [MaxLength(64)]
    public string? RejectReasonCode { get; set; }

    [MaxLength(100)]
    public string? CourierName { get; set; }

    [MaxLength(64)]
    public string? CourierStatus { get; set; }

    public double? CourierLatitude { get; set; }
    public double? CourierLongitude { get; set; }

    public DateTime? CourierEtaMinUtc { get; set; }

    public DateTime? CourierEtaMaxUtc { get; set; }

    public bool CourierAssignmentFailed { get; set; }

    public DateTime? CourierUpdatedAtUtc { get; set; }

    [MaxLength(24)]
    public string? PlatformStatus { get; set; }

    public DateTime? PlatformStatusAtUtc { get; set; }

    public DateTime? PlatformCancelSeenAtUtc { get; set; }

    public DateTime? RecoveredBySweepAtUtc { get; set; }

    public DateTime? TrackingReadAtUtc { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    [ConcurrencyCheck]
    public int Version { get; set; } = 1;
}

public static class PlatformInboundOrderStates
{
    public const string Received = "Received";
    public const string NeedsMapping = "NeedsMapping";
    public const string PendingAccept = "PendingAccept";
    public const string Accepted = "Accepted";
    public const string Rejected = "Rejected";
    public const string CancelledByPlatform = "CancelledByPlatform";
    public const string Expired = "Expired";
    public const string Failed = "Failed";

    /// <summary>
    /// Returns true only for Received, NeedsMapping and PendingAccept. Any other value, including
    /// null, returns false.
    /// </summary>
    public static bool IsAwaitingDecision(string state) =>
        state == Received || state == NeedsMapping || state == PendingAccept;
}

public static class PlatformOrderSteps
{
    public const string Prepared = "Prepared";
    public const string OnTheWay = "OnTheWay";
    public const string Delivered = "Delivered";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Prepared ranks 1, OnTheWay 2, Delivered 3 and Cancelled 4; anything else, null included,
    /// ranks 0. Comparing ranks therefore places Cancelled beyond Delivered, and a stored step of
    /// OnTheWay (2) outranks Prepared (1).
    /// </summary>
    public static int Rank(string? step) => step switch
    {
        Prepared => 1,
        OnTheWay => 2,
        Delivered => 3,
        Cancelled => 4,
        _ => 0
    };
}
