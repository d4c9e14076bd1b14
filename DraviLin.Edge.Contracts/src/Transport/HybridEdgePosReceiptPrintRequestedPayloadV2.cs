/*
 * Parses, checks and rebuilds a receipt-print request that ties an order version and sync id to a
 * payment transition JSON, a receipt JSON, and optional operational-tail and prepayment-witness
 * JSON documents, each with a lowercase hex SHA-256 digest. Parse accepts bytes only when they
 * have the exact property set, pass Validate, and equal byte for byte the output that
 * CreateCanonicalJsonUtf8 produces from the parsed record. Validate checks scalar bounds first,
 * then the payment transition, the witness, the tail and the receipt, in that order. Each helper
 * parses the nested documents it needs on its own and recomputes their digests. Temporary UTF-8
 * buffers are zeroed in finally blocks.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transitions;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Each optional JSON string and its digest form a pair that must be both null or both set;
/// ValidateOperationalTail and ValidatePrepaymentWitness throw on a half-set pair.
/// </summary>
public sealed record HybridEdgePosReceiptPrintRequestedPayloadV2(
    long ExpectedOrderVersion,
    string OrderSnapshotSha256,
    string OrderSyncId,
    string PaymentTransitionJson,
    string PaymentTransitionSha256,
    string ReceiptPayloadJson,
    string ReceiptPayloadSha256,
    string? OperationalTailJson = null,
    string? OperationalTailSha256 = null,
    string? PrepaymentWitnessJson = null,
    string? PrepaymentWitnessSha256 = null)
{
    public const int ContractVersion = 2;
    /// <summary>
    /// The seven names every payload must carry; RequireExactShape adds the optional groups to this
    /// list only when the input names them.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "expectedOrderVersion", "orderSnapshotSha256", "orderSyncId",
        "paymentTransitionJson", "paymentTransitionSha256",
        "receiptPayloadJson", "receiptPayloadSha256",
    ];
    /// <summary>
    /// If either name appears in the input, RequireExactShape expects both, so a payload carrying
    /// only one member of this pair fails the count check.
    /// </summary>
    private static readonly string[] OperationalTailProperties =
        ["operationalTailJson", "operationalTailSha256"];
    private static readonly string[] PrepaymentWitnessProperties =
        ["prepaymentWitnessJson", "prepaymentWitnessSha256"];

    public static HybridEdgePosReceiptPrintRequestedPayloadV2 Parse(ReadOnlySpan<byte> canonicalPayloadUtf8)
    {
        // 786,432 bytes is 768 KiB; empty input is rejected here, before any JSON parsing.
        if (canonicalPayloadUtf8.IsEmpty || canonicalPayloadUtf8.Length > 786_432)
            throw new InvalidDataException("The receipt print payload is outside its bound.");
        // The span is copied into an array for JsonDocument; trailing commas and comments are
        // rejected, and nesting deeper than 32 levels fails.
        using var document = JsonDocument.Parse(canonicalPayloadUtf8.ToArray(), new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 32
        });
        var root = document.RootElement;
        // The shape check runs first, so the GetProperty calls below find every required name; a
        // value of the wrong JSON kind still throws from GetInt64 or GetString.
        RequireExactShape(root);
        // A JSON null yields a null string despite the suppression operator; Validate then rejects
        // it through IsSha, IsCanonicalGuid or IsNullOrWhiteSpace. An optional pair given as two
        // JSON nulls passes Validate but is left out of the rebuilt bytes, so the comparison below
        // fails.
        var value = new HybridEdgePosReceiptPrintRequestedPayloadV2(
            root.GetProperty("expectedOrderVersion").GetInt64(),
            root.GetProperty("orderSnapshotSha256").GetString()!,
            root.GetProperty("orderSyncId").GetString()!,
            root.GetProperty("paymentTransitionJson").GetString()!,
            root.GetProperty("paymentTransitionSha256").GetString()!,
            root.GetProperty("receiptPayloadJson").GetString()!,
            root.GetProperty("receiptPayloadSha256").GetString()!,
            root.TryGetProperty("operationalTailJson", out var tailProperty)
                ? tailProperty.GetString() : null,
            root.TryGetProperty("operationalTailSha256", out var tailDigestProperty)
                ? tailDigestProperty.GetString() : null,
            root.TryGetProperty("prepaymentWitnessJson", out var witnessProperty)
                ? witnessProperty.GetString() : null,
            root.TryGetProperty("prepaymentWitnessSha256", out var witnessDigestProperty)
                ? witnessDigestProperty.GetString() : null);
        Validate(value);
        var canonical = value.CreateCanonicalJsonUtf8();
        try
        {
            // FixedTimeEquals returns false when lengths differ, so any extra whitespace,
            // different key order or different escaping causes a rejection even when every value
            // is valid.
            if (!CryptographicOperations
                .FixedTimeEquals(canonicalPayloadUtf8, canonical))
            {
                throw new InvalidDataException("The receipt print payload is not canonical.");
            }
            return value;
        }
        finally
        {
            // The rebuilt buffer is zeroed on both the accepted and the rejected path.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Validates this instance first, so an invalid record throws InvalidDataException instead of
    /// returning bytes. The returned bytes are whatever CanonicalJsonV1.CanonicalizeToUtf8 produces
    /// from the draft written here.
    /// </summary>
    public byte[] CreateCanonicalJsonUtf8()
    {
        Validate(this);
        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes it before stream.ToArray reads the
        // stream.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("expectedOrderVersion", ExpectedOrderVersion);
            writer.WriteString("orderSnapshotSha256", OrderSnapshotSha256);
            writer.WriteString("orderSyncId", OrderSyncId);
            // Only the JSON member is tested; Validate has already rejected a half-set pair, so
            // the digest is non-null here.
            if (OperationalTailJson is not null)
            {
                writer.WriteString("operationalTailJson", OperationalTailJson);
                writer.WriteString("operationalTailSha256", OperationalTailSha256);
            }
            if (PrepaymentWitnessJson is not null)
            {
                writer.WriteString("prepaymentWitnessJson", PrepaymentWitnessJson);
                writer.WriteString("prepaymentWitnessSha256", PrepaymentWitnessSha256);
            }
            writer.WriteString("paymentTransitionJson", PaymentTransitionJson);
            writer.WriteString("paymentTransitionSha256", PaymentTransitionSha256);
            writer.WriteString("receiptPayloadJson", ReceiptPayloadJson);
            writer.WriteString("receiptPayloadSha256", ReceiptPayloadSha256);
            writer.WriteEndObject();
        }

        // The uncanonicalized draft is zeroed once the canonical copy exists, whether or not
        // canonicalization throws.
        var value = stream.ToArray();
        try { return CanonicalJsonV1.CanonicalizeToUtf8(value); }
        finally { CryptographicOperations.ZeroMemory(value); }
    }

    private static void Validate(HybridEdgePosReceiptPrintRequestedPayloadV2 value)
    {
        // Bounds checked here: version at least 1, sync id a canonical GUID, three digests,
        // transition non-blank and at most 524,288 UTF-8 bytes. The receipt limit of 262,144
        // counts UTF-16 chars, not bytes.
        if (value.ExpectedOrderVersion <= 0 || !IsCanonicalGuid(value.OrderSyncId) ||
            !IsSha(value.OrderSnapshotSha256) || !IsSha(value.PaymentTransitionSha256) ||
            !IsSha(value.ReceiptPayloadSha256) ||
            string.IsNullOrWhiteSpace(value.PaymentTransitionJson) ||
            Encoding.UTF8.GetByteCount(value.PaymentTransitionJson) > 524_288 ||
            string.IsNullOrWhiteSpace(value.ReceiptPayloadJson) ||
            value.ReceiptPayloadJson.Length > 262_144)
        {
            throw new InvalidDataException("The receipt print payload binding is invalid.");
        }
        // The witness runs before the tail. Each helper re-parses the transition from its own byte
        // copy.
        ValidatePaymentTransition(value);
        ValidatePrepaymentWitness(value);
        ValidateOperationalTail(value);
        ValidateReceipt(value);
    }

    private static void ValidatePaymentTransition(HybridEdgePosReceiptPrintRequestedPayloadV2 value)
    {
        var transitionBytes = Encoding.UTF8.GetBytes(value.PaymentTransitionJson!);
        try
        {
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Parse(transitionBytes);
            // The transition must belong to this order (ordinal id match) and end at a version
            // from 2 up to ExpectedOrderVersion. Its digest is taken over the string's raw UTF-8
            // bytes, not a re-canonicalized form. Example: expected 7 and a transition ending at 5
            // pass here, leaving versions 5 to 7 for the tail to cover.
            if (!string.Equals(
                    transition.AggregateId,
                    value.OrderSyncId,
                    StringComparison.Ordinal) ||
                transition.ResultingAggregateVersion <= 1 ||
                transition.ResultingAggregateVersion > value.ExpectedOrderVersion ||
                !string.Equals(
                    value.PaymentTransitionSha256,
                    CanonicalJsonV1.ComputeSha256Hex(transitionBytes),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The receipt print payment transition binding is invalid.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(transitionBytes);
        }
    }

    private static void ValidateOperationalTail(
        HybridEdgePosReceiptPrintRequestedPayloadV2 value)
    {
        // Rejects a pair where exactly one of JSON and digest is null.
        if ((value.OperationalTailJson is null) !=
            (value.OperationalTailSha256 is null))
            throw new InvalidDataException(
                "The receipt print operational tail binding is invalid.");
        var transitionBytes = Encoding.UTF8.GetBytes(value.PaymentTransitionJson!);
        // Starts as an empty array so the finally block can zero it even on the early return;
        // zeroing an empty span does nothing.
        var tailBytes = Array.Empty<byte>();
        try
        {
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Parse(transitionBytes);
            if (value.OperationalTailJson is null)
            {
                // Without a tail there is nothing to bridge a gap, so the transition must end
                // exactly at the expected version.
                if (transition.ResultingAggregateVersion != value.ExpectedOrderVersion)
                    throw new InvalidDataException(
                        "A later receipt version requires immutable operational lineage.");
                return;
            }
            // Size and digest format are checked before the tail is encoded, so an oversized
            // string is never copied into a byte array.
            if (!IsSha(value.OperationalTailSha256) ||
                Encoding.UTF8.GetByteCount(value.OperationalTailJson) > 786_432)
            {
                throw new InvalidDataException(
                    "The receipt print operational tail is outside its bound.");
            }
            tailBytes = Encoding.UTF8.GetBytes(value.OperationalTailJson);
            // The digest is checked against the raw bytes before the tail is parsed.
            if (!string.Equals(
                    value.OperationalTailSha256,
                    CanonicalJsonV1.ComputeSha256Hex(tailBytes),
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The receipt print operational tail digest is invalid.");
            var tail = HybridEdgePosReceiptPrintOperationalTailV1.Parse(tailBytes);
            // The tail must start where the transition ended and finish at the expected version.
            // Example: transition ends at 5 and expected is 7; steps (5→6),(6→7) pass, while
            // (5→6),(7→7) fail the link loop below.
            if (tail.Steps[0].PreviousOrderVersion != transition.ResultingAggregateVersion ||
                tail.Steps[^1].ResultingOrderVersion != value.ExpectedOrderVersion)
            {
                throw new InvalidDataException(
                    "The receipt print operational tail is not contiguous.");
            }
            // Each step must start at the version the previous step produced, so the chain has no
            // gaps or overlaps.
            for (var index = 1; index < tail.Steps.Length; index++)
            {
                if (tail.Steps[index].PreviousOrderVersion !=
                    tail.Steps[index - 1].ResultingOrderVersion)
                    throw new InvalidDataException(
                        "The receipt print operational tail is not contiguous.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(transitionBytes);
            CryptographicOperations.ZeroMemory(tailBytes);
        }
    }

    private static void ValidatePrepaymentWitness(
        HybridEdgePosReceiptPrintRequestedPayloadV2 value)
    {
        if ((value.PrepaymentWitnessJson is null) !=
            (value.PrepaymentWitnessSha256 is null))
            throw new InvalidDataException(
                "The receipt print prepayment witness binding is invalid.");
        // An absent witness puts no constraint on the transition here.
        if (value.PrepaymentWitnessJson is null) return;
        if (!IsSha(value.PrepaymentWitnessSha256) ||
            Encoding.UTF8.GetByteCount(value.PrepaymentWitnessJson) > 786_432)
        {
            throw new InvalidDataException(
                "The receipt print prepayment witness is outside its bound.");
        }
        var transitionBytes = Encoding.UTF8.GetBytes(value.PaymentTransitionJson!);
        var witnessBytes = Encoding.UTF8.GetBytes(value.PrepaymentWitnessJson);
        try
        {
            // The digest is checked before the witness is parsed.
            if (!string.Equals(
                    value.PrepaymentWitnessSha256,
                    CanonicalJsonV1.ComputeSha256Hex(witnessBytes),
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The receipt print prepayment witness digest is invalid.");
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Parse(transitionBytes);
            var witness = HybridEdgePosReceiptPrintPrepaymentWitnessV1.Parse(witnessBytes);
            // The witness's last step must end at the transition's previous version, and the
            // transition must advance exactly one version. Example: a witness ending at 4 with a
            // transition from 4 to 5 passes. At long.MaxValue the checked addition throws
            // OverflowException, not InvalidDataException.
            if (witness.SourceSteps[^1].ResultingOrderVersion !=
                    transition.PreviousAggregateVersion ||
                transition.ResultingAggregateVersion !=
                    checked(transition.PreviousAggregateVersion + 1) ||
                transition.ResultingAggregateVersion > value.ExpectedOrderVersion)
            {
                throw new InvalidDataException(
                    "The receipt print prepayment witness is not bound to the payment transition.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(transitionBytes);
            CryptographicOperations.ZeroMemory(witnessBytes);
        }
    }

    private static void ValidateReceipt(HybridEdgePosReceiptPrintRequestedPayloadV2 value)
    {
        // The receipt must already be canonical: decoding the canonical bytes must give back the
        // same string. Its digest is then taken over those canonical bytes.
        var bytes = CanonicalJsonV1.CanonicalizeToUtf8(value.ReceiptPayloadJson);
        try
        {
            if (!string.Equals(value.ReceiptPayloadJson, Encoding.UTF8.GetString(bytes), StringComparison.Ordinal) ||
                !string.Equals(value.ReceiptPayloadSha256, CanonicalJsonV1.ComputeSha256Hex(bytes), StringComparison.Ordinal))
            {
                throw new InvalidDataException("The receipt print content is not canonical.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static void RequireExactShape(JsonElement root)
    {
        // Arrays, strings and other non-object roots are rejected before any names are read.
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The receipt print payload must be an object.");
        var names = root.EnumerateObject().Select(value => value.Name).ToArray();
        var hasTail = names.Any(value => OperationalTailProperties.Contains(
            value, StringComparer.Ordinal));
        var hasWitness = names.Any(value => PrepaymentWitnessProperties.Contains(
            value, StringComparer.Ordinal));
        var expected = RootProperties
            .Concat(hasTail ? OperationalTailProperties : [])
            .Concat(hasWitness ? PrepaymentWitnessProperties : [])
            .ToArray();
        // Three checks: the count matches the expected set, no name repeats (EnumerateObject
        // returns duplicate keys), and no unknown name appears. Example: the seven root names plus
        // only operationalTailJson gives 8 names against 9 expected, so the payload is rejected.
        if (names.Length != expected.Length ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
            names.Any(value => !expected.Contains(value, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("The receipt print payload shape is invalid.");
        }
    }

    /// <summary>
    /// "D" is the 36-character hyphenated form. The round-trip comparison rejects uppercase hex
    /// because Guid.ToString("D") writes lowercase. The all-zero GUID is rejected.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var id) &&
        id != Guid.Empty && string.Equals(value, id.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 characters of lowercase hex; uppercase letters or any other character fail.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Prints every member, including the full JSON strings, as "Name { A = x, B = y }".
    /// PrintMembers always returns true, so a space always comes before the closing brace.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(HybridEdgePosReceiptPrintRequestedPayloadV2));
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is near exhaustion. Null
        // optional members append nothing, so they print as "Name = ,".
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("ExpectedOrderVersion = ");
        builder.Append(ExpectedOrderVersion.ToString());
        builder.Append(", OrderSnapshotSha256 = ");
        builder.Append(OrderSnapshotSha256);
        builder.Append(", OrderSyncId = ");
        builder.Append(OrderSyncId);
        builder.Append(", PaymentTransitionJson = ");
        builder.Append(PaymentTransitionJson);
        builder.Append(", PaymentTransitionSha256 = ");
        builder.Append(PaymentTransitionSha256);
        builder.Append(", ReceiptPayloadJson = ");
        builder.Append(ReceiptPayloadJson);
        builder.Append(", ReceiptPayloadSha256 = ");
        builder.Append(ReceiptPayloadSha256);
        builder.Append(", OperationalTailJson = ");
        builder.Append(OperationalTailJson);
        builder.Append(", OperationalTailSha256 = ");
        builder.Append(OperationalTailSha256);
        builder.Append(", PrepaymentWitnessJson = ");
        builder.Append(PrepaymentWitnessJson);
        builder.Append(", PrepaymentWitnessSha256 = ");
        builder.Append(PrepaymentWitnessSha256);
        return true;
    }
}
