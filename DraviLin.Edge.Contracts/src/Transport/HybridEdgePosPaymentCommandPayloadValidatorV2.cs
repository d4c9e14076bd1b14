/*
 * Checks POS payment command payloads, given as parsed JSON, and throws ArgumentException at the
 * first rule a payload breaks. ValidateManual and ValidateCash first pick an exact set of allowed
 * root properties based on which optional sections are present. They then run the shared checks in
 * ValidateCommon: the order identity and version must match the transport's aggregate id and
 * version, and the payment type id, paid item allocations, amount, currency and receipt flag are
 * checked. An optional customer financial mutation goes to its own parser, a value ledger is
 * dispatched by its kind, and a cash claim must describe a valid register state. Shape checks run
 * before the reads that use GetProperty, because those reads need each property to be present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

internal static class HybridEdgePosPaymentCommandPayloadValidatorV2
{
    /// <summary>
    /// Allowed root properties of a manual payment with no optional sections. The three arrays
    /// below add valueLedger, customerFinancialMutation or both. ValidateManual picks one of the
    /// four, so any unexpected or missing root property fails the exact-shape check.
    /// </summary>
    private static readonly string[] ManualRootProperties =
    [
        "amount",
        "currencyCode",
        "expectedOrderVersion",
        "orderSyncId",
        "paidItems",
        "paymentTypeSyncId",
        "printReceipt"
    ];

    private static readonly string[] ManualValueLedgerRootProperties =
    [
        "amount",
        "currencyCode",
        "expectedOrderVersion",
        "orderSyncId",
        "paidItems",
        "paymentTypeSyncId",
        "printReceipt",
        "valueLedger"
    ];

    private static readonly string[] ManualCustomerFinancialMutationRootProperties =
    [
        "amount",
        "currencyCode",
        "customerFinancialMutation",
        "expectedOrderVersion",
        "orderSyncId",
        "paidItems",
        "paymentTypeSyncId",
        "printReceipt"
    ];

    private static readonly string[] ManualValueLedgerCustomerFinancialMutationRootProperties =
    [
        "amount",
        "currencyCode",
        "customerFinancialMutation",
        "expectedOrderVersion",
        "orderSyncId",
        "paidItems",
        "paymentTypeSyncId",
        "printReceipt",
        "valueLedger"
    ];

    /// <summary>
    /// Properties of a value ledger whose kind is gift-card. The kind property belongs to every
    /// ledger shape because it is read before the shape is checked.
    /// </summary>
    private static readonly string[] GiftCardValueLedgerProperties =
    [
        "cardCode",
        "cardId",
        "kind",
        "snapshotSha256",
        "sourceBalance",
        "sourceRevision"
    ];

    /// <summary>
    /// Store-credit ledger shape. Its customerId must equal the customer id inside
    /// storeCreditSnapshot.
    /// </summary>
    private static readonly string[] StoreCreditValueLedgerProperties =
    [
        "customerId",
        "kind",
        "storeCreditSnapshot"
    ];

    /// <summary>
    /// Loyalty ledger shape. Its customerId must equal the customer id inside loyaltySnapshot.
    /// </summary>
    private static readonly string[] LoyaltyValueLedgerProperties =
    [
        "customerId",
        "kind",
        "loyaltySnapshot"
    ];

    /// <summary>
    /// Every property of a store-credit snapshot must be written out, with the nullable ones as
    /// JSON null, because TryReadStoreCreditSnapshot requires this exact shape before reading any
    /// field.
    /// </summary>
    private static readonly string[] StoreCreditSnapshotProperties =
    [
        "capturedAtUtcTicks",
        "currentBalance",
        "customerId",
        "customerRevision",
        "customerStableSyncId",
        "latestTransactionAtUtcTicks",
        "latestTransactionId",
        "snapshotSha256",
        "totalTransactionCount"
    ];

    /// <summary>
    /// Loyalty snapshot shape. As with store credit, the nullable fields must still be present,
    /// either as JSON null or as a number.
    /// </summary>
    private static readonly string[] LoyaltySnapshotProperties =
    [
        "capturedAtUtcTicks",
        "currencyPerPoint",
        "currentPoints",
        "customerId",
        "customerRevision",
        "customerStableSyncId",
        "latestTransactionAtUtcTicks",
        "latestTransactionId",
        "maximumPointsPerOrder",
        "minimumPointsToRedeem",
        "pointExpirationDays",
        "programId",
        "programRevision",
        "snapshotSha256",
        "totalTransactionCount"
    ];

    /// <summary>
    /// Cash payment root: the manual root set plus a required cashClaim. The array below also
    /// allows customerFinancialMutation. Cash payments have no value-ledger variant.
    /// </summary>
    private static readonly string[] CashRootProperties =
    [
        "amount",
        "cashClaim",
        "currencyCode",
        "expectedOrderVersion",
        "orderSyncId",
        "paidItems",
        "paymentTypeSyncId",
        "printReceipt"
    ];

    private static readonly string[] CashCustomerFinancialMutationRootProperties =
    [
        "amount",
        "cashClaim",
        "currencyCode",
        "customerFinancialMutation",
        "expectedOrderVersion",
        "orderSyncId",
        "paidItems",
        "paymentTypeSyncId",
        "printReceipt"
    ];

    /// <summary>
    /// Register state claimed by a cash payment. ValidateCash checks this exact shape before it
    /// reads any field.
    /// </summary>
    private static readonly string[] CashClaimProperties =
    [
        "cashShiftSyncId",
        "cashShiftVersion",
        "expectedClosingAmount",
        "registerEpoch",
        "registerSyncId"
    ];

    /// <summary>
    /// Each element of paidItems must have exactly these three properties.
    /// </summary>
    private static readonly string[] PaidItemProperties =
    [
        "expectedItemVersion",
        "orderItemStableSyncId",
        "quantity"
    ];

    internal static void ValidateManual(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        // The presence probes are guarded by the object check because TryGetProperty throws on a
        // non-object element. A non-object root leaves both flags false and then fails the shape
        // check.
        var hasValueLedger = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("valueLedger", out _);
        var hasCustomerFinancialMutation = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("customerFinancialMutation", out _);
        // Example: a root with valueLedger but no customerFinancialMutation is matched against
        // ManualValueLedgerRootProperties. Any extra or missing root property throws here, before
        // any value is read.
        RequireExactObjectShape(root, hasValueLedger
            ? hasCustomerFinancialMutation
                ? ManualValueLedgerCustomerFinancialMutationRootProperties
                : ManualValueLedgerRootProperties
            : hasCustomerFinancialMutation
                ? ManualCustomerFinancialMutationRootProperties
                : ManualRootProperties);
        ValidateCommon(root, aggregateId, expectedAggregateVersion);
        // Returns at once when no mutation is present.
        ValidateCustomerFinancialMutation(root);
        if (hasValueLedger)
        {
            // The property is known to exist from the probe above. It is checked only after the
            // common root checks have passed.
            ValidateValueLedger(root.GetProperty("valueLedger"));
        }
    }

    internal static void ValidateCash(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        var hasCustomerFinancialMutation = root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("customerFinancialMutation", out _);
        RequireExactObjectShape(root, hasCustomerFinancialMutation
            ? CashCustomerFinancialMutationRootProperties
            : CashRootProperties);
        ValidateCommon(root, aggregateId, expectedAggregateVersion);
        ValidateCustomerFinancialMutation(root);
        // The property is present because both cash root shapes list it. Its own shape is checked
        // next, before any of its fields is read.
        var claim = root.GetProperty("cashClaim");
        RequireExactObjectShape(claim, CashClaimProperties);
        NormalizeRequiredStableId(claim, "cashShiftSyncId");
        NormalizeRequiredStableId(claim, "registerSyncId");
        var shiftVersion = RequiredInt64(claim, "cashShiftVersion");
        var registerEpoch = RequiredInt64(claim, "registerEpoch");
        // The shift version and register epoch must each be from 1 to long.MaxValue - 1.
        // expectedClosingAmount follows the cash amount rule, so zero is allowed. All of these
        // failures share one message.
        if (shiftVersion <= 0 || shiftVersion == long.MaxValue ||
            registerEpoch <= 0 || registerEpoch == long.MaxValue ||
            !TryReadCashAmount(claim, "expectedClosingAmount", out _))
        {
            throw new ArgumentException(
                "The cash payment register state is invalid.",
                nameof(root));
        }
    }

    /// <summary>
    /// Accepts a JSON number from 0 to 999,999,999.99 inclusive with at most two decimal places.
    /// For example, 12.5 passes, 12.505 fails on scale and -1 fails on range. A missing property
    /// makes GetProperty throw rather than return false, so callers check the shape first.
    /// </summary>
    private static bool TryReadCashAmount(
        JsonElement root,
        string propertyName,
        out decimal value)
    {
        value = default;
        var property = root.GetProperty(propertyName);
        if (property.ValueKind != JsonValueKind.Number ||
            !property.TryGetDecimal(out value) ||
            value < 0m ||
            value > 999_999_999.99m)
        {
            return false;
        }
        return HasPersistableMoneyScale(value);
    }

    private static void ValidateCommon(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        // The order binding is checked first, so a payload for another order or version is
        // rejected before any other field is read.
        ValidateAggregateBinding(root, aggregateId, expectedAggregateVersion);
        NormalizeRequiredStableId(root, "paymentTypeSyncId");
        ValidatePaidItems(root.GetProperty("paidItems"));
        var amountElement = root.GetProperty("amount");
        decimal amount = 0;
        // The amount must be above zero and at most 1,000,000, with at most two decimals. For
        // example, 1000000.00 passes, while 0 and 0.001 fail. A non-number fails before
        // TryGetDecimal, which would throw on it.
        if (amountElement.ValueKind != JsonValueKind.Number ||
            !amountElement.TryGetDecimal(out amount) ||
            amount <= 0 ||
            amount > 1_000_000 ||
            !HasPersistableMoneyScale(amount))
        {
            throw new ArgumentException(
                "The payment amount is invalid.",
                nameof(root));
        }

        // The currency must be exactly TRY. The comparison is ordinal, so try or TRY with spaces
        // fails.
        if (!string.Equals(
                RequiredString(root, "currencyCode"),
                "TRY",
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The payment currency is invalid.",
                nameof(root));
        }
        // Only JSON true or false is accepted. The string "true" or the number 1 fails.
        var printReceiptKind = root.GetProperty("printReceipt").ValueKind;
        if (printReceiptKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new ArgumentException(
                "The payment receipt flag is invalid.",
                nameof(root));
        }
    }

    private static void ValidateCustomerFinancialMutation(JsonElement root)
    {
        // This section is optional; when it is present it must be an object that
        // HybridEdgeCustomerFinancialMutationV1.TryParse accepts, and the parsed mutation then
        // runs its own Validate.
        if (!root.TryGetProperty("customerFinancialMutation", out var value))
        {
            return;
        }
        if (value.ValueKind is not JsonValueKind.Object ||
            !HybridEdgeCustomerFinancialMutationV1.TryParse(value, out var mutation) ||
            mutation is null)
        {
            throw new ArgumentException(
                "The payment customer financial mutation is invalid.",
                nameof(root));
        }
        mutation.Validate();
    }

    private static void ValidatePaidItems(JsonElement value)
    {
        if (value.ValueKind is not JsonValueKind.Array)
        {
            throw new ArgumentException(
                "The payment item allocations must be an array.",
                nameof(value));
        }
        // Collects each item's canonical id in array order for the uniqueness and ordering check
        // after the loop.
        var itemIdentities = new List<string>();
        foreach (var element in value.EnumerateArray())
        {
            // The count is checked before each element is added. So 128 items pass and the 129th
            // throws before it is read.
            if (itemIdentities.Count >= 128)
            {
                throw new ArgumentException(
                    "The payment item allocation bound is exceeded.",
                    nameof(value));
            }
            RequireExactObjectShape(element, PaidItemProperties);
            itemIdentities.Add(NormalizeRequiredStableId(
                element,
                "orderItemStableSyncId"));
            var expectedVersion = RequiredInt64(element, "expectedItemVersion");
            var quantityElement = element.GetProperty("quantity");
            decimal quantity = 0;
            // expectedItemVersion must be from 1 to long.MaxValue - 1. quantity must be above zero
            // and at most 100,000 with at most three decimals, read from bits 16 to 22 of the
            // decimal's flags word. For example, 2.5 passes, 0.0005 fails on scale and 100000.001
            // fails on range.
            if (expectedVersion <= 0 ||
                expectedVersion == long.MaxValue ||
                quantityElement.ValueKind != JsonValueKind.Number ||
                !quantityElement.TryGetDecimal(out quantity) ||
                quantity <= 0 ||
                quantity > 100_000 ||
                (decimal.GetBits(quantity)[3] >> 16 & 0x7f) > 3)
            {
                throw new ArgumentException(
                    "A payment item allocation is invalid.",
                    nameof(value));
            }
        }
        // Comparing the list with its distinct, ordinal-sorted copy requires strictly ascending
        // ids. For example, [a, b] passes, [b, a] fails on order, and [a, a] fails because the
        // distinct copy has only one element. An empty array passes.
        if (!itemIdentities.SequenceEqual(
                itemIdentities
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(identity => identity, StringComparer.Ordinal),
                StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Payment item allocations must be unique and sorted.",
                nameof(value));
        }
    }

    private static void ValidateValueLedger(JsonElement value)
    {
        // The object check must come first because TryGetProperty throws on non-objects. kind is
        // read before the shape is checked, and each kind's validator then checks its exact shape.
        if (value.ValueKind is not JsonValueKind.Object ||
            !value.TryGetProperty("kind", out var kind) ||
            kind.ValueKind is not JsonValueKind.String)
        {
            throw new ArgumentException(
                "The payment value-ledger claim is invalid.",
                nameof(value));
        }
        // The switch compares strings ordinally, so kind values must match these exact lowercase
        // strings. Any other kind falls to the default case and throws.
        switch (kind.GetString())
        {
            case "gift-card":
                ValidateGiftCardValueLedger(value);
                break;
            case "store-credit":
                ValidateStoreCreditValueLedger(value);
                break;
            case "loyalty":
                ValidateLoyaltyValueLedger(value);
                break;
            default:
                throw new ArgumentException(
                    "The payment value-ledger claim is invalid.",
                    nameof(value));
        }
    }

    private static void ValidateGiftCardValueLedger(JsonElement value)
    {
        RequireExactObjectShape(value, GiftCardValueLedgerProperties);
        // cardCode must pass HasBoundedCardCode, and cardId must be an Int32 of at least 1.
        if (!HasBoundedCardCode(RequiredString(value, "cardCode")) ||
            !value.GetProperty("cardId").TryGetInt32(out var cardId) ||
            cardId <= 0)
        {
            throw new ArgumentException(
                "The payment value-ledger claim is invalid.",
                nameof(value));
        }
        var sourceRevision = RequiredInt64(value, "sourceRevision");
        // sourceRevision must be from 1 to long.MaxValue - 1. sourceBalance first passes the cash
        // amount rule of up to 999,999,999.99 and is then held to at most 1,000,000.
        if (sourceRevision <= 0 || sourceRevision == long.MaxValue ||
            !TryReadCashAmount(value, "sourceBalance", out var balance) ||
            balance > 1_000_000)
        {
            throw new ArgumentException(
                "The payment value-ledger claim is invalid.",
                nameof(value));
        }
        // The snapshot hash is checked by
        // HybridEdgePosPaymentValueLedgerSnapshotV1.IsLowercaseSha256.
        if (!HybridEdgePosPaymentValueLedgerSnapshotV1.IsLowercaseSha256(
                RequiredString(value, "snapshotSha256")))
        {
            throw new ArgumentException(
                "The payment value-ledger claim is invalid.",
                nameof(value));
        }
    }

    private static void ValidateStoreCreditValueLedger(JsonElement value)
    {
        RequireExactObjectShape(value, StoreCreditValueLedgerProperties);
        // The ledger's customerId must be positive and equal to the CustomerId of the parsed
        // snapshot. For example, ledger customer 7 with snapshot customer 8 throws.
        if (!TryReadPositiveInt32(value, "customerId", out var customerId) ||
            !value.TryGetProperty("storeCreditSnapshot", out var snapshot) ||
            !TryReadStoreCreditSnapshot(snapshot, out var parsedSnapshot) ||
            parsedSnapshot.CustomerId != customerId)
        {
            throw new ArgumentException(
                "The payment store-credit claim is invalid.",
                nameof(value));
        }
    }

    private static void ValidateLoyaltyValueLedger(JsonElement value)
    {
        RequireExactObjectShape(value, LoyaltyValueLedgerProperties);
        // Same rule as for store credit: the ledger customer id must match the one inside the
        // parsed loyalty snapshot.
        if (!TryReadPositiveInt32(value, "customerId", out var customerId) ||
            !value.TryGetProperty("loyaltySnapshot", out var snapshot) ||
            !TryReadLoyaltySnapshot(snapshot, out var parsedSnapshot) ||
            parsedSnapshot.CustomerId != customerId)
        {
            throw new ArgumentException(
                "The payment loyalty claim is invalid.",
                nameof(value));
        }
    }

    private static bool TryReadStoreCreditSnapshot(
        JsonElement value,
        out HybridEdgePosPaymentStoreCreditSnapshotV1? snapshot)
    {
        snapshot = null;
        // The conditions short-circuit, so the exact-shape check runs first and the later reads
        // find each property. latestTransactionId and latestTransactionAtUtcTicks must both be
        // null or both be set; an id with null ticks fails. RequiredString throws instead of
        // returning false when snapshotSha256 is not a string.
        if (!HasExactObjectShape(value, StoreCreditSnapshotProperties) ||
            !TryReadPositiveInt32(value, "customerId", out var customerId) ||
            !TryReadCanonicalStableId(value, "customerStableSyncId", out var customerStableSyncId) ||
            !TryReadPositiveInt64(value, "customerRevision", out var customerRevision) ||
            !TryReadPositiveInt64(value, "capturedAtUtcTicks", out var capturedAtUtcTicks) ||
            !TryReadCashAmount(value, "currentBalance", out var currentBalance) ||
            !TryReadNonnegativeInt32(value, "totalTransactionCount", out var totalTransactionCount) ||
            !TryReadNullablePositiveInt64(value, "latestTransactionId", out var latestTransactionId) ||
            !TryReadNullablePositiveInt64(value, "latestTransactionAtUtcTicks", out var latestTransactionAtUtcTicks) ||
            latestTransactionId.HasValue != latestTransactionAtUtcTicks.HasValue ||
            !HybridEdgePosPaymentValueLedgerSnapshotV1.IsLowercaseSha256(
                RequiredString(value, "snapshotSha256")))
        {
            return false;
        }
        // The final result is the constructed snapshot's IsValidShape, so the snapshot's own rules
        // apply after these field reads. The out value is still set when this returns false.
        snapshot = new HybridEdgePosPaymentStoreCreditSnapshotV1(
            customerId,
            customerStableSyncId,
            customerRevision,
            capturedAtUtcTicks,
            currentBalance,
            totalTransactionCount,
            latestTransactionId,
            latestTransactionAtUtcTicks,
            RequiredString(value, "snapshotSha256"));
        return snapshot.IsValidShape;
    }

    private static bool TryReadLoyaltySnapshot(
        JsonElement value,
        out HybridEdgePosPaymentLoyaltySnapshotV1? snapshot)
    {
        snapshot = null;
        // Besides the store-credit rules, this needs: a positive programId and programRevision;
        // currencyPerPoint above 0 and at most 1,000 with at most three decimals;
        // minimumPointsToRedeem of at least 1; maximumPointsPerOrder null or 0 to 1,000,000;
        // pointExpirationDays null or 0 to 36,500; and currentPoints of at least 0.
        if (!HasExactObjectShape(value, LoyaltySnapshotProperties) ||
            !TryReadPositiveInt32(value, "customerId", out var customerId) ||
            !TryReadCanonicalStableId(value, "customerStableSyncId", out var customerStableSyncId) ||
            !TryReadPositiveInt64(value, "customerRevision", out var customerRevision) ||
            !TryReadPositiveInt64(value, "capturedAtUtcTicks", out var capturedAtUtcTicks) ||
            !TryReadPositiveInt32(value, "programId", out var programId) ||
            !TryReadPositiveInt64(value, "programRevision", out var programRevision) ||
            !TryReadPositiveDecimal(value, "currencyPerPoint", out var currencyPerPoint) ||
            !TryReadPositiveInt32(value, "minimumPointsToRedeem", out var minimumPointsToRedeem) ||
            !TryReadNullableBoundedInt32(value, "maximumPointsPerOrder", 0, 1_000_000, out var maximumPointsPerOrder) ||
            !TryReadNullableBoundedInt32(value, "pointExpirationDays", 0, 36_500, out var pointExpirationDays) ||
            !TryReadNonnegativeInt32(value, "currentPoints", out var currentPoints) ||
            !TryReadNonnegativeInt32(value, "totalTransactionCount", out var totalTransactionCount) ||
            !TryReadNullablePositiveInt64(value, "latestTransactionId", out var latestTransactionId) ||
            !TryReadNullablePositiveInt64(value, "latestTransactionAtUtcTicks", out var latestTransactionAtUtcTicks) ||
            latestTransactionId.HasValue != latestTransactionAtUtcTicks.HasValue ||
            !HybridEdgePosPaymentValueLedgerSnapshotV1.IsLowercaseSha256(
                RequiredString(value, "snapshotSha256")))
        {
            return false;
        }
        // As with store credit, the answer comes from the constructed snapshot's IsValidShape, and
        // the out value is set either way.
        snapshot = new HybridEdgePosPaymentLoyaltySnapshotV1(
            customerId,
            customerStableSyncId,
            customerRevision,
            capturedAtUtcTicks,
            programId,
            programRevision,
            currencyPerPoint,
            minimumPointsToRedeem,
            maximumPointsPerOrder,
            pointExpirationDays,
            currentPoints,
            totalTransactionCount,
            latestTransactionId,
            latestTransactionAtUtcTicks,
            RequiredString(value, "snapshotSha256"));
        return snapshot.IsValidShape;
    }

    /// <summary>
    /// Returns false for a missing property, a non-number, a fraction or a value outside Int32, and
    /// also for 0. The ValueKind test guards TryGetInt32, which throws on non-numbers.
    /// </summary>
    private static bool TryReadPositiveInt32(
        JsonElement parent,
        string name,
        out int value)
    {
        value = 0;
        return parent.TryGetProperty(name, out var element) &&
               element.ValueKind is JsonValueKind.Number &&
               element.TryGetInt32(out value) &&
               value > 0;
    }

    /// <summary>
    /// Same as TryReadPositiveInt32 except that 0 is accepted.
    /// </summary>
    private static bool TryReadNonnegativeInt32(
        JsonElement parent,
        string name,
        out int value)
    {
        value = 0;
        return parent.TryGetProperty(name, out var element) &&
               element.ValueKind is JsonValueKind.Number &&
               element.TryGetInt32(out value) &&
               value >= 0;
    }

    /// <summary>
    /// Accepts values from 1 to long.MaxValue - 1, matching the version bounds used throughout this
    /// class.
    /// </summary>
    private static bool TryReadPositiveInt64(
        JsonElement parent,
        string name,
        out long value)
    {
        value = 0;
        return parent.TryGetProperty(name, out var element) &&
               element.ValueKind is JsonValueKind.Number &&
               element.TryGetInt64(out value) &&
               value > 0 &&
               value < long.MaxValue;
    }

    /// <summary>
    /// An absent property gives false, while JSON null gives true with a null value. So a nullable
    /// field must still be written out.
    /// </summary>
    private static bool TryReadNullablePositiveInt64(
        JsonElement parent,
        string name,
        out long? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out var element))
        {
            return false;
        }
        if (element.ValueKind is JsonValueKind.Null)
        {
            return true;
        }
        if (element.ValueKind is JsonValueKind.Number &&
            element.TryGetInt64(out var parsed) &&
            parsed > 0 &&
            parsed < long.MaxValue)
        {
            value = parsed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same three-way result with inclusive bounds. For example, with bounds 0 and 36,500, the
    /// value 36,500 passes, while 36,501 and -1 fail.
    /// </summary>
    private static bool TryReadNullableBoundedInt32(
        JsonElement parent,
        string name,
        int minimum,
        int maximum,
        out int? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out var element))
        {
            return false;
        }
        if (element.ValueKind is JsonValueKind.Null)
        {
            return true;
        }
        if (element.ValueKind is JsonValueKind.Number &&
            element.TryGetInt32(out var parsed) &&
            parsed >= minimum &&
            parsed <= maximum)
        {
            value = parsed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts values above 0 and at most 1,000 with at most three decimals. For example, 0.125
    /// passes, 0.1255 fails on scale and 1000.001 fails on both range and scale.
    /// </summary>
    private static bool TryReadPositiveDecimal(
        JsonElement parent,
        string name,
        out decimal value)
    {
        value = default;
        return parent.TryGetProperty(name, out var element) &&
               element.ValueKind is JsonValueKind.Number &&
               element.TryGetDecimal(out value) &&
               value > 0 &&
               value <= 1_000 &&
               (decimal.GetBits(value)[3] >> 16 & 0x7f) <= 3;
    }

    /// <summary>
    /// Canonical means the text equals its own Guid.ToString("D") form, which is lowercase and
    /// hyphenated. So uppercase hex fails and Guid.Empty is refused.
    /// </summary>
    private static bool TryReadCanonicalStableId(
        JsonElement parent,
        string name,
        out string value)
    {
        value = string.Empty;
        if (!parent.TryGetProperty(name, out var element) ||
            element.ValueKind is not JsonValueKind.String)
        {
            return false;
        }
        var text = element.GetString();
        if (text is null || !Guid.TryParseExact(text, "D", out var parsed) ||
            parsed == Guid.Empty ||
            !string.Equals(text, parsed.ToString("D"), StringComparison.Ordinal))
        {
            return false;
        }
        value = text;
        return true;
    }

    /// <summary>
    /// A card code must be 1 to 50 UTF-16 characters, with no leading or trailing whitespace and no
    /// control characters. For example, " A1" fails the Trim comparison.
    /// </summary>
    private static bool HasBoundedCardCode(string value)
    {
        return value.Length is > 0 and <= 50 &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               value.All(character => !char.IsControl(character));
    }

    private static void ValidateAggregateBinding(
        JsonElement root,
        string aggregateId,
        long? expectedAggregateVersion)
    {
        var orderSyncId = RequiredString(root, "orderSyncId");
        // orderSyncId must already be in the form that
        // HybridEdgePosOrderCommandGuardV1.NormalizeStableId returns, and it must then equal
        // aggregateId ordinally.
        var normalizedOrderId = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(
            orderSyncId,
            nameof(orderSyncId));
        if (!string.Equals(orderSyncId, normalizedOrderId, StringComparison.Ordinal) ||
            !string.Equals(normalizedOrderId, aggregateId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The payment order identity does not match its transport metadata.",
                nameof(aggregateId));
        }
        var expectedOrderVersion = RequiredInt64(root, "expectedOrderVersion");
        // A null expectedAggregateVersion always fails, because a long compared with null is
        // unequal. For example, payload version 5 with metadata version 5 passes, while 5 with 6
        // throws.
        if (expectedOrderVersion <= 0 ||
            expectedOrderVersion == long.MaxValue ||
            expectedOrderVersion != expectedAggregateVersion)
        {
            throw new ArgumentException(
                "The payment order version does not match its transport metadata.",
                nameof(expectedAggregateVersion));
        }
    }

    /// <summary>
    /// Requires the value to be unchanged by HybridEdgePosOrderCommandGuardV1.NormalizeStableId, so
    /// the payload must carry its canonical form. The returned value is used by ValidatePaidItems
    /// for its ordering check.
    /// </summary>
    private static string NormalizeRequiredStableId(JsonElement parent, string name)
    {
        var value = RequiredString(parent, name);
        var normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(value, name);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The payment stable identity is not canonical.",
                name);
        }
        return normalized;
    }

    private static string RequiredString(JsonElement parent, string name)
    {
        // GetProperty throws KeyNotFoundException when the property is missing, so callers check
        // the shape first. JSON null and non-strings throw ArgumentException named after the
        // property.
        var element = parent.GetProperty(name);
        if (element.ValueKind is not JsonValueKind.String
            || element.GetString() is not { } value)
        {
            throw new ArgumentException(
                "A required payment payload string is invalid.",
                name);
        }
        return value;
    }

    private static long RequiredInt64(JsonElement parent, string name)
    {
        var element = parent.GetProperty(name);
        // Fractions such as 3.5 and numbers outside Int64 fail TryGetInt64. Range limits are left
        // to the callers.
        if (element.ValueKind is not JsonValueKind.Number ||
            !element.TryGetInt64(out var value))
        {
            throw new ArgumentException(
                "A required payment payload integer is invalid.",
                name);
        }
        return value;
    }

    private static void RequireExactObjectShape(
        JsonElement value,
        IReadOnlyCollection<string> expectedNames)
    {
        if (!HasExactObjectShape(value, expectedNames))
        {
            throw new ArgumentException(
                "The payment payload object shape is invalid.",
                nameof(value));
        }
    }

    /// <summary>
    /// Object property names are matched as a set, and their order does not matter.
    /// </summary>
    private static bool HasExactObjectShape(
        JsonElement value,
        IReadOnlyCollection<string> expectedNames)
    {
        if (value.ValueKind is not JsonValueKind.Object)
        {
            return false;
        }
        // The name count must match, no name may repeat (a JsonElement keeps duplicate
        // properties), and every name must be expected. Because each expected array has distinct
        // names, this means the two sets are equal. For example, {"a":1,"a":2} against [a, b]
        // fails on the repeat.
        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        return names.Length == expectedNames.Count &&
               names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
               names.All(name => expectedNames.Contains(name, StringComparer.Ordinal));
    }

    private static bool HasPersistableMoneyScale(decimal value)
    {
        // The decimal scale sits in bits 16 to 23 of the fourth GetBits element. At most 2 means
        // whole cents, so 10.25 passes and 10.255 fails.
        return (decimal.GetBits(value)[3] >> 16 & 0x7f) <= 2;
    }
}
