/*
 * Turns a manual or cash payment body into a draft and writes a draft back as canonical JSON.
 * TryParse checks an intake request's type and schema version, canonicalizes its payload and hands
 * the bytes to TryRead, which does the whole body check. It then binds the draft to the request's
 * entity and optional envelope. TryParseProtectedCommand feeds a typed command's canonical payload
 * to the same TryRead and binds the order id and version to the command's aggregate.
 * CreateCanonicalPayload writes the fields TryRead accepts, in ordinal key order, and
 * canonicalizes the result. Every byte buffer that holds payload text is zeroed in a finally
 * block, on success and on failure alike.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads a manual or cash payment body, from an intake request or from a journaled typed command,
/// into one draft. The payment's stable id is the operation id. Any parse, shape or binding
/// mismatch yields false rather than an exception.
/// </summary>
internal static class HybridEdgePosPaymentCommandParserV2
{
    /// <summary>
    /// A manual payment may carry a value ledger or a courier collection but no cash claim; a cash
    /// payment must carry a cash claim. TryRead chooses the allowed properties by comparing the
    /// type with CashType.
    /// </summary>
    private const string ManualType = "payment.manual-created";
    private const string CashType = "payment.cash-created";

    /// <summary>
    /// Properties allowed for both payment types. TryRead rejects any root property outside this
    /// set and the type-specific extras. Here customerFinancialMutation is optional, while the
    /// other names are read as required fields.
    /// </summary>
    private static readonly HashSet<string> CommonProperties = new(StringComparer.Ordinal)
    {
        "amount", "currencyCode", "expectedOrderVersion", "orderSyncId", "paidItems",
        "paymentTypeSyncId", "printReceipt", "customerFinancialMutation"
    };

    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosPaymentCommandDraftV2? draft)
    {
        ArgumentNullException.ThrowIfNull(request);
        draft = null;
        // Only schema version 1 of the two payment types is read. Anything else returns false
        // before any payload bytes are allocated.
        if (request.OperationType is not (ManualType or CashType) || request.SchemaVersion != 1)
        {
            return false;
        }

        // Both buffers start empty so that the finally block can zero them even when an exception
        // is thrown before they are assigned.
        byte[] raw = [];
        byte[] canonical = [];
        try
        {
            // The request's JSON text is encoded as UTF-8 and canonicalized, so TryRead always
            // parses the canonical form, the same form TryParseProtectedCommand receives from a
            // typed command.
            raw = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (!TryRead(canonical, request.OperationType, request.OperationId, out var parsed)
                || parsed is null)
            {
                return false;
            }

            // An order entity names the order and carries its version; a payment entity names the
            // operation itself.
            var entityBinding = request.EntityType switch
            {
                "order" => string.Equals(request.EntityId, parsed.OrderStableSyncId, StringComparison.Ordinal)
                    && long.TryParse(request.BaseVersion, NumberStyles.None, CultureInfo.InvariantCulture, out var baseVersion)
                    && baseVersion == parsed.ExpectedOrderVersion,
                "payment" => string.Equals(request.EntityId, request.OperationId, StringComparison.Ordinal),
                _ => false
            };
            // For an order entity, BaseVersion is parsed with NumberStyles.None, so "7" gives 7
            // and must equal expectedOrderVersion. "+7", " 7" and "-1" do not parse, so the
            // binding fails. A payment entity must use the operation id as its entity id. Any
            // other entity type fails. The envelope is checked only after the binding holds.
            if (!entityBinding || !HasMatchingOperationalEnvelope(request, parsed))
            {
                return false;
            }

            // The draft is assigned only after every check passes, so a false result always leaves
            // it null.
            draft = parsed;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException
            or InvalidOperationException or FormatException or OverflowException or JsonException)
        {
            // Malformed JSON (JsonException), a value of the wrong JSON kind
            // (InvalidOperationException), a number that does not fit (FormatException) and
            // RequiredString's InvalidDataException all become false here. Exceptions of other
            // types are not caught.
            return false;
        }
        finally
        {
            // Zeroing an empty array does nothing, so this is correct whether or not either buffer
            // was ever filled.
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Reads the payment draft back from a journaled typed command; the order and its version must
    /// be the command's aggregate and expected version.
    /// </summary>
    internal static bool TryParseProtectedCommand(
        HybridEdgeTypedPosCommandV2 command,
        out HybridEdgePosPaymentCommandDraftV2? draft)
    {
        ArgumentNullException.ThrowIfNull(command);
        draft = null;
        // Unlike TryParse, this path has no schema version to check. The aggregate must be an
        // order, because the payment's order id is compared with the aggregate id.
        if (command.CommandType is not (ManualType or CashType)
            || !string.Equals(command.AggregateType, "order", StringComparison.Ordinal))
        {
            return false;
        }

        byte[] payload = [];
        try
        {
            // The command's payload is passed to TryRead without being canonicalized again.
            payload = command.GetCanonicalPayloadJsonUtf8();
            // The operation id again becomes the payment's id. The order id and expected version
            // in the body must equal the command's aggregate id and expected aggregate version, or
            // the command is rejected.
            if (!TryRead(payload, command.CommandType, command.OperationId, out var parsed)
                || parsed is null
                || !string.Equals(parsed.OrderStableSyncId, command.AggregateId, StringComparison.Ordinal)
                || parsed.ExpectedOrderVersion != command.ExpectedAggregateVersion)
            {
                return false;
            }

            draft = parsed;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException
            or InvalidOperationException or FormatException or OverflowException or JsonException)
        {
            return false;
        }
        finally
        {
            // The payload buffer is cleared once it has been read, whatever the outcome.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Writes the draft as the canonical payment body, the same bytes a typed command carries.
    /// </summary>
    internal static byte[] CreateCanonicalPayload(HybridEdgePosPaymentCommandDraftV2 draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
        {
            // Keys are written in ordinal order: amount, cashClaim, courierCollection,
            // currencyCode, customerFinancialMutation, expectedOrderVersion, orderSyncId,
            // paidItems, paymentTypeSyncId, printReceipt, valueLedger. Nested objects follow the
            // same order.
            writer.WriteStartObject();
            writer.WriteNumber("amount", draft.Amount);
            // Optional blocks are written only when the draft holds them, which matches TryRead's
            // acceptance of their absence.
            if (draft.CashClaim is { } claim)
            {
                writer.WriteStartObject("cashClaim");
                writer.WriteString("cashShiftSyncId", claim.CashShiftStableSyncId);
                writer.WriteNumber("cashShiftVersion", claim.CashShiftVersion);
                writer.WriteNumber("expectedClosingAmount", claim.ExpectedClosingAmount);
                writer.WriteNumber("registerEpoch", claim.RegisterEpoch);
                writer.WriteString("registerSyncId", claim.RegisterStableSyncId);
                writer.WriteEndObject();
            }

            if (draft.CourierCollection is { } courier)
            {
                writer.WriteStartObject("courierCollection");
                // A null note is left out rather than written as null. TryRead treats a missing
                // note and a null note the same way, so both read back as null.
                if (courier.Notes is not null)
                {
                    writer.WriteString("notes", courier.Notes);
                }

                writer.WriteEndObject();
            }

            writer.WriteString("currencyCode", draft.CurrencyCode);
            if (draft.CustomerFinancialMutation is { } mutation)
            {
                writer.WritePropertyName("customerFinancialMutation");
                // The mutation writes its own value after the property name, which keeps its
                // layout in one place.
                mutation.WriteCanonicalValue(writer);
            }

            writer.WriteNumber("expectedOrderVersion", draft.ExpectedOrderVersion);
            writer.WriteString("orderSyncId", draft.OrderStableSyncId);
            writer.WriteStartArray("paidItems");
            // Enumerating a default ImmutableArray throws, so a default array is treated as empty.
            // The paidItems array is always written because TryRead requires it.
            foreach (var item in draft.PaidItems.IsDefault ? [] : draft.PaidItems)
            {
                writer.WriteStartObject();
                writer.WriteNumber("expectedItemVersion", item.ExpectedItemVersion);
                writer.WriteString("orderItemStableSyncId", item.OrderItemStableSyncId);
                writer.WriteNumber("quantity", item.Quantity);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteString("paymentTypeSyncId", draft.PaymentTypeStableSyncId);
            writer.WriteBoolean("printReceipt", draft.PrintReceipt);
            if (draft.ValueLedgerClaim is { } ledger)
            {
                writer.WriteStartObject("valueLedger");
                WriteValueLedger(writer, ledger);
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        // ToArray copies the stream's bytes. That copy is canonicalized and then zeroed, so only
        // the canonical bytes are returned.
        var written = output.ToArray();
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(written);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(written);
        }
    }

    private static bool TryRead(
        byte[] canonicalPayload,
        string commandType,
        string operationId,
        out HybridEdgePosPaymentCommandDraftV2? draft)
    {
        draft = null;
        // Malformed JSON throws JsonException here, and both callers catch it.
        using var document = JsonDocument.Parse(canonicalPayload);
        var root = document.RootElement;
        // The operation id becomes the payment's stable id, so it must also be a canonical
        // lowercase GUID other than the empty GUID.
        if (root.ValueKind != JsonValueKind.Object || !IsCanonicalId(operationId))
        {
            return false;
        }

        var cash = commandType == CashType;
        foreach (var property in root.EnumerateObject())
        {
            // The cash claim belongs to cash payments only; value ledgers and courier collections
            // to manual ones.
            var allowed = CommonProperties.Contains(property.Name)
                || (cash && property.Name == "cashClaim")
                || (!cash && property.Name is "valueLedger" or "courierCollection");
            // Any property outside the allowed set fails the whole body, for example a cashClaim
            // on a manual payment or a valueLedger on a cash one.
            if (!allowed)
            {
                return false;
            }
        }

        // A required string that is JSON null throws InvalidDataException. A missing property or a
        // value of the wrong kind fails inside GetProperty or GetString.
        var orderSyncId = RequiredString(root, "orderSyncId");
        var paymentTypeSyncId = RequiredString(root, "paymentTypeSyncId");
        var expectedOrderVersion = root.GetProperty("expectedOrderVersion").GetInt64();
        var amount = root.GetProperty("amount").GetDecimal();
        var currencyCode = RequiredString(root, "currencyCode");
        var printReceipt = root.GetProperty("printReceipt").GetBoolean();
        // Example: an amount of 12.345 rounds to 12.35, which differs from the original, so it is
        // rejected; 12.30 passes. Amounts must lie in (0, 1,000,000]. Versions of 0, below 0, or
        // long.MaxValue are refused. The only currency accepted is "TRY". Paid items are read
        // last, and only if every earlier test passed.
        if (!IsCanonicalId(orderSyncId)
            || !IsCanonicalId(paymentTypeSyncId)
            || expectedOrderVersion is <= 0 or long.MaxValue
            || amount <= 0m
            || amount > 1_000_000m
            || decimal.Round(amount, 2) != amount
            || !string.Equals(currencyCode, "TRY", StringComparison.Ordinal)
            || !TryReadPaidItems(root.GetProperty("paidItems"), out var paidItems))
        {
            return false;
        }

        // For a cash payment the claim is required and must be valid. For a manual payment the
        // claim stays null, because the allow-list already refused a cashClaim property.
        PosCashRegisterClaim? cashClaim = null;
        if (cash)
        {
            if (!root.TryGetProperty("cashClaim", out var claim) || !TryReadCashClaim(claim, out cashClaim))
            {
                return false;
            }
        }

        HybridEdgeCustomerFinancialMutationV1? mutation = null;
        // A mutation is optional. If it is present, it must be a JSON object that parses to a
        // non-null value, or the body fails.
        if (root.TryGetProperty("customerFinancialMutation", out var mutationElement)
            && (mutationElement.ValueKind != JsonValueKind.Object
                || !HybridEdgeCustomerFinancialMutationV1.TryParse(mutationElement, out mutation)
                || mutation is null))
        {
            return false;
        }

        // Validate runs only on a parsed mutation. Any exception it throws reaches the callers'
        // catch filters.
        mutation?.Validate();
        HybridEdgePosPaymentValueLedgerClaimV1? ledger = null;
        // A present valueLedger must read as a consistent claim. When it is absent, the ledger
        // stays null.
        if (root.TryGetProperty("valueLedger", out var ledgerElement)
            && !TryReadValueLedger(ledgerElement, out ledger))
        {
            return false;
        }

        HybridEdgePosPaymentCourierCollectionV1? courier = null;
        if (root.TryGetProperty("courierCollection", out var courierElement))
        {
            // The courier object may hold only a notes key. An empty object is accepted and gives
            // a collection with no notes.
            if (courierElement.ValueKind != JsonValueKind.Object
                || courierElement.EnumerateObject().Any(property => property.Name != "notes"))
            {
                return false;
            }

            string? notes = null;
            if (courierElement.TryGetProperty("notes", out var notesElement)
                && notesElement.ValueKind != JsonValueKind.Null)
            {
                // A note that is not a string throws InvalidOperationException from GetString. A
                // note longer than the maximum fails the body.
                notes = notesElement.GetString();
                if (notes is null || notes.Length > HybridEdgePosPaymentCourierCollectionV1.MaximumNotesLength)
                {
                    return false;
                }
            }

            courier = new HybridEdgePosPaymentCourierCollectionV1(notes);
        }

        // The command type and operation id come from the caller, not from the body. The cash
        // claim is null for manual payments, and the ledger is null when absent.
        draft = new HybridEdgePosPaymentCommandDraftV2(
            commandType,
            operationId,
            orderSyncId,
            expectedOrderVersion,
            paymentTypeSyncId,
            amount,
            currencyCode,
            printReceipt,
            paidItems,
            cashClaim!,
            ledger!,
            null!,
            null!,
            mutation,
            courier);
        return true;
    }

    /// <summary>
    /// Up to 128 items, unique and sorted by id, each with a version in (0, long.MaxValue) and a
    /// quantity in (0, 100000] with at most three decimals.
    /// </summary>
    private static bool TryReadPaidItems(
        JsonElement value,
        out ImmutableArray<PosPaymentItemAllocation> items)
    {
        items = default;
        // Arrays of more than 128 elements are refused before any element is read. An empty array
        // is accepted and yields an empty list.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 128)
        {
            return false;
        }

        var builder = ImmutableArray.CreateBuilder<PosPaymentItemAllocation>();
        // Holds the previous item id so that each id can be checked as strictly greater in ordinal
        // order. This rejects both duplicates and unsorted input in one pass.
        string? previous = null;
        foreach (var element in value.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object
                || element.EnumerateObject().Any(property =>
                    property.Name is not ("expectedItemVersion" or "orderItemStableSyncId" or "quantity")))
            {
                return false;
            }

            var itemId = RequiredString(element, "orderItemStableSyncId");
            var version = element.GetProperty("expectedItemVersion").GetInt64();
            var quantity = element.GetProperty("quantity").GetDecimal();
            // Example: a quantity of 1.2345 rounds to 1.235 at three decimals and is rejected,
            // while 1.5 passes. An item id equal to or lower than the one before it also fails.
            if (!IsCanonicalId(itemId)
                || (previous is not null && string.CompareOrdinal(previous, itemId) >= 0)
                || version is <= 0 or long.MaxValue
                || quantity <= 0m
                || quantity > 100_000m
                || decimal.Round(quantity, 3) != quantity)
            {
                return false;
            }

            previous = itemId;
            builder.Add(new PosPaymentItemAllocation(itemId, version, quantity));
        }

        items = builder.ToImmutable();
        return true;
    }

    private static bool TryReadCashClaim(JsonElement value, out PosCashRegisterClaim? claim)
    {
        claim = null;
        // Only the five claim keys are allowed. Each key is read as required below.
        if (value.ValueKind != JsonValueKind.Object
            || value.EnumerateObject().Any(property => property.Name is not ("cashShiftSyncId"
                or "cashShiftVersion" or "expectedClosingAmount" or "registerEpoch" or "registerSyncId")))
        {
            return false;
        }

        var shiftId = RequiredString(value, "cashShiftSyncId");
        var registerId = RequiredString(value, "registerSyncId");
        var shiftVersion = value.GetProperty("cashShiftVersion").GetInt64();
        var registerEpoch = value.GetProperty("registerEpoch").GetInt64();
        var expectedClosing = value.GetProperty("expectedClosingAmount").GetDecimal();
        // A closing amount of zero is allowed, unlike the payment amount. It may reach
        // 999,999,999.99, with at most two decimals. The shift version and the register epoch must
        // be positive and below long.MaxValue.
        if (!IsCanonicalId(shiftId)
            || !IsCanonicalId(registerId)
            || shiftVersion is <= 0 or long.MaxValue
            || registerEpoch is <= 0 or long.MaxValue
            || expectedClosing < 0m
            || expectedClosing > 999_999_999.99m
            || decimal.Round(expectedClosing, 2) != expectedClosing)
        {
            return false;
        }

        // The constructor takes the register id before the shift id, and the epoch before the
        // version, which is not the order in which they were read.
        claim = new PosCashRegisterClaim(registerId, shiftId, registerEpoch, shiftVersion, expectedClosing);
        return true;
    }

    /// <summary>
    /// A gift card names its code, with either the full signed card snapshot or none of it; store
    /// credit and loyalty name the customer and carry that customer's snapshot.
    /// </summary>
    private static bool TryReadValueLedger(
        JsonElement value,
        out HybridEdgePosPaymentValueLedgerClaimV1? claim)
    {
        claim = null;
        // The kind must be a JSON string before any kind-specific keys are checked. An unknown
        // kind falls through to false.
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("kind", out var kindElement)
            || kindElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        switch (kindElement.GetString())
        {
            case HybridEdgePosPaymentValueLedgerClaimV1.GiftCardKind:
                // A gift card allows only its code, kind and the four snapshot fields. Each
                // snapshot field is optional when read, and the consistency test after
                // construction decides whether the claim is accepted.
                if (value.EnumerateObject().Any(property => property.Name is not ("cardCode" or "cardId"
                        or "kind" or "snapshotSha256" or "sourceBalance" or "sourceRevision")))
                {
                    return false;
                }

                claim = new HybridEdgePosPaymentValueLedgerClaimV1(
                    HybridEdgePosPaymentValueLedgerClaimV1.GiftCardKind,
                    RequiredString(value, "cardCode"),
                    OptionalInt32(value, "cardId"),
                    OptionalInt64(value, "sourceRevision"),
                    OptionalDecimal(value, "sourceBalance"),
                    OptionalString(value, "snapshotSha256"));
                // The card code must not be blank. The claim must then be either code-only or a
                // full snapshot; a partial snapshot fails.
                return string.IsNullOrWhiteSpace(claim.CardCode) is false
                    && (claim.IsCodeOnlyGiftCard || claim.HasExactGiftCardSnapshot);
            case HybridEdgePosPaymentValueLedgerClaimV1.StoreCreditKind:
                if (value.EnumerateObject().Any(property =>
                        property.Name is not ("customerId" or "kind" or "storeCreditSnapshot")))
                {
                    return false;
                }

                // Store credit has no card code, so an empty string stands in its place.
                // customerId is required. The snapshot is null when the key is absent or null, and
                // the claim must then be customer-only or carry an exact snapshot.
                claim = new HybridEdgePosPaymentValueLedgerClaimV1(
                    HybridEdgePosPaymentValueLedgerClaimV1.StoreCreditKind,
                    string.Empty,
                    CustomerId: value.GetProperty("customerId").GetInt32(),
                    StoreCreditSnapshot: value.TryGetProperty("storeCreditSnapshot", out var storeCredit)
                        && storeCredit.ValueKind != JsonValueKind.Null
                        ? ReadStoreCreditSnapshot(storeCredit)
                        : null);
                return claim.IsCustomerIdOnlyStoreCredit || claim.HasExactStoreCreditSnapshot;
            case HybridEdgePosPaymentValueLedgerClaimV1.LoyaltyKind:
                if (value.EnumerateObject().Any(property =>
                        property.Name is not ("customerId" or "kind" or "loyaltySnapshot")))
                {
                    return false;
                }

                // Loyalty follows the store-credit pattern, with its own snapshot type and a
                // customer-only or exact-snapshot test.
                claim = new HybridEdgePosPaymentValueLedgerClaimV1(
                    HybridEdgePosPaymentValueLedgerClaimV1.LoyaltyKind,
                    string.Empty,
                    CustomerId: value.GetProperty("customerId").GetInt32(),
                    LoyaltySnapshot: value.TryGetProperty("loyaltySnapshot", out var loyalty)
                        && loyalty.ValueKind != JsonValueKind.Null
                        ? ReadLoyaltySnapshot(loyalty)
                        : null);
                return claim.IsCustomerIdOnlyLoyalty || claim.HasExactLoyaltySnapshot;
            default:
                return false;
        }
    }

    /// <summary>
    /// Every required field throws if it is missing or of the wrong kind. No ranges are checked
    /// here; the claim's exact-snapshot test makes the decision.
    /// </summary>
    private static HybridEdgePosPaymentStoreCreditSnapshotV1 ReadStoreCreditSnapshot(JsonElement value) =>
        new(
            value.GetProperty("customerId").GetInt32(),
            RequiredString(value, "customerStableSyncId"),
            value.GetProperty("customerRevision").GetInt64(),
            value.GetProperty("capturedAtUtcTicks").GetInt64(),
            value.GetProperty("currentBalance").GetDecimal(),
            value.GetProperty("totalTransactionCount").GetInt32(),
            OptionalInt64(value, "latestTransactionId"),
            OptionalInt64(value, "latestTransactionAtUtcTicks"),
            RequiredString(value, "snapshotSha256"));

    /// <summary>
    /// Reads the loyalty snapshot in the same way. The maximum points per order and the expiration
    /// days may be absent or null.
    /// </summary>
    private static HybridEdgePosPaymentLoyaltySnapshotV1 ReadLoyaltySnapshot(JsonElement value) =>
        new(
            value.GetProperty("customerId").GetInt32(),
            RequiredString(value, "customerStableSyncId"),
            value.GetProperty("customerRevision").GetInt64(),
            value.GetProperty("capturedAtUtcTicks").GetInt64(),
            value.GetProperty("programId").GetInt32(),
            value.GetProperty("programRevision").GetInt64(),
            value.GetProperty("currencyPerPoint").GetDecimal(),
            value.GetProperty("minimumPointsToRedeem").GetInt32(),
            OptionalInt32(value, "maximumPointsPerOrder"),
            OptionalInt32(value, "pointExpirationDays"),
            value.GetProperty("currentPoints").GetInt32(),
            value.GetProperty("totalTransactionCount").GetInt32(),
            OptionalInt64(value, "latestTransactionId"),
            OptionalInt64(value, "latestTransactionAtUtcTicks"),
            RequiredString(value, "snapshotSha256"));

    private static void WriteValueLedger(Utf8JsonWriter writer, HybridEdgePosPaymentValueLedgerClaimV1 ledger)
    {
        writer.WriteString("kind", ledger.Kind);
        // A gift card writes its snapshot fields only when the claim has the full snapshot.
        // Otherwise only the kind and code are written, which reads back as a code-only card.
        if (ledger.Kind == HybridEdgePosPaymentValueLedgerClaimV1.GiftCardKind)
        {
            writer.WriteString("cardCode", ledger.CardCode);
            if (ledger.HasExactGiftCardSnapshot)
            {
                writer.WriteNumber("cardId", ledger.CardId!.Value);
                writer.WriteString("snapshotSha256", ledger.SnapshotSha256);
                writer.WriteNumber("sourceBalance", ledger.SourceBalance!.Value);
                writer.WriteNumber("sourceRevision", ledger.SourceRevision!.Value);
            }

            return;
        }

        // Store credit and loyalty always write customerId, using 0 when it is null. Snapshot keys
        // are then written in ordinal order.
        writer.WriteNumber("customerId", ledger.CustomerId ?? 0);
        if (ledger.StoreCreditSnapshot is { } storeCredit)
        {
            writer.WriteStartObject("storeCreditSnapshot");
            writer.WriteNumber("capturedAtUtcTicks", storeCredit.CapturedAtUtcTicks);
            writer.WriteNumber("currentBalance", storeCredit.CurrentBalance);
            writer.WriteNumber("customerId", storeCredit.CustomerId);
            writer.WriteNumber("customerRevision", storeCredit.CustomerRevision);
            writer.WriteString("customerStableSyncId", storeCredit.CustomerStableSyncId);
            // Nullable snapshot fields are written as explicit JSON nulls. The optional readers
            // treat null as absent, so they read back as null.
            WriteNullable(writer, "latestTransactionAtUtcTicks", storeCredit.LatestTransactionAtUtcTicks);
            WriteNullable(writer, "latestTransactionId", storeCredit.LatestTransactionId);
            writer.WriteString("snapshotSha256", storeCredit.SnapshotSha256);
            writer.WriteNumber("totalTransactionCount", storeCredit.TotalTransactionCount);
            writer.WriteEndObject();
        }

        if (ledger.LoyaltySnapshot is { } loyalty)
        {
            writer.WriteStartObject("loyaltySnapshot");
            writer.WriteNumber("capturedAtUtcTicks", loyalty.CapturedAtUtcTicks);
            writer.WriteNumber("currencyPerPoint", loyalty.CurrencyPerPoint);
            writer.WriteNumber("currentPoints", loyalty.CurrentPoints);
            writer.WriteNumber("customerId", loyalty.CustomerId);
            writer.WriteNumber("customerRevision", loyalty.CustomerRevision);
            writer.WriteString("customerStableSyncId", loyalty.CustomerStableSyncId);
            WriteNullable(writer, "latestTransactionAtUtcTicks", loyalty.LatestTransactionAtUtcTicks);
            WriteNullable(writer, "latestTransactionId", loyalty.LatestTransactionId);
            WriteNullable(writer, "maximumPointsPerOrder", loyalty.MaximumPointsPerOrder);
            writer.WriteNumber("minimumPointsToRedeem", loyalty.MinimumPointsToRedeem);
            WriteNullable(writer, "pointExpirationDays", loyalty.PointExpirationDays);
            writer.WriteNumber("programId", loyalty.ProgramId);
            writer.WriteNumber("programRevision", loyalty.ProgramRevision);
            writer.WriteString("snapshotSha256", loyalty.SnapshotSha256);
            writer.WriteNumber("totalTransactionCount", loyalty.TotalTransactionCount);
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// When the request carries its operational envelope, the envelope must restate the payment's
    /// command, order, version and operation keys.
    /// </summary>
    private static bool HasMatchingOperationalEnvelope(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosPaymentCommandDraftV2 draft)
    {
        var envelope = request.OperationalEnvelope;
        // A request without an envelope passes. An envelope that is present must restate the
        // draft's command type, order aggregate, id and version, together with the request's
        // operation id, idempotency key and creation time. Its actor must also have no branch id.
        return envelope is null
            || (envelope.CommandType == draft.CommandType
                && envelope.AggregateType == "order"
                && envelope.AggregateId == draft.OrderStableSyncId
                && envelope.ExpectedAggregateVersion == draft.ExpectedOrderVersion
                && envelope.OperationId == request.OperationId
                && envelope.IdempotencyKey == request.IdempotencyKey
                && envelope.CreatedAtUtc == request.CreatedAtUtc
                && envelope.Actor.BranchId is null);
    }

    private static void WriteNullable(Utf8JsonWriter writer, string name, long? value)
    {
        if (value is { } number)
        {
            writer.WriteNumber(name, number);
        }
        else
        {
            writer.WriteNull(name);
        }
    }

    private static string RequiredString(JsonElement parent, string name) =>
        parent.GetProperty(name).GetString()
        ?? throw new InvalidDataException($"The payment field {name} is missing.");

    private static string? OptionalString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.GetString()
            : null;

    private static int? OptionalInt32(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.GetInt32()
            : null;

    private static long? OptionalInt64(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.GetInt64()
            : null;

    private static decimal? OptionalDecimal(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.GetDecimal()
            : null;

    /// <summary>
    /// The lowercase hyphenated form of a non-empty GUID.
    /// </summary>
    private static bool IsCanonicalId(string? value) =>
        Guid.TryParseExact(value, "D", out var parsed)
        && parsed != Guid.Empty
        && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
}
