/*
 * Defines the version 2 contract for POS payment reversal targets taken at one capture instant.
 * Each PosPaymentReversalTargetV2 wraps a V1 target together with V2 ledger evidence. Its
 * constructor checks that the two agree and that the captured amount is covered. The payload
 * record checks the contract version, bundle type, UTC timestamps, lifetime, target count and
 * uniqueness, and stores the targets sorted by source payment operation id. The validator caps the
 * byte length, hands parsing and scope checks to the shared bundle parser, and then requires the
 * payload's capture time to equal the caller's expected UTC cut.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// All checks run in the constructor, which is also the JSON constructor, so deserialized and
/// hand-built instances pass the same rules. Unknown JSON members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentReversalTargetV2
{
    /// <summary>
    /// Fields without a direct assignment are set through the private init accessors below, and
    /// only during construction.
    /// </summary>
    private readonly PosPaymentReversalTargetV1 target;
    private readonly PosPaymentReversalLedgerEvidenceV2 ledgerEvidence;
    private readonly long paymentRevision;
    private readonly decimal capturedAmount;
    private readonly bool affectsCashDrawer;
    private readonly int refundAllocationOrdinal;
    private readonly string originalPaymentReceiptId;
    private readonly string originalPaymentResultSha256;
    private readonly HybridEdgeCustomerFinancialMutationV1? originalCustomerFinancialMutation;

    [JsonConstructor]
    public PosPaymentReversalTargetV2(
        PosPaymentReversalTargetV1 target,
        PosPaymentReversalLedgerEvidenceV2 ledgerEvidence,
        long paymentRevision,
        decimal capturedAmount,
        bool affectsCashDrawer,
        int refundAllocationOrdinal,
        string originalPaymentReceiptId,
        string originalPaymentResultSha256,
        HybridEdgeCustomerFinancialMutationV1? originalCustomerFinancialMutation = null)
    {
        // Null checks come first because the large condition below reads members of both objects.
        this.target = target ?? throw new ArgumentNullException(nameof(target));
        this.ledgerEvidence = ledgerEvidence ?? throw new ArgumentNullException(nameof(ledgerEvidence));
        // Each clause throws on failure. The revision must lie strictly between 0 and
        // long.MaxValue. The capture must be positive, at most the target amount, covered, and
        // have at most two decimals: 10.005 fails, since decimal.Round gives 10.00. Refunds may
        // not exceed the capture, and a "Refunded" status requires refunds to equal it exactly.
        // The gift-card, cash, campaign, reversal and refund flags are one-way: a target claim
        // needs matching evidence, but the evidence may claim more.
        if (paymentRevision <= 0 ||
            paymentRevision == long.MaxValue ||
            capturedAmount <= 0m ||
            capturedAmount > target.Amount ||
            !HasCapturedAmountCoverage(target, ledgerEvidence, capturedAmount) ||
            decimal.Round(capturedAmount, 2) != capturedAmount ||
            target.RefundedAmount > capturedAmount ||
            (string.Equals(target.TenderStatus, "Refunded", StringComparison.Ordinal) &&
             target.RefundedAmount != capturedAmount) ||
            affectsCashDrawer != target.RequiresCashLedger ||
            refundAllocationOrdinal <= 0 ||
            !string.Equals(
                target.OrderStableSyncId,
                ledgerEvidence.OrderStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(
                target.SourcePaymentOperationId,
                ledgerEvidence.PaymentSourceOperationId,
                StringComparison.Ordinal) ||
            !string.Equals(
                target.TenderStatus,
                ledgerEvidence.PaymentStatus,
                StringComparison.Ordinal) ||
            target.IsCollectingTender != ledgerEvidence.IsCollectingTender ||
            (target.RequiresGiftCardLedger && !ledgerEvidence.RequiresGiftCardLedger) ||
            (target.RequiresCashLedger && !ledgerEvidence.RequiresCashLedger) ||
            (target.HasCampaignDiscount && !ledgerEvidence.HasCampaignDiscount) ||
            (target.IsReversed && !ledgerEvidence.HasReversalHistory) ||
            (target.RefundedAmount > 0m && !ledgerEvidence.HasRefundHistory))
        {
            throw new ArgumentException(
                "The V2 reversal target lacks exact safe ledger evidence.");
        }

        // Assigning through the private init accessors writes the backing fields, so the getters
        // return these values.
        PaymentRevision = paymentRevision;
        CapturedAmount = capturedAmount;
        AffectsCashDrawer = affectsCashDrawer;
        RefundAllocationOrdinal = refundAllocationOrdinal;
        // The values stored are whatever the shared guards return, not the raw arguments.
        OriginalPaymentReceiptId =
            HybridEdgeOperationalReceiptIdV1.Require(
                originalPaymentReceiptId,
                nameof(originalPaymentReceiptId));
        OriginalPaymentResultSha256 =
            PosSignedPaymentContractGuardV1.ValidateSha256(
                originalPaymentResultSha256,
                nameof(originalPaymentResultSha256));
        // The customer debit is optional. SourcePaymentOperationId reads through the target field,
        // which is already set at this point, so this comparison relies on the assignment order
        // above.
        if (originalCustomerFinancialMutation is not null)
        {
            originalCustomerFinancialMutation.Validate();
            // String == is ordinal here. For example, a capture of 25.00 with a debit of 25.00 is
            // still rejected if the debit names a different source operation.
            if (originalCustomerFinancialMutation.TransactionType != "Payment" ||
                originalCustomerFinancialMutation.AdjustmentKind != "debit" ||
                originalCustomerFinancialMutation.Amount != CapturedAmount ||
                !string.Equals(
                    originalCustomerFinancialMutation.SourceOperationId,
                    SourcePaymentOperationId,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The original customer debit must belong to the exact captured payment.",
                    nameof(originalCustomerFinancialMutation));
            }
        }

        // Stored only after validation, so a rejected mutation never reaches the instance.
        this.originalCustomerFinancialMutation = originalCustomerFinancialMutation;
    }

    /// <summary>
    /// Decides whether the captured amount is backed by the order totals or by verified ledger
    /// collections. The three paths are a zero-total order, an order already covered by its paid
    /// amount or history, and an overcollected order that is fully settled.
    /// </summary>
    private static bool HasCapturedAmountCoverage(
        PosPaymentReversalTargetV1 target,
        PosPaymentReversalLedgerEvidenceV2 ledger,
        decimal capturedAmount)
    {
        // A zero-total order qualifies only when it is cancelled with nothing paid or due, and
        // when verified ledger evidence shows a positive net collection at least equal to the
        // capture. Example: net 5.00 allows a capture of up to 5.00.
        if (target.OrderFinalAmount == 0m)
        {
            return target.OrderStatus == "Cancelled" &&
                   target.OrderAmountPaid == 0m &&
                   target.OrderAmountDue == 0m &&
                   ledger.IsLedgerTruthVerified &&
                   ledger.NetCollected > 0m &&
                   capturedAmount <= ledger.NetCollected;
        }

        // Reversed or partly refunded payments pass here without a ledger check. So does any
        // capture within the amount paid: final 100, paid 60, capture 50 returns true.
        if (target.IsReversed ||
            target.RefundedAmount > 0m ||
            capturedAmount <= target.OrderAmountPaid)
        {
            return true;
        }

        // A capture above the amount paid passes only on a fully settled order whose verified net
        // collection exceeds its final amount. Example: final 100, paid 100, due 0, net 130 allows
        // a capture of up to 130. A net of exactly 100 fails.
        return ledger.IsLedgerTruthVerified &&
               target.OrderAmountDue == 0m &&
               target.OrderAmountPaid == target.OrderFinalAmount &&
               ledger.NetCollected > target.OrderFinalAmount &&
               capturedAmount <= ledger.NetCollected;
    }

    public PosPaymentReversalTargetV1 Target => target;

    public PosPaymentReversalLedgerEvidenceV2 LedgerEvidence => ledgerEvidence;

    /// <summary>
    /// JsonRequired makes deserialization fail when the member is absent. JsonInclude lets the
    /// serializer use the non-public init accessor.
    /// </summary>
    [JsonInclude]
    [JsonRequired]
    public long PaymentRevision
    {
        get => paymentRevision;
        private init => paymentRevision = value;
    }

    [JsonInclude]
    [JsonRequired]
    public decimal CapturedAmount
    {
        get => capturedAmount;
        private init => capturedAmount = value;
    }

    [JsonInclude]
    [JsonRequired]
    public bool AffectsCashDrawer
    {
        get => affectsCashDrawer;
        private init => affectsCashDrawer = value;
    }

    [JsonInclude]
    [JsonRequired]
    public int RefundAllocationOrdinal
    {
        get => refundAllocationOrdinal;
        private init => refundAllocationOrdinal = value;
    }

    [JsonInclude]
    [JsonRequired]
    public string OriginalPaymentReceiptId
    {
        get => originalPaymentReceiptId;
        private init => originalPaymentReceiptId = value;
    }

    [JsonInclude]
    [JsonRequired]
    public string OriginalPaymentResultSha256
    {
        get => originalPaymentResultSha256;
        private init => originalPaymentResultSha256 = value;
    }

    /// <summary>
    /// Omitted from output when null, which matches the optional constructor parameter's default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HybridEdgeCustomerFinancialMutationV1? OriginalCustomerFinancialMutation =>
        originalCustomerFinancialMutation;

    /// <summary>
    /// Read-through views of the V1 target, excluded from JSON so that each value is written only
    /// once, inside Target.
    /// </summary>
    [JsonIgnore] public string OrderStableSyncId => Target.OrderStableSyncId;
    [JsonIgnore] public long OrderVersion => Target.OrderVersion;
    [JsonIgnore] public string OrderStatus => Target.OrderStatus;
    [JsonIgnore] public decimal OrderFinalAmount => Target.OrderFinalAmount;
    [JsonIgnore] public decimal OrderAmountPaid => Target.OrderAmountPaid;
    [JsonIgnore] public decimal OrderAmountDue => Target.OrderAmountDue;
    [JsonIgnore] public string SourcePaymentOperationId => Target.SourcePaymentOperationId;
    [JsonIgnore] public decimal Amount => Target.Amount;
    [JsonIgnore] public string Currency => Target.Currency;
    [JsonIgnore] public string PaymentTypeStableSyncId => Target.PaymentTypeStableSyncId;
    [JsonIgnore] public string TenderCategory => Target.TenderCategory;
    [JsonIgnore] public string CollectionMode => Target.CollectionMode;
    [JsonIgnore] public string TenderStatus => Target.TenderStatus;
    [JsonIgnore] public bool IsCollectingTender => Target.IsCollectingTender;
    [JsonIgnore] public bool RequiresGiftCardLedger => Target.RequiresGiftCardLedger;
    [JsonIgnore] public bool RequiresCashLedger => Target.RequiresCashLedger;
    [JsonIgnore] public bool HasCampaignDiscount => Target.HasCampaignDiscount;
    [JsonIgnore] public ImmutableArray<string> ExclusionReasonCodes => Target.ExclusionReasonCodes;
    [JsonIgnore] public bool IsReversed => Target.IsReversed;
    [JsonIgnore] public ImmutableArray<string> ReversalOperationIds => Target.ReversalOperationIds;
    [JsonIgnore] public decimal RefundedAmount => Target.RefundedAmount;
    /// <summary>
    /// Reads the same value as Amount.
    /// </summary>
    [JsonIgnore] public decimal SourcePaymentAmount => Target.Amount;
    /// <summary>What this capture can still return: captured less already refunded.</summary>
    [JsonIgnore] public decimal RemainingReturnCapacity => CapturedAmount - RefundedAmount;
    [JsonIgnore] public ImmutableArray<string> RefundOperationIds => Target.RefundOperationIds;
    [JsonIgnore] public bool IsReversalEligible => Target.IsReversalEligible;
}

/// <summary>
/// The public constructor supplies the fixed version and bundle type. The JSON constructor verifies
/// those same values when they arrive from input.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentReversalTargetsPayloadV2
{
    public static readonly TimeSpan MaximumLifetime =
        HybridEdgeBranchAuthorityStateV1.MaximumAuthorityLifetime;

    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes. The validator enforces it before parsing; the constructor
    /// does not.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 2 * 1024 * 1024;
    public const int MaximumTargetCount = 4_096;

    private readonly PosPaymentContractScopeV1 scope;
    private readonly string snapshotSyncId;
    private readonly long snapshotVersion;
    private readonly DateTimeOffset capturedAtUtc;
    private readonly DateTimeOffset expiresAtUtc;
    private readonly ImmutableArray<PosPaymentReversalTargetV2> targets;

    public PosPaymentReversalTargetsPayloadV2(
        PosPaymentContractScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        DateTimeOffset capturedAtUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<PosPaymentReversalTargetV2> targets)
        : this(
            2,
            "pos-payment-reversal-targets-v2",
            scope,
            snapshotSyncId,
            snapshotVersion,
            capturedAtUtc,
            expiresAtUtc,
            targets)
    {
    }

    [JsonConstructor]
    public PosPaymentReversalTargetsPayloadV2(
        int contractVersion,
        string bundleType,
        PosPaymentContractScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        DateTimeOffset capturedAtUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<PosPaymentReversalTargetV2> targets)
    {
        // Rejects any other version and any bundle type that is not this exact ordinal string, so
        // payloads of other contracts are not read as this one.
        if (contractVersion != 2 ||
            !StringComparer.Ordinal.Equals(
                bundleType,
                "pos-payment-reversal-targets-v2"))
        {
            throw new ArgumentException(
                "The V2 payment reversal targets contract is invalid.");
        }

        this.scope = scope ?? throw new ArgumentNullException(nameof(scope));
        this.snapshotSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            snapshotSyncId,
            nameof(snapshotSyncId));
        this.snapshotVersion = PosSignedPaymentContractGuardV1.ValidatePositive(
            snapshotVersion,
            nameof(snapshotVersion));
        // Both timestamps must be non-default and carry a zero offset before they are compared
        // below.
        this.capturedAtUtc = RequireUtc(capturedAtUtc);
        this.expiresAtUtc = RequireUtc(expiresAtUtc);
        // Expiry must come strictly after capture and within MaximumLifetime. A default array is
        // rejected, an empty array is accepted, and more than 4,096 targets is rejected.
        if (ExpiresAtUtc <= CapturedAtUtc ||
            ExpiresAtUtc - CapturedAtUtc > MaximumLifetime ||
            targets.IsDefault ||
            targets.Length > MaximumTargetCount)
        {
            throw new ArgumentException("The V2 reversal target capture is invalid.");
        }

        // The null test runs first through short-circuit evaluation. Every evidence row must carry
        // this payload's capture instant.
        if (targets.Any(value =>
                value is null ||
                value.LedgerEvidence.CapturedAtUtc != CapturedAtUtc))
        {
            throw new ArgumentException(
                "Every V2 ledger evidence row must bind the exact capture cut.");
        }

        // Duplicate source payment operation ids are rejected before sorting.
        PosBundleContractGuardV1.EnsureUnique(
            targets,
            value => value.Target.SourcePaymentOperationId,
            nameof(targets));
        // Ordinal sorting means the same set of targets, given in any input order, is stored as
        // the same array and reaches the canonicalizer identically.
        this.targets = targets
            .OrderBy(value => value.Target.SourcePaymentOperationId, StringComparer.Ordinal)
            .ToImmutableArray();
    }

    /// <summary>
    /// Not stored. The JSON constructor has already rejected every other value.
    /// </summary>
    public int ContractVersion => 2;

    public string BundleType =>
        "pos-payment-reversal-targets-v2";

    public PosPaymentContractScopeV1 Scope => scope;

    public string SnapshotSyncId => snapshotSyncId;

    public long SnapshotVersion => snapshotVersion;

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CapturedAtUtc => capturedAtUtc;

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset ExpiresAtUtc => expiresAtUtc;

    [JsonInclude]
    public ImmutableArray<PosPaymentReversalTargetV2> Targets => targets;

    /// <summary>
    /// Both delegate to the same canonicalizer, so the bytes and the hash come from one
    /// serialization path.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() =>
        PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);

    public string ComputeCanonicalSha256() =>
        PosSignedPaymentPayloadCanonicalizerV1.ComputeSha256(this);

    /// <summary>
    /// Rejects the default value and any nonzero offset, even for the same instant: 12:00+02:00
    /// fails although it equals 10:00Z.
    /// </summary>
    private static DateTimeOffset RequireUtc(DateTimeOffset value)
    {
        if (value == default || value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "A canonical UTC capture timestamp is required.");
        }

        return value;
    }
}

/// <summary>
/// Entry point for raw bytes received from outside.
/// </summary>
public static class PosPaymentReversalTargetsPayloadV2Validator
{
    public static PosPaymentReversalTargetsPayloadV2 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        DateTimeOffset expectedCapturedAtUtc)
    {
        // The size cap is checked before any parsing, and failure raises
        // ArgumentOutOfRangeException.
        if (canonicalUtf8Json.IsEmpty ||
            canonicalUtf8Json.Length >
            PosPaymentReversalTargetsPayloadV2.MaximumCanonicalPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(canonicalUtf8Json));
        }

        // The selectors give the shared parser each scope field to compare against the expected
        // business id, user scope hash and role version. The last argument is passed as null.
        var value = PosBundlePayloadParserV1.ParseAndValidate<PosPaymentReversalTargetsPayloadV2>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            payload => payload.Scope.BusinessId,
            payload => payload.Scope.UserScopeSha256,
            payload => payload.Scope.RoleVersion,
            null);
        // The expected cut must itself be a non-default UTC value and must equal the payload's
        // capture exactly. A payload captured at 10:00:00Z fails against an expected 10:00:01Z,
        // and that mismatch surfaces as a JsonException.
        if (expectedCapturedAtUtc == default ||
            expectedCapturedAtUtc.Offset != TimeSpan.Zero ||
            value.CapturedAtUtc != expectedCapturedAtUtc)
        {
            throw new JsonException(
                "The V2 reversal target capture cut does not match.");
        }

        return value;
    }
}
