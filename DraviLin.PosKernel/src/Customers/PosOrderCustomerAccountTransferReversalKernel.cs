/*
 * Decides whether an order's customer account transfer can be reversed. It returns either a
 * rejection code with a Turkish user message, or an accepted result with the reversed amount, the
 * new customer balance, the next order version and the table outcome. Evaluate runs its guard
 * checks in a fixed order. It then fingerprints the input snapshot and the decision as SHA-256
 * hashes of JSON payloads, and the decision hash chains the snapshot hash.
 */
namespace DraviLin.PosKernel.Customers;

using System.Collections.Frozen;
using System.Text.Json;
using DraviLin.Determinism;

/// <summary>
/// Rejected results carry only the code and message, with null hashes and zeroed numeric fields;
/// accepted results have no code or message.
/// </summary>
public sealed record PosOrderCustomerAccountTransferReversalResult(
    PosOrderCustomerAccountTransferReversalDisposition Disposition,
    string? RejectionCode,
    string? Message,
    string? PreStateSha256,
    string? ResultSha256,
    long ResultingOrderVersion,
    decimal ReversedAmount,
    decimal ResultingCustomerBalance,
    bool ReturnsToTable,
    decimal AmountDifference,
    decimal BalanceShortfall,
    bool TableNotRestored);

public static class PosOrderCustomerAccountTransferReversalKernel
{
    /// <summary>
    /// Included in both hash payloads, so changing it changes every PreStateSha256 and
    /// ResultSha256.
    /// </summary>
    public const string EngineVersion =
        "pos-order-customer-account-transfer-reversal-kernel-v1";

    /// <summary>
    /// Rejection codes placed in RejectionCode and turned into text by RejectionMessage.
    /// </summary>
    public const string PermissionRequired = "permission-required";

    public const string OrderClosed = "order-closed";

    public const string NoActiveTransfer = "no-active-transfer";

    public const string OrderChanged = "order-changed";

    public const string SettlementCollected = "settlement-collected";

    public const string TableOccupied = "table-occupied";

    public const string CustomerBalanceInsufficient = "customer-balance-insufficient";

    /// <summary>
    /// Matched ordinally, so a status differing only in letter case is not treated as closed.
    /// </summary>
    private static readonly FrozenSet<string> ClosedStatuses = new[]
    {
        "Completed",
        "Cancelled",
        "Refunded",
        "PartiallyRefunded",
        "Merged",
    }.ToFrozenSet(StringComparer.Ordinal);

