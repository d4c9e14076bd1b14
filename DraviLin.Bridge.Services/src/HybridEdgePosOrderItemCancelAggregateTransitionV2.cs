/*
 * Builds, checks, serializes and parses a checksummed record of one accepted item cancellation on
 * an order aggregate. FromKernelResult turns a kernel cancel result into this record, taking each
 * line's user id from the matching audit intent. Every instance then passes through Create, which
 * runs Validate. GetCanonicalJsonUtf8 writes the record as canonical JSON and
 * ComputeCanonicalSha256 hashes those bytes. Parse accepts only bytes that are already canonical
 * and that serialize back to exactly the same bytes, so a parse and serialize round trip is
 * byte-stable. Temporary byte buffers are zeroed once they are used.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One cancelled line as stored in the overlay. Validate requires RemainingQuantity to be zero
/// exactly when Status is "Cancelled", and UserId is copied from the kernel audit intent rather
/// than from the line.
/// </summary>
internal sealed record HybridEdgePosOrderItemCancelOverlayLineV2(
    string OrderItemStableSyncId,
    decimal CancelledQuantity,
    decimal RemainingQuantity,
    decimal RemainingTotalPrice,
    string Status,
    string Reason,
    string? Notes,
    string UserId);

/// <summary>
/// The constructor is private, so every instance comes from Create (directly, or via
/// FromKernelResult or Parse) and has passed Validate.
/// </summary>
internal sealed class HybridEdgePosOrderItemCancelAggregateTransitionV2
{
    /// <summary>
    /// Written into the canonical JSON, and Parse rejects any other value, so changing this string
    /// makes previously stored payloads unparseable.
    /// </summary>
    internal const string CurrentProjectionKind =
        "pos-order-item-cancel-aggregate-transition-v2";
    internal const string CurrentAggregateType = "order";

    /// <summary>
    /// Stores the arguments without checking them. Create runs Validate straight after
    /// construction.
    /// </summary>
    private HybridEdgePosOrderItemCancelAggregateTransitionV2(
        string operationId,
        string aggregateId,
        long previousAggregateVersion,
        long resultingAggregateVersion,
        string commandSha256,
        string kernelCommandSha256,
        string kernelResultSha256,
        DateTimeOffset occurredAtUtc,
        string currencyCode,
        string resultingStatus,
        decimal totalAmount,
        decimal discountAmount,
        decimal taxAmount,
        decimal finalAmount,
        decimal amountPaid,
        decimal amountDue,
        decimal changeAmount,
        bool tableReleased,
        ImmutableArray<HybridEdgePosOrderItemCancelOverlayLineV2> lines)
    {
        OperationId = operationId;
        AggregateId = aggregateId;
        PreviousAggregateVersion = previousAggregateVersion;
        ResultingAggregateVersion = resultingAggregateVersion;
        CommandSha256 = commandSha256;
        KernelCommandSha256 = kernelCommandSha256;
        KernelResultSha256 = kernelResultSha256;
        OccurredAtUtc = occurredAtUtc;
        CurrencyCode = currencyCode;
        ResultingStatus = resultingStatus;
        TotalAmount = totalAmount;
        DiscountAmount = discountAmount;
        TaxAmount = taxAmount;
        FinalAmount = finalAmount;
        AmountPaid = amountPaid;
        AmountDue = amountDue;
        ChangeAmount = changeAmount;
        TableReleased = tableReleased;
        Lines = lines;
    }

    internal string OperationId { get; }
    /// <summary>
    /// Computed rather than stored, so it is always "order". Parse checks the serialized value
    /// against the same constant.
    /// </summary>
    internal string AggregateType => CurrentAggregateType;
    internal string AggregateId { get; }
    internal long PreviousAggregateVersion { get; }
    internal long ResultingAggregateVersion { get; }
    internal string CommandSha256 { get; }
    internal string KernelCommandSha256 { get; }
    internal string KernelResultSha256 { get; }
    internal DateTimeOffset OccurredAtUtc { get; }
    internal string CurrencyCode { get; }
    internal string ResultingStatus { get; }
    internal decimal TotalAmount { get; }
    internal decimal DiscountAmount { get; }
    internal decimal TaxAmount { get; }
    internal decimal FinalAmount { get; }
    internal decimal AmountPaid { get; }
    internal decimal AmountDue { get; }
    internal decimal ChangeAmount { get; }
    internal bool TableReleased { get; }
    internal ImmutableArray<HybridEdgePosOrderItemCancelOverlayLineV2> Lines { get; }

    /// <summary>
    /// Constructs and then validates, throwing InvalidDataException on any broken rule. The checked
    /// version increment in Validate throws OverflowException when previousAggregateVersion is
    /// long.MaxValue.
    /// </summary>
    internal static HybridEdgePosOrderItemCancelAggregateTransitionV2 Create(
        string operationId,
        string aggregateId,
        long previousAggregateVersion,
        long resultingAggregateVersion,
        string commandSha256,
        string kernelCommandSha256,
        string kernelResultSha256,
        DateTimeOffset occurredAtUtc,
        string currencyCode,
        string resultingStatus,
        decimal totalAmount,
        decimal discountAmount,
        decimal taxAmount,
        decimal finalAmount,
        decimal amountPaid,
        decimal amountDue,
        decimal changeAmount,
        bool tableReleased,
        ImmutableArray<HybridEdgePosOrderItemCancelOverlayLineV2> lines)
    {
        var transition = new HybridEdgePosOrderItemCancelAggregateTransitionV2(
            operationId,
            aggregateId,
            previousAggregateVersion,
            resultingAggregateVersion,
            commandSha256,
            kernelCommandSha256,
            kernelResultSha256,
            occurredAtUtc,
            currencyCode,
            resultingStatus,
            totalAmount,
            discountAmount,
            taxAmount,
            finalAmount,
            amountPaid,
            amountDue,
            changeAmount,
            tableReleased,
            lines);
        Validate(transition);
        return transition;
    }

    internal static HybridEdgePosOrderItemCancelAggregateTransitionV2 FromKernelResult(
        string operationId,
        string commandSha256,
        DateTimeOffset occurredAtUtc,
        PosOrderItemCancelResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Only an accepted result that carries an order, an order id and both kernel hashes can
        // become a transition. Anything else is rejected before any line is read.
        if (result.Disposition != PosOrderItemCancelDisposition.Accepted ||
            result.ResultingOrder is null ||
            result.OrderStableSyncId is null ||
            result.CommandSha256 is null ||
            result.ResultSha256 is null)
            throw Invalid();

        // Keep the kernel result in kernel order and make its actor/time identity
        // impossible to lose while crossing into the checksummed overlay schema.
        var auditByItem = result.AuditIntents.ToDictionary(
            value => value.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // Lines keep CancelledLines order. Each line needs an audit intent with the same item id,
        // the same cancelled quantity and exactly this operation's occurredAtUtc, so a mismatched
        // actor or time fails the conversion. ToDictionary above throws ArgumentException if two
        // audit intents share an item id.
        var lines = result.CancelledLines.Select(line =>
        {
            if (!auditByItem.TryGetValue(line.OrderItemStableSyncId, out var audit) ||
                audit.CancelledQuantity != line.CancelledQuantity ||
                audit.OccurredAtUtc != occurredAtUtc)
                throw Invalid();
            return new HybridEdgePosOrderItemCancelOverlayLineV2(
                line.OrderItemStableSyncId,
                line.CancelledQuantity,
                line.RemainingQuantity,
                line.RemainingTotalPrice,
                line.Status,
                line.Reason,
                line.Notes,
                audit.UserId);
        }).ToImmutableArray();

        // TableReleased is true when the kernel emitted any table release intent. Validate then
        // accepts it only if the resulting status is "Cancelled" or "Completed".
        return Create(
            operationId,
            result.OrderStableSyncId,
            result.PreviousOrderVersion,
            result.ResultingOrderVersion,
            commandSha256,
            result.CommandSha256,
            result.ResultSha256,
            occurredAtUtc,
            result.ResultingOrder.CurrencyCode,
            result.Status,
            result.TotalAmount,
            result.DiscountAmount,
            result.TaxAmount,
            result.FinalAmount,
            result.AmountPaid,
            result.AmountDue,
            result.ChangeAmount,
            !result.TableReleaseIntents.IsEmpty,
            lines);
    }

    /// <summary>
    /// Property names are listed alphabetically, and the output is still run through the
    /// canonicalizer so the hashed bytes do not depend on serializer ordering. The timestamp uses
    /// the round-trip "O" format, which keeps the zero offset that Validate requires.
    /// </summary>
    internal byte[] GetCanonicalJsonUtf8()
    {
        var projection = new
        {
            aggregateId = AggregateId,
            aggregateType = AggregateType,
            amountDue = AmountDue,
            amountPaid = AmountPaid,
            changeAmount = ChangeAmount,
            commandSha256 = CommandSha256,
            currencyCode = CurrencyCode,
            discountAmount = DiscountAmount,
            finalAmount = FinalAmount,
            kernelCommandSha256 = KernelCommandSha256,
            kernelResultSha256 = KernelResultSha256,
            lines = Lines.Select(line => new
            {
                cancelledQuantity = line.CancelledQuantity,
                notes = line.Notes,
                orderItemStableSyncId = line.OrderItemStableSyncId,
                reason = line.Reason,
                remainingQuantity = line.RemainingQuantity,
                remainingTotalPrice = line.RemainingTotalPrice,
                status = line.Status,
                userId = line.UserId
            }),
            occurredAtUtc = OccurredAtUtc.ToString("O"),
            operationId = OperationId,
            previousAggregateVersion = PreviousAggregateVersion,
            projectionKind = CurrentProjectionKind,
            resultingAggregateVersion = ResultingAggregateVersion,
            resultingStatus = ResultingStatus,
            tableReleased = TableReleased,
            taxAmount = TaxAmount,
            totalAmount = TotalAmount
        };
        // The intermediate serializer output is zeroed in the finally block whether or not
        // canonicalization succeeds. The returned buffer belongs to the caller, and both callers
        // here zero it after use.
        var raw = JsonSerializer.SerializeToUtf8Bytes(projection);
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// The hash covers exactly the bytes GetCanonicalJsonUtf8 returns, so any change to the
    /// projection's fields or formatting changes every stored hash.
    /// </summary>
    internal string ComputeCanonicalSha256()
    {
        var bytes = GetCanonicalJsonUtf8();
        try
        {
            return CanonicalJsonV1.ComputeSha256Hex(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal static HybridEdgePosOrderItemCancelAggregateTransitionV2 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Copied into an array so the working copy can be zeroed in the finally block regardless
        // of the outcome.
        var raw = canonicalJsonUtf8.ToArray();
        var normalized = Array.Empty<byte>();
        try
        {
            // First gate: the input must already equal its canonical form, so reordered keys or
            // extra whitespace are rejected rather than normalized.
            normalized = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (!raw.AsSpan().SequenceEqual(normalized))
                throw Invalid();

            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // The root must hold exactly these properties, none missing, none extra and none
            // repeated.
            RequireExactProperties(
                root,
                "aggregateId",
                "aggregateType",
                "amountDue",
                "amountPaid",
                "changeAmount",
                "commandSha256",
                "currencyCode",
                "discountAmount",
                "finalAmount",
                "kernelCommandSha256",
                "kernelResultSha256",
                "lines",
                "occurredAtUtc",
                "operationId",
                "previousAggregateVersion",
                "projectionKind",
                "resultingAggregateVersion",
                "resultingStatus",
                "tableReleased",
                "taxAmount",
                "totalAmount");
            // Rejects payloads written for a different aggregate or projection kind even if their
            // shape matches.
            if (root.GetProperty("aggregateType").GetString() != CurrentAggregateType ||
                root.GetProperty("projectionKind").GetString() !=
                    CurrentProjectionKind)
            {
                throw Invalid();
            }

            var lines = ImmutableArray.CreateBuilder<
                HybridEdgePosOrderItemCancelOverlayLineV2>();
            // EnumerateArray throws InvalidOperationException when "lines" is not an array, and
            // the catch below turns that into InvalidDataException.
            foreach (var line in root.GetProperty("lines").EnumerateArray())
            {
                RequireExactProperties(
                    line,
                    "cancelledQuantity",
                    "notes",
                    "orderItemStableSyncId",
                    "reason",
                    "remainingQuantity",
                    "remainingTotalPrice",
                    "status",
                    "userId");
                // GetString returns null for a JSON null, and the null-forgiving operators only
                // silence the compiler. Validate then rejects null ids, statuses, reasons and
                // users.
                lines.Add(
                    new HybridEdgePosOrderItemCancelOverlayLineV2(
                        line.GetProperty("orderItemStableSyncId").GetString()!,
                        line.GetProperty("cancelledQuantity").GetDecimal(),
                        line.GetProperty("remainingQuantity").GetDecimal(),
                        line.GetProperty("remainingTotalPrice").GetDecimal(),
                        line.GetProperty("status").GetString()!,
                        line.GetProperty("reason").GetString()!,
                        ReadNullableString(line.GetProperty("notes")),
                        line.GetProperty("userId").GetString()!));
            }

            // Routing through Create applies every Validate rule to the parsed values.
            var transition = Create(
                root.GetProperty("operationId").GetString()!,
                root.GetProperty("aggregateId").GetString()!,
                root.GetProperty("previousAggregateVersion").GetInt64(),
                root.GetProperty("resultingAggregateVersion").GetInt64(),
                root.GetProperty("commandSha256").GetString()!,
                root.GetProperty("kernelCommandSha256").GetString()!,
                root.GetProperty("kernelResultSha256").GetString()!,
                DateTimeOffset.ParseExact(
                    root.GetProperty("occurredAtUtc").GetString()!,
                    "O",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None),
                root.GetProperty("currencyCode").GetString()!,
                root.GetProperty("resultingStatus").GetString()!,
                root.GetProperty("totalAmount").GetDecimal(),
                root.GetProperty("discountAmount").GetDecimal(),
                root.GetProperty("taxAmount").GetDecimal(),
                root.GetProperty("finalAmount").GetDecimal(),
                root.GetProperty("amountPaid").GetDecimal(),
                root.GetProperty("amountDue").GetDecimal(),
                root.GetProperty("changeAmount").GetDecimal(),
                root.GetProperty("tableReleased").GetBoolean(),
                lines.ToImmutable());
            // Second gate: the rebuilt record must serialize to the very same bytes, which rejects
            // values that parse successfully but would be written back differently.
            var canonical = transition.GetCanonicalJsonUtf8();
            try
            {
                if (!raw.AsSpan().SequenceEqual(canonical)) throw Invalid();
                return transition;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException or FormatException or JsonException or
            InvalidOperationException or OverflowException)
        {
            throw new InvalidDataException(
                "The item-cancel aggregate transition is invalid.", ex);
        }
        finally
        {
            // normalized starts as an empty array, so zeroing it is harmless when canonicalization
            // threw before assigning it.
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    /// <summary>
    /// Order-level rules. ResultingAggregateVersion must be exactly one more than
    /// PreviousAggregateVersion, for example 4 then 5, and the previous version must not be
    /// negative. The timestamp must have a zero offset. The currency must be three uppercase ASCII
    /// letters. Lines must number from 1 to 100.
    /// </summary>
    private static void Validate(
        HybridEdgePosOrderItemCancelAggregateTransitionV2 value)
    {
        if (!IsCanonicalId(value.OperationId) ||
            !IsCanonicalId(value.AggregateId) ||
            value.PreviousAggregateVersion < 0 ||
            value.ResultingAggregateVersion != checked(value.PreviousAggregateVersion + 1) ||
            !IsSha(value.CommandSha256) ||
            !IsSha(value.KernelCommandSha256) ||
            !IsSha(value.KernelResultSha256) ||
            value.OccurredAtUtc.Offset != TimeSpan.Zero ||
            value.CurrencyCode is not { Length: 3 } ||
            value.CurrencyCode.Any(character => character is < 'A' or > 'Z') ||
            string.IsNullOrWhiteSpace(value.ResultingStatus) ||
            value.ResultingStatus.Length > 64 ||
            !AreMoneyValuesValid(value) ||
            (value.TableReleased &&
             value.ResultingStatus is not ("Cancelled" or "Completed")) ||
            value.Lines.IsDefaultOrEmpty ||
            value.Lines.Length > 100)
        {
            throw Invalid();
        }

        // Item ids are compared ordinally, so a second line for the same item fails at items.Add.
        var items = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in value.Lines)
        {
            // The last condition ties quantity to status. Cancelling 2 of 3 leaves 1, and the
            // status must not be "Cancelled". Cancelling all 3 leaves 0, and the status must be
            // "Cancelled".
            if (line is null ||
                !IsCanonicalId(line.OrderItemStableSyncId) ||
                !items.Add(line.OrderItemStableSyncId) ||
                line.CancelledQuantity <= 0 ||
                line.RemainingQuantity < 0 ||
                line.RemainingTotalPrice < 0 ||
                string.IsNullOrWhiteSpace(line.Status) ||
                string.IsNullOrWhiteSpace(line.Reason) ||
                line.Reason.Length > 200 ||
                (line.Notes is not null &&
                 line.Notes.Length > 500) ||
                !IsCanonicalId(line.UserId) ||
                (line.RemainingQuantity == 0) !=
                    string.Equals(line.Status, "Cancelled", StringComparison.Ordinal))
            {
                throw Invalid();
            }
        }
    }

    /// <summary>
    /// Checks only that each amount is zero or more. No arithmetic relation between the amounts,
    /// such as between total, discount, tax and final, is checked.
    /// </summary>
    private static bool AreMoneyValuesValid(
        HybridEdgePosOrderItemCancelAggregateTransitionV2 value) =>
        value.TotalAmount >= 0 &&
        value.DiscountAmount >= 0 &&
        value.TaxAmount >= 0 &&
        value.FinalAmount >= 0 &&
        value.AmountPaid >= 0 &&
        value.AmountDue >= 0 &&
        value.ChangeAmount >= 0;

    /// <summary>
    /// Comparing counts alone would miss a duplicated name. For expected {a, b}, the actual list
    /// [a, a] has the same count and only known names, but the distinct count of 1 differs from 2,
    /// so it is rejected.
    /// </summary>
    private static void RequireExactProperties(
        JsonElement value,
        params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        var expected = names.ToHashSet(StringComparer.Ordinal);
        var actual = value.EnumerateObject().Select(property => property.Name).ToList();
        if (actual.Count != expected.Count ||
            actual.Any(name => !expected.Contains(name)) ||
            actual.Distinct(StringComparer.Ordinal).Count() != actual.Count)
            throw Invalid();
    }

    /// <summary>
    /// A JSON null maps to null. Any other non-string value makes GetString throw
    /// InvalidOperationException, which Parse wraps.
    /// </summary>
    private static string? ReadNullableString(JsonElement value) =>
        value.ValueKind == JsonValueKind.Null ? null : value.GetString();

    /// <summary>
    /// Accepts only a non-empty GUID written exactly as ToString("D") writes it: lowercase,
    /// hyphenated and 36 characters long. Uppercase or braced forms parse but fail the final
    /// comparison, and null fails TryParseExact.
    /// </summary>
    private static bool IsCanonicalId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 characters of 0-9 and lowercase a-f. Uppercase hex is rejected.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Returns a new exception with a fixed message on each call. The message names no field, so
    /// callers cannot tell from it which rule failed.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The item-cancel aggregate transition is invalid.");
}
