/*
 * Defines a versioned payload listing receipt print reads, where construction fails with
 * ArgumentException instead of producing a partial object. The outer record checks the contract
 * version, the fixed printer-configuration resource name and a limit of 32 receipts, then requires
 * the entries to be non-null, unique and ascending by OrderId. Each entry validates its own fields
 * in its own constructor, and both records reject unknown JSON members.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosReceiptPrintReadPayloadV1
{
    public const string ResourceName = "receiptPrintReads";
    public const string ExpectedPrinterConfigurationResourceName = "printerConfiguration";
    public const int CurrentContractVersion = 1;
    public const int MaximumReceiptCount = 32;
    public const int MaximumItemsPerReceipt = 64;
    public const int MaximumOptionsPerItem = 16;
    public const int MaximumPaymentsPerReceipt = 100;
    public const int MaximumRefundsPerReceipt = 64;

    [JsonConstructor]
    public PosReceiptPrintReadPayloadV1(
        int contractVersion,
        string printerConfigurationResourceName,
        IReadOnlyList<PosReceiptPrintReadEntryV1> receipts)
    {
        // The null check on receipts must come before Count is read; a list of more than 32
        // entries is rejected before it is copied.
        if (contractVersion != CurrentContractVersion
            || !string.Equals(
                printerConfigurationResourceName,
                ExpectedPrinterConfigurationResourceName,
                StringComparison.Ordinal)
            || receipts is null
            || receipts.Count > MaximumReceiptCount)
        {
            throw new ArgumentException("The receipt print read payload is invalid.");
        }
        // ToArray takes one copy, so the later checks and the stored list do not depend on the
        // caller's list afterwards.
        var receiptArray = receipts.ToArray();
        // The null check runs first so that the OrderId selectors never see a null entry. Ids 3,
        // 7, 9 pass; 7, 3 fails the order comparison; 3, 3 passes the order comparison, but
        // Distinct leaves 1 id for 2 entries.
        if (receiptArray.Any(receipt => receipt is null)
            || !receiptArray.Select(receipt => receipt.OrderId)
                .SequenceEqual(receiptArray.Select(receipt => receipt.OrderId).Order())
            || receiptArray.Select(receipt => receipt.OrderId).Distinct().Count() != receiptArray.Length)
        {
            throw new ArgumentException("Receipt print read entries must be unique and sorted.", nameof(receipts));
        }

        ContractVersion = contractVersion;
        PrinterConfigurationResourceName = printerConfigurationResourceName;
        Receipts = Array.AsReadOnly(receiptArray);
    }

    public int ContractVersion { get; }
    public string PrinterConfigurationResourceName { get; }
    public IReadOnlyList<PosReceiptPrintReadEntryV1> Receipts { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosReceiptPrintReadEntryV1
{
    [JsonConstructor]
    public PosReceiptPrintReadEntryV1(
        int orderId,
        string orderSyncId,
        int orderVersion,
        int paymentCount)
    {
        // Ids and versions must be positive, and paymentCount must be 0 to 100. orderSyncId must
        // be a non-empty GUID in hyphenated D form, written exactly as ToString("D") writes it,
        // which is lowercase, so an uppercase GUID parses but fails the final comparison.
        if (orderId <= 0
            || orderVersion <= 0
            || paymentCount is < 0 or > PosReceiptPrintReadPayloadV1.MaximumPaymentsPerReceipt
            || !Guid.TryParseExact(orderSyncId, "D", out var syncId)
            || syncId == Guid.Empty
            || !string.Equals(orderSyncId, syncId.ToString("D"), StringComparison.Ordinal))
        {
            throw new ArgumentException("The receipt print read entry is invalid.");
        }
        OrderId = orderId;
        OrderSyncId = orderSyncId;
        OrderVersion = orderVersion;
        PaymentCount = paymentCount;
    }

    public int OrderId { get; }
    public string OrderSyncId { get; }
    public int OrderVersion { get; }
    public int PaymentCount { get; }
}
