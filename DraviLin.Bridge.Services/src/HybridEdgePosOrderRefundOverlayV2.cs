/*
 * Builds, serializes and re-checks an immutable record of an accepted order refund from a typed
 * command and the kernel's evaluation of it. Create copies fields from an accepted result and
 * Parse reads canonical JSON bytes. Both end in Validate, so every instance they return has passed
 * the same checks. GetCanonicalJsonUtf8 and Parse round-trip through canonical UTF-8, and the
 * temporary byte buffers are zeroed after use.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Unknown JSON members make deserialization fail, so Parse rejects payloads that carry extra
/// fields instead of dropping them.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePosOrderRefundOverlayV2(
    string OperationId,
    string CommandSha256,
    string KernelResultSha256,
    string OrderStableSyncId,
    long PreviousVersion,
    long ResultingVersion,
    DateTimeOffset OccurredAtUtc,
    string SelectionKind,
    string Reason,
    string CurrencyCode,
    decimal RefundAmount,
    decimal ResultingLedgerReturned,
    decimal ResultingAmountDue,
    decimal ResultingChangeAmount,
    decimal ResultingRefundDueAmount,
    string ResultingOrderStatus,
    System.Collections.Immutable.ImmutableArray<PosOrderRefundOperationalItem> ItemReturns,
    System.Collections.Immutable.ImmutableArray<PosOrderRefundOperationalTender> TenderAllocations,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PosOrderRefundRuntimeCurrentState? LocalCurrentBase = null)
{
    internal const string ProjectionKind = "pos-order-refund-v1";

    internal static HybridEdgePosOrderRefundOverlayV2 Create(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosOrderRefundExactEvaluationV2 evaluation)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(evaluation);
        var result = evaluation.Runtime.KernelResult;
        var operation = evaluation.Runtime.Command;
        // An overlay is built only from an accepted result that has both a result hash and a
        // resulting status; anything else throws before construction.
        if (result.Disposition != PosOrderRefundOperationalDisposition.Accepted
            || result.ResultSha256 is null
            || result.ResultingOrderStatus is null)
            throw Invalid();
        // The command hash is computed from the command itself. OccurredAtUtc is the command's
        // creation time, which Validate requires to be non-default with a zero offset.
        return Validate(new HybridEdgePosOrderRefundOverlayV2(
            command.OperationId,
            command.ComputeCanonicalSha256(),
            result.ResultSha256,
            operation.OrderStableSyncId,
            result.PreviousOrderVersion,
            result.ResultingOrderVersion,
            command.CreatedAtUtc,
            operation.SelectionKind,
            operation.Reason,
            operation.CurrencyCode,
            result.RefundAmount,
            result.ResultingLedgerReturned,
            result.ResultingAmountDue,
            result.ResultingChangeAmount,
            result.ResultingRefundDueAmount,
            result.ResultingOrderStatus,
            result.ItemReturns,
            result.TenderAllocations,
            evaluation.Runtime.LocalCurrentBase));
    }

    internal byte[] GetCanonicalJsonUtf8()
    {
        var raw = JsonSerializer.SerializeToUtf8Bytes(this);
        // The finally block zeroes the serializer's buffer even when canonicalization throws.
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    internal static HybridEdgePosOrderRefundOverlayV2 Parse(ReadOnlySpan<byte> canonicalUtf8)
    {
        var raw = canonicalUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            // Input must already be canonical: it is canonicalized again and compared byte for
            // byte, so the same JSON with other key order or whitespace is rejected.
            if (!CryptographicOperations.FixedTimeEquals(raw, canonical)) throw Invalid();
            return Validate(JsonSerializer.Deserialize<HybridEdgePosOrderRefundOverlayV2>(raw)
                ?? throw Invalid());
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException
            or InvalidOperationException or OverflowException)
        {
            // JSON, argument, invalid-operation and overflow failures are rewrapped as
            // InvalidDataException; an overflow can come from the checked version increment in
            // Validate. Other exception types pass through unchanged.
            throw Invalid(ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            // canonical starts as an empty array, so zeroing it here does no harm when
            // canonicalization failed before assigning it.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgePosOrderRefundOverlayV2 Validate(
        HybridEdgePosOrderRefundOverlayV2 value)
    {
        // A cancellation-excess refund must have an empty but non-default ItemReturns, zero due,
        // change and refund-due amounts, and a Cancelled, Paid or Completed status. Full and items
        // refunds need at least one item return and a Refunded or PartiallyRefunded status.
        var cancelExcess = value.SelectionKind == "cancellation-excess";
        var expectedStatus = cancelExcess
            ? value.ResultingOrderStatus is "Cancelled" or "Paid" or "Completed"
            : value.ResultingOrderStatus is "Refunded" or "PartiallyRefunded";
        var expectedEmpty = cancelExcess ? !value.ItemReturns.IsDefault && value.ItemReturns.IsEmpty
            : !value.ItemReturns.IsDefaultOrEmpty;
        bool dueInvariant = Money(value.ResultingAmountDue) && Money(value.ResultingChangeAmount)
            && Money(value.ResultingRefundDueAmount)
            && (!cancelExcess || (value.ResultingAmountDue == 0m
                && value.ResultingChangeAmount == 0m && value.ResultingRefundDueAmount == 0m));
        // ResultingVersion must be exactly PreviousVersion plus one, for example 7 then 8. Tender
        // allocations must add up exactly to RefundAmount, for example 30.00 plus 20.50 for a
        // 50.50 refund.
        if (!CanonicalGuid(value.OperationId) || !CanonicalGuid(value.OrderStableSyncId)
            || !Sha(value.CommandSha256) || !Sha(value.KernelResultSha256)
            || value.PreviousVersion <= 0 || value.PreviousVersion == long.MaxValue
            || value.ResultingVersion != checked(value.PreviousVersion + 1L)
            || value.OccurredAtUtc == default(DateTimeOffset)
            || value.OccurredAtUtc.Offset != TimeSpan.Zero
            || value.SelectionKind is not ("full" or "items" or "cancellation-excess")
            || value.Reason is null
            || value.Reason.Length is < 1 or > 500
            || value.Reason.Any(char.IsControl)
            || value.CurrencyCode != "TRY"
            || !Money(value.RefundAmount, true) || !Money(value.ResultingLedgerReturned, true)
            || !dueInvariant || !expectedStatus || !expectedEmpty
            || value.TenderAllocations.IsDefaultOrEmpty
            || value.TenderAllocations.Sum(static item => item.AllocationAmount)
                != value.RefundAmount)
            throw Invalid();
        // The optional local base is checked against the order id and the previous version. The
        // same object is passed as both state arguments.
        if (value.LocalCurrentBase is not null)
            PosOrderRefundRuntimeAdapter.RequireCurrentStateBinding(value.LocalCurrentBase,
                value.LocalCurrentBase, value.OrderStableSyncId, value.PreviousVersion);
        return value;
    }

    /// <summary>
    /// Because ToString("D") gives lowercase text, an uppercase or brace-wrapped GUID fails the
    /// round-trip comparison, and so does the all-zero GUID.
    /// </summary>
    private static bool CanonicalGuid(string? value)
        => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty
            && value == guid.ToString("D");
    /// <summary>
    /// Null fails because null?.Length is never 64; uppercase hex is rejected.
    /// </summary>
    private static bool Sha(string? value)
        => value?.Length == 64 && value.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    /// <summary>
    /// Values need at most two decimals within the range: 12.345 fails because rounding gives
    /// 12.34, while 12.50 passes.
    /// </summary>
    private static bool Money(decimal value, bool positive = false)
        => value >= (positive ? 0.01m : 0m) && value <= 999_999_999.99m
            && decimal.Round(value, 2) == value;
    private static InvalidDataException Invalid(Exception? inner = null)
        => new("The order-refund overlay is invalid.", inner);
}
