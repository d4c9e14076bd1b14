using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DraviLin.Shared.Constants;
using DraviLin.Shared.Enums;
using DraviLin.Shared.Helpers;
using DraviLin.Shared.Interfaces;
using System.Text.Json.Serialization;
using System.Globalization;

namespace DraviLin.Shared.Models;

/// <summary>
/// Represents an Order entity
/// </summary>
public class Order : IEntity, ILocalFirstSyncEntity
{
    /// <summary>
    /// Stable cross-device identifier used by local-first sync.
    /// Existing orders are backfilled by the owning runtime database.
    /// </summary>
    public Guid? SyncId { get; set; } = Guid.NewGuid();

    public int Id { get; set; }
    public int? TableId { get; set; }

    /// <summary>
    /// Device-local time when closing is confirmed and the linked table becomes
    /// empty again. Completing bill submission/ordinary payment remains local-only
    /// until this cross-device occupancy value is present.
    /// </summary>
    [JsonIgnore]
    public DateTime? TableOccupancyReleasedAt { get; set; }

    public int? MergedIntoOrderId { get; set; }

    [StringLength(50)]
    public string OrderNumber { get; set; } = string.Empty;

    [Required]
    [StringLength(50)]
    public string OrderType { get; set; } = "DineIn";

    [StringLength(200)]
    public string? CustomerName { get; set; }

    public int? CustomerId { get; set; }
    [NotMapped]
    public Guid? CustomerSyncId { get; set; }

    public int? PetRecordId { get; set; }

    [Range(typeof(decimal), "0", "999999999.99", ErrorMessage = "Toplam tutar 0 ile 999,999,999.99 arasında olmalıdır")]
    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalAmount { get; set; }

    [Range(typeof(decimal), "0", "999999999.99", ErrorMessage = "İndirim tutarı 0 ile 999,999,999.99 arasında olmalıdır")]
    [Column(TypeName = "decimal(18,2)")]
    public decimal? DiscountAmount { get; set; }

    [StringLength(500)]
    public string? DiscountReason { get; set; }

    [Range(typeof(decimal), "0", "999999999.99", ErrorMessage = "Vergi tutarı 0 ile 999,999,999.99 arasında olmalıdır")]
    [Column(TypeName = "decimal(18,2)")]
    public decimal? TaxAmount { get; set; }

    [Range(typeof(decimal), "0", "999999999.99", ErrorMessage = "Son tutar 0 ile 999,999,999.99 arasında olmalıdır")]
    [Column(TypeName = "decimal(18,2)")]
    public decimal FinalAmount { get; set; }

    [Required]
    [StringLength(50)]
    public string Status { get; set; } = "New";

    [Required]
    [StringLength(3)]
    public string Currency { get; set; } = "TRY";

    [StringLength(1000)]
    public string? Notes { get; set; }

    public Guid? CreatedByUserId { get; set; }

    [StringLength(256)]
    public string? CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? CancelledAt { get; set; }

    /// <summary>
    /// Version is a concurrency token, so updates fail when the stored value has changed since the
    /// order was loaded.
    /// </summary>
    [ConcurrencyCheck]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Sipariş iadesi/iptali tarihi (Status = "Refunded" olduğunda set edilir)
    /// </summary>
    public DateTime? RefundedAt { get; set; }

    [Range(1, 99)]
    public short? GuestCount { get; set; }
    public DateTime? ScheduledForUtc { get; set; }

    /// <summary>
    /// Local business day assigned atomically at first successful placement.
    /// Kept nullable/defaulted for existing installations; legacy legitimate
    /// orders never rely on a destructive backfill.
    /// </summary>
    [JsonIgnore]
    public DateOnly? DailyBusinessDate { get; set; }

    /// <summary>
    /// Local operational lane. Canonical lanes have no digits; only legacy
    /// historical rows written by the old terminal-specific scheme use D{n}.
    /// </summary>
    [JsonIgnore]
    [StringLength(8)]
    public string? DailyLane { get; set; }

