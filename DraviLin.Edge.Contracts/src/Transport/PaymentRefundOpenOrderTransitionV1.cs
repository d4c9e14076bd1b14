/*
 * Works out how a refund changes an order that is still open: the new amount paid, the new amount
 * due and the status. Create returns null for orders that are not open or have nothing due, so
 * callers handle those through Refusal and SettledStatus. Amounts are rounded to two places, and
 * 0.005 is the tolerance used in comparisons.
 */
using System.IO;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record PaymentRefundOpenOrderTransitionV1(
    string PreviousStatus, decimal FinalAmount, decimal PreviousAmountDue,
    decimal AmountPaid, decimal AmountDue, string Status)
{
    public const string CancelledOrderRefusal = "payment-refund-order-cancelled";
    public const string UnpaidOrderRefusal = "payment-refund-closes-unpaid-order";

    /// <summary>
    /// Exact match of status, final amount and the amount due before the refund. Comparing decimals
    /// ignores trailing zeros, so 10.0 equals 10.00.
    /// </summary>
    public bool MatchesPrevious(string status, decimal finalAmount, decimal amountDue) =>
        PreviousStatus == status && FinalAmount == finalAmount && PreviousAmountDue == amountDue;

    public static bool IsOpenStatus(string? status) => status is
        "New" or "Pending" or "Processing" or "InProgress" or "HandedOver" or
        "Preparing" or "Delivered" or "Ready" or "Verified" or "PartiallyPaid" or "Parked";

    /// <summary>
    /// Returns "Refunded" once the amount returned is within half a cent of the amount captured.
    /// For example, captured 50.00 and returned 49.996 gives Refunded.
    /// </summary>
    public static string SettledStatus(decimal captured, decimal returnedAfter) =>
        returnedAfter >= captured - 0.005m ? "Refunded" : "PartiallyRefunded";

    /// <summary>
    /// A cancelled order is refused first. A full refund is also refused while more than half a
    /// cent was still due.
    /// </summary>
    public static string? Refusal(string previousStatus, decimal previousAmountDue, string resultingStatus) =>
        previousStatus == "Cancelled" ? CancelledOrderRefusal :
        resultingStatus == "Refunded" && previousAmountDue > 0.005m ? UnpaidOrderRefusal : null;

    public static PaymentRefundOpenOrderTransitionV1? Create(
        string previousStatus, decimal finalAmount, decimal previousAmountDue,
        decimal captured, decimal returned)
    {
        if (!IsOpenStatus(previousStatus) || previousAmountDue <= 0m) return null;
        // Example: final amount 100, captured 100, returned 30 gives amountPaid 70 and amountDue
        // 30.
        var amountPaid = decimal.Round(captured - returned, 2, MidpointRounding.AwayFromZero);
        var amountDue = decimal.Round(finalAmount - amountPaid, 2, MidpointRounding.AwayFromZero);
        if (amountPaid < 0m || amountDue < 0m || finalAmount < 0m || previousAmountDue > finalAmount)
            throw new InvalidDataException("The open-order refund balance is invalid.");
        return new PaymentRefundOpenOrderTransitionV1(
            previousStatus, finalAmount, previousAmountDue, amountPaid, amountDue,
            previousStatus == "PartiallyPaid" && amountPaid == 0m ? "Pending" : previousStatus);
    }
}