    public static PosOrderCustomerAccountTransferReversalResult Evaluate(
        PosOrderCustomerAccountTransferReversalCommand? command,
        PosOrderCustomerAccountTransferReversalSnapshot? snapshot,
        PosOrderCustomerAccountTransferReversalMode mode)
    {
        // Identity and sanity failures all report OrderChanged. Excluding long.MaxValue keeps the
        // checked increment of OrderVersion below from overflowing.
        if (command is null
            || snapshot is null
            || !string.Equals(command.OrderStableSyncId, snapshot.OrderStableSyncId, StringComparison.Ordinal)
            || command.Amount <= 0m
            || snapshot.OrderVersion is <= 0 or long.MaxValue)
            return Reject(OrderChanged);

        var bridge = mode == PosOrderCustomerAccountTransferReversalMode.BridgeAccepted;
        if (!bridge && !snapshot.CanIssueRefund)
            return Reject(PermissionRequired);
        // Runs before the active-transfer check, so a closed order reports OrderClosed even when
        // nothing is outstanding.
        if (ClosedStatuses.Contains(snapshot.OrderStatus))
            return Reject(OrderClosed);
        if (!snapshot.HasActiveTransfer || snapshot.OutstandingAmount <= 0m)
            return Reject(NoActiveTransfer);
        if (!string.Equals(command.CustomerStableSyncId, snapshot.OrderCustomerStableSyncId, StringComparison.Ordinal))
            return Reject(OrderChanged);

        // The whole outstanding amount is reversed regardless of command.Amount; a balance of 150
        // with 200 outstanding gives a resulting balance of -50.
        var reverseAmount = snapshot.OutstandingAmount;
        var resultBalance = snapshot.CustomerBalance - reverseAmount;
        // True when the order has a table that another open order holds; it becomes
        // TableNotRestored in the result, and ReturnsToTable is its complement for orders that
        // have a table.
        var wouldRestore = snapshot.TableStableSyncId is not null
            && snapshot.TableHeldByAnotherOpenOrder;
        // These checks apply only outside bridge mode, where the permission check is skipped as
        // well; in bridge mode mismatched amounts, collected settlements, occupied tables and
        // negative balances are still accepted and surface as AmountDifference, BalanceShortfall
        // and TableNotRestored.
        if (!bridge)
        {
            if (command.ExpectedOrderVersion != snapshot.OrderVersion)
                return Reject(OrderChanged);
            if (snapshot.SettledAmount > 0m)
                return Reject(SettlementCollected);
            if (command.Amount != reverseAmount)
                return Reject(OrderChanged);
            if (wouldRestore)
                return Reject(TableOccupied, snapshot.TableName);
            if (resultBalance < 0m)
                return Reject(CustomerBalanceInsufficient);
        }

        // JSON property order follows the anonymous type's declaration order, so reordering these
        // members changes the hash.
        var preState = Hash(new
        {
            EngineVersion,
            snapshot.OrderStableSyncId,
            snapshot.OrderVersion,
            snapshot.OrderStatus,
            snapshot.OrderCustomerStableSyncId,
            snapshot.HasActiveTransfer,
            snapshot.OutstandingAmount,
            snapshot.SettledAmount,
            snapshot.TableStableSyncId,
            snapshot.TableHeldByAnotherOpenOrder,
            snapshot.CustomerBalance,
        });
        var resultingVersion = checked(snapshot.OrderVersion + 1L);
        var restored = snapshot.TableStableSyncId is not null && !wouldRestore;
        // Always zero in first-decision mode, because equality was enforced above; in bridge mode
        // a command amount of 100 against 120 outstanding gives -20.
        var amountDifference = command.Amount - reverseAmount;
        // The -50 balance from the example above gives a shortfall of 50; non-negative balances
        // give 0.
        var shortfall = resultBalance < 0m ? -resultBalance : 0m;
        // Chains the pre-state hash with the command and the decision, including which mode
        // produced it.
        var result = Hash(new
        {
            EngineVersion,
            PreStateSha256 = preState,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.CustomerStableSyncId,
            command.Amount,
            Mode = bridge ? "bridge-accepted" : "first-decision",
            ResultingOrderVersion = resultingVersion,
            ReversedAmount = reverseAmount,
            ResultingCustomerBalance = resultBalance,
            ReturnsToTable = restored,
            AmountDifference = amountDifference,
            BalanceShortfall = shortfall,
        });
        return new PosOrderCustomerAccountTransferReversalResult(
            PosOrderCustomerAccountTransferReversalDisposition.Accepted,
            null,
            null,
            preState,
            result,
            resultingVersion,
            reverseAmount,
            resultBalance,
            restored,
            amountDifference,
            shortfall,
            wouldRestore);
    }

    /// <summary>
    /// Unknown or null codes fall back to the order-changed text; for TableOccupied a blank table
    /// name becomes the generic word for table, otherwise the trimmed name is used.
    /// </summary>
    public static string RejectionMessage(
        string? rejectionCode,
        string? tableName = null) => rejectionCode switch
    {
        PermissionRequired =>
            "Cari aktarımını geri almak için iade yetkisi gerekir; aktarım geri alınmadı. İade yetkisi olan birine geri aldırın.",
        OrderClosed =>
            "Sipariş kapandığı için cari aktarımı geri alınamadı. Gerekirse müşterinin bakiyesini müşteri sayfasından düzeltin.",
        NoActiveTransfer =>
            "Bu siparişte geri alınacak cari aktarımı yok; aktarım zaten geri alınmış olabilir. Siparişi yenileyin.",
        SettlementCollected =>
            "Bu cari borcun bir kısmı ödendiği için aktarım geri alınamadı. Önce alınan ödemeyi Geri al ile geri alın, sonra aktarımı geri alın.",
        TableOccupied =>
            $"{(string.IsNullOrWhiteSpace(tableName) ? "Masa" : tableName.Trim())} şu anda başka açık siparişte; cari aktarımı geri alınmadı. Önce o siparişi kapatın ya da başka masaya taşıyın, sonra yeniden deneyin.",
        CustomerBalanceInsufficient =>
            "Müşteri aktarımdan sonra hesabına ödeme yaptığı için bu borç kapanmış sayılır; aktarım geri alınamadı.",
        _ =>
            "Sipariş bu arada değişti; cari aktarımı geri alınmadı. Siparişi yenileyip yeniden deneyin.",
    };

    private static PosOrderCustomerAccountTransferReversalResult Reject(
        string reason,
        string? tableName = null) => new(
        PosOrderCustomerAccountTransferReversalDisposition.Rejected,
        reason,
        RejectionMessage(reason, tableName),
        null,
        null,
        0,
        0m,
        0m,
        false,
        0m,
        0m,
        false);

    /// <summary>
    /// Serializes the value with default JsonSerializer options and returns the Sha256Hex of the
    /// payload built from that JSON.
    /// </summary>
    private static string Hash<T>(T value) =>
        DeterministicPayloadV1.Create(
            JsonSerializer.Serialize(value)).Sha256Hex;
}
