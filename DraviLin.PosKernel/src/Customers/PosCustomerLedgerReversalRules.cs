/*
 * Holds the rules for reversing a manual customer ledger entry: which entries qualify, which
 * refusal code applies, and how the reversing entry's description and reference are built. The
 * transaction type and refusal codes are exposed as constants. Two records follow that carry
 * command and snapshot data for reversing an order's transfer to a customer account.
 */
using System.Globalization;

namespace DraviLin.PosKernel.Customers;

public static class PosCustomerLedgerReversalRules
{
    public const string TransactionType = "ManualAdjustmentReversal";
    public const string DescriptionPrefix = "Geri alındı: ";
    public const string DefaultReason = "Yanlış eklenen borç";
    public const string AlreadyReversedReason = "customer_ledger_reversal_already_reversed";
    public const string NotReversibleReason = "customer_ledger_reversal_not_reversible";
    public const string NotFoundReason = "customer_ledger_reversal_not_found";
    public const string AmountMismatchReason = "customer_ledger_reversal_amount_mismatch";

    /// <summary>
    /// Only positive Credit or ManualAdjustment entries with no order or payment link qualify. A
    /// source operation id must be absent or parse as a "D"-format GUID.
    /// </summary>
    public static bool IsReversible(string type, decimal amount, long? orderId, long? paymentId,
        bool isReversed, string? sourceOperationId)
        => (type == "Credit" || type == "ManualAdjustment") && amount > 0 && orderId == null
            && paymentId == null && !isReversed
            && (string.IsNullOrEmpty(sourceOperationId) || Guid.TryParseExact(sourceOperationId, "D",
                out _));

    public static string? RefusalReason(string type, decimal amount, long? orderId, long? paymentId,
        bool isReversed, string? sourceOperationId, decimal reversalAmount)
    {
        // Already-reversed is tested first, so such entries report that code rather than
        // not-reversible. The amount must then match exactly, so 50.00 against 49.99 gives the
        // mismatch code.
        if (isReversed) return AlreadyReversedReason;
        if (!IsReversible(type, amount, orderId, paymentId, isReversed, sourceOperationId))
            return NotReversibleReason;
        if (amount != reversalAmount) return AmountMismatchReason;
        return null;
    }

    public static string Description(string? reason)
    {
        // A blank or null reason falls back to DefaultReason, and the prefixed text is cut to its
        // first 200 characters.
        var trimmed = string.IsNullOrWhiteSpace(reason) ? DefaultReason : reason.Trim();
        var description = DescriptionPrefix + trimmed;
        return description.Length <= 200 ? description : description[..200];
    }

    /// <summary>
    /// Uses invariant culture, so 42 always gives "#42".
    /// </summary>
    public static string Reference(long ledgerTransactionId)
        => "#" + ledgerTransactionId.ToString(CultureInfo.InvariantCulture);
}

public sealed record PosOrderCustomerAccountTransferReversalCommand(
    string OrderStableSyncId, long ExpectedOrderVersion, string CustomerStableSyncId, decimal Amount);

public sealed record PosOrderCustomerAccountTransferReversalSnapshot(
    string OrderStableSyncId, long OrderVersion, string OrderStatus,
    string? OrderCustomerStableSyncId, bool HasActiveTransfer, decimal OutstandingAmount,
    decimal SettledAmount, string? TableStableSyncId, string? TableName,
    bool TableHeldByAnotherOpenOrder, decimal CustomerBalance, bool CanIssueRefund);
