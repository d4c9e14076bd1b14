/*
 * Builds an immutable V2 open-order contract by running every input through a V1 order, then
 * adding exact discount evidence, a normalized delivery snapshot hash, customer-account settlement
 * source IDs and an optional UTC schedule. Both public constructors funnel into Prepare. Prepare
 * bounds and de-duplicates the V2 items, rebuilds a V1 order from their V1 projections, and
 * reorders the V2 items to follow that V1 order's item sequence. The private constructor then
 * copies the V1 fields and applies the V2-only checks. JSON input enters through the
 * JsonConstructor overload, so deserialized orders pass the same checks as orders built in code.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Deserializing JSON that carries a property this record does not map fails instead of silently
/// dropping that property.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOpenOrderV2
{
    /// <summary>Builds a complete V2 order while retaining V1 line evidence.</summary>
    public PosFloorOpenOrderV2(
        PosFloorOpenOrderV1 source,
        string deliverySnapshotSha256,
        bool hasDiscountHistory,
        bool hasCommissionHistory,
        decimal activeManualDiscountAmount,
        decimal activeCampaignDiscountAmount,
        ImmutableArray<PosFloorOrderItemV2> items,
        bool? hasActiveCustomerAccountCharge = null,
        ImmutableArray<string>? customerAccountSettlementPaymentSourceOperationIds = null,
        DateTimeOffset? scheduledForUtc = null)
        : this(
            Prepare(source, items),
            deliverySnapshotSha256,
            hasDiscountHistory,
            hasCommissionHistory,
            activeManualDiscountAmount,
            activeCampaignDiscountAmount,
            hasActiveCustomerAccountCharge,
            customerAccountSettlementPaymentSourceOperationIds,
            scheduledForUtc)
    {
    }

    /// <summary>Builds a complete immutable order with exact V2 items.</summary>
    [JsonConstructor]
    public PosFloorOpenOrderV2(
        string syncId,
        string tableSyncId,
        string orderNumber,
        string orderType,
        string status,
        string currency,
        decimal totalAmount,
        decimal discountAmount,
        decimal taxAmount,
        decimal finalAmount,
        decimal amountPaid,
        decimal amountDue,
        decimal changeAmount,
        decimal refundDueAmount,
        bool isPrePaid,
        int version,
        string deliverySnapshotSha256,
        string notes,
        DateTimeOffset createdAtUtc,
        DateTimeOffset? updatedAtUtc,
        bool hasDiscountHistory,
        bool hasCommissionHistory,
        decimal activeManualDiscountAmount,
        decimal activeCampaignDiscountAmount,
        ImmutableArray<PosFloorOrderItemV2> items,
        ImmutableArray<PosFloorPaymentV1> payments,
        ImmutableArray<PosFloorRefundV1> refunds,
        ImmutableArray<PosFloorAppliedCampaignV1> appliedCampaigns,
        PosFloorDeliveryOperationalV1 deliveryOperational,
        bool? hasActiveCustomerAccountCharge = null,
        ImmutableArray<string>? customerAccountSettlementPaymentSourceOperationIds = null,
        DateTimeOffset? scheduledForUtc = null)
        : this(
            Prepare(
                new PosFloorOpenOrderV1(
                    syncId,
                    tableSyncId,
                    orderNumber,
                    orderType,
                    status,
                    currency,
                    totalAmount,
                    discountAmount,
                    taxAmount,
                    finalAmount,
                    amountPaid,
                    amountDue,
                    changeAmount,
                    refundDueAmount,
                    isPrePaid,
                    version,
                    notes,
                    createdAtUtc,
                    updatedAtUtc,
                    ToV1Items(items),
                    payments,
                    refunds,
                    appliedCampaigns,
                    deliveryOperational),
                items),
            deliverySnapshotSha256,
            hasDiscountHistory,
            hasCommissionHistory,
            activeManualDiscountAmount,
            activeCampaignDiscountAmount,
            hasActiveCustomerAccountCharge,
            customerAccountSettlementPaymentSourceOperationIds,
            scheduledForUtc)
    {
    }

    /// <summary>
    /// All public construction ends here. Every check below throws before an instance exists, so a
    /// constructed order already satisfies the discount, settlement-ID and UTC rules.
    /// </summary>
    private PosFloorOpenOrderV2(
        PreparedOrder prepared,
        string deliverySnapshotSha256,
        bool hasDiscountHistory,
        bool hasCommissionHistory,
        decimal activeManualDiscountAmount,
        decimal activeCampaignDiscountAmount,
        bool? hasActiveCustomerAccountCharge,
        ImmutableArray<string>? customerAccountSettlementPaymentSourceOperationIds,
        DateTimeOffset? scheduledForUtc)
    {
        // These fields come from the V1 order rebuilt in Prepare, not from the raw arguments. They
        // therefore carry whatever the V1 constructor made of the caller's values.
        var source = prepared.Source;
        SyncId = source.SyncId;
        TableSyncId = source.TableSyncId;
        OrderNumber = source.OrderNumber;
        OrderType = source.OrderType;
        Status = source.Status;
        Currency = source.Currency;
        TotalAmount = source.TotalAmount;
        DiscountAmount = source.DiscountAmount;
        TaxAmount = source.TaxAmount;
        FinalAmount = source.FinalAmount;
        AmountPaid = source.AmountPaid;
        AmountDue = source.AmountDue;
        ChangeAmount = source.ChangeAmount;
        RefundDueAmount = source.RefundDueAmount;
        IsPrePaid = source.IsPrePaid;
        Version = source.Version;
        // The hash goes through the shared guard together with the parameter name, so any failure
        // names the argument the caller passed.
        DeliverySnapshotSha256 = PosBundleContractGuardV1.NormalizeSha256(
            deliverySnapshotSha256,
            nameof(deliverySnapshotSha256));
        Notes = source.Notes;
        CreatedAtUtc = source.CreatedAtUtc;
        UpdatedAtUtc = source.UpdatedAtUtc;
        HasDiscountHistory = hasDiscountHistory;
        HasCommissionHistory = hasCommissionHistory;
        // Each discount is range-checked on its own before the combined rule below uses them.
        ActiveManualDiscountAmount = ValidateDiscount(
            activeManualDiscountAmount,
            nameof(activeManualDiscountAmount));
        ActiveCampaignDiscountAmount = ValidateDiscount(
            activeCampaignDiscountAmount,
            nameof(activeCampaignDiscountAmount));
        // A nonzero manual discount needs HasDiscountHistory, and the two discounts together may
        // not exceed TotalAmount. For example, with a total of 50.00, manual 30.00 plus campaign
        // 25.00 gives 55.00 and throws. Manual 5.00 with HasDiscountHistory false also throws,
        // whatever the total.
        if ((!HasDiscountHistory && ActiveManualDiscountAmount != 0m)
            || ActiveManualDiscountAmount + ActiveCampaignDiscountAmount > TotalAmount)
        {
            throw new ArgumentException("The exact order discount evidence is inconsistent.");
        }

        // These are the caller's V2 items, placed in the order Prepare derived from the V1 items
        // rather than the order they were supplied in.
        Items = prepared.Items;
        Payments = source.Payments;
        Refunds = source.Refunds;
        AppliedCampaigns = source.AppliedCampaigns;
        DeliveryOperational = source.DeliveryOperational;
        HasActiveCustomerAccountCharge = hasActiveCustomerAccountCharge;
        // Null passes through unchanged so the property stays absent on the wire. Any other value
        // is trimmed, bounded, sorted and checked for duplicates.
        CustomerAccountSettlementPaymentSourceOperationIds = NormalizeCustomerAccountSettlementPaymentSourceOperationIds(
            customerAccountSettlementPaymentSourceOperationIds);
        // The check tests only the offset, not the instant. A timestamp with a +02:00 offset
        // throws even if it names the same moment as a UTC value, while null skips the check
        // entirely.
        if (scheduledForUtc is { } scheduled && scheduled.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "An order's scheduled time must be an explicit UTC timestamp.",
                nameof(scheduledForUtc));
        }

        // The value is stored as given, which keeps the zero offset the check above required.
        ScheduledForUtc = scheduledForUtc;
    }

    /// <summary>Retrieval identity and public order source.</summary>
    public string SyncId { get; }

    /// <summary>Public table identity.</summary>
    public string TableSyncId { get; }

    /// <summary>Public order number.</summary>
    public string OrderNumber { get; }

    /// <summary>Public order type.</summary>
    public string OrderType { get; }

    /// <summary>Public order status.</summary>
    public string Status { get; }

    /// <summary>Public currency.</summary>
    public string Currency { get; }

    /// <summary>Public total amount.</summary>
    public decimal TotalAmount { get; }

    /// <summary>Public discount amount.</summary>
    public decimal DiscountAmount { get; }

    /// <summary>Public tax amount.</summary>
    public decimal TaxAmount { get; }

    /// <summary>Public final amount.</summary>
    public decimal FinalAmount { get; }

    /// <summary>Public amount paid.</summary>
    public decimal AmountPaid { get; }

    /// <summary>Public amount still due.</summary>
    public decimal AmountDue { get; }

    /// <summary>Public change amount.</summary>
    public decimal ChangeAmount { get; }

    /// <summary>Public refund-due amount.</summary>
    public decimal RefundDueAmount { get; }

    /// <summary>Public prepaid flag.</summary>
    public bool IsPrePaid { get; }

    /// <summary>Public version.</summary>
    public int Version { get; }

    /// <summary>Normalized SHA-256 of the delivery snapshot.</summary>
    public string? DeliverySnapshotSha256 { get; }

    /// <summary>Public notes.</summary>
    public string? Notes { get; }

    /// <summary>Public creation time.</summary>
    public DateTimeOffset CreatedAtUtc { get; }

    /// <summary>Public update time.</summary>
    public DateTimeOffset? UpdatedAtUtc { get; }

    /// <summary>Exact manual-discount presence.</summary>
    [JsonInclude]
    [JsonRequired]
    public bool HasDiscountHistory { get; private init; }

    /// <summary>Exact pre-order commission presence.</summary>
    [JsonInclude]
    [JsonRequired]
    public bool HasCommissionHistory { get; private init; }

    /// <summary>Exact manual discount application total.</summary>
    [JsonInclude]
    [JsonRequired]
    public decimal ActiveManualDiscountAmount { get; private init; }

    /// <summary>Exact sum of all campaign discount applications.</summary>
    [JsonInclude]
    [JsonRequired]
    public decimal ActiveCampaignDiscountAmount { get; private init; }

    /// <summary>Client items in their exact fixed-decimal shape.</summary>
    [JsonInclude]
    public ImmutableArray<PosFloorOrderItemV2> Items { get; }

    /// <summary>Recorded payments; immutable evidence unchanged from V1.</summary>
    [JsonInclude]
    public ImmutableArray<PosFloorPaymentV1> Payments { get; }

    /// <summary>Recorded refunds; immutable evidence unchanged from V1.</summary>
    [JsonInclude]
    public ImmutableArray<PosFloorRefundV1> Refunds { get; }

    /// <summary>Applied campaign rows used for exact campaign discount reconstruction.</summary>
    [JsonInclude]
    public ImmutableArray<PosFloorAppliedCampaignV1> AppliedCampaigns { get; }

    /// <summary>Exact delivery/pre-order discriminator.</summary>
    public PosFloorDeliveryOperationalV1 DeliveryOperational { get; }

    /// <summary>
    /// Customer-account operational presence; omitted from the wire when absent.
    /// </summary>
    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HasActiveCustomerAccountCharge { get; }

    /// <summary>
    /// The exact verified settlement/reversal source operation IDs for a
    /// customer-account open order, trimmed and sorted ordinally.
    /// </summary>
    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<string>? CustomerAccountSettlementPaymentSourceOperationIds { get; }

    /// <summary>
    /// The explicit UTC pre-order service instant, when one is scheduled.
    /// </summary>
    [JsonInclude]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ScheduledForUtc { get; }

    /// <summary>
    /// Pairs a V1 order with the V2 items in matching order, so the private constructor can take
    /// scalar fields from V1 and item detail from V2.
    /// </summary>
    private static PreparedOrder Prepare(
        PosFloorOpenOrderV1 source,
        ImmutableArray<PosFloorOrderItemV2> items)
    {
        // A null source is rejected before any item work starts.
        ArgumentNullException.ThrowIfNull(source);

        // Supplying more than 1024 items is rejected by the shared guard under the name "items".
        var suppliedItems = PosBundleContractGuardV1.MaterializeBounded(
            items,
            1024,
            nameof(items));
        // Item SyncIds must be unique. The dictionary built below needs that, because each V1 item
        // is mapped back to exactly one V2 item by its SyncId.
        PosBundleContractGuardV1.EnsureUnique(
            suppliedItems,
            static item => item.SyncId,
            nameof(items));

        // The source's own items are thrown away and replaced by projections of the supplied V2
        // items, so the V1 and V2 item sets cannot drift apart. On the JsonConstructor path, this
        // means a V1 order is built twice from the same items.
        var sourceWithoutItems = new PosFloorOpenOrderV1(
            source.SyncId,
            source.TableSyncId,
            source.OrderNumber,
            source.OrderType,
            source.Status,
            source.Currency,
            source.TotalAmount,
            source.DiscountAmount,
            source.TaxAmount,
            source.FinalAmount,
            source.AmountPaid,
            source.AmountDue,
            source.ChangeAmount,
            source.RefundDueAmount,
            source.IsPrePaid,
            source.Version,
            source.Notes,
            source.CreatedAtUtc,
            source.UpdatedAtUtc,
            [.. suppliedItems.Select(static item => item.ToV1())],
            source.Payments,
            source.Refunds,
            source.AppliedCampaigns,
            source.DeliveryOperational);

        // PosFloorOpenOrderV1 has normalized, sorted items at this point.
        var bySyncId = suppliedItems.ToDictionary(static item => item.SyncId, StringComparer.Ordinal);
        // Walks the V1 items in their order and looks each one up by SyncId with ordinal
        // comparison. The V2 array therefore ends up in the same sequence as the V1 items, not the
        // caller's order.
        var orderedItems = sourceWithoutItems.Items
            .Select(item => bySyncId[item.SyncId])
            .ToImmutableArray();
        // Returns the rebuilt V1 order, not the caller's source, as the source of every scalar
        // field.
        return new PreparedOrder(sourceWithoutItems, orderedItems);
    }

    /// <summary>
    /// Constructor chaining can pass only one computed value per argument. This record lets a
    /// single Prepare call hand both the rebuilt V1 order and the reordered items to the private
    /// constructor.
    /// </summary>
    private sealed record PreparedOrder(
        PosFloorOpenOrderV1 Source,
        ImmutableArray<PosFloorOrderItemV2> Items);

    /// <summary>
    /// Produces the canonical ID list. Each ID is trimmed, limited to 128 characters with no
    /// control characters, sorted ordinally, and duplicates are rejected.
    /// </summary>
    private static ImmutableArray<string>? NormalizeCustomerAccountSettlementPaymentSourceOperationIds(
        ImmutableArray<string>? values)
    {
        // A null nullable array means "not supplied" and is kept as null rather than turned into
        // an empty list.
        if (values is not { } supplied)
        {
            return null;
        }

        // A default ImmutableArray wrapped in a non-null nullable counts as supplied but
        // uninitialized, so it throws instead of being treated like null.
        if (supplied.IsDefault)
        {
            throw new ArgumentException(
                "Customer-account settlement payment sources must be initialized.",
                nameof(values));
        }

        // The same 1024-entry bound used for items applies to these IDs.
        var materialized = PosBundleContractGuardV1.MaterializeBounded(
            supplied,
            1024,
            nameof(values));
        var normalized = materialized
            .Select(static value =>
            {
                // Null, empty and whitespace-only entries all throw. An entry is not skipped, so
                // the count of supplied IDs cannot shrink silently.
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException(
                        "A customer-account settlement payment source is required.",
                        nameof(values));
                }

                // Trimming happens before the length and duplicate checks. For example, "  op-7 "
                // is measured, sorted and compared as "op-7".
                var id = value.Trim();
                // The 128 limit applies to the trimmed length. A control character anywhere inside
                // the ID, such as an embedded tab, also throws.
                if (id.Length > 128 || id.Any(char.IsControl))
                {
                    throw new ArgumentException(
                        "A customer-account settlement payment source is invalid.",
                        nameof(values));
                }

                return id;
            })
            .OrderBy(static value => value, StringComparer.Ordinal)
            .ToImmutableArray();

        // After the ordinal sort, equal IDs sit next to each other, so comparing neighbours finds
        // every duplicate. For example, "a" and " a" both trim to "a" and throw.
        for (var index = 1; index < normalized.Length; index++)
        {
            if (string.Equals(normalized[index - 1], normalized[index], StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Customer-account settlement payment sources are ambiguous.",
                    nameof(values));
            }
        }

        return normalized;
    }

    /// <summary>
    /// Accepts 0 to 999,999,999.99 with at most two decimal places. 12.30 passes because rounding
    /// it to two places leaves it unchanged. 12.345 rounds to a different value and throws, and so
    /// does any negative amount.
    /// </summary>
    private static decimal ValidateDiscount(decimal value, string parameterName)
    {
        if (value < 0m
            || value > 999_999_999.99m
            || decimal.Round(value, 2) != value)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        return value;
    }

    /// <summary>
    /// Used only by the JsonConstructor overload to build the interim V1 order. The 1024 bound is
    /// applied here as well, before Prepare applies it again.
    /// </summary>
    private static ImmutableArray<PosFloorOrderItemV1> ToV1Items(
        ImmutableArray<PosFloorOrderItemV2> items)
        => [.. PosBundleContractGuardV1.MaterializeBounded(
            items,
            1024,
            nameof(items)).Select(static item => item.ToV1())];
}
