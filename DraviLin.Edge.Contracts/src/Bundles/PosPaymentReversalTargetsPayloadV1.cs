/*
 * Defines a size-bounded, short-lived set of payment reversal targets from one snapshot, and a
 * validator that reads it back from canonical UTF-8 JSON. Both constructors pass through one set
 * of checks: version and type tags, scope, UTC timestamps, a lifetime of at most five minutes,
 * target count, identity uniqueness and per-order consistency. Targets are then stored sorted by
 * source payment operation id. The validator checks the byte length first, hands parsing and scope
 * matching to a shared parser, and then requires the capture time to equal the caller's expected
 * UTC instant.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Detached, canonicalized and signature-protected sealed-history cut used to
/// evaluate a payment refund or cancellation before the issuing Cloud POS has
/// accepted the intent.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentReversalTargetsPayloadV1
{
    /// <summary>
    /// Two mebibytes, or 2,097,152 bytes; EnsureCanonicalPayloadSize checks byte lengths against
    /// this value.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 2 * 1024 * 1024;
    public const int MaximumTargetCount = 4096;
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Supplies version 1 and the fixed bundle type tag, so directly built payloads pass through
    /// the same checks as deserialized ones.
    /// </summary>
    public PosPaymentReversalTargetsPayloadV1(
        PosPaymentContractScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        DateTimeOffset capturedAtUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<PosPaymentReversalTargetV1> targets)
        : this(1, "pos-payment-reversal-targets-v1", scope, snapshotSyncId,
            snapshotVersion, capturedAtUtc, expiresAtUtc, targets)
    {
    }

    [JsonConstructor]
    public PosPaymentReversalTargetsPayloadV1(
        int contractVersion,
        string bundleType,
        PosPaymentContractScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        DateTimeOffset capturedAtUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<PosPaymentReversalTargetV1> targets)
    {
        // ContractVersion is the constant 1, so any serialized version other than 1 is rejected.
        if (contractVersion != ContractVersion)
            throw new ArgumentOutOfRangeException(nameof(contractVersion));
        if (!string.Equals(bundleType, BundleType, StringComparison.Ordinal))
            throw new ArgumentException("The payment reversal targets bundle type is invalid.", nameof(bundleType));
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        SnapshotSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            snapshotSyncId, nameof(snapshotSyncId));
        SnapshotVersion = PosSignedPaymentContractGuardV1.ValidatePositive(
            snapshotVersion, nameof(snapshotVersion));
        CapturedAtUtc = ValidateUtc(capturedAtUtc, nameof(capturedAtUtc));
        ExpiresAtUtc = ValidateUtc(expiresAtUtc, nameof(expiresAtUtc));
        // For example, a capture at 12:00:00Z with expiry at 12:05:00Z passes, because the span is
        // exactly five minutes. Expiry at 12:05:01Z fails, and so does an expiry equal to the
        // capture time.
        if (ExpiresAtUtc <= CapturedAtUtc ||
            ExpiresAtUtc - CapturedAtUtc > MaximumLifetime)
            throw new ArgumentException("The payment reversal targets capture window is invalid.");
        // A default ImmutableArray has no backing array and is rejected here. An empty array is
        // not rejected by this check.
        if (targets.IsDefault)
            throw new ArgumentException("The payment reversal target collection is required.", nameof(targets));

        var values = PosBundleContractGuardV1.MaterializeBounded(
            targets, MaximumTargetCount, nameof(targets));
        PosBundleContractGuardV1.EnsureUnique(
            values, static value => value.SourcePaymentOperationId, nameof(targets));
        // One set covers every target, so an id may appear only once across all source, reversal
        // and refund ids. For example, a refund id that equals another target's source id throws.
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            if (!operationIds.Add(value.SourcePaymentOperationId) ||
                value.ReversalOperationIds.Any(id => !operationIds.Add(id)) ||
                value.RefundOperationIds.Any(id => !operationIds.Add(id)))
                throw new ArgumentException(
                    "Payment source and history operation identities must be globally unique.",
                    nameof(targets));
        }
        // Each target repeats its order's fields, so every target in a group must match the
        // group's first target on version, status, amounts and currency.
        foreach (var orderGroup in values.GroupBy(
            static value => value.OrderStableSyncId, StringComparer.Ordinal))
        {
            var order = orderGroup.First();
            if (orderGroup.Any(target =>
                    target.OrderVersion != order.OrderVersion ||
                    !string.Equals(target.OrderStatus, order.OrderStatus, StringComparison.Ordinal) ||
                    target.OrderFinalAmount != order.OrderFinalAmount ||
                    target.OrderAmountPaid != order.OrderAmountPaid ||
                    target.OrderAmountDue != order.OrderAmountDue ||
                    !string.Equals(target.Currency, order.Currency, StringComparison.Ordinal)))
                throw new ArgumentException(
                    "Targets for the same order must share one exact signed order cut.",
                    nameof(targets));
        }
        // Ordinal sorting makes the stored order independent of the input order, so the same
        // targets given in any order produce the same array.
        Targets = values.OrderBy(
            static value => value.SourcePaymentOperationId,
            StringComparer.Ordinal).ToImmutableArray();
    }

    /// <summary>
    /// Both tags are fixed getters, so a payload cannot carry any other value for them.
    /// </summary>
    public int ContractVersion => 1;
    public string BundleType => "pos-payment-reversal-targets-v1";
    public PosPaymentContractScopeV1 Scope { get; }
    public string SnapshotSyncId { get; }
    public long SnapshotVersion { get; }
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CapturedAtUtc { get; }
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset ExpiresAtUtc { get; }
    [JsonInclude]
    public ImmutableArray<PosPaymentReversalTargetV1> Targets { get; }

    public byte[] GetCanonicalJsonUtf8() =>
        PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);

    public string ComputeCanonicalSha256() =>
        PosSignedPaymentPayloadCanonicalizerV1.ComputeSha256(this);

    private static DateTimeOffset ValidateUtc(
        DateTimeOffset value,
        string parameterName)
    {
        // Rejects default(DateTimeOffset) and any non-zero offset. A +02:00 value is rejected even
        // when it names the same instant.
        if (value == default || value.Offset != TimeSpan.Zero)
            throw new ArgumentException(
                "A canonical UTC capture timestamp is required.",
                parameterName);
        return value;
    }
}

public static class PosPaymentReversalTargetsPayloadV1Validator
{
    public static PosPaymentReversalTargetsPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        DateTimeOffset expectedCapturedAtUtc)
    {
        // The length is checked before any parsing, so oversized input is refused without being
        // read.
        EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        var payload = PosBundlePayloadParserV1
            .ParseAndValidate<PosPaymentReversalTargetsPayloadV1>(
                canonicalUtf8Json,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion,
                static value => value.Scope.BusinessId,
                static value => value.Scope.UserScopeSha256,
                static value => value.Scope.RoleVersion,
                null);
        // Requires an exact UTC match with the caller's expected cut. A default or offset
        // expectation always fails, even when the payload itself is valid.
        if (expectedCapturedAtUtc == default ||
            expectedCapturedAtUtc.Offset != TimeSpan.Zero ||
            payload.CapturedAtUtc != expectedCapturedAtUtc)
            throw new JsonException("The payment reversal target capture cut does not match.");
        return payload;
    }

    public static void EnsureCanonicalPayloadSize(int canonicalPayloadBytes)
    {
        // Negative lengths are rejected as well as lengths above the bound; exactly 2,097,152
        // bytes is allowed.
        if (canonicalPayloadBytes < 0 ||
            canonicalPayloadBytes > PosPaymentReversalTargetsPayloadV1.MaximumCanonicalPayloadBytes)
            throw new ArgumentOutOfRangeException(
                nameof(canonicalPayloadBytes),
                "The payment reversal targets payload exceeds its byte bound.");
    }
}
