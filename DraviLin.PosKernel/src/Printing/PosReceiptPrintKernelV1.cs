/*
 * Judges a receipt print request against an execution context and an order snapshot. It returns
 * either Accepted, with a canonical JSON receipt and one "receipt.print-requested" intent, or
 * Rejected, with a code and message. Checks run in a fixed order (input shape, exact versions,
 * module flag, order identity, expected version), and the first failure decides the code. Every
 * result carries an input hash and an output hash, each the SHA-256 hex of JSON made through
 * DeterministicPayloadV1.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Printing;

/// <summary>Pure receipt-print kernel.</summary>
public static class PosReceiptPrintKernelV1
{
    /// <summary>
    /// The context must carry this string and ContractVersion exactly, compared ordinally, or
    /// Evaluate rejects with kernel-version-mismatch.
    /// </summary>
    public const string EngineVersion = "pos-receipt-print-kernel-v1";
    public const string ContractVersion = "pos-receipt-print-request-v1";
    /// <summary>
    /// Web defaults camel-case the anonymous objects that are hashed and serialized, so changing
    /// these options changes every hash and payload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Explicit JSON names fix the receipt item field names, and taxPercentage is left out entirely
    /// when it is null.
    /// </summary>
    private sealed record ReceiptItemPayload(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("qty")] decimal Qty,
        [property: JsonPropertyName("unitPrice")] decimal UnitPrice,
        [property: JsonPropertyName("total")] decimal Total,
        [property: JsonPropertyName("extraCharge")] decimal ExtraCharge,
        [property: JsonPropertyName("notes")] string Notes,
        [property: JsonPropertyName("options")] ReceiptItemOptionPayload[] Options,
        [property: JsonPropertyName("taxPercentage"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TaxPercentage);
    /// <summary>
    /// Each option keeps only its name and extra price in the receipt.
    /// </summary>
    private sealed record ReceiptItemOptionPayload(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("extraPrice")] decimal ExtraPrice);

    public static PosReceiptPrintResultV1 Evaluate(
        PosKernelExecutionContext context,
        PosReceiptPrintCommandV1 command,
        PosReceiptPrintSnapshotV1 snapshot)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(snapshot);
        // The hash is taken before any check, so rejected results also report the exact input they
        // saw.
        var inputHash = Hash(new { context, command, snapshot });
        // Shape checks come first, so malformed input reports invalid-kernel-input even when the
        // versions are also wrong.
        if (!HasValidContext(context) || !HasValidSnapshot(snapshot) || !IsCanonicalGuid(command.OrderStableSyncId) || command.ExpectedOrderVersion <= 0)
            return Reject(command, snapshot, inputHash, "invalid-kernel-input", "Receipt print input is invalid.");
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal) || !string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return Reject(command, snapshot, inputHash, "kernel-version-mismatch", "Receipt print kernel version is not exact.");
        if (!context.Policy.PosModuleEnabled) return Reject(command, snapshot, inputHash, "pos-module-disabled", "POS module is disabled.");
        if (!string.Equals(command.OrderStableSyncId, snapshot.OrderStableSyncId, StringComparison.Ordinal))
            return Reject(command, snapshot, inputHash, "order-aggregate-mismatch", "Receipt command and snapshot identify different orders.");
        // Exact equality is required: a command expecting version 3 against a snapshot at version
        // 4 is rejected as stale-order-version.
        if (command.ExpectedOrderVersion != snapshot.Version)
            return Reject(command, snapshot, inputHash, "stale-order-version", "Receipt command expected version is stale.");
        // invoiceNumber is filled from OrderNumber as well, and createdAtUtc comes from the
        // context rather than the snapshot, so identical snapshots printed at different times give
        // different payloads.
        var payload = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            frame = "RECEIPT", index = 0, orderStableSyncId = snapshot.OrderStableSyncId,
            orderNumber = snapshot.OrderNumber, invoiceNumber = snapshot.OrderNumber,
            items = snapshot.Items.Select(item => new ReceiptItemPayload(
                item.Name, item.Quantity, item.UnitPrice, item.TotalPrice, item.ExtraCharge, item.Notes,
                item.Options.Select(option => new ReceiptItemOptionPayload(option.Name, option.ExtraPrice)).ToArray(),
                item.TaxPercentage)), totals = new { total = snapshot.TotalAmount, discount = snapshot.DiscountAmount, tax = snapshot.TaxAmount, final = snapshot.FinalAmount },
            payments = snapshot.Payments.Select(payment => new { amount = payment.Amount, method = payment.Method }),
            change = snapshot.ChangeAmount, tableName = snapshot.TableName, areaName = snapshot.AreaName,
            orderType = snapshot.OrderType, currency = snapshot.CurrencyCode, createdAtUtc = context.CreatedAtUtc,
        }, JsonOptions));
        // Decoding the canonical bytes makes the returned text exactly the bytes whose digest
        // feeds the output hash.
        var canonicalPayload = System.Text.Encoding.UTF8.GetString(payload.CanonicalUtf8.AsSpan());
        var intents = ImmutableArray.Create(new PosSideEffectIntent("receipt.print-requested", snapshot.OrderStableSyncId));
        // The output hash binds the input hash, the payload digest, the order id, the version and
        // the intents together.
        var outputHash = Hash(new { inputHash, payload = payload.Sha256Hex, snapshot.OrderStableSyncId, snapshot.Version, intents });
        return new PosReceiptPrintResultV1(PosReceiptPrintDispositionV1.Accepted, null, null, inputHash, outputHash, canonicalPayload, snapshot.OrderStableSyncId, snapshot.Version, intents);
    }

    /// <summary>
    /// Rejections carry no payload and no intents, and their output hash covers the code together
    /// with the command's order id and the snapshot version.
    /// </summary>
    private static PosReceiptPrintResultV1 Reject(PosReceiptPrintCommandV1 command, PosReceiptPrintSnapshotV1 snapshot, string inputHash, string code, string message) =>
        new(PosReceiptPrintDispositionV1.Rejected, code, message, inputHash, Hash(new { inputHash, code, command.OrderStableSyncId, snapshot.Version }), null,
            command.OrderStableSyncId, snapshot.Version, ImmutableArray<PosSideEffectIntent>.Empty);
    /// <summary>
    /// A non-null BranchId fails this check, and CreatedAtUtc must carry a zero offset.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext value) =>
        value.BusinessId > 0 && value.BranchId is null &&
        value.NodeId is { Length: > 0 and <= 128 } && HasCanonicalDeviceIdentity(value.DeviceId) && IsCanonicalGuid(value.UserId) && IsCanonicalGuid(value.OperationId) &&
        value.IdempotencyKey is { Length: > 0 and <= 128 } && value.CreatedAtUtc != default && value.CreatedAtUtc.Offset == TimeSpan.Zero;
    /// <summary>
    /// Only ASCII letters, digits and the characters - . _ ~ are allowed, which also rules out
    /// surrounding whitespace.
    /// </summary>
    private static bool HasCanonicalDeviceIdentity(string? value) =>
        value is { Length: > 0 and <= 128 } && string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' or '~');
    /// <summary>
    /// Items and Payments may be empty but must not be default arrays, and the currency code must
    /// be exactly three characters.
    /// </summary>
    private static bool HasValidSnapshot(PosReceiptPrintSnapshotV1 value) =>
        IsSha(value.SnapshotSha256) && IsCanonicalGuid(value.OrderStableSyncId) && value.Version > 0 &&
        value.OrderNumber is { Length: > 0 and <= 50 } && value.OrderType is { Length: > 0 and <= 20 } &&
        value.CurrencyCode is { Length: 3 } && value.CreatedAtUtc != default && value.CreatedAtUtc.Offset == TimeSpan.Zero &&
        !value.Items.IsDefault && value.Items.Length <= 1024 && !value.Payments.IsDefault && value.Payments.Length <= 2048 &&
        value.Items.All(IsValidItem) && value.Payments.All(IsValidPayment);
    /// <summary>
    /// Notes may be null, and an option's ExtraPrice may be negative within plus or minus 99999.99.
    /// </summary>
    private static bool IsValidItem(PosReceiptPrintItemSnapshotV1 value) =>
        IsCanonicalGuid(value.StableSyncId) && value.Name is { Length: > 0 and <= 200 } &&
        value.Quantity > 0 && value.UnitPrice >= 0 && value.TotalPrice >= 0 && value.ExtraCharge >= 0 &&
        value.Status is { Length: > 0 and <= 32 } && value.Notes is null or { Length: <= 1000 } &&
        value.TaxPercentage is null or >= 0m and <= 100m &&
        !value.Options.IsDefault && value.Options.Length <= 256 && value.Options.All(option =>
            option.Name is { Length: > 0 and <= 200 } && option.ExtraPrice is >= -99999.99m and <= 99999.99m);
    /// <summary>
    /// Payment amounts may be negative, within plus or minus 999999999.99.
    /// </summary>
    private static bool IsValidPayment(PosReceiptPrintPaymentSnapshotV1 value) =>
        value.StableReadKey is { Length: > 0 and <= 256 } && value.Amount is >= -999999999.99m and <= 999999999.99m &&
        value.Method is { Length: > 0 and <= 100 };
    /// <summary>
    /// Serializes with the shared options, then hashes the canonical form made by
    /// DeterministicPayloadV1.
    /// </summary>
    private static string Hash(object value) => DeterministicPayloadV1.Create(JsonSerializer.Serialize(value, JsonOptions)).Sha256Hex;
    /// <summary>
    /// The round-trip comparison accepts only lowercase hyphenated form, so an uppercase GUID is
    /// rejected even though it parses, and the all-zero GUID is refused.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) => value is not null && Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    /// <summary>
    /// Only 64 lowercase hex characters pass, so an uppercase digest is rejected.
    /// </summary>
    private static bool IsSha(string? value) => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
