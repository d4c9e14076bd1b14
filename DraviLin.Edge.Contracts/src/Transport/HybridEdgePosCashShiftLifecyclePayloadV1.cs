/*
 * Builds and checks the canonical UTF-8 JSON payload for opening or closing a cash shift on a
 * register. CreateCanonicalPayload validates the fields and writes them as one object with member
 * names in ordinal order. It then passes the bytes through CanonicalJsonV1 and caps the result at
 * 4096 bytes. ParseCore requires an exact set of member names, rebuilds and validates the record,
 * re-encodes it, and accepts the input only if it matches that encoding byte for byte. Parse
 * rejects a handover member and ParseLocalCurrent permits one; failures surface as
 * InvalidDataException, and temporary buffers are zeroed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// HasSecondApproverUserIdMember separates payloads that carry secondApproverUserId (possibly as
/// null) from the older shape that lacks it entirely. RegisterOpenPermitId and Handover are written
/// only when they are non-null.
/// </summary>
public sealed record HybridEdgePosCashShiftLifecyclePayloadV1(
    decimal? ActualClosingAmount,
    string CashShiftStableSyncId,
    string CurrencyCode,
    long ExpectedCashShiftVersion,
    decimal OpeningAmount,
    string Operation,
    string RegisterStableSyncId,
    long RegisterEpoch,
    string? SecondApproverUserId,
    string SourceOperationId,
    bool HasSecondApproverUserIdMember = true,
    string? RegisterOpenPermitId = null,
    HybridEdgePosCashShiftHandoverV1? Handover = null)
{
    /// <summary>
    /// Expected root member names in ordinal order, matching the writer's order. RequireExactObject
    /// compares against this after removing registerOpenPermitId and handover.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "actualClosingAmount",
        "cashShiftStableSyncId",
        "currencyCode",
        "expectedCashShiftVersion",
        "openingAmount",
        "operation",
        "registerEpoch",
        "registerStableSyncId",
        "secondApproverUserId",
        "sourceOperationId"
    ];

    /// <summary>
    /// The same list without secondApproverUserId; matching it makes RequireExactObject report the
    /// member as absent.
    /// </summary>
    private static readonly string[] LegacyRootProperties =
    [
        "actualClosingAmount",
        "cashShiftStableSyncId",
        "currencyCode",
        "expectedCashShiftVersion",
        "openingAmount",
        "operation",
        "registerEpoch",
        "registerStableSyncId",
        "sourceOperationId"
    ];

    /// <summary>
    /// Handover members must appear exactly as these two, in this order.
    /// </summary>
    private static readonly string[] HandoverProperties =
    [
        "fromCashShiftStableSyncId",
        "handedOverAmount"
    ];

    /// <summary>
    /// Bounds both the raw input accepted by ParseCore and the canonical output produced here.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 4096;

    public static byte[] CreateCanonicalPayload(
        string operation,
        string cashShiftStableSyncId,
        long expectedCashShiftVersion,
        string registerStableSyncId,
        long registerEpoch,
        decimal openingAmount,
        decimal? actualClosingAmount,
        string currencyCode,
        string? secondApproverUserId,
        string sourceOperationId,
        bool hasSecondApproverUserIdMember = true,
        string? registerOpenPermitId = null,
        HybridEdgePosCashShiftHandoverV1? handover = null)
    {
        // Validation runs before writing, so the writer only ever sees ids that ExactId accepted
        // and field combinations that passed the operation rules.
        HybridEdgePosCashShiftLifecyclePayloadV1 value = Validate(new HybridEdgePosCashShiftLifecyclePayloadV1(
            actualClosingAmount,
            cashShiftStableSyncId,
            currencyCode,
            expectedCashShiftVersion,
            openingAmount,
            operation,
            registerStableSyncId,
            registerEpoch,
            secondApproverUserId,
            sourceOperationId,
            hasSecondApproverUserIdMember,
            registerOpenPermitId,
            handover));

        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream))
        {
            // Members are written in ordinal name order: handover falls between
            // expectedCashShiftVersion and openingAmount, and registerOpenPermitId falls between
            // registerEpoch and registerStableSyncId.
            writer.WriteStartObject();
            if (value.ActualClosingAmount.HasValue)
            {
                writer.WriteNumber("actualClosingAmount", value.ActualClosingAmount.Value);
            }
            else
            {
                // actualClosingAmount is always present; an Open payload carries it as JSON null.
                writer.WriteNull("actualClosingAmount");
            }

            writer.WriteString("cashShiftStableSyncId", value.CashShiftStableSyncId);
            writer.WriteString("currencyCode", value.CurrencyCode);
            writer.WriteNumber("expectedCashShiftVersion", value.ExpectedCashShiftVersion);
            if (value.Handover is not null)
            {
                writer.WriteStartObject("handover");
                writer.WriteString("fromCashShiftStableSyncId", value.Handover.FromCashShiftStableSyncId);
                writer.WriteNumber("handedOverAmount", value.Handover.HandedOverAmount);
                writer.WriteEndObject();
            }
            writer.WriteNumber("openingAmount", value.OpeningAmount);
            writer.WriteString("operation", value.Operation);
            writer.WriteNumber("registerEpoch", value.RegisterEpoch);
            if (value.RegisterOpenPermitId is not null)
            {
                writer.WriteString("registerOpenPermitId", value.RegisterOpenPermitId);
            }
            writer.WriteString("registerStableSyncId", value.RegisterStableSyncId);
            // When false, the member is omitted, reproducing the older shape. Validate has already
            // required SecondApproverUserId to be null in that case.
            if (value.HasSecondApproverUserIdMember)
            {
                if (value.SecondApproverUserId is not null)
                {
                    writer.WriteString("secondApproverUserId", value.SecondApproverUserId);
                }
                else
                {
                    writer.WriteNull("secondApproverUserId");
                }
            }
            writer.WriteString("sourceOperationId", value.SourceOperationId);
            writer.WriteEndObject();
        }

        byte[] payload = stream.ToArray();
        try
        {
            // The size cap applies to the canonicalized bytes, and an oversized result is zeroed
            // before the exception is thrown.
            byte[] canonical = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            if (canonical.Length > MaximumCanonicalPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw Invalid();
            }
            return canonical;
        }
        finally
        {
            // The raw writer output is zeroed whether canonicalization succeeds or throws.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    public static HybridEdgePosCashShiftLifecyclePayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // A payload containing handover fails here even if it is otherwise valid.
        return ParseCore(canonicalPayloadJsonUtf8, allowHandover: false);
    }

    public static HybridEdgePosCashShiftLifecyclePayloadV1 ParseLocalCurrent(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        return ParseCore(canonicalPayloadJsonUtf8, allowHandover: true);
    }

    private static HybridEdgePosCashShiftLifecyclePayloadV1 ParseCore(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        bool allowHandover)
    {
        // Empty input or input over 4096 bytes is rejected before any JSON parsing.
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
        {
            throw Invalid();
        }

        // Copies the input into an array so it can be compared with the re-encoding and then
        // zeroed.
        byte[] payload = canonicalPayloadJsonUtf8.ToArray();
        // Starts empty so the finally block can zero it even when failure comes before
        // re-encoding.
        byte[] expected = [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(payload, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4
            });
            JsonElement root = document.RootElement;
            // The member set is checked first, so the GetProperty calls below find every required
            // member; the result says whether secondApproverUserId exists.
            bool hasSecondApproverUserIdMember = RequireExactObject(root, allowHandover);
            HybridEdgePosCashShiftLifecyclePayloadV1 value = Validate(new HybridEdgePosCashShiftLifecyclePayloadV1(
                OptionalDecimal(root, "actualClosingAmount"),
                RequiredString(root, "cashShiftStableSyncId"),
                RequiredString(root, "currencyCode"),
                RequiredInt64(root, "expectedCashShiftVersion"),
                RequiredDecimal(root, "openingAmount"),
                RequiredString(root, "operation"),
                RequiredString(root, "registerStableSyncId"),
                RequiredInt64(root, "registerEpoch"),
                hasSecondApproverUserIdMember ? OptionalString(root, "secondApproverUserId") : null,
                RequiredString(root, "sourceOperationId"),
                hasSecondApproverUserIdMember,
                root.TryGetProperty("registerOpenPermitId", out _)
                    ? RequiredString(root, "registerOpenPermitId")
                    : null,
                root.TryGetProperty("handover", out JsonElement handover)
                    ? ReadHandover(handover)
                    : null));
            // Round-trip check: the parsed values are re-encoded, and any byte difference from the
            // input fails. Each logical payload therefore has exactly one accepted encoding.
            expected = CreateCanonicalPayload(
                value.Operation,
                value.CashShiftStableSyncId,
                value.ExpectedCashShiftVersion,
                value.RegisterStableSyncId,
                value.RegisterEpoch,
                value.OpeningAmount,
                value.ActualClosingAmount,
                value.CurrencyCode,
                value.SecondApproverUserId,
                value.SourceOperationId,
                value.HasSecondApproverUserIdMember,
                value.RegisterOpenPermitId,
                value.Handover);
            // FixedTimeEquals also returns false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(payload, expected))
            {
                throw Invalid();
            }
            return value;
        }
        catch (Exception exception) when (
            exception is JsonException
            or ArgumentException
            or InvalidOperationException
            or KeyNotFoundException
            or OverflowException
            or FormatException)
        {
            // Wraps the listed parser and lookup exceptions. An InvalidDataException raised inside
            // the try is not in the filter and passes through as is.
            throw Invalid(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            // Zeroing the initial empty array is harmless when parsing failed early.
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    private static HybridEdgePosCashShiftLifecyclePayloadV1 Validate(
        HybridEdgePosCashShiftLifecyclePayloadV1 value)
    {
        // ExactId rejects ids that NormalizeStableId would change instead of accepting the
        // normalized form.
        string cashShiftStableSyncId = ExactId(value.CashShiftStableSyncId);
        string registerStableSyncId = ExactId(value.RegisterStableSyncId);
        string sourceOperationId = ExactId(value.SourceOperationId);
        string? secondApproverUserId = value.SecondApproverUserId is null
            ? null
            : ExactId(value.SecondApproverUserId);
        string? registerOpenPermitId = value.RegisterOpenPermitId is null
            ? null
            : ExactId(value.RegisterOpenPermitId);
        HybridEdgePosCashShiftHandoverV1? handover = value.Handover is null
            ? null
            : value.Handover with
            {
                FromCashShiftStableSyncId = ExactId(value.Handover.FromCashShiftStableSyncId)
            };

        // Currency must be TRY, the epoch must lie between 1 and long.MaxValue - 1, and amounts
        // must pass Money. A handover must come from a different cash shift and is not allowed on
        // Close; a permit is also not allowed on Close. Open requires version 0, a null closing
        // amount, no second approver, and a cash shift id equal to the source operation id. Close
        // requires a positive version below long.MaxValue and a closing amount.
        bool valid = value.Operation is "Open" or "Close" &&
            value.RegisterEpoch is > 0 and < long.MaxValue &&
            value.CurrencyCode == "TRY" &&
            Money(value.OpeningAmount) &&
            (!value.ActualClosingAmount.HasValue || Money(value.ActualClosingAmount.Value)) &&
            (value.HasSecondApproverUserIdMember || secondApproverUserId is null) &&
            (registerOpenPermitId is null ||
             value.Operation != "Close") &&
            (handover is null ||
             (value.Operation != "Close" &&
              Money(handover.HandedOverAmount) &&
              !string.Equals(
                  handover.FromCashShiftStableSyncId,
                  cashShiftStableSyncId,
                  StringComparison.Ordinal))) &&
            (value.Operation != "Open"
                ? value.ExpectedCashShiftVersion is > 0 and < long.MaxValue
                : value.ExpectedCashShiftVersion == 0 &&
                  value.ActualClosingAmount is null &&
                  secondApproverUserId is null &&
                  cashShiftStableSyncId == sourceOperationId) &&
            (value.Operation != "Close" ||
             (value.ExpectedCashShiftVersion is > 0 and < long.MaxValue &&
              value.ActualClosingAmount.HasValue));

        if (!valid)
        {
            throw Invalid();
        }

        // The returned copy carries the ExactId results, which equal the inputs because ExactId
        // throws otherwise.
        return value with
        {
            CashShiftStableSyncId = cashShiftStableSyncId,
            RegisterStableSyncId = registerStableSyncId,
            SecondApproverUserId = secondApproverUserId,
            SourceOperationId = sourceOperationId,
            RegisterOpenPermitId = registerOpenPermitId,
            Handover = handover
        };
    }

    private static HybridEdgePosCashShiftHandoverV1 ReadHandover(JsonElement value)
    {
        // The handover must be an object with exactly fromCashShiftStableSyncId followed by
        // handedOverAmount; any extra, missing, reordered or duplicated member fails.
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(static property => property.Name)
                .SequenceEqual(HandoverProperties, StringComparer.Ordinal))
        {
            throw Invalid();
        }
        return new HybridEdgePosCashShiftHandoverV1(
            RequiredString(value, "fromCashShiftStableSyncId"),
            RequiredDecimal(value, "handedOverAmount"));
    }

    /// <summary>
    /// Throws unless NormalizeStableId returns the same string under ordinal comparison, so input
    /// is never altered here.
    /// </summary>
    private static string ExactId(string? value)
    {
        string normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(value, nameof(value));
        if (!string.Equals(normalized, value, StringComparison.Ordinal))
        {
            throw Invalid();
        }
        return normalized;
    }

    /// <summary>
    /// Accepts 0 through 9,999,999.99 with at most two decimal places, reading the scale from bits
    /// 16 and up of the decimal flags word. For example, 12.50m has scale 2 and passes, while
    /// 12.500m has scale 3 and fails although the values are equal.
    /// </summary>
    private static bool Money(decimal value)
    {
        return value >= 0m &&
               value <= 9999999.99m &&
               (decimal.GetBits(value)[3] >> 16 & 0x7F) <= 2;
    }

    /// <summary>
    /// Returns true for the shape with secondApproverUserId and false for the older shape without
    /// it. The two optional members are removed first, and each may appear at most once.
    /// </summary>
    private static bool RequireExactObject(JsonElement value, bool allowHandover)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Invalid();
        }
        string[] actual = value.EnumerateObject().Select(static property => property.Name).ToArray();
        bool locallyCurrentHandoverMemberPresent = actual.Contains(
            "registerOpenPermitId",
            StringComparer.Ordinal);
        if (locallyCurrentHandoverMemberPresent)
        {
            // JsonDocument keeps duplicate names, so the count check rejects a repeated permit
            // member.
            int permitCount = actual.Count(static name => name == "registerOpenPermitId");
            if (permitCount != 1)
            {
                throw Invalid();
            }
            actual = actual.Where(static name => name != "registerOpenPermitId").ToArray();
        }
        bool handoverMemberPresent = actual.Contains("handover", StringComparer.Ordinal);
        if (handoverMemberPresent)
        {
            int handoverCount = actual.Count(static name => name == "handover");
            // A handover member present under Parse, or repeated under either entry point, fails.
            if (!allowHandover || handoverCount != 1)
            {
                throw Invalid();
            }
            actual = actual.Where(static name => name != "handover").ToArray();
        }
        // Duplicates or misordering of any other member make both sequence comparisons fail.
        if (actual.SequenceEqual(RootProperties, StringComparer.Ordinal))
        {
            return true;
        }
        if (actual.SequenceEqual(LegacyRootProperties, StringComparer.Ordinal))
        {
            return false;
        }
        throw Invalid();
    }

    private static string RequiredString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // A missing member makes GetProperty throw KeyNotFoundException, which ParseCore wraps.
        // Only a JSON string is accepted.
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? throw Invalid()
            : throw Invalid();
    }

    private static long RequiredInt64(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // Fractional numbers, or numbers outside the long range, fail TryGetInt64.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result)
            ? result
            : throw Invalid();
    }

    private static decimal RequiredDecimal(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // Numbers that do not fit a decimal fail TryGetDecimal; range and scale are checked later
        // by Money.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal result)
            ? result
            : throw Invalid();
    }

    private static decimal? OptionalDecimal(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // Only an explicit JSON null yields null; a missing member still throws.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal result)
            ? result
            : throw Invalid();
    }

    private static string? OptionalString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? throw Invalid()
            : throw Invalid();
    }

    private static InvalidDataException Invalid(Exception? inner = null)
    {
        // Every failure carries the same message; a wrapped cause is kept only as the inner
        // exception.
        return new InvalidDataException(
            "The cash-shift lifecycle payload is invalid.",
            inner);
    }
}
