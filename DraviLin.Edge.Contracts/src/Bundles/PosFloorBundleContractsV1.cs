/*
 * Defines immutable version-1 records for a POS floor bundle and a validator for its serialized
 * payload. Constructors route their inputs through the guard helpers, which apply bounds,
 * allowlists, uniqueness and sorting. Each record rejects unknown JSON members when deserialized.
 * The validator first bounds the raw byte length. It then hands parsing and scope matching to the
 * shared parser, along with its own shape check that requires financial properties on orders,
 * payments, refunds, items and options whenever their section is marked available.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOrderDetailsV1
{
    public const int MaximumOpenOrderCount = 10000;
    public PosFloorOrderDetailsV1(ImmutableArray<PosFloorOpenOrderV1> openOrders)
    {
        // Materialized once, so the uniqueness check and the sort both work over the same bounded
        // sequence.
        var materialized = PosBundleContractGuardV1.MaterializeBounded(openOrders,MaximumOpenOrderCount,nameof(openOrders));
        PosBundleContractGuardV1.EnsureUnique(materialized,static item=>item.SyncId,nameof(openOrders));
        // Newest first. UpdatedAtUtc is used when present, otherwise CreatedAtUtc, and ties fall
        // back to SyncId compared ordinally and descending, so the result does not depend on input
        // order. For example, A (created 10:00, updated 10:30) sorts before B (created 10:15,
        // never updated).
        OpenOrders = materialized
            .OrderByDescending(static item=>item.UpdatedAtUtc ?? item.CreatedAtUtc)
            .ThenByDescending(static item=>item.SyncId,StringComparer.Ordinal)
            .ToImmutableArray();
    }
    [JsonInclude] public ImmutableArray<PosFloorOpenOrderV1> OpenOrders {get;}
}
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorCustomerContactsV1
{
    public const int MaximumContactCount = 10000;
    /// <summary>
    /// Keyed by OrderSyncId, with the same 10000 limit as open orders.
    /// </summary>
    public PosFloorCustomerContactsV1(ImmutableArray<PosFloorCustomerContactV1> items) => Items = PosBundleContractGuardV1.SortUnique(
        items,MaximumContactCount,static item=>item.OrderSyncId,nameof(items));
    [JsonInclude] public ImmutableArray<PosFloorCustomerContactV1> Items {get;}
}

public static class PosFloorPayloadV1Validator
{
    public static PosFloorPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // The byte bound is checked before any parsing, so an oversized payload is refused without
        // being read.
        EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        // The three selectors let the shared parser compare the parsed scope against the expected
        // business, user-scope hash and role version. The shape check is passed in as a callback
        // that takes the JSON root.
        return PosBundlePayloadParserV1.ParseAndValidate<PosFloorPayloadV1>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            payload=>payload.Scope.BusinessId,
            payload=>payload.Scope.UserScopeSha256,
            payload=>payload.Scope.RoleVersion,
            ValidateRequiredFinancialShape);
    }

    public static void EnsureCanonicalPayloadSize(int canonicalPayloadBytes)
    {
        // Accepts 0 through 4,194,304 bytes inclusive (4 MiB). A negative count is rejected with
        // the same exception.
        if(canonicalPayloadBytes<0||canonicalPayloadBytes>4194304)
            throw new ArgumentOutOfRangeException(nameof(canonicalPayloadBytes),
                "The canonical POS floor payload exceeds its byte bound.");
    }

    /// <summary>
    /// Checks only that the properties exist, so a property present with a JSON null still passes
    /// and values are never inspected. The first missing property throws a JsonException that names
    /// it.
    /// </summary>
    internal static void ValidateRequiredFinancialShape(JsonElement root)
    {
        // Treat an absent available section as out of this projection's domain
        // rather than rejecting the payload or turning absence into a zero value.
        if(TryGetAvailableSectionData(root,"board",out var board)
            && board.TryGetProperty("openOrderSummaries",out var openOrderSummaries)
            && openOrderSummaries.ValueKind==JsonValueKind.Array)
        {
            // Each summary must be an object carrying all three properties; a non-object element
            // fails RequireProperty.
            foreach(var summary in openOrderSummaries.EnumerateArray())
            {
                RequireProperty(summary,"isPrePaid");
                RequireProperty(summary,"changeAmount");
                RequireProperty(summary,"refundDueAmount");
            }
        }

        // A missing or unavailable orderDetails section, or an openOrders that is not an array,
        // ends validation here, so targetedOrder is not checked in that case.
        if(!TryGetAvailableSectionData(root,"orderDetails",out var details)
            || !details.TryGetProperty("openOrders",out var detailOrders)
            || detailOrders.ValueKind!=JsonValueKind.Array)
            return;

        // Covers every open order plus targetedOrder when it is an object, and applies identical
        // rules to both.
        foreach(var order in EnumerateDetailOrders(detailOrders,details))
        {
            RequireProperty(order,"isPrePaid");
            RequireProperty(order,"changeAmount");
            RequireProperty(order,"refundDueAmount");
            // Nested collections are optional. When present as arrays, each element must be an
            // object with the listed property.
            if(order.TryGetProperty("payments",out var payments) && payments.ValueKind==JsonValueKind.Array)
                foreach(var payment in payments.EnumerateArray())
                    RequireProperty(payment,"isCampaignDiscount");
            if(order.TryGetProperty("refunds",out var refunds) && refunds.ValueKind==JsonValueKind.Array)
                foreach(var refund in refunds.EnumerateArray())
                    RequireProperty(refund,"originalPaymentAllocations");
            if(order.TryGetProperty("items",out var items) && items.ValueKind==JsonValueKind.Array)
                foreach(var item in items.EnumerateArray())
                {
                    RequireProperty(item,"extraCharge");
                    RequireProperty(item,"isPreparationWorkflowBypassed");
                    if(item.TryGetProperty("options",out var options) && options.ValueKind==JsonValueKind.Array)
                        foreach(var option in options.EnumerateArray())
                        {
                            RequireProperty(option,"optionGroupSyncId");
                            RequireProperty(option,"optionGroupName");
                        }
                }
        }
    }

    /// <summary>
    /// Lazily yields the open orders in array order, then the targeted order last. A targetedOrder
    /// that is null or not an object is skipped.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateDetailOrders(JsonElement openOrders,JsonElement orderDetails)
    {
        foreach(var order in openOrders.EnumerateArray())
            yield return order;
        if(orderDetails.TryGetProperty("targetedOrder",out var targeted) && targeted.ValueKind==JsonValueKind.Object)
            yield return targeted;
    }

    private static bool TryGetAvailableSectionData(JsonElement root,string propertyName,out JsonElement data)
    {
        // The out value must be assigned before the condition chain can short-circuit.
        data=default;
        // A section counts only when it is an object whose state is exactly the string "available"
        // (case-sensitive) and whose data is an object. For example, state "Available", or data
        // given as an array, yields false.
        return root.TryGetProperty(propertyName,out var section)
            && section.ValueKind==JsonValueKind.Object
            && section.TryGetProperty("state",out var state)
            && state.ValueKind==JsonValueKind.String
            && state.GetString()=="available"
            && section.TryGetProperty("data",out data)
            && data.ValueKind==JsonValueKind.Object;
    }

    private static void RequireProperty(JsonElement element,string propertyName)
    {
        // Also throws for non-object elements, so an array entry such as a number or null is
        // reported as missing the property.
        if(element.ValueKind!=JsonValueKind.Object || !element.TryGetProperty(propertyName,out _))
            throw new JsonException(FormattableString.Invariant($"The POS floor payload is missing required '{propertyName}' data."));
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorPaymentV1
{
    public const int MaximumAllocationCount = 1024;
    private const decimal MaximumMoney = 999999999.99m;
    [JsonConstructor]
    public PosFloorPaymentV1(string stableReadKey,string paymentTypeSyncId,decimal amount,string status,
        string currency,bool isReversed,bool isCampaignDiscount,DateTimeOffset paymentDateUtc,ImmutableArray<PosFloorPaymentAllocationV1> allocations)
    {
        StableReadKey=PosBundleContractGuardV1.NormalizeStableReadKey(stableReadKey,nameof(stableReadKey));
        PaymentTypeSyncId=PosBundleContractGuardV1.NormalizeSyncId(paymentTypeSyncId,nameof(paymentTypeSyncId));
        // Compared ordinally, after normalization, against one reserved identifier.
        var campaignId = string.Equals(
            PaymentTypeSyncId,"ca6d0000-0000-4000-8000-000000000001",StringComparison.Ordinal);
        // The flag and the reserved identity must agree both ways. The flag set with another id
        // throws, and the reserved id with the flag clear also throws.
        if(isCampaignDiscount != campaignId)
            throw new ArgumentException("Campaign-discount evidence must use its reserved stable identity.",nameof(paymentTypeSyncId));
        Amount=PosBundleContractGuardV1.ValidatePositive(amount,MaximumMoney,nameof(amount));
        Status=PosBundleContractGuardV1.ValidateAllowlistedValue(status,PosFloorContractValuesV1.PaymentStatuses,20,nameof(status));
        Currency=PosBundleContractGuardV1.ValidateCurrency(currency,nameof(currency));
        IsReversed=isReversed;
        IsCampaignDiscount=isCampaignDiscount;
        PaymentDateUtc=PosBundleContractGuardV1.ValidateUtc(paymentDateUtc,nameof(paymentDateUtc));
        Allocations=PosBundleContractGuardV1.SortUnique(allocations,MaximumAllocationCount,
            static item=>item.StableReadKey,nameof(allocations));
        // The allocation totals may equal but not exceed Amount. For example, 4.00 and 6.00 fit a
        // 10.00 payment, while 4.00 and 6.01 throw. At most 1024 totals, each under the money
        // maximum, keeps the decimal sum far from overflow.
        if(Allocations.Sum(static item=>item.TotalAmount)>Amount)
            throw new ArgumentException("Payment allocations cannot exceed payment amount.",nameof(allocations));
    }

    /// <summary>
    /// Passes false for the campaign flag, so this overload throws when given the reserved campaign
    /// identifier.
    /// </summary>
    public PosFloorPaymentV1(string stableReadKey,string paymentTypeSyncId,decimal amount,string status,
        string currency,bool isReversed,DateTimeOffset paymentDateUtc,ImmutableArray<PosFloorPaymentAllocationV1> allocations)
        : this(stableReadKey,paymentTypeSyncId,amount,status,currency,isReversed,false,paymentDateUtc,allocations)
    {
    }

    public string StableReadKey { get; }
    public string PaymentTypeSyncId { get; }
    public decimal Amount { get; }
    public string Status { get; }
    public string Currency { get; }
    public bool IsReversed { get; }
    public bool IsCampaignDiscount { get; }
    public DateTimeOffset PaymentDateUtc { get; }
    [JsonInclude]
    public ImmutableArray<PosFloorPaymentAllocationV1> Allocations { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorPaymentAllocationV1
{
    private const decimal MaximumMoney = 999999999.99m;
    private const decimal MaximumQuantity = 999999.99m;

    public PosFloorPaymentAllocationV1(string stableReadKey,string itemSyncId,decimal quantity,
        decimal unitPrice,decimal totalAmount)
    {
        StableReadKey=PosBundleContractGuardV1.NormalizeStableReadKey(stableReadKey,nameof(stableReadKey));
        ItemSyncId=PosBundleContractGuardV1.NormalizeSyncId(itemSyncId,nameof(itemSyncId));
        // Quantity must be above zero, while price and total may be zero.
        Quantity=PosBundleContractGuardV1.ValidatePositive(quantity,MaximumQuantity,nameof(quantity));
        UnitPrice=PosBundleContractGuardV1.ValidateNonNegative(unitPrice,MaximumMoney,nameof(unitPrice));
        TotalAmount=PosBundleContractGuardV1.ValidateNonNegative(totalAmount,MaximumMoney,nameof(totalAmount));
        // Exact decimal equality with no rounding: 3 × 0.333 requires a total of 0.999, and 1.00
        // is rejected. Differing scale is fine, since 7.0 equals 7.00.
        if(Quantity*UnitPrice!=TotalAmount)
            throw new ArgumentException("Payment allocation total must equal quantity times unit price.",nameof(totalAmount));
    }

    public string StableReadKey { get; }
    public string ItemSyncId { get; }
    public decimal Quantity { get; }
    public decimal UnitPrice { get; }
    public decimal TotalAmount { get; }
}
