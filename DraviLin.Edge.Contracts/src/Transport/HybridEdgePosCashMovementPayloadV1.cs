/*
 * Builds and reads the canonical UTF-8 JSON form of a cash-drawer movement record. Creation
 * validates the fields, writes them with Utf8JsonWriter in ordinal key order, passes the bytes
 * through CanonicalJsonV1 and caps the size. Parsing checks the exact key set, key order and value
 * types, applies the same rules, then rebuilds the canonical bytes and requires them to match the
 * input byte for byte. Parse accepts only the base keys plus accountId, transactionCategoryId and
 * courierStableSyncId, while ParseLocalCurrent also admits the courier payout, tip, supplier,
 * staff-advance and store-credit keys. The checks here raise InvalidDataException, and scratch
 * byte arrays are zeroed before returning.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Immutable value of one cash movement. The positional parameter order is repeated in the static
/// CreateCanonicalPayload and in the constructor call inside ParseCore, so a new field has to be
/// added to all three, to the writer and to RequireExactObject.
/// </summary>
public sealed record HybridEdgePosCashMovementPayloadV1(
    bool AffectsCashDrawer,
    decimal Amount,
    string CashShiftStableSyncId,
    string CurrencyCode,
    string? Description,
    long ExpectedCashShiftVersion,
    string MovementType,
    string PaymentMethod,
    long RegisterEpoch,
    string RegisterStableSyncId,
    string SourceOperationId,
    int? TransactionCategoryId = null,
    int? AccountId = null,
    string? CourierStableSyncId = null,
    string? CourierPayoutStableSyncId = null,
    HybridEdgePosCashMovementTipV1? Tip = null,
    string? SupplierPaymentStableSyncId = null,
    string? StaffAdvanceUserStableSyncId = null,
    string? StoreCreditTopUpCustomerStableSyncId = null)
{
    /// <summary>
    /// JSON names of the optional keys, shared by the writer, the readers and RequireExactObject so
    /// the three stay in step.
    /// </summary>
    private const string AccountIdProperty = "accountId";
    private const string CourierStableSyncIdProperty = "courierStableSyncId";
    private const string CourierPayoutStableSyncIdProperty = "courierPayoutStableSyncId";
    private const string TransactionCategoryIdProperty = "transactionCategoryId";
    private const string SupplierPaymentStableSyncIdProperty = "supplierPaymentStableSyncId";
    private const string StaffAdvanceUserStableSyncIdProperty = "staffAdvanceUserStableSyncId";
    private const string StoreCreditTopUpCustomerStableSyncIdProperty = "storeCreditTopUpCustomerStableSyncId";
    /// <summary>
    /// Upper bound in bytes, applied both to the input accepted by ParseCore and to the output of
    /// CreateCanonicalPayload.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 8192;

    /// <summary>
    /// Keys present in every payload, including description, which is written as null when absent.
    /// RequireExactObject appends the optional keys for each document.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "affectsCashDrawer", "amount", "cashShiftStableSyncId", "currencyCode", "description",
        "expectedCashShiftVersion", "movementType", "paymentMethod", "registerEpoch",
        "registerStableSyncId", "sourceOperationId"
    ];

    /// <summary>
    /// Runs Validate again on the record's own fields, so a record built directly or changed with a
    /// with-expression is checked before it is serialized.
    /// </summary>
    public byte[] CreateCanonicalPayload() => CreateCanonicalPayload(
        AffectsCashDrawer, Amount, CashShiftStableSyncId, CurrencyCode, Description, ExpectedCashShiftVersion,
        MovementType, PaymentMethod, RegisterEpoch, RegisterStableSyncId, SourceOperationId,
        TransactionCategoryId, AccountId, CourierStableSyncId, CourierPayoutStableSyncId, Tip,
        SupplierPaymentStableSyncId, StaffAdvanceUserStableSyncId, StoreCreditTopUpCustomerStableSyncId);

    public static byte[] CreateCanonicalPayload(
        bool affectsCashDrawer,
        decimal amount,
        string cashShiftStableSyncId,
        string currencyCode,
        string? description,
        long expectedCashShiftVersion,
        string movementType,
        string paymentMethod,
        long registerEpoch,
        string registerStableSyncId,
        string sourceOperationId,
        int? transactionCategoryId = null,
        int? accountId = null,
        string? courierStableSyncId = null,
        string? courierPayoutStableSyncId = null,
        HybridEdgePosCashMovementTipV1? tip = null,
        string? supplierPaymentStableSyncId = null,
        string? staffAdvanceUserStableSyncId = null,
        string? storeCreditTopUpCustomerStableSyncId = null)
    {
        // Validate checks the rules and returns a copy whose identifiers have passed ExactId;
        // serialization uses that copy.
        var value = Validate(new HybridEdgePosCashMovementPayloadV1(
            affectsCashDrawer, amount, cashShiftStableSyncId, currencyCode, description,
            expectedCashShiftVersion, movementType, paymentMethod, registerEpoch,
            registerStableSyncId, sourceOperationId, transactionCategoryId, accountId,
            courierStableSyncId, courierPayoutStableSyncId, tip, supplierPaymentStableSyncId,
            staffAdvanceUserStableSyncId, storeCreditTopUpCustomerStableSyncId));
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            // Keys are written in ordinal order (accountId, affectsCashDrawer, amount, cashShift…,
            // courierPayout…, courierStable…, … tip, transactionCategoryId). RequireExactObject
            // sorts its expected keys the same way, so a new key must be written at its ordinal
            // position.
            writer.WriteStartObject();
            if (value.AccountId is { } validAccountId) writer.WriteNumber(AccountIdProperty, validAccountId);
            writer.WriteBoolean("affectsCashDrawer", value.AffectsCashDrawer);
            writer.WriteNumber("amount", value.Amount);
            writer.WriteString("cashShiftStableSyncId", value.CashShiftStableSyncId);
            if (value.CourierPayoutStableSyncId is not null) writer.WriteString(CourierPayoutStableSyncIdProperty, value.CourierPayoutStableSyncId);
            if (value.CourierStableSyncId is not null) writer.WriteString(CourierStableSyncIdProperty, value.CourierStableSyncId);
            writer.WriteString("currencyCode", value.CurrencyCode);
            // description is always emitted, as JSON null when missing. That is why it sits in
            // RootProperties and is read with OptionalString rather than OptionalId.
            if (value.Description is null) writer.WriteNull("description");
            else writer.WriteString("description", value.Description);
            writer.WriteNumber("expectedCashShiftVersion", value.ExpectedCashShiftVersion);
            writer.WriteString("movementType", value.MovementType);
            writer.WriteString("paymentMethod", value.PaymentMethod);
            writer.WriteNumber("registerEpoch", value.RegisterEpoch);
            writer.WriteString("registerStableSyncId", value.RegisterStableSyncId);
            writer.WriteString("sourceOperationId", value.SourceOperationId);
            if (value.StaffAdvanceUserStableSyncId is not null)
                writer.WriteString(StaffAdvanceUserStableSyncIdProperty, value.StaffAdvanceUserStableSyncId);
            if (value.StoreCreditTopUpCustomerStableSyncId is not null)
                writer.WriteString(StoreCreditTopUpCustomerStableSyncIdProperty, value.StoreCreditTopUpCustomerStableSyncId);
            if (value.SupplierPaymentStableSyncId is not null)
                writer.WriteString(SupplierPaymentStableSyncIdProperty, value.SupplierPaymentStableSyncId);
            // tip is a nested object, and orderStableSyncId is left out entirely when null. This
            // is the layout ReadTip checks.
            if (value.Tip is { } cashTip)
            {
                writer.WriteStartObject("tip");
                if (cashTip.OrderStableSyncId is not null) writer.WriteString("orderStableSyncId", cashTip.OrderStableSyncId);
                writer.WriteString("recipientUserStableSyncId", cashTip.RecipientUserStableSyncId);
                writer.WriteEndObject();
            }
            if (value.TransactionCategoryId is { } categoryId) writer.WriteNumber(TransactionCategoryIdProperty, categoryId);
            writer.WriteEndObject();
        }
        // The writer is disposed, and so flushed, at the end of the using block above, so buffer
        // holds the complete document here.
        var raw = buffer.ToArray();
        try
        {
            // Size is checked on the canonicalized bytes, not on raw. An oversize result is zeroed
            // before it is rejected.
            var payload = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (payload.Length > MaximumCanonicalPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(payload);
                throw Invalid();
            }

            return payload;
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Strict entry point that allows only the base keys plus accountId, transactionCategoryId and
    /// courierStableSyncId.
    /// </summary>
    public static HybridEdgePosCashMovementPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8) =>
        ParseCore(canonicalPayloadJsonUtf8, allowLocalCurrent: false);

    /// <summary>
    /// Also accepts courierPayoutStableSyncId, tip and the supplier, staff-advance and store-credit
    /// keys.
    /// </summary>
    public static HybridEdgePosCashMovementPayloadV1 ParseLocalCurrent(ReadOnlySpan<byte> canonicalPayloadJsonUtf8) =>
        ParseCore(canonicalPayloadJsonUtf8, allowLocalCurrent: true);

    private static HybridEdgePosCashMovementPayloadV1 ParseCore(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8, bool allowLocalCurrent)
    {
        // Empty or oversized input is rejected before any parsing, using the same cap that applies
        // when payloads are created.
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
            throw Invalid();

        // Copies the span so the bytes can be parsed, compared and then zeroed. reserialized
        // starts empty so the finally block can zero it even when an earlier step throws.
        var copied = canonicalPayloadJsonUtf8.ToArray();
        var reserialized = Array.Empty<byte>();
        try
        {
            // Trailing commas and comments are refused. A depth of 4 leaves room for the root
            // object and the nested tip object.
            using var document = JsonDocument.Parse(copied, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4
            });
            var root = document.RootElement;
            // Checks the key set and order before any value is read, so the strict entry point
            // rejects keys such as tip here, before ReadTip runs.
            RequireExactObject(root, allowLocalCurrent);
            // Each reader enforces the JSON kind of its value, and Validate then applies the
            // business rules.
            var value = Validate(new HybridEdgePosCashMovementPayloadV1(
                RequiredBoolean(root, "affectsCashDrawer"),
                RequiredDecimal(root, "amount"),
                RequiredString(root, "cashShiftStableSyncId"),
                RequiredString(root, "currencyCode"),
                OptionalString(root, "description"),
                RequiredInt64(root, "expectedCashShiftVersion"),
                RequiredString(root, "movementType"),
                RequiredString(root, "paymentMethod"),
                RequiredInt64(root, "registerEpoch"),
                RequiredString(root, "registerStableSyncId"),
                RequiredString(root, "sourceOperationId"),
                OptionalInt32(root, TransactionCategoryIdProperty),
                OptionalInt32(root, AccountIdProperty),
                OptionalId(root, CourierStableSyncIdProperty),
                OptionalId(root, CourierPayoutStableSyncIdProperty),
                root.TryGetProperty("tip", out var tipElement) ? ReadTip(tipElement) : null,
                OptionalId(root, SupplierPaymentStableSyncIdProperty),
                OptionalId(root, StaffAdvanceUserStableSyncIdProperty),
                OptionalId(root, StoreCreditTopUpCustomerStableSyncIdProperty)));
            // Round-trip check: the parsed value is serialized again and must equal the input byte
            // for byte, so any difference in whitespace, number formatting or key order rejects
            // the payload. FixedTimeEquals returns false when the lengths differ.
            reserialized = value.CreateCanonicalPayload();
            if (!CryptographicOperations.FixedTimeEquals(copied, reserialized))
                throw Invalid();
            return value;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or
            InvalidOperationException or KeyNotFoundException or OverflowException or FormatException)
        {
            // Library failures, such as JsonException for malformed text or KeyNotFoundException
            // from GetProperty, are wrapped here. The InvalidDataException thrown by Invalid is
            // outside the filter and passes through unchanged.
            throw Invalid(exception);
        }
        finally
        {
            // Both arrays are cleared whether parsing succeeded or not.
            CryptographicOperations.ZeroMemory(copied);
            CryptographicOperations.ZeroMemory(reserialized);
        }
    }

    /// <summary>
    /// The rules, in order: the drawer flag must be true; amount must be positive, at most
    /// 10,000,000 and have at most two decimals; currency must be exactly "TRY"; version and epoch
    /// must lie in 1..long.MaxValue-1; movement type must be supported; payment method must be
    /// non-blank and at most 50 chars; description may have at most 500 chars; category and account
    /// must both be present or both absent, each positive.
    /// </summary>
    private static HybridEdgePosCashMovementPayloadV1 Validate(HybridEdgePosCashMovementPayloadV1 value)
    {
        if (!value.AffectsCashDrawer || !Money(value.Amount, positive: true) || value.CurrencyCode != "TRY" ||
            value.ExpectedCashShiftVersion <= 0 || value.ExpectedCashShiftVersion == long.MaxValue ||
            !HybridEdgePosCashMovementTypesV1.IsSupported(value.MovementType) ||
            string.IsNullOrWhiteSpace(value.PaymentMethod) || value.PaymentMethod.Length > 50 ||
            value.Description is { Length: > 500 } ||
            value.RegisterEpoch <= 0 || value.RegisterEpoch == long.MaxValue ||
            value.TransactionCategoryId.HasValue != value.AccountId.HasValue ||
            (value.TransactionCategoryId is <= 0) ||
            (value.AccountId is <= 0) ||
            (value.CourierStableSyncId is not null &&
                (value.MovementType != "CashIn" || value.PaymentMethod != "Cash" ||
                    value.TransactionCategoryId is not null)) ||
            (value.CourierPayoutStableSyncId is not null &&
                (value.MovementType != "CashOut" || value.PaymentMethod != "Cash" ||
                    value.CourierStableSyncId is not null || value.Tip is not null)) ||
            (value.Tip is not null &&
                (value.MovementType is not ("CashIn" or "CashOut") || value.PaymentMethod != "Cash" ||
                    value.TransactionCategoryId is not null || value.CourierStableSyncId is not null ||
                    value.Tip.RecipientUserStableSyncId is null ||
                    (value.Tip.OrderStableSyncId is not null &&
                        value.MovementType != "CashIn"))) ||
            ((value.SupplierPaymentStableSyncId is not null ||
                value.StaffAdvanceUserStableSyncId is not null ||
                value.StoreCreditTopUpCustomerStableSyncId is not null) &&
                ((new object?[]
                {
                    value.CourierStableSyncId,
                    value.CourierPayoutStableSyncId,
                    value.Tip,
                    value.SupplierPaymentStableSyncId,
                    value.StaffAdvanceUserStableSyncId,
                    value.StoreCreditTopUpCustomerStableSyncId
                }).Count(static identity => identity is not null) != 1 ||
                    value.PaymentMethod != "Cash" || value.TransactionCategoryId is not null ||
                    value.MovementType != (value.StoreCreditTopUpCustomerStableSyncId is null
                        ? "CashOut" : "CashIn"))))
            throw Invalid();

        // ExactId throws unless the identifier is already in normalized form, so the returned copy
        // holds the same strings. Description, CurrencyCode, MovementType and PaymentMethod are
        // not passed through it.
        return value with
        {
            CashShiftStableSyncId = ExactId(value.CashShiftStableSyncId),
            SupplierPaymentStableSyncId = value.SupplierPaymentStableSyncId is null
                ? null : ExactId(value.SupplierPaymentStableSyncId),
            StaffAdvanceUserStableSyncId = value.StaffAdvanceUserStableSyncId is null
                ? null : ExactId(value.StaffAdvanceUserStableSyncId),
            StoreCreditTopUpCustomerStableSyncId = value.StoreCreditTopUpCustomerStableSyncId is null
                ? null : ExactId(value.StoreCreditTopUpCustomerStableSyncId),
            CourierStableSyncId = value.CourierStableSyncId is null ? null : ExactId(value.CourierStableSyncId),
            CourierPayoutStableSyncId = value.CourierPayoutStableSyncId is null ? null : ExactId(value.CourierPayoutStableSyncId),
            Tip = value.Tip is null ? null : new(ExactId(value.Tip.RecipientUserStableSyncId),
                value.Tip.OrderStableSyncId is null ? null : ExactId(value.Tip.OrderStableSyncId)),
            RegisterStableSyncId = ExactId(value.RegisterStableSyncId),
            SourceOperationId = ExactId(value.SourceOperationId)
        };
    }

    private static string ExactId(string value)
    {
        // An id that normalization would change is rejected rather than rewritten, so the stored
        // and serialized forms always agree.
        var normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(value, nameof(value));
        if (normalized != value)
            throw Invalid();
        return normalized;
    }

    /// <summary>
    /// The fourth element of decimal.GetBits holds the scale from bit 16 up, which is the number of
    /// decimal places as stored. So 1.50 passes, but 1.500 fails even though it is equal. The
    /// allowed range is 0 to 10,000,000 inclusive, and positive also excludes 0.
    /// </summary>
    private static bool Money(decimal value, bool positive = false) =>
        (!positive || value > 0) && value >= 0M && value <= 10000000M &&
            ((decimal.GetBits(value)[3] >> 16) & 0x7F) <= 2;

    /// <summary>
    /// Builds the allowed key list from the document itself: the base keys, plus each optional key
    /// that is present and permitted, sorted ordinally. The document's keys must equal that list in
    /// order, so a missing base key, a disallowed key, a duplicate key or keys out of ordinal order
    /// all cause rejection.
    /// </summary>
    private static void RequireExactObject(JsonElement value, bool allowLocalCurrent)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw Invalid();
        var expected = RootProperties.ToList();
        if (value.TryGetProperty(AccountIdProperty, out _)) expected.Add(AccountIdProperty);
        if (value.TryGetProperty(TransactionCategoryIdProperty, out _)) expected.Add(TransactionCategoryIdProperty);
        if (value.TryGetProperty(CourierStableSyncIdProperty, out _)) expected.Add(CourierStableSyncIdProperty);
        if (allowLocalCurrent && value.TryGetProperty(CourierPayoutStableSyncIdProperty, out _))
            expected.Add(CourierPayoutStableSyncIdProperty);
        if (allowLocalCurrent && value.TryGetProperty("tip", out _)) expected.Add("tip");
        foreach (var property in new[]
        {
            SupplierPaymentStableSyncIdProperty,
            StaffAdvanceUserStableSyncIdProperty,
            StoreCreditTopUpCustomerStableSyncIdProperty
        })
            if (allowLocalCurrent && value.TryGetProperty(property, out _)) expected.Add(property);
        expected.Sort(StringComparer.Ordinal);
        if (!value.EnumerateObject().Select(property => property.Name).SequenceEqual(expected,
            StringComparer.Ordinal)) throw Invalid();
    }

    /// <summary>
    /// The tip object must have recipientUserStableSyncId and may have orderStableSyncId before it.
    /// Extra or reordered keys are rejected.
    /// </summary>
    private static HybridEdgePosCashMovementTipV1 ReadTip(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw Invalid();
        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        var hasOrder = value.TryGetProperty("orderStableSyncId", out _);
        var expected = hasOrder
            ? new[] { "orderStableSyncId", "recipientUserStableSyncId" }
            : new[] { "recipientUserStableSyncId" };
        if (!names.AsSpan().SequenceEqual(expected, StringComparer.Ordinal)) throw Invalid();
        return new(
            RequiredString(value, "recipientUserStableSyncId"),
            hasOrder ? RequiredString(value, "orderStableSyncId") : null);
    }

    /// <summary>
    /// An absent key gives null. A present value must be a JSON number that fits in int, so 1.5 or
    /// 3000000000 is rejected.
    /// </summary>
    private static int? OptionalInt32(JsonElement owner, string name)
    {
        if (!owner.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
            throw Invalid();
        return number;
    }

    /// <summary>
    /// An absent key means null, but an explicit JSON null is rejected. This matches the writer,
    /// which omits these keys instead of writing null.
    /// </summary>
    private static string? OptionalId(JsonElement owner, string name)
    {
        if (!owner.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } text)
            throw Invalid();
        return text;
    }
    /// <summary>
    /// GetProperty throws KeyNotFoundException on a missing key, which ParseCore wraps.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } text)
            throw Invalid();
        return text;
    }
    /// <summary>
    /// The key is required, but its value may be either a string or null.
    /// </summary>
    private static string? OptionalString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw Invalid()
        };
    }
    /// <summary>
    /// Only the true or false literals pass; a number or the string "true" is rejected.
    /// </summary>
    private static bool RequiredBoolean(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : throw Invalid();
    }
    /// <summary>
    /// TryGetInt64 fails for fractions or for values outside the long range, and these are
    /// rejected.
    /// </summary>
    private static long RequiredInt64(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : throw Invalid();
    }
    /// <summary>
    /// TryGetDecimal fails for values beyond the decimal range. The scale and range checks happen
    /// later in Money.
    /// </summary>
    private static decimal RequiredDecimal(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) ? number : throw Invalid();
    }
    /// <summary>
    /// One message covers every rejection, and the inner exception, when given, keeps the library's
    /// detail.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The cash-movement payload is invalid.", inner);
}