    /// <summary>
    /// Per (DailyBusinessDate, DailyLane) sequence. Kept device-local so receipt
    /// assignment never waits on another POS; platform/site/kiosk/web/future
    /// orders run on another device and join the same day through canonical sales only.
    /// </summary>
    [JsonIgnore]
    public int? DailySeq { get; set; }

    /// <summary>Canonical operational receipt code shown by KDS/POST/SALES.</summary>
    [NotMapped]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DailyOrderNumber => DailySeq is { } dailySeq
        ? (DailyLane ?? string.Empty) + dailySeq.ToString(CultureInfo.InvariantCulture)
        : null;

    /// <summary>
    /// This is written only when both a sequence and a business date exist. The date uses the
    /// invariant yyyy-MM-dd format.
    /// </summary>
    [NotMapped]
    [JsonPropertyName("dailyBusinessDate")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DailyBusinessDateText => DailySeq.HasValue && DailyBusinessDate is { } businessDate
        ? businessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : null;

    [StringLength(500)]
    public string? RefundReason { get; set; }

    [StringLength(50)]
    public string? SourcePlatform { get; set; }

    [StringLength(100)]
    public string? ExternalOrderId { get; set; }
    public int? RevenueCenterId { get; set; }

    [NotMapped]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RevenueCenterName { get; set; }

    public Guid? OnboardingTestOrderSessionId { get; set; }

    /// <summary>
    /// Client-supplied idempotency key for order creation (sync mode).
    /// Prevents duplicate orders when sync retries on timeout or network issues.
    /// </summary>
    [StringLength(180)]
    public string? IdempotencyKey { get; set; }

    /// <summary>
    /// Request fingerprint stored with IdempotencyKey. Never expose in API responses/docs.
    /// </summary>
    [StringLength(64)]
    [JsonIgnore]
    public string? IdempotencyFingerprint { get; set; }

    /// <summary>
    /// JSON payload for external order data (Getir, Yemeksepeti, etc.)
    /// </summary>
    public string? ExternalOrderData { get; set; }

    /// <summary>Physical completion fact. Device-local now; typed wire mapping comes with a dedicated platform protocol slice.</summary>
    [StringLength(16)]
    [JsonIgnore]
    public string? PlatformFulfilment { get; set; }

    /// <summary>Settlement mechanics, separate from Paid and from fulfilment.</summary>
    [StringLength(24)]
    [JsonIgnore]
    public string? PlatformCollection { get; set; }

    /// <summary>
    /// Original platform/courier-displayed amount snapshot.
    /// Kept separate from POS-local item prices and adjustments/refunds.
    /// </summary>
    [Range(typeof(decimal), "0", "999999999.99")]
    [Column(TypeName = "decimal(18,2)")]
    public decimal? GetirPrice { get; set; }

    /// <summary>
    /// True when customer already paid — courier should NOT collect at door.
    /// </summary>
    public bool IsPrePaid { get; set; } = false;

    /// <summary>
    /// When the last background price/status verify was attempted (throttle).
    /// </summary>
    public DateTime? LastGetirVerifyAttemptAt { get; set; }

    /// <summary>
    /// Getir verification state used by Orders list filters
    /// &amp; button logic (NotApplicable/Pending/Verified/Mismatch/Unreachable).
    /// </summary>
    [StringLength(20)]
    public string GetirVerificationStatus { get; set; } = "NotApplicable";

    /// <summary>
    /// Order source: InHouse, Getir, Yemeksepeti, Trendyol, Momento
    /// </summary>
    [Required]
    [StringLength(50)]
    public string OrderSource { get; set; } = "InHouse";

    /// <summary>
    /// Delivery address (for Getir/delivery orders)
    /// </summary>
    [StringLength(500)]
    public string? DeliveryAddress { get; set; }

    private string? _customerPhone;
    /// <summary>
    /// Customer phone number (raw display, for delivery/getir orders).
    /// Auto-normalizes NormalizedCustomerPhone on every assignment.
    /// </summary>
    public string? CustomerPhone
    {
        get => _customerPhone;
        set
        {
            _customerPhone = value;
            // Only digits are kept, so "+90 (555) 123" becomes "90555123". Null or empty input
            // clears the normalized value. A value with no digits stores an empty string.
            NormalizedCustomerPhone = string.IsNullOrEmpty(value)
                ? null
                : new string(value.Where(char.IsDigit).ToArray());
        }
    }

    /// <summary>
    /// Telefonun yalnız rakamlardan oluşan hali; indekslenebilir arama için tutulur.
    /// </summary>
    [StringLength(20)]
    public string? NormalizedCustomerPhone { get; set; }

    /// <summary>
    /// Delivery notes (courier instructions, building code, etc.)
    /// </summary>
    [StringLength(1000)]
    public string? DeliveryNotes { get; set; }

    /// <summary>
    /// Amount still due for the order (FinalAmount - AmountPaid)
    /// </summary>
    [NotMapped]
    public decimal AmountDue { get; set; }

    /// <summary>
    /// Total amount already collected for this order (includes shared account payments)
    /// </summary>
    [NotMapped]
    public decimal AmountPaid { get; set; }

    /// <summary>
    /// İptal senaryosunda müşteriye geri ödenmesi gereken para üstü tutarı.
    /// <see cref="CalculateCancellationRefundDueAmount"/> ile hesaplanır.
    /// </summary>
    [NotMapped]
    public decimal RefundDueAmount { get; private set; } = 0;

    /// <summary>
    /// True when this order is charged to a customer account.
    /// Populated by account queries after credit/payment application.
    /// </summary>
    [NotMapped]
    public bool HasCustomerAccountCharge { get; set; }

    /// <summary>
    /// Canonical display-only channel from durable order provenance, not mutable item prices.
    /// Kept null for POS and manual custom-price orders; projections cannot connote those as platform refunds.
    /// </summary>
    [NotMapped]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlatformOrderChannel =>
        PlatformOrderIdentity.AcceptedFoodPlatformChannel(OrderSource, ExternalOrderId, SourcePlatform) is { } sourceChannel
            ? StoredPlatformFacts.BrandChannel ?? sourceChannel
            : null;

    [NotMapped]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlatformDisplayCode =>
        PlatformOrderChannel is null ? null : StoredPlatformFacts.DisplayCode;

    /// <summary>
    /// The locally stored fulfilment value wins over the snapshot. Non-platform orders always yield
    /// null.
    /// </summary>
    [NotMapped, JsonPropertyName("platformFulfilment"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlatformFulfilmentFact =>
        PlatformOrderChannel is null ? null : PlatformFulfilment ?? StoredPlatformFacts.Fulfilment;

    /// <summary>
    /// The locally stored collection value wins over the snapshot. Non-platform orders always yield
    /// null.
    /// </summary>
    [NotMapped, JsonPropertyName("platformCollection"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlatformCollectionFact =>
        PlatformOrderChannel is null ? null : PlatformCollection ?? StoredPlatformFacts.Collection;

    /// <summary>
    /// A courier-pays amount is exposed only for platform orders whose collection fact is exactly
    /// "courier-pays". The comparison is case-sensitive.
    /// </summary>
    [NotMapped]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CourierPaysAmount =>
        PlatformCollectionFact == "courier-pays"
            ? StoredPlatformFacts.CourierPays
            : null;

    private (string? Source, PlatformOrderFacts.Data Facts) _platformFacts;

    /// <summary>
    /// Platform/courier-displayed orders live in the verbatim ExternalOrderData snapshot.
    /// Projections must not infer them from whether unrelated POS item prices were edited.
    /// </summary>
    private PlatformOrderFacts.Data StoredPlatformFacts
    {
        get
        {
            // The snapshot is reparsed only when ExternalOrderData is a different string instance.
            // This is a reference check, so an equal but new string still triggers a reread.
            if (!ReferenceEquals(_platformFacts.Source, ExternalOrderData))
                _platformFacts = (ExternalOrderData, PlatformOrderFacts.Read(ExternalOrderData));
            return _platformFacts.Facts;
        }
    }

    /// <summary>
    /// True when a customer account charge has no outstanding balance after payment/credit allocation.
    /// </summary>
    [NotMapped]
    public bool IsCustomerAccountChargeFullyPaid { get; set; }

    [NotMapped]
    public decimal CustomerAccountChargeAmount { get; set; }

    /// <summary>
    /// Readiness summary: a valid returned-quantity proof followed by a collecting Payment.
    /// Never authorizes a refund/payment by itself.
    /// </summary>
    [NotMapped]
    [JsonPropertyName("canCollectRemainingAfterItemRefund")]
    public bool CanCollectRemainingAfterItemRefund { get; private set; }

    /// <summary>
    /// Recomputes whether the remaining balance may be collected after an item refund.
    /// </summary>
    public void RefreshRemainingCollectionProjection(bool hasPositiveCollectingPayment = false) =>
        CanCollectRemainingAfterItemRefund =
            hasPositiveCollectingPayment && HasQualifiedItemReturnHistory();

    public void CopyRemainingCollectionProjectionFrom(Order? source)
    {
        // A null or prepaid source always clears the flag. Readiness needs collecting payments
        // above the tolerance on the source and qualified return history on the source.
        if (source == null || source.IsPrePaid)
        {
            CanCollectRemainingAfterItemRefund = false;
            return;
        }

        var collectedAmount = source.Payments?
            .Where(PaymentCollectionRules.IsCollectingTenderPayment)
            .Sum(payment => payment.Amount) ?? 0m;
        CanCollectRemainingAfterItemRefund =
            collectedAmount > RemainingCollectionTolerance && source.HasQualifiedItemReturnHistory();
    }

    /// <summary>
    /// A half-cent tolerance, used as the threshold for "greater than zero" on amounts and
    /// quantities in the collection checks.
    /// </summary>
    private const decimal RemainingCollectionTolerance = 0.005m;
    private const string CanonicalItemRefundProofPrefix = "order-refund-payload:v1:";
    private const string CanonicalItemRefundFingerprintPrefix = "OrderRefund:v2:";
    private const string CancellationExcessRefundMarker = "CancellationExcessRefund:v1";

    private bool HasQualifiedItemReturnHistory()
    {
        // Only PartiallyRefunded orders can qualify. The status is compared ignoring case.
        if (!string.Equals(Status, "PartiallyRefunded", StringComparison.OrdinalIgnoreCase))
            return false;
        var items = OrderItems;
        var refunds = Refunds;
        if (items == null || items.Count == 0 || refunds == null || refunds.Count == 0)
            return false;

        // Any negative quantity, any paid quantity above the ordered quantity, or any returned
        // quantity above the paid or ordered quantity makes the history invalid. Each bound allows
        // the 0.005 tolerance.
        if (items.Any(item =>
                item.Quantity < -RemainingCollectionTolerance ||
                item.QuantityPaid < -RemainingCollectionTolerance ||
                item.ReturnedQuantity < -RemainingCollectionTolerance ||
                item.QuantityPaid > item.Quantity + RemainingCollectionTolerance ||
                item.ReturnedQuantity > item.QuantityPaid + RemainingCollectionTolerance ||
                item.ReturnedQuantity > item.Quantity + RemainingCollectionTolerance))
            return false;

        // There must be at least one returned quantity and at least one item still unpaid.
        // Otherwise there is nothing left to collect after the refund.
        if (!items.Any(item => item.ReturnedQuantity > RemainingCollectionTolerance) ||
            !items.Any(item => item.Quantity - item.QuantityPaid > RemainingCollectionTolerance))
            return false;

        var refundAuthority = refunds
            .Where(refund =>
                string.Equals(refund.Status, "Completed", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A single complete canonical proof is not enough if
        // another refund row exists in any status or shape.
        if (refundAuthority.Count != refunds.Count ||
            refundAuthority.Count == 0 ||
            refundAuthority.Any(refund =>
                IsCancellationExcessRefundProof(refund.Notes) ||
                !IsCanonicalItemRefundProof(refund.Notes)) ||
            !refundAuthority.Any(refund => refund.RefundAmount > RemainingCollectionTolerance))
        {
            return false;
        }

        return true;
    }

    private static bool IsCanonicalItemRefundProof(string? proof)
    {
        if (string.IsNullOrEmpty(proof) ||
            !proof.StartsWith(CanonicalItemRefundProofPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // A proof carrying the item-proof prefix more than once is rejected.
        if (proof.IndexOf(CanonicalItemRefundProofPrefix, CanonicalItemRefundProofPrefix.Length, StringComparison.Ordinal) >= 0) return false;
        var value = proof[CanonicalItemRefundProofPrefix.Length..];
        if (!value.StartsWith(CanonicalItemRefundFingerprintPrefix, StringComparison.Ordinal)) return false;
        var fingerprint = value[CanonicalItemRefundFingerprintPrefix.Length..];
        // The fingerprint must be exactly 64 hex characters, upper or lower case, with nothing
        // after it.
        return fingerprint.Length == 64 && fingerprint.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// A cancellation-excess proof is either the bare marker or the marker followed by ":" and any
    /// suffix. The match is ordinal.
    /// </summary>
    private static bool IsCancellationExcessRefundProof(string? proof) =>
        string.Equals(proof, CancellationExcessRefundMarker, StringComparison.Ordinal) ||
        proof?.StartsWith(CancellationExcessRefundMarker + ":", StringComparison.Ordinal) == true;

    /// <summary>
    /// True only when FinalAmount is fully collected for display.
    /// </summary>
    [NotMapped]
    public bool IsPaid
    {
        get
        {
            // A zero or negative FinalAmount counts as paid.
            if (FinalAmount <= 0)
                return true;

            if (IsPrePaid)
                return true;

            // Once any payment exists, the decision rests only on the collected total and the
            // status is ignored.
            if (Payments != null && Payments.Any())
            {
                return Helpers.PaymentCollectionRules.GetOperationalCollectedTotal(Payments, FinalAmount) >= FinalAmount;
            }

            // With no payments loaded, the status alone decides. These status comparisons are
            // case-sensitive.
            return Status == "Paid" || Status == "Completed"
                || Status == "Refunded" || Status == "PartiallyRefunded";
        }
    }

    /// <summary>
    /// Calculates AmountDue based on loaded Payments collection.
    ///
    /// IMPORTANT: Payments collection must be loaded before calling this method!
    /// Use .Include(o => o.Payments) in your queries.
    /// If Payments is null, throws InvalidOperationException (unless requirePaymentsLoaded = false).
    /// </summary>
    /// <param name="requirePaymentsLoaded">If true (default), throws InvalidOperationException when Payments is null. Set to false only for legacy compatibility.</param>
    public void RecalculateAmountDue(bool requirePaymentsLoaded = true)
    {
        // A prepaid order counts as fully paid at FinalAmount, floored at 0. It leaves nothing
        // due, no change owed and no remaining-collection readiness.
        if (IsPrePaid)
        {
            AmountPaid = Math.Max(0, FinalAmount);
            AmountDue = 0m;
            RefundDueAmount = 0m;
            CanCollectRemainingAfterItemRefund = false;
            return;
        }

        if (Payments == null)
        {
            if (requirePaymentsLoaded)
            {
                throw new InvalidOperationException(
                    "Payments collection must be loaded before calculating AmountDue. " +
                    $"Use .Include(o => o.Payments) when querying Order #{OrderNumber ?? Id.ToString()}.");
            }

            // In the non-strict path with Payments not loaded, nothing counts as paid. The
            // projection is therefore always false, and the full FinalAmount is due unless the
            // order is refunded.
            AmountPaid = 0m;
            RefreshRemainingCollectionProjection();
            AmountDue = string.Equals(Status, "Refunded", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Status, "PartiallyRefunded", StringComparison.OrdinalIgnoreCase)
                ? 0m
                : Math.Max(0, FinalAmount);
            RefundDueAmount = 0m;
            return;
        }

        var amountPaid = PaymentCollectionRules.GetOperationalCollectedTotal(Payments, FinalAmount);
        AmountPaid = amountPaid;
        // The projection is refreshed before AmountDue is computed, because the PartiallyRefunded
        // branch below reads it.
        RefreshRemainingCollectionProjection(amountPaid > RemainingCollectionTolerance);

        // A Refunded order owes nothing. A PartiallyRefunded order owes only when collection is
        // allowed and some amount above the tolerance was collected. Otherwise the amount due is
        // FinalAmount minus paid, floored at 0.
        AmountDue = string.Equals(Status, "Refunded", StringComparison.OrdinalIgnoreCase)
            || (string.Equals(Status, "PartiallyRefunded", StringComparison.OrdinalIgnoreCase)
                && (!CanCollectRemainingAfterItemRefund || amountPaid <= RemainingCollectionTolerance))
            ? 0m
            : Math.Max(0, FinalAmount - amountPaid);
        RefundDueAmount = CalculateCancellationRefundDueAmount();
    }

    /// <summary>
    /// İptal sonrası müşteriye geri ödenecek para üstünü hesaplar.
    /// Yalnız en son tahsilattan sonra iptal edilmiş bir kalem varsa hesaplanır:
    /// tahsil eden ödemelerin yakalanan toplamının FinalAmount'u aşan kısmı,
    /// ChangeAmount ile sınırlandırılarak 2 haneye yuvarlanır.
    /// </summary>
    public decimal CalculateCancellationRefundDueAmount()
    {
        var changeAmount = ChangeAmount ?? 0m;
        // Amounts of 0.009 or less are treated as zero, so tiny change or payment residues never
        // produce a refund.
        if (changeAmount <= 0.009m || Payments == null)
            return 0m;

        var payments = Payments
            .Where(PaymentCollectionRules.IsCollectingTenderPayment)
            .Where(payment => payment.Amount > 0.009m)
            .ToList();

        // Cancellation change only counts when some item cancellation is at or after the newest
        // collecting payment. Otherwise any excess is ordinary overpayment and this returns 0.
        decimal AccountingOffset(List<Payment> paymentsInScope)
        {
            if (paymentsInScope.Count == 0) return 0m;
            var latestPaymentAt = paymentsInScope
                .Select(payment => payment.PaymentDate != default ? payment.PaymentDate : payment.CreatedAt)
                .Max();
            // No cancellation after the newest collecting payment means ordinary post-payment
            // excess, not reversible cancellation change.
            if (!(OrderItems ?? new List<OrderItem>())
                    .SelectMany(item => item.Cancellations ?? new List<OrderItemCancellation>())
                    .Any(cancellation => cancellation.CancelledAt >= latestPaymentAt))
            {
                return 0m;
            }
            // Captured amounts are computed over all Payments, but only the filtered collecting
            // payments are summed. For example, 120 captured in cash against a FinalAmount of 100
            // gives an offset of 20.
            var captured = PaymentCollectionRules.GetCapturedAmounts(Payments, FinalAmount);
            var paidWithCashBeforeCancellation = paymentsInScope.Sum(payment => captured[payment]);
            return Math.Max(0m, paidWithCashBeforeCancellation - FinalAmount);
        }

        if (payments.Count == 0) return 0m;
        var offset = AccountingOffset(payments);

        // The result is capped by ChangeAmount and rounded away from zero to 2 places. With a
        // ChangeAmount of 15 and an offset of 20, this returns 15.00.
        return Math.Round(Math.Min(changeAmount, offset), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Alias for OrderNumber for easier display formatting.
    /// Returns OrderNumber if set, otherwise the Id.
    /// </summary>
    [NotMapped]
    public string DisplayNumber => !string.IsNullOrEmpty(OrderNumber) ? OrderNumber : Id.ToString();

    /// <summary>
    /// Type-safe access to the current status using the OrderStatus enum.
    /// Throws nothing. If the string value is not a valid enum member, returns null.
    /// </summary>
    [NotMapped]
    public OrderStatus? StatusEnum => OrderStatusExtensions.ParseStatus(Status);

    /// <summary>
    /// Checks if the order is in a specific status.
    /// </summary>
    public bool IsInStatus(OrderStatus status) => Status == status.ToString();

    /// <summary>
    /// Checks if the order is in any of the provided statuses.
    /// </summary>
    public bool IsInAnyStatus(params OrderStatus[] statuses) => statuses.Any(s => Status == s.ToString());

    /// <summary>
    /// True if the order is in a terminal state (Completed, Cancelled, or Refunded).
    /// Terminal orders cannot be modified.
    /// </summary>
    [NotMapped]
    public bool IsTerminal
    {
        get
        {
            // An unparseable status is never terminal.
            var current = StatusEnum;
            return current.HasValue && current.Value.IsTerminalStatus();
        }
    }

    /// <summary>
    /// True if the order can transition to a cancelled state.
    /// </summary>
    [NotMapped]
    public bool IsCancellable
    {
        get
        {
            // An unparseable status counts as cancellable. The same fallback also makes IsEditable
            // and IsActive true.
            var current = StatusEnum;
            return !current.HasValue || current.Value.IsCancellableStatus();
        }
    }

    /// <summary>
    /// True if the order's items and details can be edited.
    /// </summary>
    [NotMapped]
    public bool IsEditable
    {
        get
        {
            var current = StatusEnum;
            return !current.HasValue || current.Value.IsEditableStatus();
        }
    }

    /// <summary>
    /// True if the order is actively being fulfilled (New, Pending, Processing, InProgress, Ready).
    /// </summary>
    [NotMapped]
    public bool IsActive
    {
        get
        {
            var current = StatusEnum;
            return !current.HasValue || current.Value.IsActiveStatus();
        }
    }

    /// <summary>
    /// Safely sets the order status, validating the transition.
    /// Throws InvalidOperationException if the transition is not allowed.
    /// Also sets timestamps where appropriate (CompletedAt, CancelledAt, RefundedAt, UpdatedAt).
    /// </summary>
    /// <param name="status">The target status.</param>
    /// <param name="validateTransition">If true, validates the transition before setting and throws if invalid. If false, sets the status without validation.</param>
    public void SetStatus(OrderStatus status, bool validateTransition = true)
    {
        var current = StatusEnum;

        // Unknown or unparseable current statuses skip validation, so any target status is allowed
        // from them.
        if (validateTransition && current.HasValue && !current.Value.CanTransitionTo(status))
        {
            throw new InvalidOperationException(
                $"Invalid status transition: {current.Value.GetDisplayName()} → {status.GetDisplayName()}. " +
                $"Order #{OrderNumber} cannot change from '{current}' to '{status}'.");
        }

        Status = status.ToString();

        // Set timestamps for terminal and miscellaneous transitions
        switch (status)
        {
            // Completed and Cancelled clear each other's timestamp, so only the latest terminal
            // outcome is stamped.
            case OrderStatus.Completed:
                CompletedAt = DateTime.UtcNow;
                CancelledAt = null;
                break;
            case OrderStatus.Cancelled:
                CancelledAt = DateTime.UtcNow;
                CompletedAt = null;
                break;
            // Refund transitions overwrite RefundedAt on each call but leave CompletedAt and
            // CancelledAt as they are.
            case OrderStatus.Refunded:
            case OrderStatus.PartiallyRefunded:
                RefundedAt = DateTime.UtcNow;
                break;
        }

        // UpdatedAt is stamped on every call, even when the status does not change.
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks if the order can transition to a target status.
    /// </summary>
    public bool CanTransitionTo(OrderStatus targetStatus)
    {
        var current = StatusEnum;
        // An unparseable current status allows any transition.
        return !current.HasValue || current.Value.CanTransitionTo(targetStatus);
    }

    // Change calculation (for cash payments)
    public decimal? ChangeAmount { get; set; }

    // Multi-tenancy
    public int BusinessId { get; set; }

    // Navigation properties (virtual for EF Core lazy loading)
    public virtual Table? Table { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual Order? MergedIntoOrder { get; set; }

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual RevenueCenter? RevenueCenter { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual User? CreatedByUser { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual DeliveryDetails? DeliveryDetails { get; set; }

    [JsonIgnore]
    public virtual Customer? Customer { get; set; }

    [JsonIgnore]
    public virtual PetRecord? PetRecord { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual List<OrderItem> OrderItems { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual List<Payment> Payments { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual List<DiscountHistory> DiscountHistories { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual List<Refund> Refunds { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual List<CustomerTransaction> CustomerTransactions { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public virtual List<CampaignAppliedOrder> AppliedCampaigns { get; set; } = new();
}
