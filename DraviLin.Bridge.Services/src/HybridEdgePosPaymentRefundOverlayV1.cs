/*
 * Builds, serializes and parses a payment-refund overlay record that states a refund's amounts,
 * versions, hashes and resulting payment and order statuses. Create derives the totals and
 * statuses from a kernel result, its payload and the source target. GetCanonicalJsonUtf8 and Parse
 * turn the record into canonical JSON bytes and back. Create and Parse both end in Validate, which
 * derives the same values again, so a record from either path must agree with its own fields.
 * Failures surface as InvalidDataException, and temporary byte buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Unknown JSON members make deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePosPaymentRefundOverlayV1(
    string OperationId,
    string CommandSha256,
    string KernelResultSha256,
    string OrderStableSyncId,
    long PreviousVersion,
    long ResultingVersion,
    DateTimeOffset OccurredAtUtc,
    string PaymentSourceOperationId,
    long PreviousPaymentRevision,
    string PaymentTypeStableSyncId,
    string OriginalPaymentReceiptId,
    string OriginalPaymentResultSha256,
    string Reason,
    string CurrencyCode,
    decimal CapturedAmount,
    decimal PreviousReturnedAmount,
    decimal RefundAmount,
    decimal ResultingReturnedAmount,
    decimal RemainingReturnCapacity,
    decimal ChangeAmount,
    decimal OrderLedgerCaptured,
    decimal OrderLedgerReturnedBefore,
    decimal OrderLedgerReturnedAfter,
    string ResultingPaymentStatus,
    string ResultingOrderStatus,
    bool AffectsCashDrawer,
    [property: JsonIgnore(
        Condition = JsonIgnoreCondition.WhenWritingNull)]
    PaymentRefundOpenOrderTransitionV1? OpenOrderTransition = null)
{
    internal const string ProjectionKind = "pos-payment-refund-v1";

    internal static HybridEdgePosPaymentRefundOverlayV1 Create(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentRefundExactEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(evaluation);
        var result = evaluation.KernelResult;
        var payload = evaluation.Payload;
        var target = evaluation.SourceTarget;
        var ledger = target.LedgerEvidence;
        // Only an accepted result that carries both hashes can become an overlay.
        if (!result.IsAccepted || result.ResultSha256 is null || result.CommandSha256 is null)
            throw Invalid();
        // Example: captured 100.00, already refunded 30.00, refund 20.00 gives returnedAfter 50.00
        // and remainingCapacity 50.00.
        var returnedAfter = RoundMoney(
            target.RefundedAmount + result.RefundAmount);
        var remainingCapacity = RoundMoney(
            target.CapturedAmount - returnedAfter);
        // The order ledger is advanced by the same refund amount as the payment, so the payment
        // and order totals move together.
        var ledgerAfter = RoundMoney(
            ledger.TotalReturned + result.RefundAmount);
        // A transition exists only when the payload keeps the order open; its Status then replaces
        // the ledger-derived order status below.
        var transition = payload.PreserveOpenOrder
            ? PaymentRefundOpenOrderTransitionV1.Create(
                target.OrderStatus,
                target.OrderFinalAmount,
                target.OrderAmountDue,
                ledger.TotalCaptured,
                ledgerAfter)
            : null;
        // The payment becomes "Refunded" only when everything captured has been returned, and
        // otherwise stays "Completed".
        var value = new HybridEdgePosPaymentRefundOverlayV1(
            command.OperationId,
            command.ComputeCanonicalSha256(),
            result.ResultSha256,
            payload.OrderStableSyncId,
            payload.ExpectedOrderVersion,
            result.ResultingOrderVersion,
            command.CreatedAtUtc,
            payload.PaymentSourceOperationId,
            payload.ExpectedPaymentRevision,
            payload.PaymentTypeStableSyncId,
            payload.OriginalPaymentReceiptId,
            payload.OriginalPaymentResultSha256,
            payload.Reason,
            payload.CurrencyCode,
            target.CapturedAmount,
            target.RefundedAmount,
            result.RefundAmount,
            returnedAfter,
            remainingCapacity,
            payload.ChangeAmount,
            ledger.TotalCaptured,
            ledger.TotalReturned,
            ledgerAfter,
            returnedAfter == target.CapturedAmount
                ? "Refunded"
                : "Completed",
            transition?.Status
                ?? (ledgerAfter == ledger.TotalCaptured
                    ? "Refunded" : "PartiallyRefunded"),
            target.AffectsCashDrawer,
            transition);
        // Validate rechecks everything just derived, so Create never returns a record that Parse
        // would reject.
        return Validate(value);
    }

    internal byte[] GetCanonicalJsonUtf8()
    {
        // Default options are used, so property names and layout come from the record itself
        // before canonicalization.
        var raw = JsonSerializer.SerializeToUtf8Bytes(
            this,
            (JsonSerializerOptions?)null);
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            // The unsorted serializer output is cleared whether canonicalization succeeds or
            // throws.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Input is accepted only if it is already canonical, so each valid overlay has exactly one
    /// byte form.
    /// </summary>
    internal static HybridEdgePosPaymentRefundOverlayV1 Parse(
        ReadOnlySpan<byte> canonicalUtf8)
    {
        var raw = canonicalUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            // FixedTimeEquals also returns false when the lengths differ, so any reordering, extra
            // whitespace or other non-canonical difference is rejected.
            if (!CryptographicOperations.FixedTimeEquals(raw, canonical))
                throw Invalid();
            var value = JsonSerializer.Deserialize<
                HybridEdgePosPaymentRefundOverlayV1>(
                raw,
                (JsonSerializerOptions?)null)
                ?? throw Invalid();
            return Validate(value);
        }
        catch (Exception error)
            when (error is JsonException or
                ArgumentException or
                InvalidOperationException or
                OverflowException)
        {
            throw Invalid(error);
        }
        finally
        {
            // Both the copy and the canonical form are cleared on every exit path; canonical
            // starts empty so clearing is harmless if canonicalization failed.
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Recomputes the derived amounts and statuses from the stored fields and requires the stored
    /// values to match, rather than trusting them.
    /// </summary>
    private static HybridEdgePosPaymentRefundOverlayV1 Validate(
        HybridEdgePosPaymentRefundOverlayV1 value)
    {
        var returnedAfter = RoundMoney(
            value.PreviousReturnedAmount + value.RefundAmount);
        var capacity = RoundMoney(
            value.CapturedAmount - value.ResultingReturnedAmount);
        var ledgerAfter = RoundMoney(
            value.OrderLedgerReturnedBefore + value.RefundAmount);
        var expectedPaymentStatus =
            value.ResultingReturnedAmount == value.CapturedAmount
                ? "Refunded"
                : "Completed";
        var expectedOrderStatus =
            value.OrderLedgerReturnedAfter == value.OrderLedgerCaptured
                ? "Refunded"
                : "PartiallyRefunded";
        // A stored transition must equal one rebuilt from its own inputs and the ledger totals,
        // and its Status then becomes the expected order status.
        if (value.OpenOrderTransition is { } transition)
        {
            if (transition != PaymentRefundOpenOrderTransitionV1.Create(
                transition.PreviousStatus,
                transition.FinalAmount,
                transition.PreviousAmountDue,
                value.OrderLedgerCaptured,
                value.OrderLedgerReturnedAfter))
            {
                throw Invalid();
            }
            expectedOrderStatus = transition.Status;
        }
        // Checking PreviousVersion against long.MaxValue first means the checked increment can
        // never overflow, and ResultingVersion must be exactly one higher; the payment revision
        // must also fit in an unsigned 32-bit value.
        var valid =
            CanonicalGuid(value.OperationId) &&
            CanonicalGuid(value.OrderStableSyncId) &&
            CanonicalGuid(value.PaymentSourceOperationId) &&
            CanonicalGuid(value.PaymentTypeStableSyncId) &&
            HybridEdgeOperationalReceiptIdV1.IsSupported(
                value.OriginalPaymentReceiptId) &&
            Sha(value.CommandSha256) &&
            Sha(value.KernelResultSha256) &&
            Sha(value.OriginalPaymentResultSha256) &&
            value.PreviousVersion > 0 &&
            value.PreviousVersion != long.MaxValue &&
            value.ResultingVersion ==
                checked(value.PreviousVersion + 1L) &&
            value.PreviousPaymentRevision is > 0 and <= uint.MaxValue &&
            value.OccurredAtUtc != default &&
            value.OccurredAtUtc.Offset == TimeSpan.Zero &&
            value.Reason is
            {
                // The reason must be 1 to 500 characters, have no leading or trailing whitespace
                // and contain no control characters; the only currency accepted is TRY.
                Length: > 0 and <= 500
            } &&
            value.Reason == value.Reason.Trim() &&
            !value.Reason.Any(char.IsControl) &&
            value.CurrencyCode == "TRY" &&
            Money(value.CapturedAmount, true) &&
            Money(value.PreviousReturnedAmount) &&
            Money(value.RefundAmount, true) &&
            Money(value.ResultingReturnedAmount, true) &&
            Money(value.RemainingReturnCapacity) &&
            Money(value.ChangeAmount) &&
            Money(value.OrderLedgerCaptured, true) &&
            Money(value.OrderLedgerReturnedBefore) &&
            Money(value.OrderLedgerReturnedAfter, true) &&
            value.PreviousReturnedAmount < value.CapturedAmount &&
            returnedAfter == value.ResultingReturnedAmount &&
            value.ResultingReturnedAmount <= value.CapturedAmount &&
            capacity == value.RemainingReturnCapacity &&
            value.OrderLedgerReturnedBefore < value.OrderLedgerCaptured &&
            ledgerAfter == value.OrderLedgerReturnedAfter &&
            value.OrderLedgerReturnedAfter <= value.OrderLedgerCaptured &&
            value.ResultingPaymentStatus == expectedPaymentStatus &&
            value.ResultingOrderStatus == expectedOrderStatus;
        // A single failed condition rejects the whole record, without saying which one failed.
        return valid ? value : throw Invalid();
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated form that Guid produces for "D", and rejects the
    /// all-zero Guid, so uppercase or braced text fails even if it parses.
    /// </summary>
    private static bool CanonicalGuid(string? value)
    {
        return Guid.TryParseExact(value, "D", out var parsed) &&
            parsed != Guid.Empty &&
            value == parsed.ToString("D");
    }

    /// <summary>
    /// A null value gives a null length, which is not 64, so null fails before the character check
    /// runs.
    /// </summary>
    private static bool Sha(string? value) =>
        value?.Length == 64 &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Amounts must be between 0 (or 0.01 when positive) and 999,999,999.99 and have at most two
    /// decimal places; 1.005 rounds to 1.01, differs, and fails.
    /// </summary>
    private static bool Money(
        decimal value,
        bool positive = false)
    {
        return value >= (positive ? 0.01m : 0m) &&
            value <= 999_999_999.99m &&
            RoundMoney(value) == value;
    }

    /// <summary>
    /// Midpoints round away from zero, so 0.005 becomes 0.01 and -0.005 becomes -0.01.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    private static InvalidDataException Invalid(
        Exception? inner = null) =>
        new(
            "The payment-refund overlay is invalid.",
            inner);
}
