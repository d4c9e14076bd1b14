/*
 * Receipt snapshots for one order are built from canonical payloads, and each payload is first
 * checked against a SHA-256 hex digest from the caller. There are three routes. The first reads
 * the order directly from catalog-v1 and floor-v1. The second, from floor-v3, payment policy and a
 * payment transition, recomputes the paid successor order and proves it against the transition's
 * result hash. The third starts from the same paid order and can take its predecessor from a
 * locally held prepayment witness, then extends the version through an operational tail. Listed
 * framework exceptions are wrapped as PosReceiptPrintSnapshotMappingException with a stable code.
 * Each snapshot hash is derived from the input digests plus the order identity and version.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Printing;

namespace DraviLin.PosKernel.EdgeAdapter.Printing;

/// <summary>
/// Maps only exact, already-verified floor and payment-policy sections into a receipt snapshot.
/// The caller owns byte-digest trust; this class never keeps a transport-facing mutable view.
/// </summary>
public static class PosReceiptPrintSnapshotMapperV1
{
    /// <summary>
    /// Builds a witness whose PredecessorSnapshotJson is the predecessor serialized with
    /// PrepaymentWitnessJsonOptions and then canonicalized. ParsePrepaymentWitnessSnapshot reads it
    /// back with the same options, so the two must stay in step. Source steps and payment
    /// transitions are stored as given. Later, the last source step's ResultingOrderVersion must
    /// equal the predecessor version, and the payment transitions are replayed in their stored
    /// order by MapPrepaymentWitnessPayments.
    /// </summary>
    public static HybridEdgePosReceiptPrintPrepaymentWitnessV1 CreatePrepaymentWitness(
        PosOpenOrderSnapshot predecessor,
        DateTimeOffset createdAtUtc,
        ImmutableArray<HybridEdgePosReceiptPrintPrepaymentSourceStepV1> sourceSteps,
        ImmutableArray<HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1> paymentTransitions)
    {
        // This check sits outside the try, so a null predecessor throws ArgumentNullException
        // before any buffer is created.
        ArgumentNullException.ThrowIfNull(predecessor);

        // Both buffers start as empty arrays, so the finally block can zero them safely even when
        // serialization throws before either is assigned.
        byte[] snapshotBytes = [];
        byte[] canonicalBytes = [];
        try
        {
            snapshotBytes = JsonSerializer.SerializeToUtf8Bytes(predecessor, PrepaymentWitnessJsonOptions);
            // Canonicalization runs on the already serialized bytes, and only the canonical text
            // is stored in the witness.
            canonicalBytes = Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(snapshotBytes);
            return new HybridEdgePosReceiptPrintPrepaymentWitnessV1(
                System.Text.Encoding.UTF8.GetString(canonicalBytes), createdAtUtc, sourceSteps, paymentTransitions);
        }
        finally
        {
            // Both intermediate byte arrays are cleared whether the witness constructor returned
            // or threw.
            CryptographicOperations.ZeroMemory(snapshotBytes);
            CryptographicOperations.ZeroMemory(canonicalBytes);
        }
    }

    /// <summary>
    /// Catalog-v1 plus floor-v1 route. Both digests are checked, then both payloads are validated
    /// against the same business id, user scope digest and role version, and Map picks the
    /// requested order. The order is read as signed; nothing is recomputed.
    /// </summary>
    public static PosReceiptPrintSnapshotV1 MapCanonicalPayloadsWithTrustedDigests(
        ReadOnlyMemory<byte> catalogCanonicalPayloadUtf8,
        string expectedCatalogPayloadSha256,
        ReadOnlyMemory<byte> floorCanonicalPayloadUtf8,
        string expectedFloorPayloadSha256,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        string targetOrderStableSyncId)
    {
        try
        {
            // Digest checks come before any parsing, so the validators only ever see bytes that
            // match the caller's digests. A mismatch surfaces as receipt-digest-mismatch, not as a
            // parse error.
            RequireDigest(catalogCanonicalPayloadUtf8.Span, expectedCatalogPayloadSha256);
            RequireDigest(floorCanonicalPayloadUtf8.Span, expectedFloorPayloadSha256);
            var catalog = PosCatalogPayloadV1Validator.ParseAndValidate(
                catalogCanonicalPayloadUtf8, expectedBusinessId, expectedUserScopeSha256, expectedRoleVersion);
            var floor = PosFloorPayloadV1Validator.ParseAndValidate(
                floorCanonicalPayloadUtf8, expectedBusinessId, expectedUserScopeSha256, expectedRoleVersion);
            return Map(catalog, floor, expectedCatalogPayloadSha256, expectedFloorPayloadSha256, targetOrderStableSyncId);
        }
        catch (PosReceiptPrintSnapshotMappingException) { throw; }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException or
            KeyNotFoundException or OverflowException)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-snapshot-invalid", "The signed receipt snapshot could not be mapped.", exception);
        }
    }


    /// <summary>
    /// Floor-v3 route. It verifies three digests and parses floor, policy and transition. It
    /// derives the predecessor snapshot from the same floor bytes, then lets MapPaymentTransition
    /// prove that the transition is the exact next version of that floor order.
    /// </summary>
    public static PosReceiptPrintSnapshotV1 MapCanonicalPaymentTransitionWithTrustedDigests(
        ReadOnlyMemory<byte> floorV3CanonicalPayloadUtf8,
        string expectedFloorV3PayloadSha256,
        ReadOnlyMemory<byte> paymentPolicyCanonicalPayloadUtf8,
        string expectedPaymentPolicyPayloadSha256,
        ReadOnlyMemory<byte> paymentTransitionCanonicalPayloadUtf8,
        string expectedPaymentTransitionSha256,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        string targetOrderStableSyncId,
        long expectedResultingOrderVersion)
    {
        try
        {
            RequireDigest(floorV3CanonicalPayloadUtf8.Span, expectedFloorV3PayloadSha256);
            RequireDigest(paymentPolicyCanonicalPayloadUtf8.Span, expectedPaymentPolicyPayloadSha256);
            RequireDigest(paymentTransitionCanonicalPayloadUtf8.Span, expectedPaymentTransitionSha256);
            // The version is rejected before any parsing. The binding check later also requires it
            // to equal the transition's previous version plus one.
            if (expectedResultingOrderVersion <= 1L)
            {
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-transition-version-invalid", "The requested paid-order version is invalid.");
            }

            var floor = PosFloorPayloadV3Validator.ParseAndValidate(
                floorV3CanonicalPayloadUtf8, expectedBusinessId, expectedUserScopeSha256, expectedRoleVersion);
            var paymentPolicy = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
                paymentPolicyCanonicalPayloadUtf8, expectedBusinessId, expectedUserScopeSha256, expectedRoleVersion);
            // The transition has no scope-aware validator. It is bound by the digest check above
            // and by the binding, tender and financial checks in MapPaymentTransition.
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Parse(paymentTransitionCanonicalPayloadUtf8.Span);
            // The same floor bytes are mapped again to get a PosOpenOrderSnapshot of the order.
            // ApplyCreatedPayment works on that form, and RequireTransitionBinding compares its id
            // and version with the floor order.
            var predecessor = PosFloorOpenOrderSnapshotMapper.MapCanonicalFloorV3PayloadWithTrustedDigest(
                floorV3CanonicalPayloadUtf8,
                expectedFloorV3PayloadSha256,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion,
                targetOrderStableSyncId);

            return MapPaymentTransition(
                floor, paymentPolicy, predecessor, transition, expectedFloorV3PayloadSha256,
                expectedPaymentPolicyPayloadSha256, expectedPaymentTransitionSha256,
                targetOrderStableSyncId, expectedResultingOrderVersion);
        }
        catch (PosReceiptPrintSnapshotMappingException) { throw; }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or InvalidDataException or JsonException or
            KeyNotFoundException or OverflowException or PosFloorOpenOrderSnapshotMappingException)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-snapshot-invalid",
                "The exact paid-order receipt snapshot could not be mapped.",
                exception);
        }
    }

    /// <summary>
    /// Overload without a prepayment witness. It forwards to the full overload with empty witness
    /// bytes and a null witness digest.
    /// </summary>
    public static PosReceiptPrintSnapshotV1 MapCanonicalPaymentTransitionWithTrustedDigestsAndOperationalTail(
        ReadOnlyMemory<byte> floorV3CanonicalPayloadUtf8,
        string expectedFloorV3PayloadSha256,
        ReadOnlyMemory<byte> paymentPolicyCanonicalPayloadUtf8,
        string expectedPaymentPolicyPayloadSha256,
        ReadOnlyMemory<byte> paymentTransitionCanonicalPayloadUtf8,
        string expectedPaymentTransitionSha256,
        ReadOnlyMemory<byte> operationalTailCanonicalPayloadUtf8,
        string? expectedOperationalTailSha256,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        string targetOrderStableSyncId,
        long expectedResultingOrderVersion)
    {
        return MapCanonicalPaymentTransitionWithTrustedDigestsAndOperationalTail(
            floorV3CanonicalPayloadUtf8,
            expectedFloorV3PayloadSha256,
            paymentPolicyCanonicalPayloadUtf8,
            expectedPaymentPolicyPayloadSha256,
            paymentTransitionCanonicalPayloadUtf8,
            expectedPaymentTransitionSha256,
            ReadOnlyMemory<byte>.Empty,
            null,
            operationalTailCanonicalPayloadUtf8,
            expectedOperationalTailSha256,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            targetOrderStableSyncId,
            expectedResultingOrderVersion);
    }

    /// <summary>
    /// Builds the paid-order snapshot at the version the payment produced. When tail bytes are
    /// given, it proves a contiguous chain of steps from that version up to
    /// expectedResultingOrderVersion. Then it restamps only Version and SnapshotSha256, so the
    /// printed content stays that of the paid order.
    /// </summary>
    public static PosReceiptPrintSnapshotV1 MapCanonicalPaymentTransitionWithTrustedDigestsAndOperationalTail(
        ReadOnlyMemory<byte> floorV3CanonicalPayloadUtf8,
        string expectedFloorV3PayloadSha256,
        ReadOnlyMemory<byte> paymentPolicyCanonicalPayloadUtf8,
        string expectedPaymentPolicyPayloadSha256,
        ReadOnlyMemory<byte> paymentTransitionCanonicalPayloadUtf8,
        string expectedPaymentTransitionSha256,
        ReadOnlyMemory<byte> prepaymentWitnessCanonicalPayloadUtf8,
        string? expectedPrepaymentWitnessSha256,
        ReadOnlyMemory<byte> operationalTailCanonicalPayloadUtf8,
        string? expectedOperationalTailSha256,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        string targetOrderStableSyncId,
        long expectedResultingOrderVersion)
    {
        try
        {
            // Parsed here only to learn ResultingAggregateVersion. The inner mapping checks this
            // payload's digest and parses it again.
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Parse(paymentTransitionCanonicalPayloadUtf8.Span);
            var paidOrder = MapCanonicalPaymentTransitionWithOptionalPrepaymentWitness(
                floorV3CanonicalPayloadUtf8,
                expectedFloorV3PayloadSha256,
                paymentPolicyCanonicalPayloadUtf8,
                expectedPaymentPolicyPayloadSha256,
                paymentTransitionCanonicalPayloadUtf8,
                expectedPaymentTransitionSha256,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion,
                targetOrderStableSyncId,
                transition.ResultingAggregateVersion,
                prepaymentWitnessCanonicalPayloadUtf8,
                expectedPrepaymentWitnessSha256);

            // Without a tail, the receipt is for the paid order itself. That needs no tail digest
            // and a caller version equal to the payment's resulting version. Example: the
            // transition produces version 6, the caller asks for 7 and there is no tail, so
            // receipt-operational-tail-required is thrown.
            if (operationalTailCanonicalPayloadUtf8.IsEmpty)
            {
                if (expectedOperationalTailSha256 is not null ||
                    transition.ResultingAggregateVersion != expectedResultingOrderVersion)
                {
                    throw new PosReceiptPrintSnapshotMappingException(
                        "receipt-operational-tail-required",
                        "A later receipt version requires immutable operational lineage.");
                }

                return paidOrder;
            }

            // Tail bytes without a digest are refused rather than parsed unverified.
            if (expectedOperationalTailSha256 is null)
            {
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-operational-tail-digest-invalid",
                    "The immutable receipt operational lineage digest is missing.");
            }

            RequireDigest(operationalTailCanonicalPayloadUtf8.Span, expectedOperationalTailSha256);
            var tail = HybridEdgePosReceiptPrintOperationalTailV1.Parse(operationalTailCanonicalPayloadUtf8.Span);
            // Binds the tail's first step to the payment version and its last step to the caller's
            // version, and checks each step in between.
            RequireOperationalTail(tail, transition.ResultingAggregateVersion, expectedResultingOrderVersion);
            // Hashes all input digests, the order id and the final version. The witness digest
            // property appears only when a witness was used. So the same floor, policy, transition
            // and tail give a different hash with a witness than without one.
            var operationalSnapshotSha256 = expectedPrepaymentWitnessSha256 is null
                ? DeterministicPayloadV1.Create(
                    JsonSerializer.Serialize(new
                    {
                        floorV3Sha256 = expectedFloorV3PayloadSha256,
                        paymentPolicySha256 = expectedPaymentPolicyPayloadSha256,
                        transitionSha256 = expectedPaymentTransitionSha256,
                        operationalTailSha256 = expectedOperationalTailSha256,
                        targetOrderStableSyncId,
                        resultingOrderVersion = expectedResultingOrderVersion,
                    })).Sha256Hex
                : DeterministicPayloadV1.Create(
                    JsonSerializer.Serialize(new
                    {
                        floorV3Sha256 = expectedFloorV3PayloadSha256,
                        paymentPolicySha256 = expectedPaymentPolicyPayloadSha256,
                        transitionSha256 = expectedPaymentTransitionSha256,
                        prepaymentWitnessSha256 = expectedPrepaymentWitnessSha256,
                        operationalTailSha256 = expectedOperationalTailSha256,
                        targetOrderStableSyncId,
                        resultingOrderVersion = expectedResultingOrderVersion,
                    })).Sha256Hex;
            // Amounts, items and payments stay those of the paid order. Tail steps are checked
            // only for command type and version continuity, not for content.
            return paidOrder with
            {
                SnapshotSha256 = operationalSnapshotSha256,
                Version = expectedResultingOrderVersion,
            };
        }
        catch (PosReceiptPrintSnapshotMappingException) { throw; }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or InvalidDataException or JsonException or
            KeyNotFoundException or OverflowException or PosFloorOpenOrderSnapshotMappingException)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-operational-tail-snapshot-invalid",
                "The exact operational receipt snapshot could not be mapped.",
                exception);
        }
    }

    /// <summary>
    /// Picks the predecessor source. With no witness bytes it defers to the floor-v3 route. With a
    /// witness, the order must be absent from the signed floor, and the predecessor comes from the
    /// witness JSON. That predecessor is bound to the transition, the payment is applied and the
    /// payment history is replayed.
    /// </summary>
    private static PosReceiptPrintSnapshotV1 MapCanonicalPaymentTransitionWithOptionalPrepaymentWitness(
        ReadOnlyMemory<byte> floorV3CanonicalPayloadUtf8,
        string expectedFloorV3PayloadSha256,
        ReadOnlyMemory<byte> paymentPolicyCanonicalPayloadUtf8,
        string expectedPaymentPolicyPayloadSha256,
        ReadOnlyMemory<byte> paymentTransitionCanonicalPayloadUtf8,
        string expectedPaymentTransitionSha256,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        string targetOrderStableSyncId,
        long expectedResultingOrderVersion,
        ReadOnlyMemory<byte> prepaymentWitnessCanonicalPayloadUtf8,
        string? expectedPrepaymentWitnessSha256)
    {
        // No witness means the floor route, and then a witness digest must not be supplied either.
        if (prepaymentWitnessCanonicalPayloadUtf8.IsEmpty)
        {
            if (expectedPrepaymentWitnessSha256 is not null)
            {
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-prepayment-witness-digest-invalid",
                    "The local predecessor witness digest is present without a witness.");
            }

            return MapCanonicalPaymentTransitionWithTrustedDigests(
                floorV3CanonicalPayloadUtf8,
                expectedFloorV3PayloadSha256,
                paymentPolicyCanonicalPayloadUtf8,
                expectedPaymentPolicyPayloadSha256,
                paymentTransitionCanonicalPayloadUtf8,
                expectedPaymentTransitionSha256,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion,
                targetOrderStableSyncId,
                expectedResultingOrderVersion);
        }

        // Witness bytes that arrive without a digest are rejected before any digest work.
        if (expectedPrepaymentWitnessSha256 is null)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-witness-digest-invalid",
                "The local predecessor witness digest is missing.");
        }

        // All four digests are verified before any of the payloads is parsed.
        RequireDigest(floorV3CanonicalPayloadUtf8.Span, expectedFloorV3PayloadSha256);
        RequireDigest(paymentPolicyCanonicalPayloadUtf8.Span, expectedPaymentPolicyPayloadSha256);
        RequireDigest(paymentTransitionCanonicalPayloadUtf8.Span, expectedPaymentTransitionSha256);
        RequireDigest(prepaymentWitnessCanonicalPayloadUtf8.Span, expectedPrepaymentWitnessSha256);
        if (expectedResultingOrderVersion <= 1L)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-version-invalid", "The requested paid-order version is invalid.");
        }

        var floor = PosFloorPayloadV3Validator.ParseAndValidate(
            floorV3CanonicalPayloadUtf8, expectedBusinessId, expectedUserScopeSha256, expectedRoleVersion);
        var paymentPolicy = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
            paymentPolicyCanonicalPayloadUtf8, expectedBusinessId, expectedUserScopeSha256, expectedRoleVersion);
        var paymentTransition = HybridEdgePosPaymentAggregateTransitionV1.Parse(paymentTransitionCanonicalPayloadUtf8.Span);
        // The board is needed to resolve the table and area. The order section is needed to prove
        // the order is absent from the floor.
        if (floor.Board.State is not PosBundleSectionStateV1.Available || floor.Board.Data is null ||
            floor.OrderDetails.State is not PosBundleSectionStateV1.Available || floor.OrderDetails.Data is null)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-sections-unavailable",
                "Receipt reconstruction requires the signed floor-v3 board and order sections.");
        }

        // This is the inverse of the floor route's lookup: the witness route is allowed only when
        // the signed floor lists no open order with this id. Take(2) stops the scan early, and any
        // match throws.
        if (floor.OrderDetails.Data.OpenOrders.Where(value => string.Equals(
                value.SyncId, targetOrderStableSyncId, StringComparison.Ordinal)).Take(2).ToArray().Length != 0)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-witness-unexpected",
                "The signed floor already contains the requested receipt predecessor.");
        }

        var witness = HybridEdgePosReceiptPrintPrepaymentWitnessV1.Parse(prepaymentWitnessCanonicalPayloadUtf8.Span);
        // Parsing rejects a non-canonical order id, a version below 1, a malformed snapshot hash
        // and uninitialized or null items before any binding is attempted.
        var predecessor = ParsePrepaymentWitnessSnapshot(witness);
        RequirePrepaymentTransitionBinding(
            predecessor,
            witness,
            paymentTransition,
            targetOrderStableSyncId,
            expectedResultingOrderVersion);
        // Applies the same policy tender rules as the floor route.
        RequirePolicyTender(paymentPolicy, paymentTransition);
        // Recomputes the successor order and requires its kernel hash to equal the transition's
        // ResultStateSha256. The returned order carries that hash and the transition's version.
        var resultingOrder = ApplyCreatedPayment(predecessor, paymentTransition);
        // The replayed witness history plus the current payment must add up to the resulting
        // AmountPaid, or this throws.
        var payments = MapPrepaymentWitnessPayments(predecessor, resultingOrder, witness, paymentTransition);
        // The table id comes from the predecessor snapshot. ResolveLocation then needs exactly one
        // matching table and, if the table names an area, exactly one area.
        var location = ResolveLocation(floor.Board.Data, predecessor.TableStableSyncId);
        // Every printed order field comes from the recomputed resultingOrder. The creation time is
        // the witness's CreatedAtUtc, and the order number is derived from the order id, since the
        // floor has no entry for this order. The hash includes the witness digest.
        return new PosReceiptPrintSnapshotV1(
            DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
            {
                floorV3Sha256 = expectedFloorV3PayloadSha256,
                paymentPolicySha256 = expectedPaymentPolicyPayloadSha256,
                transitionSha256 = expectedPaymentTransitionSha256,
                prepaymentWitnessSha256 = expectedPrepaymentWitnessSha256,
                resultStateSha256 = paymentTransition.ResultStateSha256,
                targetOrderStableSyncId,
                resultingOrderVersion = paymentTransition.ResultingAggregateVersion,
            })).Sha256Hex,
            resultingOrder.OrderStableSyncId,
            resultingOrder.Version,
            LocalDisplayOrderNumber(resultingOrder.OrderStableSyncId),
            resultingOrder.OrderType,
            resultingOrder.CurrencyCode,
            resultingOrder.TotalAmount,
            resultingOrder.DiscountAmount,
            resultingOrder.TaxAmount,
            resultingOrder.FinalAmount,
            resultingOrder.ChangeAmount,
            witness.CreatedAtUtc,
            location.Table,
            location.Area,
            MapPrepaymentWitnessItems(resultingOrder),
            payments);
    }

    /// <summary>
    /// Reads the witness's predecessor JSON back into a PosOpenOrderSnapshot with the options used
    /// to write it. The buffer is zeroed in every case.
    /// </summary>
    private static PosOpenOrderSnapshot ParsePrepaymentWitnessSnapshot(
        HybridEdgePosReceiptPrintPrepaymentWitnessV1 witness)
    {
        byte[] payloadBytes = [];
        try
        {
            payloadBytes = System.Text.Encoding.UTF8.GetBytes(witness.PredecessorSnapshotJson);
            var snapshot = JsonSerializer.Deserialize<PosOpenOrderSnapshot>(
                payloadBytes, PrepaymentWitnessJsonOptions) ?? throw new InvalidDataException();
            // Requires a canonical lowercase non-empty order GUID, a version of at least 1 and a
            // 64-character lowercase hex hash. Items must be initialized, and each item needs a
            // canonical GUID and initialized SelectedOptions. Later code enumerates these without
            // further checks.
            if (!IsCanonicalGuid(snapshot.OrderStableSyncId) || snapshot.Version <= 0L ||
                !IsSha(snapshot.SnapshotHash) || snapshot.Items.IsDefault ||
                snapshot.Items.Any(item => item is null || !IsCanonicalGuid(item.OrderItemStableSyncId) ||
                    item.SelectedOptions.IsDefault))
            {
                throw new InvalidDataException();
            }

            return snapshot;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidDataException or NotSupportedException)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-snapshot-invalid",
                "The local predecessor snapshot is not exact.",
                exception);
        }
        finally { CryptographicOperations.ZeroMemory(payloadBytes); }
    }

    /// <summary>
    /// Witness counterpart of RequireTransitionBinding; the witness predecessor stands in for the
    /// floor order. Example: a predecessor at version 4 needs a last source step resulting in 4, a
    /// transition from 4 to 5, and a caller expecting 5.
    /// </summary>
    private static void RequirePrepaymentTransitionBinding(
        PosOpenOrderSnapshot predecessor,
        HybridEdgePosReceiptPrintPrepaymentWitnessV1 witness,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        string orderStableSyncId,
        long expectedResultingOrderVersion)
    {
        // The predecessor must be in a payment-open status, not prepaid and without refund
        // history. Its money must satisfy FinalAmount = AmountPaid + AmountDue with a positive due
        // and zero change, for example 100.00 = 40.00 + 60.00. Both currencies must be exactly
        // "TRY".
        if (!string.Equals(predecessor.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal) ||
            predecessor.Version != transition.PreviousAggregateVersion ||
            witness.SourceSteps[^1].ResultingOrderVersion != predecessor.Version ||
            !string.Equals(transition.AggregateId, orderStableSyncId, StringComparison.Ordinal) ||
            transition.ResultingAggregateVersion != checked(transition.PreviousAggregateVersion + 1L) ||
            transition.ResultingAggregateVersion != expectedResultingOrderVersion ||
            !string.Equals(transition.CurrencyCode, predecessor.CurrencyCode, StringComparison.Ordinal) ||
            !string.Equals(predecessor.CurrencyCode, "TRY", StringComparison.Ordinal) ||
            FromMinor(transition.OrderFinalAmountMinor) != predecessor.FinalAmount ||
            !PaymentOpenOrderStatuses.Contains(predecessor.Status) || predecessor.IsPrePaid ||
            predecessor.HasRefundHistory || predecessor.FinalAmount <= 0m || predecessor.AmountDue <= 0m ||
            predecessor.ChangeAmount != 0m || predecessor.FinalAmount != predecessor.AmountPaid + predecessor.AmountDue)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-transition-binding-invalid",
                "The local predecessor is not the exact payment transition predecessor.");
        }

        var payment = transition.Payment;
        // The transition must describe one created manual-external-record payment. Its source
        // operation id must equal both the transition's operation id and the payment's stable
        // identity, and it needs a creation time and no reversal time.
        if (!string.Equals(transition.OperationId, payment.SourceOperationId, StringComparison.Ordinal) ||
            !string.Equals(payment.SourceOperationId, payment.PaymentSourceStableIdentity, StringComparison.Ordinal) ||
            !string.Equals(payment.Status, "created", StringComparison.Ordinal) ||
            !string.Equals(payment.CollectionMode, "manual-external-record", StringComparison.Ordinal) ||
            !payment.CreatedAtUtc.HasValue || payment.ReversedAtUtc.HasValue)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-payment-invalid",
                "The protected transition does not describe one exact created manual payment.");
        }
    }

    /// <summary>
    /// Replays the witness payment history in stored order into live lines, one per payment
    /// identity. It checks the live total against the predecessor, then appends the current
    /// payment. The receipt shows each live line at its tendered amount.
    /// </summary>
    private static ImmutableArray<PosReceiptPrintPaymentSnapshotV1> MapPrepaymentWitnessPayments(
        PosOpenOrderSnapshot predecessor,
        PosOpenOrderSnapshot resultingOrder,
        HybridEdgePosReceiptPrintPrepaymentWitnessV1 witness,
        HybridEdgePosPaymentAggregateTransitionV1 currentTransition)
    {
        var lines = new List<PrepaymentWitnessPaymentLine>();
        // Order matters: a reversal must come after its created entry, otherwise the lookup below
        // fails and the mapping throws.
        foreach (var serialized in witness.PaymentTransitions)
        {
            var transition = ParseWitnessPaymentTransition(serialized);
            var payment = transition.Payment;
            // Every history entry must concern the same order id and currency and use the
            // manual-external-record mode.
            if (!string.Equals(transition.AggregateId, predecessor.OrderStableSyncId, StringComparison.Ordinal) ||
                !string.Equals(transition.CurrencyCode, predecessor.CurrencyCode, StringComparison.Ordinal) ||
                !string.Equals(payment.CollectionMode, "manual-external-record", StringComparison.Ordinal))
            {
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-prepayment-history-invalid",
                    "A local predecessor payment history entry is not exact.");
            }

            if (string.Equals(payment.Status, "created", StringComparison.Ordinal))
            {
                // The captured amount is tendered minus change: 5000 minor units with 1000 change
                // gives 4000. A zero or negative capture, or an identity that is already live,
                // throws.
                var captured = checked(payment.AmountMinor - transition.OrderChangeAmountMinor);
                if (captured <= 0L || lines.Any(value =>
                    string.Equals(value.StableReadKey, payment.PaymentSourceStableIdentity, StringComparison.Ordinal)))
                {
                    throw new PosReceiptPrintSnapshotMappingException(
                        "receipt-prepayment-history-invalid",
                        "A local predecessor payment history entry is duplicated.");
                }

                // The line keeps the tendered amount for display and the captured amount for the
                // totals.
                lines.Add(new PrepaymentWitnessPaymentLine(
                    payment.PaymentSourceStableIdentity,
                    payment.AmountMinor,
                    captured,
                    payment.PaymentTypeName));
            }
            else if (string.Equals(payment.Status, "reversed", StringComparison.Ordinal))
            {
                // A reversal removes the live line with the same identity, and its AmountMinor
                // must equal that line's captured amount. A payment created at 5000 with 1000
                // change is matched only by a reversal of 4000.
                var index = lines.FindIndex(value =>
                    string.Equals(value.StableReadKey, payment.PaymentSourceStableIdentity, StringComparison.Ordinal));
                if (index < 0 || lines[index].CapturedAmountMinor != payment.AmountMinor)
                {
                    throw new PosReceiptPrintSnapshotMappingException(
                        "receipt-prepayment-history-invalid",
                        "A local predecessor payment reversal does not match its payment.");
                }

                // Only live lines are checked for duplicates, so an identity can be created again
                // after its reversal.
                lines.RemoveAt(index);
            }
            else
            {
                // Any status other than created or reversed ends the replay with
                // receipt-prepayment-history-invalid.
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-prepayment-history-invalid",
                    "A local predecessor payment history entry has an unsupported status.");
            }
        }

        // The presence of history must match HasPaymentHistory, and the live captured total must
        // equal the predecessor's AmountPaid in minor units. Example: created A 3000, created B
        // 2000, reversed B 2000 leaves 3000, which matches an AmountPaid of 30.00.
        if (predecessor.HasPaymentHistory != !witness.PaymentTransitions.IsDefaultOrEmpty ||
            ToMinorUnits(predecessor.AmountPaid) != lines.Aggregate(0L, (total, value) => checked(total + value.CapturedAmountMinor)))
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-history-invalid",
                "The local predecessor payment history does not match its order state.");
        }

        var currentPayment = currentTransition.Payment;
        // The current payment needs a positive capture and an identity that is not live. The live
        // total plus its capture must equal the resulting AmountPaid: 3000 plus a capture of 7000
        // must equal 100.00.
        var currentCaptured = checked(currentPayment.AmountMinor - currentTransition.OrderChangeAmountMinor);
        if (currentCaptured <= 0L || lines.Any(value =>
                string.Equals(value.StableReadKey, currentPayment.PaymentSourceStableIdentity, StringComparison.Ordinal)) ||
            checked(lines.Aggregate(0L, (total, value) => checked(total + value.CapturedAmountMinor)) + currentCaptured) !=
            ToMinorUnits(resultingOrder.AmountPaid))
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-history-invalid",
                "The local predecessor payment history does not bind the resulting order.");
        }

        lines.Add(new PrepaymentWitnessPaymentLine(
            currentPayment.PaymentSourceStableIdentity,
            currentPayment.AmountMinor,
            currentCaptured,
            currentPayment.PaymentTypeName));
        // Reversed payments are already removed. Amounts are converted from minor units, so a
        // display amount of 6000 prints as 60.00.
        return lines.Select(value => new PosReceiptPrintPaymentSnapshotV1(
            value.StableReadKey,
            FromMinor(value.DisplayAmountMinor),
            value.Method)).ToImmutableArray();
    }

    /// <summary>
    /// Decodes one stored history transition's canonical JSON and parses it. Parse failures become
    /// receipt-prepayment-history-invalid, and the byte buffer is zeroed afterwards.
    /// </summary>
    private static HybridEdgePosPaymentAggregateTransitionV1 ParseWitnessPaymentTransition(
        HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1 source)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(source.CanonicalJson);
        try { return HybridEdgePosPaymentAggregateTransitionV1.Parse(bytes); }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or JsonException or FormatException)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-history-invalid",
                "A local predecessor payment transition is invalid.",
                exception);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Maps the resulting order's items, with their post-payment status, into receipt items. The
    /// builder's capacity is the item count, and MoveToImmutable needs the count to match exactly;
    /// that holds because each item is either added or throws.
    /// </summary>
    private static ImmutableArray<PosReceiptPrintItemSnapshotV1> MapPrepaymentWitnessItems(PosOpenOrderSnapshot order)
    {
        var builder = ImmutableArray.CreateBuilder<PosReceiptPrintItemSnapshotV1>(order.Items.Length);
        foreach (var item in order.Items)
        {
            // Repeats the item identity and options checks and also rejects null options, which
            // ParsePrepaymentWitnessSnapshot did not check.
            if (!IsCanonicalGuid(item.OrderItemStableSyncId) || item.SelectedOptions.IsDefault ||
                item.SelectedOptions.Any(option => option is null))
            {
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-prepayment-items-invalid",
                    "The local predecessor item display state is not exact.");
            }

            builder.Add(new PosReceiptPrintItemSnapshotV1(
                item.OrderItemStableSyncId,
                item.ProductName,
                item.Quantity,
                item.UnitPrice,
                item.TotalPrice,
                item.ExtraChargePerUnit,
                item.Status,
                item.Notes,
                item.SelectedOptions.Select(option => new PosReceiptPrintItemOptionSnapshotV1(
                    option.OptionName,
                    option.PriceDelta)).ToImmutableArray()));
        }

        return builder.MoveToImmutable();
    }

    /// <summary>
    /// Derives a short display number for a witness-route order, which has no signed order number.
    /// </summary>
    private static string LocalDisplayOrderNumber(string orderStableSyncId)
    {
        if (!Guid.TryParseExact(orderStableSyncId, "D", out var parsed) || parsed == Guid.Empty)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-order-id-invalid", "The local receipt order identity is invalid.");
        }

        // The "N" format gives 32 hex digits without hyphens, and the first eight are kept:
        // 1b4e28ba-2fa1-11d2-883f-0016d3cca427 becomes 1b4e28ba.
        return parsed.ToString("N")[..8];
    }

    /// <summary>
    /// Converts a decimal amount to minor units exactly. 12.34 gives 1234. 12.345 scales to 1234.5,
    /// which is not whole, so it throws. Values beyond the long range also throw.
    /// </summary>
    private static long ToMinorUnits(decimal value)
    {
        var scaled = value * 100M;
        if (scaled != decimal.Truncate(scaled) || scaled < long.MinValue || scaled > long.MaxValue)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-prepayment-money-invalid",
                "The local predecessor monetary state is invalid.");
        }

        return (long)scaled;
    }

    /// <summary>
    /// Floor-v1 receipt. The order is taken exactly as signed, payment method names come from the
    /// signed catalog, and no successor state is recomputed.
    /// </summary>
    private static PosReceiptPrintSnapshotV1 Map(
        PosCatalogPayloadV1 catalog,
        PosFloorPayloadV1 floor,
        string catalogSha256,
        string floorSha256,
        string orderStableSyncId)
    {
        if (catalog.PaymentTypes.State is not PosBundleSectionStateV1.Available || catalog.PaymentTypes.Data is null ||
            floor.Board.State is not PosBundleSectionStateV1.Available || floor.Board.Data is null ||
            floor.OrderDetails.State is not PosBundleSectionStateV1.Available || floor.OrderDetails.Data is null)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-sections-unavailable",
                "Receipt printing requires signed payment, board and order sections.");
        }

        // Take(2) is enough to tell none, one and more than one apart; anything but exactly one
        // throws.
        var activeOrders = floor.OrderDetails.Data.OpenOrders
            .Where(value => string.Equals(value.SyncId, orderStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (activeOrders.Length != 1)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-order-not-found", "The signed floor does not contain exactly one requested order.");
        }

        var order = activeOrders[0];
        // A missing table gives a null table name. Duplicate table or area keys make
        // SingleOrDefault throw InvalidOperationException, which the caller wraps as
        // receipt-snapshot-invalid.
        var table = order.TableSyncId is null
            ? null
            : floor.Board.Data.Tables.SingleOrDefault(value =>
                string.Equals(value.SyncId, order.TableSyncId, StringComparison.Ordinal));
        var area = table?.AreaStableReadKey is null
            ? null
            : floor.Board.Data.Areas.SingleOrDefault(value =>
                string.Equals(value.StableReadKey, table.AreaStableReadKey, StringComparison.Ordinal));
        // Duplicate catalog payment type ids make ToDictionary throw ArgumentException, which the
        // caller also wraps.
        var paymentTypes = catalog.PaymentTypes.Data.Items.ToDictionary(
            value => value.SyncId,
            value => value.Name,
            StringComparer.Ordinal);
        var payments = ImmutableArray.CreateBuilder<PosReceiptPrintPaymentSnapshotV1>();
        // Only payments that are not reversed, not campaign discounts and not in one of the four
        // excluded statuses are printed. Each must resolve to a catalog payment type name.
        foreach (var payment in order.Payments.Where(value => value is
        {
            IsReversed: false,
            IsCampaignDiscount: false,
            Status: not ("Pending" or "Failed" or "Cancelled" or "Reversed"),
        }))
        {
            if (!paymentTypes.TryGetValue(payment.PaymentTypeSyncId, out var method))
            {
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-payment-type-not-found", "A signed receipt payment type is absent from the signed catalog.");
            }

            payments.Add(new PosReceiptPrintPaymentSnapshotV1(
                payment.StableReadKey, payment.Amount, method));
        }

        // Completed refunds follow the payments, with a "refund:"-prefixed key and a negated
        // amount, so a 25.00 refund prints as -25.00.
        foreach (var refund in order.Refunds.Where(value => value.Status == "Completed"))
        {
            payments.Add(new PosReceiptPrintPaymentSnapshotV1(
                "refund:" + refund.StableReadKey, -refund.Amount, "İade - " + refund.Method));
        }

        // The hash binds a fixed version number and transport scope, both digests, and the order
        // id and version. A new floor with the same order version still gives a new hash.
        return new PosReceiptPrintSnapshotV1(
            DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
            {
                version = 2,
                transportScope = "hybrid-edge-pos-floor-snapshot-v1",
                catalogSha256,
                floorSha256,
                orderStableSyncId = order.SyncId,
                orderVersion = order.Version,
            })).Sha256Hex,
            order.SyncId,
            order.Version,
            order.OrderNumber,
            order.OrderType,
            order.Currency,
            order.TotalAmount,
            order.DiscountAmount,
            order.TaxAmount,
            order.FinalAmount,
            order.ChangeAmount,
            order.CreatedAtUtc,
            table?.Name,
            area?.Name,
            order.Items.Select(item => new PosReceiptPrintItemSnapshotV1(
                item.SyncId,
                item.DisplayName,
                item.Quantity,
                item.UnitPrice,
                item.TotalPrice,
                item.ExtraCharge,
                item.Status,
                item.Notes,
                item.Options.Select(option => new PosReceiptPrintItemOptionSnapshotV1(
                    option.Name, option.ExtraPrice)).ToImmutableArray())).ToImmutableArray(),
            payments.ToImmutable());
    }

    /// <summary>
    /// Checks that the tail starts at the payment's resulting version, ends at the requested
    /// version and advances by exactly one per step. Example: payment version 5, request 7, steps
    /// 5→6 and 6→7. An empty tail throws.
    /// </summary>
    private static void RequireOperationalTail(
        HybridEdgePosReceiptPrintOperationalTailV1 tail,
        long paymentResultingOrderVersion,
        long expectedResultingOrderVersion)
    {
        var steps = tail.Steps;
        if (steps.IsDefaultOrEmpty || steps[0].PreviousOrderVersion != paymentResultingOrderVersion ||
            steps[^1].ResultingOrderVersion != expectedResultingOrderVersion)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-operational-tail-invalid",
                "The immutable receipt operational lineage is not bound to the requested order version.");
        }

        var current = paymentResultingOrderVersion;
        foreach (var step in steps)
        {
            // Only the two listed command types are accepted; any other step throws even if its
            // versions chain correctly.
            var supported = step.CommandType is "kitchen.item-workflow" or "delivery.lifecycle";
            if (!supported || step.PreviousOrderVersion != current ||
                step.ResultingOrderVersion != checked(current + 1L))
            {
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-operational-tail-invalid",
                    "The immutable receipt operational lineage is not contiguous.");
            }

            current = step.ResultingOrderVersion;
        }
    }

    /// <summary>
    /// Floor-v3 receipt for the order right after one payment. Most printed fields come from the
    /// signed floor order. Version, change and item statuses come from the verified successor, and
    /// the payment list gains the new payment.
    /// </summary>
    private static PosReceiptPrintSnapshotV1 MapPaymentTransition(
        PosFloorPayloadV3 floor,
        PosPaymentPolicyPayloadV1 paymentPolicy,
        PosOpenOrderSnapshot predecessor,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        string floorSha256,
        string paymentPolicySha256,
        string transitionSha256,
        string orderStableSyncId,
        long expectedResultingOrderVersion)
    {
        if (floor.Board.State is not PosBundleSectionStateV1.Available || floor.Board.Data is null ||
            floor.OrderDetails.State is not PosBundleSectionStateV1.Available || floor.OrderDetails.Data is null)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-sections-unavailable",
                "Receipt reconstruction requires the signed floor-v3 board and order sections.");
        }

        // The signed floor must list the order exactly once, and that entry becomes the
        // predecessor checked against the transition.
        var orders = floor.OrderDetails.Data.OpenOrders
            .Where(value => string.Equals(value.SyncId, orderStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (orders.Length != 1)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-order-not-found",
                "The signed floor-v3 predecessor does not contain exactly one requested order.");
        }

        var order = orders[0];
        // Binding, tender and financial checks all run before any receipt data is assembled, so a
        // failing transition builds nothing.
        RequireTransitionBinding(order, predecessor, transition, orderStableSyncId, expectedResultingOrderVersion);
        RequirePolicyTender(paymentPolicy, transition);
        var resultingOrder = ApplyCreatedPayment(predecessor, transition);
        var location = ResolveLocation(floor.Board.Data, order);
        var payments = MapTransitionPayments(paymentPolicy, order, transition);
        // Item statuses are looked up from the recomputed successor by id. A floor item that is
        // missing there throws KeyNotFoundException, which the caller wraps.
        var resultingItems = resultingOrder.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var receiptItems = order.Items
            .Select(item =>
            {
                var resultingItem = resultingItems[item.SyncId];
                return new PosReceiptPrintItemSnapshotV1(
                    item.SyncId,
                    item.DisplayName,
                    item.Quantity,
                    item.UnitPrice,
                    item.TotalPrice,
                    item.ExtraCharge,
                    resultingItem.Status,
                    item.Notes,
                    item.Options.Select(option => new PosReceiptPrintItemOptionSnapshotV1(
                        option.Name, option.ExtraPrice)).ToImmutableArray(),
                    item.TaxPercentage);
            })
            .ToImmutableArray();

        // The hash includes the transition's result state digest along with the three payload
        // digests. TotalAmount and FinalAmount can come from the floor order because the binding
        // requires FinalAmount to equal the transition's final amount.
        return new PosReceiptPrintSnapshotV1(
            DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
            {
                floorV3Sha256 = floorSha256,
                paymentPolicySha256,
                transitionSha256,
                resultStateSha256 = transition.ResultStateSha256,
                orderStableSyncId = order.SyncId,
                resultingOrderVersion = transition.ResultingAggregateVersion,
            })).Sha256Hex,
            order.SyncId,
            transition.ResultingAggregateVersion,
            order.OrderNumber,
            order.OrderType,
            order.Currency,
            order.TotalAmount,
            order.DiscountAmount,
            order.TaxAmount,
            order.FinalAmount,
            FromMinor(transition.OrderChangeAmountMinor),
            order.CreatedAtUtc,
            location.Table,
            location.Area,
            receiptItems,
            payments);
    }

    /// <summary>
    /// Proves the transition is the exact next version of the signed floor order. Ids must match
    /// across floor order, predecessor, transition and request. Example: floor order and
    /// predecessor at 7, transition from 7 to 8, caller expects 8.
    /// </summary>
    private static void RequireTransitionBinding(
        PosFloorOpenOrderV2 order,
        PosOpenOrderSnapshot predecessor,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        string orderStableSyncId,
        long expectedResultingOrderVersion)
    {
        if (!string.Equals(predecessor.OrderStableSyncId, order.SyncId, StringComparison.Ordinal) ||
            predecessor.Version != order.Version ||
            !string.Equals(transition.AggregateId, orderStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(transition.AggregateId, order.SyncId, StringComparison.Ordinal) ||
            transition.PreviousAggregateVersion != order.Version ||
            transition.ResultingAggregateVersion != checked(transition.PreviousAggregateVersion + 1L) ||
            transition.ResultingAggregateVersion != expectedResultingOrderVersion ||
            !string.Equals(transition.CurrencyCode, order.Currency, StringComparison.Ordinal) ||
            !string.Equals(order.Currency, "TRY", StringComparison.Ordinal) ||
            FromMinor(transition.OrderFinalAmountMinor) != order.FinalAmount ||
            !PaymentOpenOrderStatuses.Contains(order.Status) || order.IsPrePaid ||
            !order.Refunds.IsEmpty || order.FinalAmount <= 0m || order.AmountDue <= 0m ||
            order.ChangeAmount != 0m || order.FinalAmount != order.AmountPaid + order.AmountDue)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-binding-invalid",
                "The protected payment transition is not the exact successor of the signed floor-v3 order.");
        }

        var payment = transition.Payment;
        // The new payment must be a created manual-external-record payment with matching operation
        // ids, and its identity must not already appear among the floor order's payments.
        if (!string.Equals(transition.OperationId, payment.SourceOperationId, StringComparison.Ordinal) ||
            !string.Equals(payment.SourceOperationId, payment.PaymentSourceStableIdentity, StringComparison.Ordinal) ||
            !string.Equals(payment.Status, "created", StringComparison.Ordinal) ||
            !string.Equals(payment.CollectionMode, "manual-external-record", StringComparison.Ordinal) ||
            !payment.CreatedAtUtc.HasValue || payment.ReversedAtUtc.HasValue ||
            order.Payments.Any(value => string.Equals(
                value.StableReadKey, payment.PaymentSourceStableIdentity, StringComparison.Ordinal)))
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-payment-invalid",
                "The protected transition does not describe one exact created manual payment.");
        }
    }

    /// <summary>
    /// The policy must hold exactly one tender with the payment's type id. That tender must match
    /// the transition's name, category and collection mode, be active, need no approval and carry
    /// no commission. It may affect the cash drawer only when the transition carries a cash
    /// movement.
    /// </summary>
    private static void RequirePolicyTender(
        PosPaymentPolicyPayloadV1 paymentPolicy,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        var tender = paymentPolicy.PaymentTypes
            .Where(value => string.Equals(value.SyncId, transition.Payment.PaymentTypeStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (tender.Length != 1 ||
            !string.Equals(tender[0].Name, transition.Payment.PaymentTypeName, StringComparison.Ordinal) ||
            !string.Equals(tender[0].Category, transition.Payment.TenderCategory, StringComparison.Ordinal) ||
            !string.Equals(tender[0].CollectionMode, transition.Payment.CollectionMode, StringComparison.Ordinal) ||
            !tender[0].IsActive || tender[0].RequiresApproval ||
            tender[0].CommissionRate != 0m || tender[0].FixedCommissionAmount != 0m ||
            tender[0].AffectsCashDrawer != (transition.CashMovement is not null))
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-tender-mismatch",
                "The protected payment transition conflicts with the signed payment policy tender.");
        }
    }

    /// <summary>
    /// Recomputes the order after one created payment and requires the transition's amounts,
    /// status, items and result hash to match it exactly. It returns the successor with the
    /// transition's hash and version.
    /// </summary>
    private static PosOpenOrderSnapshot ApplyCreatedPayment(
        PosOpenOrderSnapshot predecessor,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        var tendered = FromMinor(transition.Payment.AmountMinor);
        // Tendered amounts above 1,000,000.00 are rejected before any arithmetic.
        if (tendered > 1000000m)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-amount-invalid", "The protected payment amount exceeds the kernel bound.");
        }

        var change = FromMinor(transition.OrderChangeAmountMinor);
        var captured = tendered - change;
        // The amount applied is capped at what is due. Example: due 50.00, tendered 60.00 with
        // change 10.00 gives applied 50.00, surplus 10.00, remaining 0.00 and paid 20.00 + 50.00 =
        // 70.00 when 20.00 was already paid.
        var appliedToOrder = Math.Min(tendered, predecessor.AmountDue);
        var surplus = tendered - appliedToOrder;
        var remainingDue = predecessor.AmountDue - appliedToOrder;
        var paidAmount = predecessor.AmountPaid + appliedToOrder;
        // Zero remaining due gives Completed if IsOperationallyComplete holds, otherwise Paid;
        // anything left due gives PartiallyPaid. Tendering 30.00 against 50.00 due leaves 20.00,
        // so the status is PartiallyPaid.
        var status = remainingDue == 0m
            ? IsOperationallyComplete(predecessor) ? "Completed" : "Paid"
            : "PartiallyPaid";
        // Captured money must equal the applied amount, change must equal the surplus, and the
        // transition's paid, due and status must match the recomputed values. Any change requires
        // a cash movement.
        if (captured <= 0m || captured != appliedToOrder || change != surplus ||
            FromMinor(transition.OrderPaidAmountMinor) != paidAmount || FromMinor(transition.OrderDueAmountMinor) != remainingDue ||
            !string.Equals(transition.OrderStatus, status, StringComparison.Ordinal) ||
            (change > 0m && transition.CashMovement is null))
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-financials-invalid",
                "The protected payment transition financials do not match the kernel successor state.");
        }

        // Duplicate item ids make ToDictionary throw. The equal counts ensure the transition lists
        // exactly as many items as the predecessor.
        var transitionItems = transition.ResultingItems.ToDictionary(
            item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        if (transitionItems.Count != predecessor.Items.Length || transitionItems.Count != transition.ResultingItems.Length)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-items-invalid",
                "The protected transition item set does not match the signed predecessor.");
        }

        // Each item keeps its version, quantity and preparation fields, and QuantityPaid may only
        // rise up to the quantity. The status becomes Paid only when this payment completes the
        // item. Example: quantity 2, paid 0 to 2 needs Paid; paid 0 to 1 keeps the old status.
        var resultingItems = predecessor.Items.Select(item =>
        {
            if (!transitionItems.TryGetValue(item.OrderItemStableSyncId, out var itemTransition) ||
                itemTransition.Version != item.Version || itemTransition.Quantity != item.Quantity ||
                itemTransition.QuantityPaid < item.QuantityPaid || itemTransition.QuantityPaid > item.Quantity ||
                !string.Equals(itemTransition.PreparationStatus, item.PreparationStatus, StringComparison.Ordinal) ||
                itemTransition.IsPreparationWorkflowBypassed != item.IsPreparationWorkflowBypassed ||
                !string.Equals(itemTransition.Status,
                    itemTransition.QuantityPaid > item.QuantityPaid && itemTransition.QuantityPaid == item.Quantity
                        ? "Paid" : item.Status,
                    StringComparison.Ordinal))
            {
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-transition-items-invalid",
                    "A protected transition item does not exactly follow the signed predecessor.");
            }

            return item with { QuantityPaid = itemTransition.QuantityPaid, Status = itemTransition.Status };
        }).ToImmutableArray();

        // The successor copies the transition's money and status fields. SnapshotHash is left
        // empty before hashing, and the transition's hash is written back only after it matches
        // the recomputed one.
        var resultingOrder = predecessor with
        {
            SnapshotHash = string.Empty,
            Version = transition.ResultingAggregateVersion,
            Status = transition.OrderStatus,
            FinalAmount = FromMinor(transition.OrderFinalAmountMinor),
            AmountPaid = FromMinor(transition.OrderPaidAmountMinor),
            AmountDue = FromMinor(transition.OrderDueAmountMinor),
            ChangeAmount = FromMinor(transition.OrderChangeAmountMinor),
            HasPaymentHistory = true,
            Items = resultingItems,
        };
        // A malformed digest on either side makes DigestsEqual return false, which is reported as
        // a result mismatch.
        if (!DigestsEqual(PosPaymentCreateKernel.ComputeNormalizedOrderSha256(resultingOrder), transition.ResultStateSha256))
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-result-mismatch",
                "The protected transition result hash does not match the recomputed kernel order state.");
        }

        return resultingOrder with { SnapshotHash = transition.ResultStateSha256 };
    }

    /// <summary>
    /// Builds the receipt payment list in a fixed order: the floor order's printable payments, then
    /// completed refunds, then the new payment last.
    /// </summary>
    private static ImmutableArray<PosReceiptPrintPaymentSnapshotV1> MapTransitionPayments(
        PosPaymentPolicyPayloadV1 paymentPolicy,
        PosFloorOpenOrderV2 order,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        // Duplicate policy type ids make ToDictionary throw ArgumentException, which the caller
        // wraps.
        var tenders = paymentPolicy.PaymentTypes.ToDictionary(value => value.SyncId, StringComparer.Ordinal);
        var payments = ImmutableArray.CreateBuilder<PosReceiptPrintPaymentSnapshotV1>();
        foreach (var payment in order.Payments.Where(value => value is
        {
            IsReversed: false,
            IsCampaignDiscount: false,
            Status: not ("Pending" or "Failed" or "Cancelled" or "Reversed"),
        }))
        {
            if (!tenders.TryGetValue(payment.PaymentTypeSyncId, out var tender))
            {
                throw new PosReceiptPrintSnapshotMappingException(
                    "receipt-payment-type-not-found",
                    "A signed predecessor payment type is absent from the signed payment policy.");
            }

            payments.Add(new PosReceiptPrintPaymentSnapshotV1(payment.StableReadKey, payment.Amount, tender.Name));
        }

        foreach (var refund in order.Refunds.Where(value => value.Status == "Completed"))
        {
            payments.Add(new PosReceiptPrintPaymentSnapshotV1(
                "refund:" + refund.StableReadKey, -refund.Amount, "İade - " + refund.Method));
        }

        // The new payment prints its tendered amount, not the captured one. Tendering 60.00 with
        // 10.00 change prints 60.00, and the change appears separately on the snapshot.
        payments.Add(new PosReceiptPrintPaymentSnapshotV1(
            transition.Payment.PaymentSourceStableIdentity,
            FromMinor(transition.Payment.AmountMinor),
            transition.Payment.PaymentTypeName));
        return payments.ToImmutable();
    }

    /// <summary>
    /// Floor-order form; it resolves the order's table id through the id-based overload.
    /// </summary>
    private static (string? Table, string? Area) ResolveLocation(
        PosFloorBoardV3 board,
        PosFloorOpenOrderV2 order) => ResolveLocation(board, order.TableSyncId);

    /// <summary>
    /// No table id means no location. A table id must match exactly one board table. An area is
    /// resolved only when the table names one, and then it must match exactly one board area.
    /// </summary>
    private static (string? Table, string? Area) ResolveLocation(
        PosFloorBoardV3 board,
        string? tableStableSyncId)
    {
        if (tableStableSyncId is null)
        {
            return (null, null);
        }

        var tables = board.Tables.Where(value => string.Equals(
            value.SyncId, tableStableSyncId, StringComparison.Ordinal)).Take(2).ToArray();
        if (tables.Length != 1)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-table-invalid", "The signed floor-v3 table binding is not exact.");
        }

        var table = tables[0];
        if (table.AreaStableReadKey is null)
        {
            return (table.Name, null);
        }

        var areas = board.Areas.Where(value => string.Equals(
            value.StableReadKey, table.AreaStableReadKey, StringComparison.Ordinal)).Take(2).ToArray();
        if (areas.Length != 1)
        {
            throw new PosReceiptPrintSnapshotMappingException(
                "receipt-transition-area-invalid", "The signed floor-v3 area binding is not exact.");
        }

        return (table.Name, areas[0].Name);
    }

    /// <summary>
    /// An order counts as complete when none of its items is active, or when every active item has
    /// PreparationStatus Delivered. An item is active when its quantity is positive and it is not
    /// Cancelled.
    /// </summary>
    private static bool IsOperationallyComplete(PosOpenOrderSnapshot order)
    {
        var activeItems = order.Items.Where(item =>
            item.Quantity > 0m && !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal)).ToArray();
        return activeItems.Length == 0 ||
            activeItems.All(item => string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal));
    }

    /// <summary>
    /// Minor units to decimal, using decimal division so the result is exact: 1250 becomes 12.50.
    /// </summary>
    private static decimal FromMinor(long value) => value / 100m;

    /// <summary>
    /// A predecessor must have one of these statuses to pass either payment binding check. The
    /// comparison is ordinal, so case must match.
    /// </summary>
    private static readonly HashSet<string> PaymentOpenOrderStatuses = new(
        ["New", "Pending", "Processing", "InProgress", "Ready", "PartiallyPaid"], StringComparer.Ordinal);

    /// <summary>
    /// Web defaults give camel-case property names. Turning off case-insensitive matching makes the
    /// witness read back only with the exact property names that CreatePrepaymentWitness wrote.
    /// </summary>
    private static readonly JsonSerializerOptions PrepaymentWitnessJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>
    /// One live payment in the witness replay. DisplayAmountMinor is the tendered amount shown on
    /// the receipt, and CapturedAmountMinor is tendered minus change, used for totals and for
    /// matching reversals.
    /// </summary>
    private sealed record PrepaymentWitnessPaymentLine(
        string StableReadKey,
        long DisplayAmountMinor,
        long CapturedAmountMinor,
        string Method);

    /// <summary>
    /// Accepts only the hyphenated "D" form that round-trips exactly and is not the empty GUID.
    /// Uppercase letters fail because ToString("D") writes lowercase.
    /// </summary>
    private static bool IsCanonicalGuid(string value) =>
        value is not null && Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty &&
        string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// True only for exactly 64 characters, each a digit or a lowercase a–f.
    /// </summary>
    private static bool IsSha(string value) =>
        value is not null && value.Length == 64 &&
        value.All(static character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Both strings must decode as 64 lowercase hex characters. Any malformed side returns false,
    /// and valid pairs are compared in fixed time.
    /// </summary>
    private static bool DigestsEqual(string left, string right)
    {
        Span<byte> leftBytes = stackalloc byte[32];
        Span<byte> rightBytes = stackalloc byte[32];
        return TryWriteLowerHex(left, leftBytes) && TryWriteLowerHex(right, rightBytes) &&
               CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// Requires a 64-character lowercase hex digest, hashes the payload with SHA-256 and compares
    /// the two 32-byte values in fixed time. A null or badly formed digest throws
    /// receipt-digest-invalid; a different hash throws receipt-digest-mismatch.
    /// </summary>
    private static void RequireDigest(ReadOnlySpan<byte> payload, string? expectedSha256)
    {
        if (expectedSha256 is null || expectedSha256.Length != 64 || expectedSha256.Any(
                static character => character is not (>= '0' and <= '9') and not (>= 'a' and <= 'f')))
        {
            throw new PosReceiptPrintSnapshotMappingException("receipt-digest-invalid", "The trusted receipt payload digest is invalid.");
        }

        Span<byte> expected = stackalloc byte[32];
        Span<byte> actual = stackalloc byte[32];
        if (!TryWriteLowerHex(expectedSha256, expected))
        {
            throw new PosReceiptPrintSnapshotMappingException("receipt-digest-invalid", "The trusted receipt payload digest is invalid.");
        }

        SHA256.HashData(payload, actual);
        if (!CryptographicOperations.FixedTimeEquals(expected, actual))
        {
            throw new PosReceiptPrintSnapshotMappingException("receipt-digest-mismatch", "The signed receipt payload does not match its trusted digest.");
        }
    }

    /// <summary>
    /// Decodes lowercase hex into destination, two characters per byte. The length must be exactly
    /// twice the destination size, and any other character makes it return false. Example: "a3"
    /// gives high 10 and low 3, so the byte is 0xA3.
    /// </summary>
    private static bool TryWriteLowerHex(string hex, Span<byte> destination)
    {
        if (hex.Length != destination.Length * 2)
        {
            return false;
        }

        for (var index = 0; index < destination.Length; index++)
        {
            var high = ParseLowerHexNibble(hex[index * 2]);
            var low = ParseLowerHexNibble(hex[(index * 2) + 1]);
            if (high < 0 || low < 0)
            {
                return false;
            }

            destination[index] = (byte)((high << 4) | low);
        }

        return true;
    }

    /// <summary>
    /// Returns 0–9 for '0'–'9' and 10–15 for 'a'–'f'. Any other character, uppercase included,
    /// returns -1.
    /// </summary>
    private static int ParseLowerHexNibble(char value) => value is >= '0' and <= '9'
        ? value - '0'
        : value is >= 'a' and <= 'f'
            ? value - 'a' + 10
            : -1;
}
