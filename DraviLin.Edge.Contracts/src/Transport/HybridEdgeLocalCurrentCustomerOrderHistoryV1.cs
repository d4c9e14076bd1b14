/*
 * Carries version 1 of a business's recent customer order history as nested records: customers,
 * their orders, and the orders' items with options. ToJsonUtf8 and Parse use the same JsonOptions
 * from HybridEdgeLocalCurrentGuestServiceContractV1, so bytes written by one side can be read by
 * the other. Parse caps the input size and deserializes. It then walks the whole tree through the
 * IsValid overloads and throws InvalidDataException instead of returning a response that breaks
 * any rule. The UTC, UUID and bounded-text checks are delegated to helpers on that contract class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1(
    int ContractVersion,
    int BusinessId,
    DateTimeOffset CapturedAtUtc,
    DateTimeOffset SinceUtc,
    bool IsComplete,
    IReadOnlyList<HybridEdgeLocalCurrentCustomerOrderHistoryCustomerV1> Customers)
{
    public const int WindowDays = 60;
    public const int MaximumCustomers = 300;
    public const int MaximumOrdersPerCustomer = 5;
    public const int MaximumItemsPerOrder = 100;
    public const int MaximumOptionsPerItem = 30;
    public const int MaximumTextLength = 512;
    public const int MaximumNotesLength = 2_048;
    /// <summary>
    /// 8_388_608 is 8 × 1024 × 1024 bytes, that is 8 MiB.
    /// </summary>
    public const int MaximumResponseBytes = 8_388_608;
    /// <summary>
    /// The same bound is used on both sides for order totals, so totals from -100,000,000 to
    /// 100,000,000 inclusive pass, negative ones included.
    /// </summary>
    private static readonly decimal MaximumMoney = 100_000_000m;

    public byte[] ToJsonUtf8() => JsonSerializer.SerializeToUtf8Bytes(
        this, HybridEdgeLocalCurrentGuestServiceContractV1.JsonOptions);

    public static HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1 Parse(
        ReadOnlySpan<byte> jsonUtf8)
    {
        // The length is checked before deserializing, so an oversized payload is rejected without
        // being parsed at all.
        if (jsonUtf8.Length > MaximumResponseBytes)
            throw new InvalidDataException("The customer order history is too large.");
        HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1? response;
        try
        {
            response = JsonSerializer.Deserialize<
                HybridEdgeLocalCurrentCustomerOrderHistoryResponseV1>(
                jsonUtf8, HybridEdgeLocalCurrentGuestServiceContractV1.JsonOptions);
        }
        catch (JsonException exception)
        {
            // Only JsonException is translated here, so callers see malformed JSON and broken
            // rules as the same InvalidDataException type, with the parser error kept as the inner
            // exception.
            throw new InvalidDataException(
                "The customer order history is not valid JSON.", exception);
        }
        // The conditions short-circuit in order, so the null checks guard the later Count, Any and
        // Select calls. Comparing the ordinal Distinct count with the list count rejects a
        // repeated CustomerStableSyncId: two customers sharing one id give 1 distinct value
        // against a count of 2. Ordinal comparison treats ids that differ only in letter case as
        // different.
        if (response is null
            || response.ContractVersion != 1
            || response.BusinessId <= 0
            || !HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(
                response.CapturedAtUtc)
            || !HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(response.SinceUtc)
            || response.SinceUtc > response.CapturedAtUtc
            || response.Customers is null
            || response.Customers.Count > MaximumCustomers
            || response.Customers.Any(customer => !IsValid(customer))
            || response.Customers
                .Select(customer => customer.CustomerStableSyncId)
                .Distinct(StringComparer.Ordinal).Count() != response.Customers.Count)
            throw new InvalidDataException("The customer order history is not exact.");
        return response;
    }

    /// <summary>
    /// OrderCount may exceed the listed orders because at most MaximumOrdersPerCustomer orders are
    /// sent. OrderCount 12 with 5 orders passes, while OrderCount 3 with 4 orders fails.
    /// </summary>
    private static bool IsValid(
        HybridEdgeLocalCurrentCustomerOrderHistoryCustomerV1 customer)
        => customer is not null
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsUuid(
                customer.CustomerStableSyncId)
            && customer.CustomerId > 0
            && customer.OrderCount >= 0
            && customer.Orders is not null
            && customer.Orders.Count <= MaximumOrdersPerCustomer
            && customer.OrderCount >= customer.Orders.Count
            && customer.Orders.All(IsValid);

    /// <summary>
    /// Order number, type and status must pass IsBoundedText with a limit of 64 and required set.
    /// OrderStableSyncId may be absent but must pass IsUuid when given.
    /// </summary>
    private static bool IsValid(
        HybridEdgeLocalCurrentCustomerOrderHistoryOrderV1 order)
        => order is not null
            && order.OrderId > 0
            && (order.OrderStableSyncId is null
                || HybridEdgeLocalCurrentGuestServiceContractV1.IsUuid(
                    order.OrderStableSyncId))
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                order.OrderNumber, 64, required: true)
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                order.OrderType, 64, required: true)
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                order.Status, 64, required: true)
            && order.TotalAmount >= -MaximumMoney
            && order.TotalAmount <= MaximumMoney
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(order.CreatedAtUtc)
            && order.Items is not null
            && order.Items.Count <= MaximumItemsPerOrder
            && order.Items.All(IsValid);

    /// <summary>
    /// Nullable ids pass when absent or positive, so an id of 0 or below fails. Options must be a
    /// non-null list, possibly empty, of at most MaximumOptionsPerItem entries, each of which is
    /// checked inline.
    /// </summary>
    private static bool IsValid(
        HybridEdgeLocalCurrentCustomerOrderHistoryItemV1 item)
        => item is not null
            && (item.ProductId is null or > 0)
            && (item.ProductStableSyncId is null
                || HybridEdgeLocalCurrentGuestServiceContractV1.IsUuid(
                    item.ProductStableSyncId))
            && (item.ProductVariantId is null or > 0)
            && (item.ProductVariantStableSyncId is null
                || HybridEdgeLocalCurrentGuestServiceContractV1.IsUuid(
                    item.ProductVariantStableSyncId))
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                item.ProductName, MaximumTextLength, required: false)
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                item.VariantName, MaximumTextLength, required: false)
            && item.Quantity > 0
            && item.Quantity <= 100_000
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                item.Notes, MaximumNotesLength, required: false)
            && (item.MenuId is null or > 0)
            && (item.MenuStableSyncId is null
                || HybridEdgeLocalCurrentGuestServiceContractV1.IsUuid(
                    item.MenuStableSyncId))
            && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                item.MenuName, MaximumTextLength, required: false)
            && item.Options is not null
            && item.Options.Count <= MaximumOptionsPerItem
            && item.Options.All(option => option is not null
                && option.ProductOptionId >= 0
                && (option.ProductOptionStableSyncId is null
                    || HybridEdgeLocalCurrentGuestServiceContractV1.IsUuid(
                        option.ProductOptionStableSyncId))
                && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(
                    option.OptionName, MaximumTextLength, required: false));
}

/// <summary>
/// One customer's entry. Parse requires its CustomerStableSyncId to be unique within a response.
/// </summary>
public sealed record HybridEdgeLocalCurrentCustomerOrderHistoryCustomerV1(
    string CustomerStableSyncId,
    int CustomerId,
    int OrderCount,
    IReadOnlyList<HybridEdgeLocalCurrentCustomerOrderHistoryOrderV1> Orders);

/// <summary>
/// One order. During Parse, TotalAmount must lie within plus or minus MaximumMoney and CreatedAtUtc
/// must pass IsUtc.
/// </summary>
public sealed record HybridEdgeLocalCurrentCustomerOrderHistoryOrderV1(
    string? OrderStableSyncId,
    int OrderId,
    string OrderNumber,
    string OrderType,
    string Status,
    decimal TotalAmount,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<HybridEdgeLocalCurrentCustomerOrderHistoryItemV1> Items);
