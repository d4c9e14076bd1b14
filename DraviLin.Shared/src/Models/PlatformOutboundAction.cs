/*
 * Queues a command to send to an external channel for a connection, optionally tied to one inbound
 * order. Each row has a type from PlatformOutboundActionTypes, a deduplication key, an optional
 * JSON payload and retry bookkeeping. A row starts in the Pending state with its next attempt due
 * at creation time. Attempts, LockedUntilUtc, CompletedAtUtc and Result then record how delivery
 * proceeds.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

[Table("PlatformOutboundActions")]
public class PlatformOutboundAction : ITenantScopedEntity
{
    [Key]
    public int Id { get; set; }

    public int BusinessId { get; set; }

    public int ConnectionId { get; set; }

    public int? InboundOrderId { get; set; }

    /// <summary>
    /// Sequence and QueueKey are plain values with no defaults beyond zero and the empty string,
    /// which validation accepts because AllowEmptyStrings is set.
    /// </summary>
    public int Sequence { get; set; }

    [Required(AllowEmptyStrings = true)]
    [MaxLength(16)]
    public string QueueKey { get; set; } = string.Empty;

    [Required]
    [MaxLength(24)]
    public string ActionType { get; set; } = string.Empty;

    [Required]
    [MaxLength(128)]
    public string DedupKey { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }

    [Required]
    [MaxLength(16)]
    public string State { get; set; } = "Pending";

    public int Attempts { get; set; }

    public DateTime? LockedUntilUtc { get; set; }
    /// <summary>
    /// Defaults to the moment of construction, so a new action is due at once.
    /// </summary>
    public DateTime NextAttemptAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime OccurredAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// This field has no initializer, so it stays DateTime.MinValue unless the creating code sets
    /// it.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    [MaxLength(500)]
    public string? Result { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    [JsonIgnore]
    public virtual PlatformConnection? Connection { get; set; }

    [JsonIgnore]
    public virtual PlatformInboundOrder? InboundOrder { get; set; }
}

public static class PlatformOutboundActionTypes
{
    public const string Accept = "Accept";
    public const string Reject = "Reject";
    public const string Prepared = "Prepared";
    public const string OnTheWay = "OnTheWay";
    public const string Delivered = "Delivered";
    public const string Cancel = "Cancel";
    public const string StorePause = "StorePause";
    public const string StoreOpen = "StoreOpen";
    public const string Preparing = "Preparing";
    public const string StoreClose = "StoreClose";
    public const string ItemAvailability = "ItemAvailability";
    public const string PriceUpdate = "PriceUpdate";
    public const string CatalogPublish = "CatalogPublish";
    public const string WorkingHours = "WorkingHours";
    public const string Busyness = "Busyness";
    public const string PrepTime = "PrepTime";
    public const string CourierToggle = "CourierToggle";
    public const string ReviewReply = "ReviewReply";
    public const string InvoiceAttach = "InvoiceAttach";

    /// <summary>
    /// Lists all nineteen type constants once each, with Preparing placed before Prepared rather
    /// than in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Accept,
        Reject,
        Preparing,
        Prepared,
        OnTheWay,
        Delivered,
        Cancel,
        StorePause,
        StoreOpen,
        StoreClose,
        ItemAvailability,
        PriceUpdate,
        CatalogPublish,
        WorkingHours,
        Busyness,
        PrepTime,
        CourierToggle,
        ReviewReply,
        InvoiceAttach
    ];

    /// <summary>
    /// Refers to the same list instance as All, so every action type counts as queued and any entry
    /// added to All appears here too.
    /// </summary>
    public static readonly IReadOnlyList<string> Queued = All;
}
