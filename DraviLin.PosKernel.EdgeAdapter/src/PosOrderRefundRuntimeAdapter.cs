/*
 * Checks a signed order-refund command against exact pinned bundle artifacts, builds a refund
 * snapshot of the order's current state and runs the refund kernel on it. Execute and
 * ExecuteExistingEvidence go through ExecuteCore, which checks the command descriptor and artifact
 * bytes. ExecuteVerified then parses the payload and bundles, picks a current state (a local
 * current proof, a local order-created proof, or one built from the signed floor), binds it with
 * RequireCurrentStateBinding and hands the mapped snapshot to the kernel. Current states are
 * immutable records moved forward by the Append methods, which re-hash the snapshot after each
 * proof. Replay rebuilds the same chain from a signed base. Every rejection surfaces as the same
 * InvalidDataException.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>Composes already signed order refund evidence with the independently verified refund kernel.</summary>
public static class PosOrderRefundRuntimeAdapter
{
    /// <summary>
    /// Position matters here: RequireArtifacts pairs index i with the command's i-th bundle pin and
    /// the descriptor's i-th required type. ExactArtifacts reads positions 0 to 3 as bootstrap,
    /// floor, policy and targets. AsImmutableArray wraps the array without copying it, and the
    /// array is never exposed elsewhere.
    /// </summary>
    private static readonly ImmutableArray<string> RequiredBundleTypes =
        ImmutableCollectionsMarshal.AsImmutableArray(new[]
        {
            "pos-bootstrap-v1",
            "pos-floor-v2",
            "pos-payment-policy-v1",
            "pos-payment-reversal-targets-v2",
            "pos-inventory-order-lifecycle-catalog-v2"
        });

    /// <summary>Verifies exact bytes and sha, adapts public V2 fields and runs the independently verified operational refund kernel.</summary>
    public static PosOrderRefundRuntimeEvaluation Execute(
        PosOrderRefundRuntimeRequest request,
        CancellationToken cancellationToken) =>
        ExecuteCore(request, cancellationToken, includeQuantityPaidInSnapshotHash: true);

    /// <summary>
    /// Exactly replays a supported already-signed evidence version. New writes may use the current
    /// calculation, while the process-local online registration cache must retain the protected
    /// evidence's calculation version. Must not be called with unverified evidence.
    /// </summary>
    public static PosOrderRefundRuntimeEvaluation ExecuteExistingEvidence(
        PosOrderRefundRuntimeRequest request,
        HybridEdgeCommandKernelEvidenceV2 expectedEvidence,
        CancellationToken cancellationToken)
    {
        // Both recorded hashes must be 64 lowercase hex characters before any evaluation is spent
        // on them.
        ArgumentNullException.ThrowIfNull(expectedEvidence);
        if (!Sha(expectedEvidence.KernelCanonicalInputHash) ||
            !Sha(expectedEvidence.DeterministicResultHash)) throw Invalid();
        // The first attempt passes the flag as false, which selects
        // ComputeOperationalSnapshotSha256LegacyV1 and EvaluateOperationalExistingSnapshotV1. Each
        // attempt reruns the whole verification, including payload parsing and cancellation
        // checks.
        PosOrderRefundRuntimeEvaluation current = ExecuteCore(
            request,
            cancellationToken,
            includeQuantityPaidInSnapshotHash: false);
        // An evaluation matches only if the kernel accepted it and both its pre-state hash and
        // result hash equal the recorded evidence.
        if (MatchesExistingEvidence(current, expectedEvidence)) return current;
        // The second attempt uses the flag-true path that Execute uses. Whichever calculation
        // reproduces the stored hashes is returned, so stored evidence keeps validating under the
        // calculation it was made with.
        PosOrderRefundRuntimeEvaluation legacy = ExecuteCore(
            request,
            cancellationToken,
            includeQuantityPaidInSnapshotHash: true);
        // If neither calculation reproduces the evidence, the request fails the same way as
        // malformed input.
        return MatchesExistingEvidence(legacy, expectedEvidence) ? legacy : throw Invalid();
    }

    /// <summary>
    /// Shared entry for both public paths. The flag only picks the snapshot hash function and the
    /// kernel entry point.
    /// </summary>
    private static PosOrderRefundRuntimeEvaluation ExecuteCore(
        PosOrderRefundRuntimeRequest request,
        CancellationToken cancellationToken,
        bool includeQuantityPaidInSnapshotHash)
    {
        // This null check runs outside the try block, so a null request escapes as
        // ArgumentNullException rather than InvalidDataException.
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked before any parsing or hashing work starts.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // A missing command is reported as invalid evidence, not as an argument error.
            HybridEdgeTypedPosCommandV2 transport = request.Command ?? throw Invalid();
            // The descriptor has to be checked first because RequireArtifacts compares artifact
            // types against its RequiredBundleTypes.
            HybridEdgePosCommandDescriptorV2 descriptor = RequireDescriptor(transport);
            // Artifacts come back in fixed bundle order only after their bytes hash to the
            // command's pins.
            ExactArtifacts artifacts = RequireArtifacts(transport, request.Artifacts, descriptor);
            return ExecuteVerified(
                transport,
                artifacts,
                request.IsRefundAuthorityVerified,
                request.CurrentState,
                cancellationToken,
                includeQuantityPaidInSnapshotHash);
        }
        catch (OperationCanceledException) { throw; }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or
            KeyNotFoundException or OverflowException or JsonException or PosBootstrapKernelSnapshotMappingException)
        {
            // The original exception is kept as the inner exception, while the outer message stays
            // the same for every failure.
            throw Invalid(exception);
        }
    }

    /// <summary>
    /// Runs only after the descriptor and artifact pins have been checked. From here on, bundle
    /// bytes are parsed under the transport's business, user scope and role version.
    /// </summary>
    private static PosOrderRefundRuntimeEvaluation ExecuteVerified(
        HybridEdgeTypedPosCommandV2 transport,
        ExactArtifacts artifacts,
        bool authorityVerified,
        PosOrderRefundRuntimeCurrentState? currentState,
        CancellationToken cancellationToken,
        bool includeQuantityPaidInSnapshotHash)
    {
        // Starting with an empty array lets the finally block zero it safely even if reading the
        // payload throws. Zeroing an empty array does nothing.
        byte[] rawPayload = [];
        try
        {
            // These are the exact canonical bytes the command carries. They are wiped in the
            // finally block once parsing and evaluation are done.
            rawPayload = transport.GetCanonicalPayloadJsonUtf8();
            HybridEdgePosOrderRefundPayloadV1 payload =
                HybridEdgePosOrderRefundPayloadV1.Parse(rawPayload);
            // The command envelope's aggregate id and expected version must equal the payload's
            // order id and expected order version, so the payload cannot point at a different
            // order.
            RequirePayloadBinding(transport, payload);
            cancellationToken.ThrowIfCancellationRequested();
            // The digest passed in is the pin the bootstrap bytes were already hashed against in
            // ContentMatchesPin. The mapper also scopes the snapshot to the transport's business,
            // user scope and role version.
            PosBootstrapKernelSnapshot bootstrap =
                PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    AsMemory(artifacts.Bootstrap),
                    artifacts.Bootstrap.Pin.PayloadSha256,
                    transport.BusinessId,
                    transport.UserScopeSha256,
                    transport.RoleVersion);
            // Floor and payment policy payloads are parsed and validated under the same business,
            // user scope and role version as the command.
            PosFloorPayloadV2 floor = PosFloorPayloadV2Validator.ParseAndValidate(
                AsMemory(artifacts.Floor), transport.BusinessId, transport.UserScopeSha256, transport.RoleVersion);
            PosPaymentPolicyPayloadV1 policy = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
                AsMemory(artifacts.Policy), transport.BusinessId, transport.UserScopeSha256, transport.RoleVersion);
            // Reversal targets are also checked against the artifact's capture time, which
            // ContentMatchesPin has already required to be a non-default UTC value.
            PosPaymentReversalTargetsPayloadV2 targets =
                PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
                    AsMemory(artifacts.Targets),
                    transport.BusinessId,
                    transport.UserScopeSha256,
                    transport.RoleVersion,
                    artifacts.Targets.CapturedAtUtc);
            // A second cancellation point sits between bundle parsing and the kernel work.
            cancellationToken.ThrowIfCancellationRequested();

            PosOrderRefundOperationalCommand command = MapCommand(payload);
            // This context is what the kernel evaluates. It fixes IsCanonicalCloudWriter to false
            // and SupportsLocalGiftCardLedger to true for every runtime evaluation.
            PosOrderRefundOperationalContext context = new(
                BusinessId: transport.BusinessId,
                NodeId: transport.NodeId,
                DeviceId: transport.DeviceId,
                UserId: transport.UserId,
                OperationId: transport.OperationId,
                IdempotencyKey: transport.IdempotencyKey,
                CreatedAtUtc: transport.CreatedAtUtc,
                // The source authority is limited to an owner or explicit permission snapshot. The
                // already-signed transport remains unchanged; the portable kernel gets only its result.
                IsRefundAuthorityVerified: authorityVerified && (
                    bootstrap.IsBusinessOwner ||
                    bootstrap.GrantedPermissions.Contains(
                        "CanIssueRefund",
                        StringComparer.Ordinal)),
                IsCanonicalCloudWriter: false,
                SupportsLocalGiftCardLedger: true);
            // The base state is chosen in three ways. A caller state with a local current proof
            // must still point at these exact floor and target artifacts. A local order-created
            // state is used as given only while the signed floor has no card for the order. In
            // every other case the state is rebuilt from the signed floor and reversal targets. So
            // once the floor publishes the order, a local order-created state is checked against
            // the floor instead of being trusted.
            PosOrderRefundRuntimeCurrentState normalizedCurrentState =
                currentState?.LocalCurrentProof is not null
                ? RequireLocalCurrentArtifactBinding(
                    currentState,
                    artifacts.Floor.Pin.PayloadSha256,
                    artifacts.Targets.Pin.PayloadSha256)
                : currentState?.LocalOrderCreatedProof is not null &&
                    !HasSignedFloorOrder(floor, payload.OrderStableSyncId)
                ? currentState
                : CreateSignedCurrentState(
                    floor,
                    targets,
                    payload.OrderStableSyncId,
                    artifacts.Floor.Pin.PayloadSha256,
                    artifacts.Targets.Pin.PayloadSha256);
            // When the caller gave no state, the rebuilt signed state is checked against itself.
            // In the first two branches the normalized state is the caller's own instance, which
            // the local-current check in RequireCurrentStateBinding requires by reference.
            PosOrderRefundRuntimeCurrentState evidence = currentState ?? normalizedCurrentState;
            // Binding replays every recorded local proof on top of the base and requires the
            // result to equal the caller's snapshot, order id and the payload's expected order
            // version.
            RequireCurrentStateBinding(
                evidence, normalizedCurrentState, payload.OrderStableSyncId, payload.ExpectedOrderVersion);
            // The snapshot handed to the kernel keeps only the tenders the payload requests, each
            // checked against the current state and the payment policy.
            PosOrderRefundOperationalSnapshot snapshot =
                MapSnapshot(payload, policy, evidence, includeQuantityPaidInSnapshotHash);
            // The flag keeps the hash function used in MapSnapshot and the kernel entry point in
            // step, so pre-state hashes come from one calculation.
            PosOrderRefundOperationalResult result = includeQuantityPaidInSnapshotHash
                ? PosOrderRefundKernel.EvaluateOperational(context, command, snapshot)
                : PosOrderRefundKernel.EvaluateOperationalExistingSnapshotV1(context, command, snapshot);
            // The caller's current state is attached only when it carries a local current proof.
            // Signed and order-created states are left out of the result.
            return new PosOrderRefundRuntimeEvaluation(
                context,
                command,
                snapshot,
                result,
                currentState?.LocalCurrentProof is null ? null : currentState);
        }
        finally { CryptographicOperations.ZeroMemory(rawPayload); }
    }

    /// <summary>
    /// Builds pending current-authority evidence only from exact signed floor/reversal-target state.
    /// </summary>
    public static PosOrderRefundRuntimeCurrentState CreateSignedCurrentState(
        PosFloorPayloadV2 floor,
        PosPaymentReversalTargetsPayloadV2 targets,
        string orderStableSyncId,
        string floorPayloadSha256,
        string reversalTargetsPayloadSha256)
    {
        // Both SHA arguments must be lowercase 64-character hex, and the floor's order-details
        // section must be available with data.
        ArgumentNullException.ThrowIfNull(floor);
        ArgumentNullException.ThrowIfNull(targets);
        if (!Sha(floorPayloadSha256) || !Sha(reversalTargetsPayloadSha256)) throw Invalid();
        if (floor.OrderDetails.State != PosBundleSectionStateV1.Available ||
            floor.OrderDetails.Data is null) throw Invalid();
        // Take(2) is enough to tell zero, one or several cards apart. Anything other than exactly
        // one match for the order id is rejected.
        PosFloorOpenOrderV2[] orders = floor.OrderDetails.Data.OpenOrders
            .Where(candidate => string.Equals(
                candidate.SyncId,
                orderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (orders.Length != 1) throw Invalid();
        PosFloorOpenOrderV2 order = orders[0];
        // Items are sorted by ordinal id so the snapshot hash does not depend on floor order.
        // Stock evidence counts as verified for any reversal-proof kind other than "unsupported".
        ImmutableArray<PosOrderRefundOperationalItemEvidence> items = order.Items
            .Select(item => new PosOrderRefundOperationalItemEvidence(
                item.SyncId, item.Version, item.Quantity, item.ReturnedQuantity,
                item.TotalPrice, item.Status, item.PreparationStatus,
                item.StockReversalProof.Kind != "unsupported", item.QuantityPaid))
            .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // This parallel per-item list records paid quantity and preparation state. Later local
        // payment proofs must advance it consistently.
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> itemState = order.Items
            .Select(item => new PosOrderRefundRuntimeLocalPaymentItemProof(
                item.SyncId,
                item.Version,
                item.Quantity,
                item.QuantityPaid,
                item.Status,
                item.PreparationStatus,
                item.IsPreparationWorkflowBypassed))
            .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // A default payments array is rejected. An empty one yields a null latest payment time,
        // which leaves RequireLocalPaymentAllocationOrdering with no signed lower bound.
        if (order.Payments.IsDefault) throw Invalid();
        DateTimeOffset? latestSignedPaymentAtUtc = order.Payments.IsEmpty
            ? null
            : order.Payments.Max(payment => payment.PaymentDateUtc);
        // Targets are filtered to this order and sorted by source payment operation id, so tenders
        // and authorities come out in a fixed order.
        PosPaymentReversalTargetV2[] orderTargets = targets.Targets
            .Where(target => string.Equals(
                target.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal))
            .OrderBy(target => target.SourcePaymentOperationId, StringComparer.Ordinal)
            .ToArray();
        // Every target must be at the order's version, with unique source payment ids and unique
        // allocation ordinals that form exactly 1..n. For example {2,1,3} passes, while {1,3} and
        // {1,1} are rejected.
        if (orderTargets.Any(target => target.OrderVersion != order.Version) ||
            orderTargets.Select(target => target.SourcePaymentOperationId).Distinct(StringComparer.Ordinal).Count() != orderTargets.Length ||
            orderTargets.Select(target => target.RefundAllocationOrdinal).Distinct().Count() != orderTargets.Length ||
            !HasContiguousAllocationOrdinals(orderTargets.Select(target => target.RefundAllocationOrdinal))) throw Invalid();
        ImmutableArray<PosOrderRefundOperationalTenderEvidence> tenders;
        ImmutableArray<PosOrderRefundRuntimeTenderAuthority> tenderAuthority;
        // With no reversal targets, the floor order must be entirely unpaid with no payments or
        // refunds. Otherwise the order would have money the state cannot account for.
        if (orderTargets.Length == 0)
        {
            if (!HasExactUnpaidSignedFloor(order)) throw Invalid();
            tenders = [];
            tenderAuthority = [];
        }
        else
        {
            // Remaining capacity is rounded captured minus refunded. For example, 50.00 captured
            // and 12.50 refunded leaves 37.50. The order-level ledger totals are copied onto every
            // tender.
            tenders = orderTargets.Select(target => new PosOrderRefundOperationalTenderEvidence(
                target.SourcePaymentOperationId,
                target.PaymentRevision,
                target.PaymentTypeStableSyncId,
                target.Amount,
                target.Currency,
                CollectionMode(target.CollectionMode),
                target.AffectsCashDrawer,
                target.TenderStatus,
                target.IsCollectingTender,
                target.IsReversed,
                target.LedgerEvidence.IsLedgerTruthVerified,
                target.LedgerEvidence.HasProviderLedger,
                target.RequiresGiftCardLedger,
                target.CapturedAmount,
                target.RefundedAmount,
                Money(target.CapturedAmount - target.RefundedAmount),
                target.LedgerEvidence.TotalCaptured, target.LedgerEvidence.TotalReturned)).ToImmutableArray();
            // Authorities keep each payment's refund ordinal and original receipt id and result
            // hash, which MapSnapshot and the payment-refund proofs check later.
            tenderAuthority = orderTargets.Select(target => new PosOrderRefundRuntimeTenderAuthority(
                target.SourcePaymentOperationId,
                target.RefundAllocationOrdinal,
                target.OriginalPaymentReceiptId,
                target.OriginalPaymentResultSha256)).ToImmutableArray();
            // Every target must report the same order-level captured and returned ledger totals.
            // RequireUniformLedger depends on this later.
            if (tenders.Select(item => item.LedgerTotalCaptured).Distinct().Count() != 1 ||
                tenders.Select(item => item.LedgerTotalReturned).Distinct().Count() != 1) throw Invalid();
        }
        // Every caller clears SnapshotSha256 before WithSnapshotSha fills it in, so a stale hash
        // is never carried into a new snapshot.
        PosOrderRefundOperationalSnapshot signedSnapshot = WithSnapshotSha(new(
            string.Empty,
            order.SyncId,
            order.Version,
            order.Status,
            order.OrderType,
            order.Currency,
            order.TotalAmount,
            order.FinalAmount,
            order.AmountPaid,
            order.AmountDue,
            order.ChangeAmount,
            order.RefundDueAmount,
            order.ActiveManualDiscountAmount,
            order.ActiveCampaignDiscountAmount,
            order.DeliveryOperational.DeliveryStatus,
            order.DeliveryOperational.IsWorkflowBypassed,
            order.DeliveryOperational.IsActuallyDelivered,
            items,
            tenders));
        // A freshly signed state starts with no local payment, order-refund or payment-refund
        // proofs and no created or current proof.
        return new PosOrderRefundRuntimeCurrentState(
            floorPayloadSha256,
            reversalTargetsPayloadSha256,
            signedSnapshot,
            tenderAuthority,
            [],
            itemState,
            [],
            [],
            latestSignedPaymentAtUtc);
    }

    /// <summary>
    /// Builds the exact unpaid current state for an otherwise verified local online order.
    /// Refund truth for a newly created order comes from immutable snapshot facts only.
    /// </summary>
    public static PosOrderRefundRuntimeCurrentState CreateLocalOrderCreatedCurrentState(
        PosOrderItemCancelSnapshot localOrderState,
        string floorPayloadSha256,
        string reversalTargetsPayloadSha256,
        PosOrderRefundRuntimeLocalOrderCreatedProof proof)
    {
        // The local order state and the creation proof are both required. Their contents are
        // checked below.
        ArgumentNullException.ThrowIfNull(localOrderState);
        ArgumentNullException.ThrowIfNull(proof);
        // Besides the base SHA values, the order and its stock-reversal proof list must be present
        // before normalization.
        if (!Sha(floorPayloadSha256) || !Sha(reversalTargetsPayloadSha256) ||
            localOrderState.Order is null || localOrderState.StockReversalProofs.IsDefault) throw Invalid();
        PosOrderItemCancelSnapshot normalizedState;
        try
        {
            // Normalization failures of the listed kinds become InvalidDataException, in line with
            // the other paths.
            normalizedState = PosOrderItemNoteRuntimeAdapter.NormalizeCurrentState(localOrderState);
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidOperationException or OverflowException)
        {
            throw Invalid(exception);
        }
        PosOpenOrderSnapshot order = normalizedState.Order;
        // The proof must describe the 0 to 1 creation step and carry the same snapshot hash as the
        // normalized order.
        RequireLocalOrderCreatedProof(proof, order);
        // Only a brand-new unpaid order qualifies. It must be at version 1 with a positive final
        // amount due in full, no payment, refund, discount or commission history, and exactly one
        // stock proof per item.
        if (order.Version != 1 || order.FinalAmount <= 0m ||
            order.AmountPaid != 0m || order.AmountDue != order.FinalAmount ||
            order.ChangeAmount != 0m || order.IsPrePaid ||
            order.HasPaymentHistory || order.HasRefundHistory ||
            order.Items.IsDefaultOrEmpty || order.DiscountAmount != 0m ||
            normalizedState.HasCommissionHistory ||
            normalizedState.StockReversalProofs.Length != order.Items.Length)
            throw Invalid();
        // Proofs are keyed by item id so each item's stock evidence can be looked up below.
        Dictionary<string, PosStockReversalProofSnapshot> proofByItem =
            normalizedState.StockReversalProofs.ToDictionary(
                item => item.OrderItemStableSyncId,
                StringComparer.Ordinal);
        // The proof ids and the item ids must be the same set, one to one.
        if (proofByItem.Count != normalizedState.StockReversalProofs.Length ||
            proofByItem.Count != order.Items.Length ||
            order.Items.Any(item => !proofByItem.ContainsKey(item.OrderItemStableSyncId)))
            throw Invalid();
        // Returned quantity is fixed at zero because a newly created order cannot yet have
        // returns.
        ImmutableArray<PosOrderRefundOperationalItemEvidence> items = order.Items
            .Select(item => new PosOrderRefundOperationalItemEvidence(
                item.OrderItemStableSyncId,
                item.Version,
                item.Quantity,
                0m,
                item.TotalPrice,
                item.Status,
                item.PreparationStatus,
                proofByItem[item.OrderItemStableSyncId].Kind != "unsupported",
                item.QuantityPaid))
            .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> itemState = order.Items
            .Select(item => new PosOrderRefundRuntimeLocalPaymentItemProof(
                item.OrderItemStableSyncId,
                item.Version,
                item.Quantity,
                item.QuantityPaid,
                item.Status,
                item.PreparationStatus,
                item.IsPreparationWorkflowBypassed))
            .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // Refund due and both discount amounts are written as zero, and the tender list is empty,
        // which matches the checks made above.
        PosOrderRefundOperationalSnapshot signedSnapshot = WithSnapshotSha(new(
            string.Empty,
            order.OrderStableSyncId,
            order.Version,
            order.Status,
            order.OrderType,
            order.CurrencyCode,
            order.TotalAmount,
            order.FinalAmount,
            order.AmountPaid,
            order.AmountDue,
            order.ChangeAmount,
            0m,
            0m,
            0m,
            order.DeliveryStatus,
            order.IsDeliveryWorkflowBypassed,
            order.IsActuallyDelivered,
            items,
            []));
        // The creation proof stays on the state. RequireCurrentStateBinding revalidates it and
        // requires it to stay unchanged through replay.
        return new PosOrderRefundRuntimeCurrentState(
            floorPayloadSha256,
            reversalTargetsPayloadSha256,
            signedSnapshot,
            TenderAuthorities: [],
            LocalPaymentTenderProofs: [],
            PaymentItemStates: itemState,
            LocalOrderRefundProofs: [],
            LocalPaymentRefundProofs: [],
            LocalOrderCreatedProof: proof);
    }

    /// <summary>True only for the exact persisted signed-floor card selected by the transport.</summary>
    internal static bool HasSignedFloorOrder(PosFloorPayloadV2 floor, string orderStableSyncId)
    {
        // True only when the floor's order section is available and some open order has exactly
        // this id under ordinal comparison. Duplicate ids are not rejected here.
        ArgumentNullException.ThrowIfNull(floor);
        return floor.OrderDetails.State == PosBundleSectionStateV1.Available &&
            floor.OrderDetails.Data is not null &&
            floor.OrderDetails.Data.OpenOrders.Any(order => string.Equals(
                order.SyncId,
                orderStableSyncId,
                StringComparison.Ordinal));
    }

    /// <summary>
    /// Ties the creation proof to the normalized order: a canonical operation id, the version step
    /// 0 to 1, four well-formed SHA values, and the proof's snapshot hash equal to the order's own
    /// snapshot hash.
    /// </summary>
    private static void RequireLocalOrderCreatedProof(
        PosOrderRefundRuntimeLocalOrderCreatedProof proof,
        PosOpenOrderSnapshot order)
    {
        if (!CanonicalGuid(proof.OperationId) ||
            proof.PreviousOrderVersion != 0 ||
            proof.ResultingOrderVersion != 1 ||
            !Sha(proof.PayloadSha256) ||
            !Sha(proof.CommandSha256) ||
            !Sha(proof.ResultSha256) ||
            !Sha(proof.OrderSnapshotSha256) ||
            !Sha(order.SnapshotHash) ||
            proof.OrderSnapshotSha256 != order.SnapshotHash ||
            order.Version != proof.ResultingOrderVersion)
            throw Invalid();
    }

    /// <summary>
    /// Adds one verified local payment to a current state. It updates paid quantities, order
    /// amounts and ledger totals, appends a new tender, renumbers refund allocation ordinals and
    /// re-hashes the snapshot. RequireCurrentStateBinding calls it again during replay, so the
    /// result must depend only on the state and the proof.
    /// </summary>
    public static PosOrderRefundRuntimeCurrentState AppendVerifiedLocalPaymentProof(
        PosOrderRefundRuntimeCurrentState state,
        PosOrderRefundRuntimeLocalPaymentTenderProof proof)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(proof);
        // A state without a snapshot cannot be extended.
        PosOrderRefundOperationalSnapshot current = state.Snapshot ?? throw Invalid();
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentTenderProof> proofs =
            NormalizeLocalPaymentProofs(state.LocalPaymentTenderProofs);
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> paymentItems =
            NormalizePaymentItemStates(state.PaymentItemStates);
        // The stored snapshot hash must still equal a fresh hash of the snapshot, and the payment
        // must not be recorded already. Existing authorities must have unique ids and ordinals
        // forming 1..n, each with a canonical id, a positive ordinal, a supported receipt id and a
        // well-formed result hash.
        if (!string.Equals(
                current.SnapshotSha256,
                PosOrderRefundKernel.ComputeOperationalSnapshotSha256(current),
                StringComparison.Ordinal) ||
            proofs.Any(existing => string.Equals(
                existing.PaymentSourceOperationId,
                proof.PaymentSourceOperationId,
                StringComparison.Ordinal)) ||
            state.TenderAuthorities.Select(authority => authority.PaymentSourceOperationId)
                .Distinct(StringComparer.Ordinal).Count() != state.TenderAuthorities.Length ||
            state.TenderAuthorities.Select(authority => authority.RefundAllocationOrdinal)
                .Distinct().Count() != state.TenderAuthorities.Length ||
            !HasContiguousAllocationOrdinals(state.TenderAuthorities.Select(authority =>
                authority.RefundAllocationOrdinal)) ||
            state.TenderAuthorities.Any(authority =>
                !CanonicalGuid(authority.PaymentSourceOperationId) ||
                authority.RefundAllocationOrdinal <= 0 ||
                !HybridEdgeOperationalReceiptIdV1.IsSupported(authority.OriginalPaymentReceiptId) ||
                !Sha(authority.OriginalPaymentResultSha256)))
            throw Invalid();
        (decimal currentLedgerCaptured, decimal currentLedgerReturned) = RequireUniformLedger(current);
        // Collecting another payment after refunds is allowed only when every recorded local
        // refund is an item-level partial refund that reconciles exactly with the snapshot.
        bool allowsQualifiedItemReturnCollection = AllowsQualifiedLocalItemReturnCollection(
            state,
            current,
            paymentItems,
            currentLedgerReturned);
        // The new payment must be stamped in UTC, strictly after the latest signed payment, and at
        // a time no earlier local payment used, because RebuildTenderAuthorities orders local
        // payments by that time.
        RequireLocalPaymentAllocationOrdering(proof, proofs, state.LatestSignedPaymentAtUtc);
        // Checks the proof's amounts, versions, status, cash-drawer binding and per-item paid
        // quantities against the current snapshot before anything is changed.
        RequireLocalPaymentProof(
            proof,
            current,
            paymentItems,
            currentLedgerCaptured,
            currentLedgerReturned,
            state.TenderAuthorities,
            allowsQualifiedItemReturnCollection);
        // RequireLocalPaymentProof has already confirmed that ResultingItems covers exactly the
        // current item ids, so the indexer lookups below cannot miss.
        Dictionary<string, PosOrderRefundRuntimeLocalPaymentItemProof> nextItemsById =
            proof.ResultingItems.ToDictionary(
                item => item.OrderItemStableSyncId,
                StringComparer.Ordinal);
        // Only Status and QuantityPaid change per item. Version, quantity and preparation state
        // must already be equal under RequireLocalPaymentProof.
        ImmutableArray<PosOrderRefundOperationalItemEvidence> nextItems = current.Items.Select(item =>
            item with
            {
                Status = nextItemsById[item.OrderItemStableSyncId].Status,
                QuantityPaid = nextItemsById[item.OrderItemStableSyncId].QuantityPaid
            }).OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal).ToImmutableArray();
        // Existing tenders take the new order-level ledger totals. The appended tender is fixed as
        // a completed, collecting, unreversed TRY tender with verified ledger truth and nothing
        // returned yet, so its remaining capacity equals the captured amount.
        ImmutableArray<PosOrderRefundOperationalTenderEvidence> nextTenders = current.Tenders.Select(tender =>
            tender with
            {
                LedgerTotalCaptured = proof.OrderLedgerCaptured,
                LedgerTotalReturned = proof.OrderLedgerReturned
            }).Append(new PosOrderRefundOperationalTenderEvidence(
                proof.PaymentSourceOperationId, proof.PaymentRevision, proof.PaymentTypeStableSyncId,
                proof.PaymentAmount, "TRY", CollectionMode(proof.CollectionMode),
                proof.AffectsCashDrawer, "Completed", true, false, true, false, false,
                proof.CapturedAmount, 0m, proof.CapturedAmount,
                proof.OrderLedgerCaptured, proof.OrderLedgerReturned))
            .OrderBy(tender => tender.PaymentSourceOperationId, StringComparer.Ordinal)
            .ToImmutableArray();
        // Authorities that came from earlier local proofs are dropped first, so that all local
        // payments, the new one included, are renumbered together.
        ImmutableArray<PosOrderRefundRuntimeTenderAuthority> nextAuthorities = RebuildTenderAuthorities(
            state.TenderAuthorities.Where(authority => !proofs.Any(existing =>
                string.Equals(existing.PaymentSourceOperationId, authority.PaymentSourceOperationId, StringComparison.Ordinal))).ToImmutableArray(),
            proofs.Add(proof),
            proof);

        // The hash is cleared before re-hashing. Order version, status, paid, due and change all
        // come from the proof, which was checked against current values plus the captured amount.
        PosOrderRefundOperationalSnapshot next = current with
        {
            SnapshotSha256 = string.Empty,
            OrderVersion = proof.ResultingOrderVersion,
            OrderStatus = proof.OrderStatus,
            AmountPaid = proof.OrderAmountPaid,
            AmountDue = proof.OrderAmountDue,
            ChangeAmount = proof.OrderChangeAmount,
            Items = nextItems,
            Tenders = nextTenders
        };
        // The proof is appended and PaymentItemStates is replaced by the proof's resulting items
        // in ordinal order.
        return state with
        {
            Snapshot = WithSnapshotSha(next),
            TenderAuthorities = nextAuthorities,
            LocalPaymentTenderProofs = proofs.Add(proof),
            PaymentItemStates = proof.ResultingItems
                .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal).ToImmutableArray()
        };
    }

    /// <summary>
    /// Applies one verified local order-level refund. It adds returned item quantities, draws each
    /// tender's capacity down by its allocation and raises the order ledger's returned total, then
    /// re-hashes the snapshot.
    /// </summary>
    public static PosOrderRefundRuntimeCurrentState AppendVerifiedLocalOrderRefundProof(
        PosOrderRefundRuntimeCurrentState state,
        PosOrderRefundRuntimeLocalOrderRefundProof proof)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(proof);
        PosOrderRefundOperationalSnapshot current = state.Snapshot ?? throw Invalid();
        ImmutableArray<PosOrderRefundRuntimeLocalOrderRefundProof> orderProofs =
            NormalizeLocalOrderRefundProofs(state.LocalOrderRefundProofs);
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentRefundProof> paymentProofs =
            NormalizeLocalPaymentRefundProofs(state.LocalPaymentRefundProofs);
        // Rejects a stale snapshot hash, an operation id already used by either kind of local
        // refund proof, and a malformed proof shape, which includes allocations not summing to the
        // refund amount.
        if (!string.Equals(
                current.SnapshotSha256,
                PosOrderRefundKernel.ComputeOperationalSnapshotSha256(current),
                StringComparison.Ordinal) ||
            orderProofs.Any(existing => existing.OperationId == proof.OperationId) ||
            paymentProofs.Any(existing => existing.OperationId == proof.OperationId) ||
            !ValidLocalOrderRefundProofShape(proof, current))
            throw Invalid();
        // For selected-item refunds on an order that still has an amount due, returned quantities
        // must stay within what each item has paid.
        RequirePaidItemReturnOwnership(
            proof,
            current,
            NormalizePaymentItemStates(state.PaymentItemStates));
        (decimal currentLedgerCaptured, decimal currentLedgerReturned) = RequireUniformLedger(current);
        // The ledger's new returned total must equal the old total plus the refund, and must not
        // pass the captured total. For example, with 100.00 captured and 20.00 returned, a 30.00
        // refund must produce 50.00.
        if (proof.ResultingLedgerReturned != Money(currentLedgerReturned + proof.RefundAmount) ||
            proof.ResultingLedgerReturned > currentLedgerCaptured)
            throw Invalid();

        Dictionary<string, PosOrderRefundOperationalItemEvidence> itemsById =
            current.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // Item ids must be unique in the snapshot, and the return list must exist, although it may
        // be empty.
        if (itemsById.Count != current.Items.Length || proof.ItemReturns.IsDefault) throw Invalid();
        // Each return must name a known item at its current version, with a positive quantity no
        // larger than what is still unreturned. If an item has quantity 3 with 1 returned, at most
        // 2 can be requested.
        foreach (PosOrderRefundOperationalItem requested in proof.ItemReturns)
        {
            if (!itemsById.TryGetValue(requested.OrderItemStableSyncId, out PosOrderRefundOperationalItemEvidence? source) ||
                source.Version != requested.ExpectedItemVersion || requested.Quantity <= 0m ||
                requested.Quantity > source.Quantity - source.ReturnedQuantity)
                throw Invalid();
            // The dictionary entry is replaced, so a second request for the same item is checked
            // against the updated returned quantity.
            itemsById[requested.OrderItemStableSyncId] = source with
            {
                ReturnedQuantity = source.ReturnedQuantity + requested.Quantity
            };
        }
        // At least one tender must exist, with unique ids, and the proof must allocate to at least
        // one of them.
        Dictionary<string, PosOrderRefundOperationalTenderEvidence> tendersById =
            current.Tenders.ToDictionary(tender => tender.PaymentSourceOperationId, StringComparer.Ordinal);
        if (tendersById.Count != current.Tenders.Length || tendersById.Count == 0 ||
            proof.TenderAllocations.IsDefaultOrEmpty) throw Invalid();
        // Each allocation must echo the tender's current facts exactly and may take anything from
        // zero up to the tender's remaining capacity.
        foreach (PosOrderRefundOperationalTender allocation in proof.TenderAllocations)
        {
            if (!tendersById.TryGetValue(allocation.PaymentSourceOperationId, out PosOrderRefundOperationalTenderEvidence? source) ||
                source.PaymentRevision != allocation.ExpectedPaymentRevision ||
                source.PaymentTypeStableSyncId != allocation.PaymentTypeStableSyncId ||
                source.PaymentAmount != allocation.PaymentAmount ||
                source.CurrencyCode != allocation.CurrencyCode ||
                source.CollectionMode != allocation.CollectionMode ||
                source.AffectsCashDrawer != allocation.AffectsCashDrawer ||
                source.CapturedAmount != allocation.CapturedAmount ||
                source.AlreadyReturnedAmount != allocation.AlreadyReturnedAmount ||
                source.RemainingReturnCapacity != allocation.RemainingReturnCapacity ||
                allocation.AllocationAmount < 0m ||
                allocation.AllocationAmount > source.RemainingReturnCapacity)
                throw Invalid();
            // Capacity moves from remaining to returned by the allocation amount, which keeps
            // remaining equal to captured minus returned.
            tendersById[allocation.PaymentSourceOperationId] = source with
            {
                AlreadyReturnedAmount = source.AlreadyReturnedAmount + allocation.AllocationAmount,
                RemainingReturnCapacity = source.RemainingReturnCapacity - allocation.AllocationAmount
            };
        }
        // The same rounded order-level returned total is written onto every tender, keeping the
        // ledger uniform.
        decimal nextLedgerReturned = Money(currentLedgerReturned + proof.RefundAmount);
        ImmutableArray<PosOrderRefundOperationalTenderEvidence> nextTenders = tendersById.Values.Select(tender =>
            tender with { LedgerTotalReturned = nextLedgerReturned }).OrderBy(tender =>
            tender.PaymentSourceOperationId, StringComparer.Ordinal).ToImmutableArray();
        // AmountPaid is left unchanged. Version, status, amount due, change and refund due come
        // from the proof, and items and tenders are sorted back into ordinal order.
        PosOrderRefundOperationalSnapshot next = current with
        {
            SnapshotSha256 = string.Empty,
            OrderVersion = proof.ResultingOrderVersion,
            OrderStatus = proof.ResultingOrderStatus,
            AmountDue = proof.ResultingAmountDue,
            ChangeAmount = proof.ResultingChangeAmount,
            RefundDueAmount = proof.ResultingRefundDueAmount,
            Items = itemsById.Values.OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
                .ToImmutableArray(),
            Tenders = nextTenders
        };
        // The proof joins the local order-refund list that replay and
        // AllowsQualifiedLocalItemReturnCollection read later.
        return state with
        {
            Snapshot = WithSnapshotSha(next),
            LocalOrderRefundProofs = orderProofs.Add(proof)
        };
    }

    /// <summary>
    /// Applies one verified refund against a single payment. It advances that payment's revision
    /// and returned amount, raises the order ledger's returned total on every tender and can move
    /// the order's paid and due amounts through an open-order transition.
    /// </summary>
    public static PosOrderRefundRuntimeCurrentState AppendVerifiedLocalPaymentRefundProof(
        PosOrderRefundRuntimeCurrentState state,
        PosOrderRefundRuntimeLocalPaymentRefundProof proof)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(proof);
        PosOrderRefundOperationalSnapshot current = state.Snapshot ?? throw Invalid();
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentRefundProof> paymentProofs =
            NormalizeLocalPaymentRefundProofs(state.LocalPaymentRefundProofs);
        ImmutableArray<PosOrderRefundRuntimeLocalOrderRefundProof> orderProofs =
            NormalizeLocalOrderRefundProofs(state.LocalOrderRefundProofs);
        // The same stale-hash, duplicate-operation and shape checks as the order-refund path.
        // Operation ids are shared across both refund proof lists.
        if (!string.Equals(
                current.SnapshotSha256,
                PosOrderRefundKernel.ComputeOperationalSnapshotSha256(current),
                StringComparison.Ordinal) ||
            paymentProofs.Any(existing => existing.OperationId == proof.OperationId) ||
            orderProofs.Any(existing => existing.OperationId == proof.OperationId) ||
            !ValidLocalPaymentRefundProofShape(proof, current))
            throw Invalid();
        (decimal currentLedgerCaptured, decimal currentLedgerReturned) = RequireUniformLedger(current);
        // The refunded payment has to be one of the snapshot's tenders.
        PosOrderRefundOperationalTenderEvidence? source = current.Tenders.SingleOrDefault(candidate =>
            candidate.PaymentSourceOperationId == proof.PaymentSourceOperationId);
        // The proof's before values must match the tender and ledger now, and its after values
        // must follow by rounded addition. For example, with 80.00 captured, 30.00 already
        // returned and a 20.00 refund, the payment's returned amount becomes 50.00, and the order
        // ledger rises by 20.00 without passing the captured total.
        if (source is null || source.PaymentRevision != proof.PreviousPaymentRevision ||
            source.PaymentTypeStableSyncId != proof.PaymentTypeStableSyncId ||
            source.CurrencyCode != proof.CurrencyCode ||
            source.AffectsCashDrawer != proof.AffectsCashDrawer ||
            source.CapturedAmount != proof.CapturedAmount ||
            source.AlreadyReturnedAmount != proof.PreviousReturnedAmount ||
            source.RemainingReturnCapacity != Money(proof.CapturedAmount - proof.PreviousReturnedAmount) ||
            source.LedgerTotalCaptured != proof.OrderLedgerCaptured ||
            source.LedgerTotalReturned != proof.OrderLedgerReturnedBefore ||
            proof.OrderLedgerReturnedBefore != currentLedgerReturned ||
            proof.OrderLedgerCaptured != currentLedgerCaptured ||
            proof.ResultingReturnedAmount != Money(proof.PreviousReturnedAmount + proof.RefundAmount) ||
            proof.OrderLedgerReturnedAfter != Money(currentLedgerReturned + proof.RefundAmount) ||
            proof.ResultingReturnedAmount > proof.CapturedAmount ||
            proof.OrderLedgerReturnedAfter > currentLedgerCaptured)
            throw Invalid();
        // The payment must have a tender authority whose receipt id and original result hash equal
        // the proof's. Without an authority the refund is rejected.
        PosOrderRefundRuntimeTenderAuthority? authority = state.TenderAuthorities.ToDictionary(
            item => item.PaymentSourceOperationId, StringComparer.Ordinal)
            .TryGetValue(proof.PaymentSourceOperationId, out PosOrderRefundRuntimeTenderAuthority? value) ? value : null;
        if (authority is null || authority.OriginalPaymentReceiptId != proof.OriginalPaymentReceiptId ||
            authority.OriginalPaymentResultSha256 != proof.OriginalPaymentResultSha256) throw Invalid();
        // The refunded tender takes the new revision, returned amount, remaining capacity and
        // status. Every tender takes the new ledger returned total.
        ImmutableArray<PosOrderRefundOperationalTenderEvidence> tenders = current.Tenders.Select(candidate =>
            candidate.PaymentSourceOperationId != proof.PaymentSourceOperationId
                ? candidate with { LedgerTotalReturned = proof.OrderLedgerReturnedAfter }
                : candidate with
                {
                    PaymentRevision = proof.ResultingPaymentRevision,
                    AlreadyReturnedAmount = proof.ResultingReturnedAmount,
                    RemainingReturnCapacity = proof.RemainingReturnCapacity,
                    Status = proof.ResultingPaymentStatus,
                    LedgerTotalReturned = proof.OrderLedgerReturnedAfter
                }).OrderBy(candidate => candidate.PaymentSourceOperationId, StringComparer.Ordinal)
            .ToImmutableArray();
        // Paid and due amounts move only when the proof carries an open-order transition.
        // Otherwise they keep their current values.
        PosOrderRefundOperationalSnapshot next = current with
        {
            SnapshotSha256 = string.Empty,
            OrderVersion = proof.ResultingOrderVersion,
            OrderStatus = proof.ResultingOrderStatus,
            AmountPaid = proof.OpenOrderTransition?.AmountPaid ?? current.AmountPaid,
            AmountDue = proof.OpenOrderTransition?.AmountDue ?? current.AmountDue,
            Tenders = tenders
        };
        // The snapshot is re-hashed and the proof appended to the payment-refund list.
        return state with { Snapshot = WithSnapshotSha(next), LocalPaymentRefundProofs = paymentProofs.Add(proof) };
    }

    /// <summary>
    /// Narrows the current snapshot to the tenders the payload requests, after checking each
    /// against the current state, its authority and the payment policy, and re-hashes it under the
    /// chosen calculation.
    /// </summary>
    private static PosOrderRefundOperationalSnapshot MapSnapshot(
        HybridEdgePosOrderRefundPayloadV1 payload,
        PosPaymentPolicyPayloadV1 policy,
        PosOrderRefundRuntimeCurrentState currentState,
        bool includeQuantityPaidInSnapshotHash)
    {
        // Requested tenders must be found both in the current snapshot and among its authorities,
        // keyed by source payment operation id.
        Dictionary<string, PosOrderRefundOperationalTenderEvidence> targetByOperation =
            currentState.Snapshot.Tenders.ToDictionary(target => target.PaymentSourceOperationId, StringComparer.Ordinal);
        Dictionary<string, PosOrderRefundRuntimeTenderAuthority> authorityByOperation =
            currentState.TenderAuthorities.ToDictionary(target => target.PaymentSourceOperationId, StringComparer.Ordinal);
        Dictionary<string, PosPaymentPolicyTenderV1> policyByType = policy.PaymentTypes.ToDictionary(
            tender => tender.SyncId,
            StringComparer.Ordinal);
        // Tenders keep the payload's order. The returned value is the current-state tender, not
        // the payload's copy, so the kernel compares the request against current facts.
        ImmutableArray<PosOrderRefundOperationalTenderEvidence> tenders = payload.Tenders.Select(requested =>
        {
            if (!targetByOperation.TryGetValue(requested.PaymentSourceOperationId, out PosOrderRefundOperationalTenderEvidence? target) ||
                !authorityByOperation.TryGetValue(requested.PaymentSourceOperationId, out PosOrderRefundRuntimeTenderAuthority? authority))
                throw Invalid();
            // When the payment type is in the policy, the policy's collection mode must match the
            // tender. When it is not, the tender's own mode is used and this comparison cannot
            // fail.
            int mode = policyByType.TryGetValue(requested.PaymentTypeStableSyncId, out PosPaymentPolicyTenderV1? policyTender)
                ? CollectionMode(policyTender.CollectionMode)
                : target.CollectionMode;
            // The expected revision, the payment type, the collection mode and the authority's
            // receipt id and result hash must all match. A single difference rejects the whole
            // request.
            if (target.PaymentRevision != requested.ExpectedPaymentRevision ||
                !string.Equals(target.PaymentTypeStableSyncId,
                    requested.PaymentTypeStableSyncId, StringComparison.Ordinal) ||
                target.CollectionMode != mode ||
                !string.Equals(authority.OriginalPaymentReceiptId,
                    requested.OriginalPaymentReceiptId, StringComparison.Ordinal) ||
                !string.Equals(authority.OriginalPaymentResultSha256,
                    requested.OriginalPaymentResultSha256, StringComparison.Ordinal)) throw Invalid();
            return target;
        }).ToImmutableArray();
        // The same payment may not be requested twice.
        if (tenders.Select(item => item.PaymentSourceOperationId).Distinct(StringComparer.Ordinal)
            .Count() != tenders.Length) throw Invalid();
        // Items and order fields stay as they are in the current state. Only the tender list is
        // replaced before re-hashing.
        return WithSnapshotSha(
            currentState.Snapshot with { SnapshotSha256 = string.Empty, Tenders = tenders },
            includeQuantityPaidInSnapshotHash);
    }

    /// <summary>
    /// Moves a locally held current state to a later materialized order version without changing
    /// any refund facts. It records the step so that binding can replay it.
    /// </summary>
    public static PosOrderRefundRuntimeCurrentState RebaseVerifiedLocalCurrentOrderVersion(
        PosOrderRefundRuntimeCurrentState current,
        long materializedOrderVersion)
    {
        // Binding the state against itself checks that it is internally consistent at its own
        // order id and version before it is rebased.
        RequireCurrentStateBinding(
            current,
            current,
            current.Snapshot.OrderStableSyncId,
            current.Snapshot.OrderVersion);
        PosOrderRefundRuntimeLocalCurrentProof? local = current.LocalCurrentProof;
        // Only states with a local current proof can be rebased, and the new version must be
        // strictly greater and below long.MaxValue.
        if (local is null || materializedOrderVersion == long.MaxValue ||
            materializedOrderVersion <= current.Snapshot.OrderVersion)
            throw Invalid();
        // A default list of version proofs is treated as empty.
        ImmutableArray<PosOrderRefundRuntimeLocalCurrentVersionProof> versionProofs =
            local.VersionProofs is { IsDefault: false } proofs
                ? proofs
                : ImmutableArray<PosOrderRefundRuntimeLocalCurrentVersionProof>.Empty;
        // The step records the old version, the new version and the old snapshot hash. For
        // example, a state at version 4 rebased to 7 adds (4, 7, hash at 4), then re-hashes the
        // snapshot with version 7.
        return current with
        {
            LocalCurrentProof = local with
            {
                VersionProofs = versionProofs.Add(new(
                    current.Snapshot.OrderVersion,
                    materializedOrderVersion,
                    current.Snapshot.SnapshotSha256))
            },
            Snapshot = WithSnapshotSha(current.Snapshot with
            {
                OrderVersion = materializedOrderVersion,
                SnapshotSha256 = string.Empty
            })
        };
    }

    /// <summary>
    /// Requires the current state to be an exact replay of its signed or locally recorded base,
    /// bound to the selected order and expected order version.
    /// </summary>
    public static void RequireCurrentStateBinding(
        PosOrderRefundRuntimeCurrentState current,
        PosOrderRefundRuntimeCurrentState signed,
        string orderStableSyncId,
        long expectedOrderVersion)
    {
        // Both states are required. Every mismatch below throws and nothing is returned.
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(signed);
        // A local current state is rebuilt from its stored order state and recorded returns, then
        // replayed through its order refunds and version steps.
        if (current.LocalCurrentProof is { } localCurrentProof)
        {
            // Recorded per-payment returns form the base. When none are recorded, every payment's
            // base return is zero.
            Dictionary<string, decimal> baseReturns =
                localCurrentProof.Returns is { Tenders.IsDefault: false } recordedReturns
                    ? recordedReturns.Tenders.ToDictionary(
                        value => value.PaymentSourceOperationId,
                        value => value.ReturnedAmount,
                        StringComparer.Ordinal)
                    : new Dictionary<string, decimal>(StringComparer.Ordinal);
            // The base ledger's returned total is the sum of the recorded per-payment returns.
            decimal baseLedgerReturned = baseReturns.Values.Sum();
            // Each tender's returned fields are reset to the base. For example, 100.00 captured
            // with a recorded 10.00 base return gives 10.00 returned and 90.00 remaining, whatever
            // later refunds changed.
            ImmutableArray<PosOrderRefundOperationalTenderEvidence> baseTenders = current.Snapshot.Tenders
                .Select(tender => tender with
                {
                    AlreadyReturnedAmount = baseReturns.GetValueOrDefault(tender.PaymentSourceOperationId),
                    RemainingReturnCapacity = tender.CapturedAmount -
                        baseReturns.GetValueOrDefault(tender.PaymentSourceOperationId),
                    LedgerTotalReturned = baseLedgerReturned
                })
                .ToImmutableArray();
            // Rebuilding through CreateLocalCurrentState re-runs its checks and must reproduce the
            // snapshot hash stored in the proof.
            PosOrderRefundRuntimeCurrentState localBase = CreateLocalCurrentState(
                localCurrentProof.OrderState,
                baseTenders,
                current.TenderAuthorities,
                current.BaseFloorPayloadSha256,
                current.BaseReversalTargetsPayloadSha256,
                localCurrentProof.Returns);
            // The caller must pass the same instance as both current and signed. It must carry no
            // created proof and no local payments or payment refunds, must be at the requested
            // order and version, and its rebuilt base hash must equal the recorded one.
            if (!object.ReferenceEquals(current, signed) ||
                current.LocalOrderCreatedProof is not null ||
                !current.LocalPaymentTenderProofs.IsDefaultOrEmpty ||
                !current.LocalPaymentRefundProofs.IsDefaultOrEmpty ||
                current.Snapshot.OrderStableSyncId != orderStableSyncId ||
                current.Snapshot.OrderVersion != expectedOrderVersion ||
                localCurrentProof.OrderState.Order.OrderStableSyncId != orderStableSyncId ||
                localBase.Snapshot.SnapshotSha256 != localCurrentProof.RefundSnapshotSha256)
                throw Invalid();
            // A default list of version proofs is treated as empty.
            ImmutableArray<PosOrderRefundRuntimeLocalCurrentVersionProof> versionProofs =
                localCurrentProof.VersionProofs is { IsDefault: false } proofs
                    ? proofs
                    : [];
            // Order refunds and version steps are merged by previous order version. OrderBy is
            // stable, so on a tie an order refund is applied before a version step.
            foreach (var step in NormalizeLocalOrderRefundProofs(current.LocalOrderRefundProofs)
                         .Select(proof => (proof.PreviousOrderVersion, OrderRefund: proof, Version: (PosOrderRefundRuntimeLocalCurrentVersionProof?)null))
                         .Concat(versionProofs.Select(proof => (proof.PreviousOrderVersion, OrderRefund: (PosOrderRefundRuntimeLocalOrderRefundProof?)null, Version: (PosOrderRefundRuntimeLocalCurrentVersionProof?)proof)))
                         .OrderBy(value => value.PreviousOrderVersion))
            {
                if (step.OrderRefund is { } orderRefund)
                {
                    // Each order refund is re-applied with every check that held when it was first
                    // recorded.
                    localBase = AppendVerifiedLocalOrderRefundProof(localBase, orderRefund);
                    continue;
                }
                PosOrderRefundRuntimeLocalCurrentVersionProof version = step.Version!;
                // A version step must start exactly at the replayed version and hash, and must
                // move to a strictly higher version below long.MaxValue.
                if (localBase.Snapshot.OrderVersion != version.PreviousOrderVersion ||
                    localBase.Snapshot.SnapshotSha256 != version.PreviousSnapshotSha256 ||
                    version.ResultingOrderVersion == long.MaxValue ||
                    version.ResultingOrderVersion <= version.PreviousOrderVersion)
                    throw Invalid();
                // Only the version changes, and the snapshot is re-hashed so the next step can
                // compare against the new hash.
                localBase = localBase with
                {
                    Snapshot = WithSnapshotSha(localBase.Snapshot with
                    {
                        OrderVersion = version.ResultingOrderVersion,
                        SnapshotSha256 = string.Empty
                    })
                };
            }
            // The replayed hash must equal the caller's hash and a fresh recomputation of it.
            // Invariant order fields and per-item paid states must also be unchanged.
            if (current.Snapshot.SnapshotSha256 != localBase.Snapshot.SnapshotSha256 ||
                !HasExactInvariantOrderState(current.Snapshot, localBase.Snapshot) ||
                !NormalizePaymentItemStates(current.PaymentItemStates).SequenceEqual(
                    NormalizePaymentItemStates(localBase.PaymentItemStates)) ||
                current.Snapshot.SnapshotSha256 != PosOrderRefundKernel.ComputeOperationalSnapshotSha256(current.Snapshot))
                throw Invalid();
            return;
        }
        // For signed or order-created states, every local proof is replayed from the signed base.
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentTenderProof> localProofs =
            NormalizeLocalPaymentProofs(current.LocalPaymentTenderProofs);
        ImmutableArray<PosOrderRefundRuntimeLocalOrderRefundProof> localOrderRefundProofs =
            NormalizeLocalOrderRefundProofs(current.LocalOrderRefundProofs);
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentRefundProof> localPaymentRefundProofs =
            NormalizeLocalPaymentRefundProofs(current.LocalPaymentRefundProofs);
        // Replay starts from the signed state and moves forward one proof at a time.
        PosOrderRefundRuntimeCurrentState normalizedSigned = signed;
        // Events are ordered by previous order version, then by kind (payment, then order refund,
        // then payment refund). This ordering does not depend on how the caller stored its lists.
        foreach (ReplayEvent replayEvent in localProofs
                     .Select(proof => new ReplayEvent(proof.PreviousOrderVersion, 0, proof, null, null))
                     .Concat(localOrderRefundProofs.Select(proof =>
                         new ReplayEvent(proof.PreviousOrderVersion, 1, null, proof, null)))
                     .Concat(localPaymentRefundProofs.Select(proof =>
                         new ReplayEvent(proof.PreviousOrderVersion, 2, null, null, proof)))
                     .OrderBy(eventValue => eventValue.PreviousOrderVersion)
                     .ThenBy(eventValue => eventValue.Kind)
                     .ToArray())
            normalizedSigned = replayEvent.Kind switch
            {
                0 => AppendVerifiedLocalPaymentProof(normalizedSigned, replayEvent.LocalPaymentProof!),
                1 => AppendVerifiedLocalOrderRefundProof(normalizedSigned, replayEvent.OrderRefundProof!),
                2 => AppendVerifiedLocalPaymentRefundProof(normalizedSigned, replayEvent.PaymentRefundProof!),
                _ => throw Invalid()
            };
        // Default or duplicate item ids in the caller's paid-item states are rejected here.
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> localPaymentItems =
            NormalizePaymentItemStates(current.PaymentItemStates);
        // A signed state with a created proof must describe a 0 to 1 creation and stay at version
        // 1, with no tenders and no refund history.
        if (signed.LocalOrderCreatedProof is { } localOrderCreatedProof &&
            (!CanonicalGuid(localOrderCreatedProof.OperationId) ||
                localOrderCreatedProof.PreviousOrderVersion != 0 ||
                localOrderCreatedProof.ResultingOrderVersion != 1 ||
                !Sha(localOrderCreatedProof.PayloadSha256) ||
                !Sha(localOrderCreatedProof.CommandSha256) ||
                !Sha(localOrderCreatedProof.ResultSha256) ||
                !Sha(localOrderCreatedProof.OrderSnapshotSha256) ||
                signed.Snapshot.OrderVersion != 1 ||
                signed.Snapshot.Tenders.Length != 0 ||
                HasRefundHistory(signed.Snapshot)))
            throw Invalid();
        // The caller must share the signed base hashes and latest payment time, and sit at the
        // requested order and version, no lower than the signed version. Every proof list,
        // authority, paid-item state and the snapshot hash must equal what replay produced.
        if (current.BaseFloorPayloadSha256 != signed.BaseFloorPayloadSha256 ||
            current.BaseReversalTargetsPayloadSha256 != signed.BaseReversalTargetsPayloadSha256 ||
            current.LatestSignedPaymentAtUtc != signed.LatestSignedPaymentAtUtc ||
            current.Snapshot.OrderStableSyncId != orderStableSyncId ||
            current.Snapshot.OrderVersion != expectedOrderVersion ||
            current.Snapshot.OrderVersion < signed.Snapshot.OrderVersion ||
            !Equals(current.LocalOrderCreatedProof, normalizedSigned.LocalOrderCreatedProof) ||
            current.Snapshot.SnapshotSha256 !=
                PosOrderRefundKernel.ComputeOperationalSnapshotSha256(current.Snapshot) ||
            current.Snapshot.SnapshotSha256 != normalizedSigned.Snapshot.SnapshotSha256 ||
            !current.TenderAuthorities.SequenceEqual(normalizedSigned.TenderAuthorities) ||
            !localProofs.SequenceEqual(normalizedSigned.LocalPaymentTenderProofs) ||
            !localOrderRefundProofs.SequenceEqual(normalizedSigned.LocalOrderRefundProofs) ||
            !localPaymentRefundProofs.SequenceEqual(normalizedSigned.LocalPaymentRefundProofs) ||
            !localPaymentItems.SequenceEqual(normalizedSigned.PaymentItemStates) ||
            !HasExactInvariantOrderState(current.Snapshot, normalizedSigned.Snapshot))
            throw Invalid();
    }

    /// <summary>
    /// Validates a local payment proof against the snapshot before it is applied. Amounts must add
    /// up and the cash-drawer binding must be consistent. Each item's paid quantity may only grow.
    /// </summary>
    private static void RequireLocalPaymentProof(
        PosOrderRefundRuntimeLocalPaymentTenderProof proof,
        PosOrderRefundOperationalSnapshot current,
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> paymentItems,
        decimal currentLedgerCaptured,
        decimal currentLedgerReturned,
        ImmutableArray<PosOrderRefundRuntimeTenderAuthority> authorities,
        bool allowsQualifiedItemReturnCollection)
    {
        // For example, with 0.00 paid and 100.00 due, a 120.00 payment capturing 100.00 must give
        // 100.00 paid, 0.00 due and 20.00 change, raise the ledger's captured total by 100.00, and
        // end in status Paid or Completed. The payment must be a first revision of a manual
        // external record in an allowed tender category, must not already be a tender or
        // authority, and is blocked after refunds unless the qualified item-return case applies.
        if (!CanonicalGuid(proof.PaymentSourceOperationId) ||
            !CanonicalGuid(proof.PaymentTypeStableSyncId) ||
            !Sha(proof.ProtectedCommandSha256) || !Sha(proof.KernelResultSha256) ||
            !string.Equals(proof.KernelResultSha256, proof.OriginalPaymentResultSha256, StringComparison.Ordinal) ||
            !Sha(proof.OriginalPaymentResultSha256) ||
            !HybridEdgeOperationalReceiptIdV1.IsSupported(proof.OriginalPaymentReceiptId) ||
            proof.PreviousOrderVersion != current.OrderVersion ||
            proof.ResultingOrderVersion != checked(proof.PreviousOrderVersion + 1) ||
            proof.PaymentRevision != 1 ||
            proof.CollectionMode != "manual-external-record" ||
            (HasRefundHistory(current) && !allowsQualifiedItemReturnCollection) ||
            !IsRefundSafeLocalTenderCategory(proof.TenderCategory) ||
            !IsMoney(proof.PaymentAmount, positive: true) || !IsMoney(proof.CapturedAmount, positive: true) ||
            proof.PaymentAmount < proof.CapturedAmount ||
            !IsMoney(proof.OrderFinalAmount) || !IsMoney(proof.OrderAmountPaid) ||
            !IsMoney(proof.OrderAmountDue) || !IsMoney(proof.OrderChangeAmount) ||
            !IsMoney(proof.OrderLedgerCaptured, positive: true) ||
            !IsMoney(proof.OrderLedgerReturned) ||
            proof.OrderLedgerReturned > proof.OrderLedgerCaptured ||
            proof.OrderFinalAmount != current.FinalAmount ||
            proof.OrderAmountPaid != Money(current.AmountPaid + proof.CapturedAmount) ||
            proof.OrderAmountDue != Money(current.AmountDue - proof.CapturedAmount) ||
            proof.OrderAmountDue < decimal.Zero ||
            proof.OrderAmountPaid + proof.OrderAmountDue != proof.OrderFinalAmount ||
            proof.OrderChangeAmount != Money(proof.PaymentAmount - proof.CapturedAmount) ||
            proof.OrderLedgerCaptured != Money(currentLedgerCaptured + proof.CapturedAmount) ||
            proof.OrderLedgerReturned != currentLedgerReturned ||
            !HasExpectedPaymentStatus(proof.OrderStatus, proof.OrderAmountDue) ||
            !proof.HasExactCashShiftBinding ||
            proof.OrderRequiresCashLedger !=
                (current.Tenders.Any(tender => tender.AffectsCashDrawer) || proof.AffectsCashDrawer) ||
            (proof.AffectsCashDrawer &&
                (!CanonicalGuid(proof.CashShiftStableSyncId) || !proof.OrderRequiresCashLedger)) ||
            (!proof.AffectsCashDrawer && proof.CashShiftStableSyncId is not null) ||
            current.Tenders.Any(tender => string.Equals(
                tender.PaymentSourceOperationId,
                proof.PaymentSourceOperationId,
                StringComparison.Ordinal)) ||
            authorities.Any(authority => string.Equals(
                authority.PaymentSourceOperationId,
                proof.PaymentSourceOperationId,
                StringComparison.Ordinal)))
            throw Invalid();
        // Resulting item states must cover every current item once, with no additions or
        // omissions.
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> nextItems =
            proof.ResultingItems;
        if (nextItems.IsDefault || nextItems.Length == 0 ||
            nextItems.Length != paymentItems.Length ||
            nextItems.Length != current.Items.Length ||
            nextItems.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal)
                .Count() != nextItems.Length)
            throw Invalid();
        Dictionary<string, PosOrderRefundRuntimeLocalPaymentItemProof> existingItemsById =
            paymentItems.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        Dictionary<string, PosOrderRefundOperationalItemEvidence> signedItemsById =
            current.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // For each item, version, quantity and preparation facts stay fixed. Paid quantity may
        // grow up to the item's quantity. Status becomes "Paid" once fully paid and otherwise
        // keeps its previous value.
        foreach (PosOrderRefundRuntimeLocalPaymentItemProof next in nextItems)
        {
            if (!CanonicalGuid(next.OrderItemStableSyncId) ||
                !existingItemsById.TryGetValue(
                    next.OrderItemStableSyncId,
                    out PosOrderRefundRuntimeLocalPaymentItemProof? existing) ||
                !signedItemsById.TryGetValue(
                    next.OrderItemStableSyncId,
                    out PosOrderRefundOperationalItemEvidence? signed) ||
                next.Version != existing.Version ||
                next.Version != signed.Version ||
                next.Quantity != existing.Quantity ||
                next.Quantity != signed.Quantity ||
                next.QuantityPaid < existing.QuantityPaid ||
                next.QuantityPaid > next.Quantity ||
                next.PreparationStatus != existing.PreparationStatus ||
                next.PreparationStatus != signed.PreparationStatus ||
                next.IsPreparationWorkflowBypassed != existing.IsPreparationWorkflowBypassed ||
                next.Status != (next.QuantityPaid == next.Quantity ? "Paid" : existing.Status))
                throw Invalid();
        }
    }

    /// <summary>
    /// Fixes the relative order of local payments by creation time, which RebuildTenderAuthorities
    /// uses to number them.
    /// </summary>
    private static void RequireLocalPaymentAllocationOrdering(
        PosOrderRefundRuntimeLocalPaymentTenderProof proof,
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentTenderProof> priorProofs,
        DateTimeOffset? latestSignedPaymentAtUtc)
    {
        // Equal timestamps are rejected because they would leave the newest-first ordinal order
        // undefined.
        if (!IsCanonicalUtc(proof.PaymentCreatedAtUtc) ||
            (latestSignedPaymentAtUtc is { } signedAt &&
             (!IsCanonicalUtc(signedAt) || proof.PaymentCreatedAtUtc <= signedAt)) ||
            priorProofs.Any(existing => !IsCanonicalUtc(existing.PaymentCreatedAtUtc) ||
                proof.PaymentCreatedAtUtc == existing.PaymentCreatedAtUtc))
            throw Invalid();
    }

    /// <summary>
    /// Numbers refund allocation ordinals with local payments first, newest first, followed by the
    /// signed authorities in their original relative order.
    /// </summary>
    private static ImmutableArray<PosOrderRefundRuntimeTenderAuthority> RebuildTenderAuthorities(
        ImmutableArray<PosOrderRefundRuntimeTenderAuthority> signedAuthorities,
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentTenderProof> localProofs,
        PosOrderRefundRuntimeLocalPaymentTenderProof newestProof)
    {
        // The list must include at least the new proof, and no payment may appear twice.
        int localCount = localProofs.Length;
        if (localCount == 0 ||
            localProofs.Select(proof => proof.PaymentSourceOperationId)
                .Distinct(StringComparer.Ordinal).Count() != localCount)
            throw Invalid();
        // For example, local payments A at t1 and B at a later t2 get B = 1 and A = 2.
        PosOrderRefundRuntimeTenderAuthority[] freshLocal = localProofs
            .OrderByDescending(proof => proof.PaymentCreatedAtUtc)
            .Select((proof, index) => new PosOrderRefundRuntimeTenderAuthority(
                proof.PaymentSourceOperationId,
                checked(index + 1),
                proof.OriginalPaymentReceiptId,
                proof.OriginalPaymentResultSha256))
            .ToArray();
        // Signed ordinals move up by the local count, so with two local payments, signed ordinals
        // 1 and 2 become 3 and 4. checked turns an int overflow into OverflowException.
        ImmutableArray<PosOrderRefundRuntimeTenderAuthority> next = signedAuthorities
            .Select(authority => authority with
            {
                RefundAllocationOrdinal = checked(authority.RefundAllocationOrdinal + localCount)
            })
            .Concat(freshLocal)
            .OrderBy(authority => authority.PaymentSourceOperationId, StringComparer.Ordinal)
            .ToImmutableArray();
        // The merged ordinals must be unique and contiguous from 1, and the new payment must be
        // among them.
        if (next.Select(authority => authority.RefundAllocationOrdinal).Distinct().Count() !=
                next.Length ||
            !HasContiguousAllocationOrdinals(next.Select(authority => authority.RefundAllocationOrdinal)) ||
            !next.Any(authority => string.Equals(
                authority.PaymentSourceOperationId,
                newestProof.PaymentSourceOperationId,
                StringComparison.Ordinal)))
            throw Invalid();
        return next;
    }

    private static bool HasContiguousAllocationOrdinals(IEnumerable<int> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // After sorting, the i-th value must equal i + 1. An empty sequence passes, while {1,1}
        // fails because its second value is not 2.
        return values.OrderBy(value => value).Select((value, index) => value == index + 1).All(valid => valid);
    }

    /// <summary>
    /// Returns the order-level captured and returned totals, which every tender must agree on.
    /// </summary>
    private static (decimal Captured, decimal Returned) RequireUniformLedger(
        PosOrderRefundOperationalSnapshot snapshot)
    {
        if (snapshot.Tenders.IsDefault) throw Invalid();
        // With no tenders, the order must be unpaid: nothing paid, no change, no refund due, and
        // the full final amount due. Both totals are then zero.
        if (snapshot.Tenders.IsEmpty)
        {
            if (snapshot.AmountPaid != 0m || snapshot.AmountDue != snapshot.FinalAmount ||
                snapshot.ChangeAmount != 0m || snapshot.RefundDueAmount != 0m)
                throw Invalid();
            return (0m, 0m);
        }
        // The first tender supplies the totals, and the check below requires every other tender to
        // carry the same ones.
        decimal captured = snapshot.Tenders[0].LedgerTotalCaptured;
        decimal returned = snapshot.Tenders[0].LedgerTotalReturned;
        // Captured must be positive money, returned must be money no larger than captured, and
        // each tender's remaining capacity must equal its rounded captured minus returned amount.
        if (!IsMoney(captured, positive: true) || !IsMoney(returned) || returned > captured ||
            snapshot.Tenders.Any(tender =>
                tender.LedgerTotalCaptured != captured ||
                tender.LedgerTotalReturned != returned ||
                tender.RemainingReturnCapacity !=
                    Money(tender.CapturedAmount - tender.AlreadyReturnedAmount)))
            throw Invalid();
        return (captured, returned);
    }

    /// <summary>
    /// A default array is treated as empty so the callers can use Any and Add without a default
    /// check.
    /// </summary>
    private static ImmutableArray<PosOrderRefundRuntimeLocalPaymentTenderProof> NormalizeLocalPaymentProofs(
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentTenderProof> proofs) =>
        proofs.IsDefault ? [] : proofs;

    /// <summary>
    /// A default array is treated as empty.
    /// </summary>
    private static ImmutableArray<PosOrderRefundRuntimeLocalOrderRefundProof> NormalizeLocalOrderRefundProofs(
        ImmutableArray<PosOrderRefundRuntimeLocalOrderRefundProof> proofs) =>
        proofs.IsDefault ? [] : proofs;

    /// <summary>
    /// A default array is treated as empty.
    /// </summary>
    private static ImmutableArray<PosOrderRefundRuntimeLocalPaymentRefundProof> NormalizeLocalPaymentRefundProofs(
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentRefundProof> proofs) =>
        proofs.IsDefault ? [] : proofs;

    /// <summary>
    /// For a selected-item return on an order that still has an amount due, requires every current
    /// line to match its paid state and every requested quantity to stay within the paid quantity.
    /// </summary>
    private static void RequirePaidItemReturnOwnership(
        PosOrderRefundRuntimeLocalOrderRefundProof proof,
        PosOrderRefundOperationalSnapshot current,
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> paymentItems)
    {
        // Other selection kinds, and orders with nothing due, need no ownership check.
        if (proof.SelectionKind != "items" || current.AmountDue <= 0m) return;
        // The return list must be non-empty. Snapshot items and paid-item states must both be
        // present, the same length and free of duplicate ids.
        if (proof.ItemReturns.IsDefaultOrEmpty ||
            current.Items.IsDefault || paymentItems.IsDefault ||
            current.Items.Length != paymentItems.Length ||
            current.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal)
                .Count() != current.Items.Length ||
            paymentItems.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal)
                .Count() != paymentItems.Length)
            throw Invalid();
        Dictionary<string, PosOrderRefundOperationalItemEvidence> currentById = current.Items
            .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        Dictionary<string, PosOrderRefundRuntimeLocalPaymentItemProof> paidByItemId = paymentItems
            .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // Every line must have a matching paid state with the same version, quantity, status and
        // preparation state. Its returned quantity must lie between zero and its paid quantity.
        foreach (var pair in currentById)
        {
            string itemId = pair.Key;
            PosOrderRefundOperationalItemEvidence value = pair.Value;
            if (!CanonicalGuid(itemId) ||
                !paidByItemId.TryGetValue(itemId, out PosOrderRefundRuntimeLocalPaymentItemProof? paid) ||
                paid.Version != value.Version || paid.Quantity != value.Quantity ||
                paid.QuantityPaid < 0m || paid.QuantityPaid > paid.Quantity ||
                paid.Status != value.Status || paid.PreparationStatus != value.PreparationStatus ||
                value.ReturnedQuantity < 0m || value.ReturnedQuantity > paid.QuantityPaid)
                throw Invalid();
        }
        // Each requested item may appear only once. For example, an item of quantity 4 with 2 paid
        // and 1 returned allows at most 1 more, because the paid limit is tighter than the
        // unreturned limit of 3.
        var returns = new HashSet<string>(StringComparer.Ordinal);
        foreach (PosOrderRefundOperationalItem requested in proof.ItemReturns)
            if (!returns.Add(requested.OrderItemStableSyncId) ||
                !currentById.TryGetValue(requested.OrderItemStableSyncId, out PosOrderRefundOperationalItemEvidence? source) ||
                !paidByItemId.TryGetValue(requested.OrderItemStableSyncId, out PosOrderRefundRuntimeLocalPaymentItemProof? paidSource) ||
                requested.ExpectedItemVersion != source.Version ||
                requested.Quantity <= 0m ||
                requested.Quantity > source.Quantity - source.ReturnedQuantity ||
                requested.Quantity > paidSource.QuantityPaid - source.ReturnedQuantity)
                throw Invalid();
    }

    /// <summary>
    /// Decides whether a new local payment may follow earlier local refunds. It does so only when
    /// every recorded refund is a consecutive item-level partial refund whose amounts and
    /// quantities reconcile exactly with the current snapshot.
    /// </summary>
    private static bool AllowsQualifiedLocalItemReturnCollection(
        PosOrderRefundRuntimeCurrentState state,
        PosOrderRefundOperationalSnapshot current,
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> paymentItems,
        decimal currentLedgerReturned)
    {
        ImmutableArray<PosOrderRefundRuntimeLocalOrderRefundProof> orderRefundProofs =
            NormalizeLocalOrderRefundProofs(state.LocalOrderRefundProofs);
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentRefundProof> paymentRefundProofs =
            NormalizeLocalPaymentRefundProofs(state.LocalPaymentRefundProofs);
        // Requires at least one local order refund and no payment refunds at all.
        if (orderRefundProofs.IsEmpty || !paymentRefundProofs.IsEmpty)
            return false;
        string status = current.OrderStatus;
        // The order must be partially refunded or partially paid with something still due, nothing
        // owed back, and paid plus due equal to the final amount. Item lists must line up with no
        // duplicate ids.
        if (!(status is "PartiallyRefunded" or "PartiallyPaid") ||
            current.AmountDue <= 0m || current.RefundDueAmount != 0m ||
            current.AmountPaid + current.AmountDue != current.FinalAmount ||
            current.Items.IsDefault || paymentItems.IsDefault ||
            current.Items.Length != paymentItems.Length ||
            current.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal)
                .Count() != current.Items.Length ||
            paymentItems.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal)
                .Count() != paymentItems.Length)
            return false;

        Dictionary<string, PosOrderRefundOperationalItemEvidence> byItemId = current.Items
            .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        Dictionary<string, PosOrderRefundRuntimeLocalPaymentItemProof> paidByItemId = paymentItems
            .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // Each item must agree with its paid state on version, quantity, status and preparation
        // state, with paid quantity between zero and quantity.
        if (byItemId.Any(pair =>
                !CanonicalGuid(pair.Key) ||
                !paidByItemId.TryGetValue(pair.Key, out PosOrderRefundRuntimeLocalPaymentItemProof? paid) ||
                paid.Version != pair.Value.Version ||
                paid.Quantity != pair.Value.Quantity ||
                paid.QuantityPaid < 0m ||
                paid.QuantityPaid > paid.Quantity ||
                paid.Status != pair.Value.Status ||
                paid.PreparationStatus != pair.Value.PreparationStatus))
            return false;

        // Every item starts from zero here. Only returns accumulated from the recorded proofs
        // count toward the reconciliation below.
        Dictionary<string, decimal> returnedByItemId = current.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            _ => 0m,
            StringComparer.Ordinal);
        decimal derivedLedgerReturned = decimal.Zero;
        try
        {
            // Proofs are processed by resulting version. Duplicate operation ids or resulting
            // versions disqualify the whole set.
            PosOrderRefundRuntimeLocalOrderRefundProof[] ordered = orderRefundProofs
                .OrderBy(proof => proof.ResultingOrderVersion)
                .ToArray();
            if (ordered.Select(proof => proof.OperationId).Distinct(StringComparer.Ordinal).Count() !=
                ordered.Length ||
                ordered.Select(proof => proof.ResultingOrderVersion).Distinct().Count() != ordered.Length)
                return false;
            foreach (PosOrderRefundRuntimeLocalOrderRefundProof proof in ordered)
            {
                // Each proof must be an items refund leaving the order PartiallyRefunded with
                // nothing due back, with a positive amount, a non-empty return list and a single
                // version step.
                if (proof.SelectionKind != "items" ||
                    proof.ResultingOrderStatus != "PartiallyRefunded" ||
                    proof.ResultingRefundDueAmount != decimal.Zero ||
                    !IsMoney(proof.RefundAmount, positive: true) ||
                    proof.ItemReturns.IsDefaultOrEmpty ||
                    proof.PreviousOrderVersion <= 0 ||
                    proof.ResultingOrderVersion != checked(proof.PreviousOrderVersion + 1))
                    return false;
                // The running total must equal each proof's recorded ledger result. For example,
                // refunds of 10.00 then 15.00 must record 10.00 and then 25.00.
                derivedLedgerReturned += proof.RefundAmount;
                if (proof.ResultingLedgerReturned != derivedLedgerReturned)
                    return false;
                // Within one proof an item may appear once, at its current snapshot version, with
                // a positive quantity.
                var returnedItemIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (PosOrderRefundOperationalItem requested in proof.ItemReturns)
                {
                    if (!returnedItemIds.Add(requested.OrderItemStableSyncId) ||
                        !byItemId.TryGetValue(requested.OrderItemStableSyncId, out PosOrderRefundOperationalItemEvidence? source) ||
                        requested.ExpectedItemVersion != source.Version ||
                        requested.Quantity <= 0m)
                        return false;
                    returnedByItemId[requested.OrderItemStableSyncId] =
                        returnedByItemId[requested.OrderItemStableSyncId] + requested.Quantity;
                }
            }
        }
        catch (OverflowException)
        {
            return false;
        }
        // The summed refunds must equal the snapshot's current ledger returned total.
        if (derivedLedgerReturned != currentLedgerReturned)
            return false;
        // Accumulated returns must equal each item's returned quantity exactly and stay within its
        // paid quantity.
        return byItemId.All(pair =>
            returnedByItemId[pair.Key] == pair.Value.ReturnedQuantity &&
            pair.Value.ReturnedQuantity >= 0m &&
            pair.Value.ReturnedQuantity <= paidByItemId[pair.Key].QuantityPaid);
    }

    /// <summary>
    /// Checks a local order-refund proof on its own and against the current snapshot's order id and
    /// version. It does not touch ledger or tender state.
    /// </summary>
    private static bool ValidLocalOrderRefundProofShape(
        PosOrderRefundRuntimeLocalOrderRefundProof proof,
        PosOrderRefundOperationalSnapshot current)
    {
        // The reason must be 1 to 500 characters, already trimmed and free of control characters.
        // Currency is fixed to TRY, and the resulting status must be one of the five listed
        // values.
        bool valid = CanonicalGuid(proof.OperationId) &&
            Sha(proof.CommandSha256) && Sha(proof.KernelResultSha256) &&
            CanonicalGuid(proof.OrderStableSyncId) &&
            proof.OrderStableSyncId == current.OrderStableSyncId &&
            proof.PreviousOrderVersion == current.OrderVersion &&
            proof.ResultingOrderVersion == checked(proof.PreviousOrderVersion + 1) &&
            proof.SelectionKind is "full" or "items" or "cancellation-excess" &&
            proof.Reason is { Length: > 0 and <= 500 } &&
            proof.Reason == proof.Reason.Trim() &&
            !proof.Reason.Any(char.IsControl) && proof.CurrencyCode == "TRY" &&
            IsMoney(proof.RefundAmount, positive: true) &&
            IsMoney(proof.ResultingLedgerReturned, positive: true) &&
            IsMoney(proof.ResultingAmountDue) && IsMoney(proof.ResultingChangeAmount) &&
            IsMoney(proof.ResultingRefundDueAmount) &&
            proof.ResultingOrderStatus is "Refunded" or "PartiallyRefunded" or "Cancelled" or
                "Paid" or "Completed";
        // Item returns must be present, possibly empty, and at least one tender allocation is
        // required.
        if (!valid || proof.ItemReturns.IsDefault || proof.TenderAllocations.IsDefaultOrEmpty)
            return false;
        // Allocations must add up exactly to the refund amount. For example, a 30.00 refund split
        // 20.00 and 10.00 passes, while 20.00 and 9.99 fails.
        decimal allocatedTotal = proof.TenderAllocations.Sum(item => item.AllocationAmount);
        return allocatedTotal == proof.RefundAmount;
    }

    /// <summary>
    /// Checks a payment-refund proof's fields, arithmetic and expected statuses against the current
    /// snapshot.
    /// </summary>
    private static bool ValidLocalPaymentRefundProofShape(
        PosOrderRefundRuntimeLocalPaymentRefundProof proof,
        PosOrderRefundOperationalSnapshot current)
    {
        // Without a transition, the order becomes Refunded when the ledger's returned total
        // reaches captured, and PartiallyRefunded otherwise.
        string expectedStatus = proof.OrderLedgerReturnedAfter == proof.OrderLedgerCaptured
            ? "Refunded"
            : "PartiallyRefunded";
        // A transition, when present, must be exactly what
        // PaymentRefundOpenOrderTransitionV1.Create derives from the current order and the proof's
        // ledger totals.
        if (proof.OpenOrderTransition is not null &&
            proof.OpenOrderTransition != PaymentRefundOpenOrderTransitionV1.Create(
                current.OrderStatus,
                current.FinalAmount,
                current.AmountDue,
                proof.OrderLedgerCaptured,
                proof.OrderLedgerReturnedAfter))
            return false;
        // The transition's status replaces the default order status whenever a transition is
        // present.
        expectedStatus = proof.OpenOrderTransition?.Status ?? expectedStatus;
        // The payment becomes Refunded once its whole captured amount has been returned, and stays
        // Completed otherwise.
        string expectedPaymentStatus = proof.ResultingReturnedAmount == proof.CapturedAmount
            ? "Refunded"
            : "Completed";
        // Revisions must step by one from a positive value below long.MaxValue. Amounts must be
        // money in range, returned amounts must add up, and remaining capacity must equal captured
        // minus returned. The ledger must not already be fully returned before the refund.
        return CanonicalGuid(proof.OperationId) &&
            Sha(proof.CommandSha256) && Sha(proof.KernelResultSha256) &&
            CanonicalGuid(proof.OrderStableSyncId) &&
            proof.OrderStableSyncId == current.OrderStableSyncId &&
            proof.PreviousOrderVersion == current.OrderVersion &&
            proof.ResultingOrderVersion == checked(proof.PreviousOrderVersion + 1) &&
            proof.PreviousPaymentRevision is > 0 and < long.MaxValue &&
            proof.ResultingPaymentRevision == checked(proof.PreviousPaymentRevision + 1) &&
            CanonicalGuid(proof.PaymentSourceOperationId) &&
            CanonicalGuid(proof.PaymentTypeStableSyncId) &&
            HybridEdgeOperationalReceiptIdV1.IsSupported(proof.OriginalPaymentReceiptId) &&
            Sha(proof.OriginalPaymentResultSha256) && proof.CurrencyCode == "TRY" &&
            IsMoney(proof.CapturedAmount, positive: true) &&
            IsMoney(proof.PreviousReturnedAmount) && IsMoney(proof.RefundAmount, positive: true) &&
            IsMoney(proof.ResultingReturnedAmount, positive: true) &&
            IsMoney(proof.RemainingReturnCapacity) && IsMoney(proof.ChangeAmount) &&
            IsMoney(proof.OrderLedgerCaptured, positive: true) &&
            IsMoney(proof.OrderLedgerReturnedBefore) &&
            IsMoney(proof.OrderLedgerReturnedAfter, positive: true) &&
            proof.PreviousReturnedAmount < proof.CapturedAmount &&
            proof.ResultingReturnedAmount <= proof.CapturedAmount &&
            proof.RefundAmount <= proof.CapturedAmount &&
            proof.ResultingReturnedAmount ==
                Money(proof.PreviousReturnedAmount + proof.RefundAmount) &&
            proof.RemainingReturnCapacity ==
                Money(proof.CapturedAmount - proof.ResultingReturnedAmount) &&
            proof.OrderLedgerReturnedBefore < proof.OrderLedgerCaptured &&
            proof.OrderLedgerReturnedAfter <= proof.OrderLedgerCaptured &&
            proof.ResultingPaymentStatus == expectedPaymentStatus &&
            proof.ResultingOrderStatus == expectedStatus;
    }

    /// <summary>
    /// Unlike the proof-list normalizers, this one throws on a default array and on duplicate item
    /// ids rather than returning empty.
    /// </summary>
    private static ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> NormalizePaymentItemStates(
        ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> items)
    {
        if (items.IsDefault || items.Select(item => item.OrderItemStableSyncId)
                .Distinct(StringComparer.Ordinal).Count() != items.Length)
            throw Invalid();
        return items;
    }

    /// <summary>
    /// Refund history means a refunded status, a positive refund due, or any tender or ledger
    /// showing a returned amount.
    /// </summary>
    private static bool HasRefundHistory(PosOrderRefundOperationalSnapshot snapshot)
    {
        string status = snapshot.OrderStatus;
        return status is "PartiallyRefunded" or "Refunded" ||
            snapshot.RefundDueAmount > 0m ||
            snapshot.Tenders.Any(tender => tender.AlreadyReturnedAmount > 0m || tender.LedgerTotalReturned > 0m);
    }

    /// <summary>
    /// An order with nothing left due must be Paid or Completed. Any remaining balance requires
    /// PartiallyPaid.
    /// </summary>
    private static bool HasExpectedPaymentStatus(string status, decimal resultingAmountDue) =>
        resultingAmountDue == 0m
            ? status == "Paid" || status == "Completed"
            : status == "PartiallyPaid";

    /// <summary>
    /// Parsing and then comparing the parsed name back to the input rejects numeric strings, other
    /// casing and combined flag strings. Cash is always allowed, and other categories must be
    /// listed by the manual transport profile.
    /// </summary>
    private static bool IsRefundSafeLocalTenderCategory(string category) =>
        Enum.TryParse(category, ignoreCase: false, out PosPaymentTenderCategory parsed) &&
        string.Equals(parsed.ToString(), category, StringComparison.Ordinal) &&
        (parsed == PosPaymentTenderCategory.Cash ||
            PosOrderRefundTransportProfile.Manual.AllowedTenderCategories.Contains(parsed));

    /// <summary>
    /// Requires a positive final amount that is entirely due, with no prepayment, change, refund
    /// due, payments or refunds.
    /// </summary>
    private static bool HasExactUnpaidSignedFloor(PosFloorOpenOrderV2 order) =>
        order.FinalAmount > decimal.Zero &&
        order.AmountPaid == decimal.Zero &&
        order.AmountDue == order.FinalAmount &&
        order.ChangeAmount == decimal.Zero &&
        order.RefundDueAmount == decimal.Zero &&
        !order.IsPrePaid &&
        order.Payments.IsEmpty &&
        order.Refunds.IsEmpty;

    /// <summary>
    /// Lists the order facts that local proofs may never change. Returned amounts on items, tenders
    /// and the ledger may only grow.
    /// </summary>
    private static bool HasExactInvariantOrderState(
        PosOrderRefundOperationalSnapshot current,
        PosOrderRefundOperationalSnapshot signed)
    {
        // These order-level fields, and the number of items and tenders, must match the signed
        // base exactly.
        if (current.OrderType != signed.OrderType ||
            current.CurrencyCode != signed.CurrencyCode ||
            current.TotalAmount != signed.TotalAmount ||
            current.FinalAmount != signed.FinalAmount ||
            current.AmountPaid != signed.AmountPaid ||
            current.ActiveManualDiscountAmount != signed.ActiveManualDiscountAmount ||
            current.ActiveCampaignDiscountAmount != signed.ActiveCampaignDiscountAmount ||
            current.DeliveryStatus != signed.DeliveryStatus ||
            current.IsDeliveryWorkflowBypassed != signed.IsDeliveryWorkflowBypassed ||
            current.IsActuallyDelivered != signed.IsActuallyDelivered ||
            current.Items.Length != signed.Items.Length ||
            current.Tenders.Length != signed.Tenders.Length)
            return false;
        Dictionary<string, PosOrderRefundOperationalItemEvidence> signedItems = signed.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // Each item must exist in the base with the same facts. Only its returned quantity may be
        // larger.
        if (current.Items.Any(item =>
                !signedItems.TryGetValue(item.OrderItemStableSyncId, out PosOrderRefundOperationalItemEvidence? signedItem) ||
                item.Version != signedItem.Version ||
                item.Quantity != signedItem.Quantity ||
                item.ReturnedQuantity < signedItem.ReturnedQuantity ||
                item.TotalPrice != signedItem.TotalPrice ||
                item.Status != signedItem.Status ||
                item.PreparationStatus != signedItem.PreparationStatus ||
                item.IsStockEvidenceVerified != signedItem.IsStockEvidenceVerified))
            return false;
        Dictionary<string, PosOrderRefundOperationalTenderEvidence> signedTenders = signed.Tenders.ToDictionary(
            item => item.PaymentSourceOperationId,
            StringComparer.Ordinal);
        // Each tender must match its base counterpart field for field. Its returned amounts may
        // grow, and its remaining capacity must stay captured minus returned.
        return current.Tenders.All(item =>
            signedTenders.TryGetValue(item.PaymentSourceOperationId, out PosOrderRefundOperationalTenderEvidence? signedTender) &&
            item.PaymentRevision == signedTender.PaymentRevision &&
            item.PaymentTypeStableSyncId == signedTender.PaymentTypeStableSyncId &&
            item.PaymentAmount == signedTender.PaymentAmount &&
            item.CurrencyCode == signedTender.CurrencyCode &&
            item.CollectionMode == signedTender.CollectionMode &&
            item.AffectsCashDrawer == signedTender.AffectsCashDrawer &&
            item.Status == signedTender.Status &&
            item.IsCollectingTender == signedTender.IsCollectingTender &&
            item.IsReversed == signedTender.IsReversed &&
            item.IsLedgerTruthVerified == signedTender.IsLedgerTruthVerified &&
            item.HasProviderLedger == signedTender.HasProviderLedger &&
            item.RequiresGiftCardLedger == signedTender.RequiresGiftCardLedger &&
            item.CapturedAmount == signedTender.CapturedAmount &&
            item.AlreadyReturnedAmount >= signedTender.AlreadyReturnedAmount &&
            item.RemainingReturnCapacity == Money(item.CapturedAmount - item.AlreadyReturnedAmount) &&
            item.LedgerTotalCaptured == signedTender.LedgerTotalCaptured &&
            item.LedgerTotalReturned >= signedTender.LedgerTotalReturned);
    }

    /// <summary>
    /// Defaults to the current hash. MapSnapshot passes false for the LegacyV1 calculation used
    /// when existing evidence is replayed.
    /// </summary>
    private static PosOrderRefundOperationalSnapshot WithSnapshotSha(
        PosOrderRefundOperationalSnapshot snapshot,
        bool includeQuantityPaidInSnapshotHash = true) =>
        snapshot with
        {
            SnapshotSha256 = includeQuantityPaidInSnapshotHash
                ? PosOrderRefundKernel.ComputeOperationalSnapshotSha256(snapshot)
                : PosOrderRefundKernel.ComputeOperationalSnapshotSha256LegacyV1(snapshot)
        };

    /// <summary>
    /// Accepts only a kernel result that was Accepted and reproduces both the recorded canonical
    /// input hash and the deterministic result hash, compared ordinally.
    /// </summary>
    public static bool MatchesExistingEvidence(
        PosOrderRefundRuntimeEvaluation evaluation,
        HybridEdgeCommandKernelEvidenceV2 expectedEvidence)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        ArgumentNullException.ThrowIfNull(expectedEvidence);
        return evaluation.KernelResult.Disposition == PosOrderRefundOperationalDisposition.Accepted &&
            string.Equals(
                evaluation.KernelResult.PreStateSha256,
                expectedEvidence.KernelCanonicalInputHash,
                StringComparison.Ordinal) &&
            string.Equals(
                evaluation.KernelResult.ResultSha256,
                expectedEvidence.DeterministicResultHash,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Copies the payload field for field into the kernel command. Item and tender lists keep the
    /// payload's order.
    /// </summary>
    private static PosOrderRefundOperationalCommand MapCommand(
        HybridEdgePosOrderRefundPayloadV1 payload) =>
        new(
            AuthorizationProofSha256: payload.AuthorizationProofSha256,
            ChangeAmount: payload.ChangeAmount,
            CurrencyCode: payload.CurrencyCode,
            ExpectedOrderVersion: payload.ExpectedOrderVersion,
            Items: [.. payload.Items.Select(item => new PosOrderRefundOperationalItem(
                item.ExpectedItemVersion, item.OrderItemStableSyncId, item.Quantity))],
            LedgerTotalCaptured: payload.LedgerTotalCaptured,
            LedgerTotalReturned: payload.LedgerTotalReturned,
            OrderStableSyncId: payload.OrderStableSyncId,
            Reason: payload.Reason,
            RequestedAmount: payload.RequestedAmount,
            SelectionKind: payload.SelectionKind,
            Tenders: [.. payload.Tenders.Select(tender => new PosOrderRefundOperationalTender(
                tender.AffectsCashDrawer, tender.AllocationAmount, tender.AlreadyReturnedAmount,
                tender.CapturedAmount, tender.CollectionMode, tender.CurrencyCode,
                tender.ExpectedPaymentRevision, tender.OriginalPaymentReceiptId,
                tender.OriginalPaymentResultSha256, tender.PaymentAmount,
                tender.PaymentSourceOperationId, tender.PaymentTypeStableSyncId,
                tender.RemainingReturnCapacity))]);

    /// <summary>
    /// The descriptor comes from the registry by command type, version and kernel name. The command
    /// must hold that exact descriptor instance.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(HybridEdgeTypedPosCommandV2 command)
    {
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.refunded",
            1,
            "pos-order-refund-kernel-v1");
        // The command must be an order-level refund with no branch id. The descriptor must allow
        // offline admission and require exactly the five bundle types in this class's order.
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            command.CommandType != "order.refunded" ||
            command.AggregateType != "order" ||
            command.BranchId is not null || !descriptor.OfflineAdmissionEnabled ||
            !descriptor.RequiredBundleTypes.SequenceEqual(RequiredBundleTypes, StringComparer.Ordinal))
            throw Invalid();
        return descriptor;
    }

    /// <summary>
    /// Returns the artifacts in RequiredBundleTypes order, once each is confirmed to be the one the
    /// command pins.
    /// </summary>
    private static ExactArtifacts RequireArtifacts(
        HybridEdgeTypedPosCommandV2 command,
        ImmutableArray<PosOrderRefundRuntimeArtifact> artifacts,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // The artifact count and the command's pin count must both equal the number of required
        // bundle types.
        if (artifacts.IsDefault || artifacts.Length != RequiredBundleTypes.Length ||
            command.BundlePins.Length != RequiredBundleTypes.Length) throw Invalid();
        var ordered = new PosOrderRefundRuntimeArtifact[artifacts.Length];
        for (int index = 0; index < RequiredBundleTypes.Length; index++)
        {
            string type = RequiredBundleTypes[index];
            // Null artifacts and artifacts without pins are skipped. The required type must then
            // match exactly one artifact.
            PosOrderRefundRuntimeArtifact[] matching = artifacts
                .Where(artifact => artifact is not null && artifact.Pin is not null &&
                    artifact.Pin.BundleType == type)
                .Take(2)
                .ToArray();
            // The matched artifact's pin must equal the command's pin at the same position, and
            // its bytes must hash to that pin.
            if (matching.Length != 1 ||
                !Equals(command.BundlePins[index], matching[0].Pin) ||
                !Equals(descriptor.RequiredBundleTypes[index], type) ||
                !ContentMatchesPin(matching[0])) throw Invalid();
            ordered[index] = matching[0];
        }
        return new(ordered[0], ordered[1], ordered[2], ordered[3]);
    }

    private static void RequirePayloadBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosOrderRefundPayloadV1 payload)
    {
        // The command's aggregate id and expected version must be the payload's order id and
        // expected order version.
        if (command.AggregateId != payload.OrderStableSyncId ||
            command.ExpectedAggregateVersion != payload.ExpectedOrderVersion) throw Invalid();
    }

    private static bool ContentMatchesPin(PosOrderRefundRuntimeArtifact artifact)
    {
        // Empty payloads and capture times that are default or not UTC fail without hashing.
        if (artifact.CanonicalPayloadUtf8.IsDefaultOrEmpty ||
            artifact.CapturedAtUtc == default || artifact.CapturedAtUtc.Offset != TimeSpan.Zero)
            return false;
        byte[]? actual = null;
        byte[] expected = [];
        try
        {
            // The SHA-256 of the exact bytes is compared in fixed time with the pinned hex digest.
            // A different length also compares false.
            actual = SHA256.HashData(artifact.CanonicalPayloadUtf8.AsSpan());
            expected = Convert.FromHexString(artifact.Pin.PayloadSha256);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException) { return false; }
        finally
        {
            // Both digest buffers are wiped once the comparison is done.
            if (actual is not null) CryptographicOperations.ZeroMemory(actual);
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// Maps the three known collection-mode strings to the integers the kernel uses. Any other
    /// value rejects the evidence.
    /// </summary>
    private static int CollectionMode(string value) => value switch
    {
        "online-only" => 1,
        "manual-external-record" => 2,
        "provider-integrated" => 3,
        _ => throw Invalid()
    };

    /// <summary>
    /// Rounds to cents with midpoint values away from zero, so 2.345 becomes 2.35 and -2.345
    /// becomes -2.35.
    /// </summary>
    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Money must already be exact to two decimals and lie between zero (or 0.01 when positive is
    /// required) and 999,999,999.99. For example, 10.005 fails.
    /// </summary>
    private static bool IsMoney(decimal value, bool positive = false) =>
        value >= (positive ? 0.01m : 0m) && value <= 999_999_999.99m && Money(value) == value;
    /// <summary>
    /// Rejects the default value and any non-zero offset, so every timestamp compared uses the same
    /// form.
    /// </summary>
    private static bool IsCanonicalUtc(DateTimeOffset value) =>
        value != default && value.Offset == TimeSpan.Zero;

    /// <summary>
    /// Accepts only a non-empty GUID written in lowercase hyphenated D form. Uppercase or braced
    /// text fails the round-trip comparison.
    /// </summary>
    private static bool CanonicalGuid(string value) =>
        Guid.TryParseExact(value, "D", out Guid parsed) &&
        parsed != Guid.Empty && value == parsed.ToString("D");

    /// <summary>
    /// A SHA value must be exactly 64 lowercase hex characters. Null or uppercase input fails.
    /// </summary>
    private static bool Sha(string? value) => value is { Length: 64 } && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Exposes the immutable array's underlying buffer without copying. A default array maps to
    /// empty memory.
    /// </summary>
    private static ReadOnlyMemory<byte> AsMemory(PosOrderRefundRuntimeArtifact artifact) =>
        ImmutableCollectionsMarshal.AsArray<byte>(artifact.CanonicalPayloadUtf8)?.AsMemory() ??
        ReadOnlyMemory<byte>.Empty;

    /// <summary>
    /// Every rejection uses one generic message. The cause, when there is one, is kept as the inner
    /// exception.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The exact order-refund runtime evidence is unavailable.", inner);

    /// <summary>Creates tamper-evident local current truth from exact immutable floor targets and committed tender authority.</summary>
    public static PosOrderRefundRuntimeCurrentState CreateLocalCurrentState(
        PosOrderItemCancelSnapshot orderState,
        ImmutableArray<PosOrderRefundOperationalTenderEvidence> tenders,
        ImmutableArray<PosOrderRefundRuntimeTenderAuthority> authorities,
        string floorPayloadSha256,
        string targetsPayloadSha256,
        PosOrderRefundRuntimeLocalCurrentReturns? returns = null)
    {
        // Normalization happens first, and its exceptions propagate without being translated here.
        PosOrderItemCancelSnapshot state = PosOrderItemNoteRuntimeAdapter.NormalizeCurrentState(orderState);
        PosOpenOrderSnapshot order = state.Order;
        // A local current state needs at least one tender and at least one order item.
        if (tenders.IsDefaultOrEmpty || order.Items.IsDefaultOrEmpty) throw Invalid();
        // Recorded tender and item returns are checked against the tenders and order items before
        // they are used.
        Dictionary<string, (decimal Amount, bool Reversed)> tenderReturns = ReadTenderReturns(returns, tenders);
        Dictionary<string, decimal> itemReturns = ReadItemReturns(returns, order);
        // The ledger's captured total is the sum of every tender's captured amount. Its returned
        // total is the sum of the recorded per-payment returns.
        decimal ledgerCaptured = tenders.Sum(value => value.CapturedAmount);
        decimal ledgerReturned = tenderReturns.Values.Sum(value => value.Amount);
        // Payments with no recorded return count as zero returned and not reversed.
        decimal ReturnedFor(PosOrderRefundOperationalTenderEvidence value) =>
            tenderReturns.TryGetValue(value.PaymentSourceOperationId, out var recorded) ? recorded.Amount : 0m;
        bool ReversedFor(PosOrderRefundOperationalTenderEvidence value) =>
            tenderReturns.TryGetValue(value.PaymentSourceOperationId, out var recorded) && recorded.Reversed;
        // For example, tenders capturing 60.00 and 40.00, neither reversed, require AmountPaid
        // 100.00 and a ledger captured total of 100.00 on both. Each tender's returned amount,
        // reversed flag and remaining capacity must match the recorded returns. Authorities must
        // pair one to one with tenders, with ordinals 1..n. Tenders must use the order's currency
        // and verified ledger truth with no provider ledger. Refund history needs recorded
        // returns.
        if (!Sha(floorPayloadSha256) || !Sha(targetsPayloadSha256) || order.Version <= 0 ||
            state.StockReversalProofs.IsDefault ||
            (returns is null && order.HasRefundHistory) ||
            !HasOrderLevelDiscountTotal(order) ||
            state.HasCommissionHistory || authorities.IsDefaultOrEmpty ||
            authorities.Length != tenders.Length ||
            !HasContiguousAllocationOrdinals(authorities.Select(value => value.RefundAllocationOrdinal)) ||
            authorities.Select(value => value.PaymentSourceOperationId).Distinct(StringComparer.Ordinal)
                .Count() != authorities.Length ||
            tenders.Select(value => value.PaymentSourceOperationId).Distinct(StringComparer.Ordinal).Count() != tenders.Length ||
            authorities.Any(value => !CanonicalGuid(value.PaymentSourceOperationId) ||
                !HybridEdgeOperationalReceiptIdV1.IsSupported(value.OriginalPaymentReceiptId) ||
                !Sha(value.OriginalPaymentResultSha256) ||
                !tenders.Any(tender => tender.PaymentSourceOperationId == value.PaymentSourceOperationId)) ||
            tenders.Any(value => value.CapturedAmount <= 0m || value.AlreadyReturnedAmount != ReturnedFor(value) ||
                value.IsReversed != ReversedFor(value) || !value.IsLedgerTruthVerified ||
                value.HasProviderLedger || value.LedgerTotalReturned != ledgerReturned ||
                value.CurrencyCode != order.CurrencyCode || value.LedgerTotalCaptured != ledgerCaptured ||
                value.RemainingReturnCapacity != value.CapturedAmount - ReturnedFor(value)) || tenders.Where(value => !value.IsReversed).Sum(value => value.CapturedAmount) != order.AmountPaid || order.FinalAmount != order.AmountPaid + order.AmountDue) throw Invalid();
        // Each order item must have exactly one stock-reversal proof.
        Dictionary<string, PosStockReversalProofSnapshot> stock = state.StockReversalProofs.ToDictionary(
            value => value.OrderItemStableSyncId, StringComparer.Ordinal);
        if (stock.Count != order.Items.Length ||
            order.Items.Any(item => !stock.ContainsKey(item.OrderItemStableSyncId))) throw Invalid();
        // Returned quantities come from the recorded item returns, and zero where none is
        // recorded. Stock evidence counts as verified unless the proof kind is "unsupported".
        ImmutableArray<PosOrderRefundOperationalItemEvidence> items = [.. order.Items.Select(item =>
            new PosOrderRefundOperationalItemEvidence(
                item.OrderItemStableSyncId, item.Version, item.Quantity,
                itemReturns.TryGetValue(item.OrderItemStableSyncId, out decimal itemReturned) ? itemReturned : 0m,
                item.TotalPrice, item.Status,
                item.PreparationStatus, stock[item.OrderItemStableSyncId].Kind != "unsupported",
                item.QuantityPaid))
            .OrderBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal)];
        // Refund due and campaign discount are written as zero, and the order discount goes into
        // the manual-discount field. Tenders are sorted by id before hashing.
        PosOrderRefundOperationalSnapshot signedSnapshot = WithSnapshotSha(new(
            string.Empty, order.OrderStableSyncId, order.Version, order.Status, order.OrderType,
            order.CurrencyCode, order.TotalAmount, order.FinalAmount, order.AmountPaid,
            order.AmountDue, order.ChangeAmount, 0m, order.DiscountAmount == 0m ? 0m : order.DiscountAmount, 0m,
            order.DeliveryStatus, order.IsDeliveryWorkflowBypassed, order.IsActuallyDelivered,
            items, [.. tenders.OrderBy(value => value.PaymentSourceOperationId, StringComparer.Ordinal)]));
        // The proof stores the normalized order state, the resulting snapshot hash, no version
        // steps yet and the recorded returns. RequireCurrentStateBinding later rebuilds from these
        // and compares against that hash.
        var localProof = new PosOrderRefundRuntimeLocalCurrentProof(state, signedSnapshot.SnapshotSha256, [], returns);
        // Authorities and per-item paid states are sorted by id. All local proof lists start
        // empty.
        return new(
            floorPayloadSha256,
            targetsPayloadSha256,
            signedSnapshot,
            [.. authorities.OrderBy(value => value.PaymentSourceOperationId, StringComparer.Ordinal)],
            [],
            [.. order.Items.Select(item => new PosOrderRefundRuntimeLocalPaymentItemProof(
                item.OrderItemStableSyncId,
                item.Version,
                item.Quantity,
                item.QuantityPaid,
                item.Status,
                item.PreparationStatus,
                item.IsPreparationWorkflowBypassed))
                .OrderBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal)],
            [],
            [],
            LocalCurrentProof: localProof);
    }

    /// <summary>Requires the target artifacts recorded with a latest-of-slot local current state.</summary>
    public static PosOrderRefundRuntimeCurrentState RequireLocalCurrentArtifactBinding(
        PosOrderRefundRuntimeCurrentState current,
        string floorSha256,
        string targetsSha256)
    {
        // Used on the local-current branch of ExecuteVerified. The state must hold a local current
        // proof, and both base hashes must equal those of the artifacts being evaluated. The same
        // instance is returned.
        if (current.LocalCurrentProof is null ||
            current.BaseFloorPayloadSha256 != floorSha256 ||
            current.BaseReversalTargetsPayloadSha256 != targetsSha256)
            throw Invalid();
        return current;
    }

    /// <summary>
    /// A discount is optional. When present it must be valid money no larger than the total, and
    /// final must equal total minus discount. For example, 120.00 total with 20.00 discount
    /// requires 100.00 final.
    /// </summary>
    private static bool HasOrderLevelDiscountTotal(PosOpenOrderSnapshot order) =>
        order.DiscountAmount == 0m ||
        (order.DiscountAmount > 0m && IsMoney(order.DiscountAmount) &&
            order.DiscountAmount <= order.TotalAmount &&
            order.FinalAmount == order.TotalAmount - order.DiscountAmount);

    /// <summary>
    /// Returns recorded per-payment returns keyed by payment id. With no returns object the map is
    /// empty.
    /// </summary>
    private static Dictionary<string, (decimal Amount, bool Reversed)> ReadTenderReturns(
        PosOrderRefundRuntimeLocalCurrentReturns? returns,
        ImmutableArray<PosOrderRefundOperationalTenderEvidence> tenders)
    {
        var result = new Dictionary<string, (decimal, bool)>(StringComparer.Ordinal);
        if (returns is null) return result;
        // Both lists must be present and not both empty, and tender returns must already be in
        // ordinal order.
        if (returns.Items.IsDefault || returns.Tenders.IsDefault ||
            (returns.Items.IsEmpty && returns.Tenders.IsEmpty) ||
            !returns.Tenders.Select(value => value.PaymentSourceOperationId)
                .SequenceEqual(returns.Tenders.Select(value => value.PaymentSourceOperationId).Order(StringComparer.Ordinal), StringComparer.Ordinal)) throw Invalid();
        Dictionary<string, decimal> captured = tenders.ToDictionary(
            value => value.PaymentSourceOperationId, value => value.CapturedAmount, StringComparer.Ordinal);
        // Each entry must name a known payment with a canonical id and a positive return no larger
        // than its captured amount. A reversed payment must be fully returned, and duplicates fail
        // TryAdd.
        foreach (PosOrderRefundRuntimeLocalCurrentTenderReturn value in returns.Tenders)
            if (!CanonicalGuid(value.PaymentSourceOperationId) || !IsMoney(value.ReturnedAmount, true) ||
                !captured.TryGetValue(value.PaymentSourceOperationId, out decimal capturedAmount) ||
                value.ReturnedAmount > capturedAmount ||
                (value.IsReversed && value.ReturnedAmount != capturedAmount) ||
                !result.TryAdd(value.PaymentSourceOperationId, (value.ReturnedAmount, value.IsReversed)))
                throw Invalid();
        return result;
    }

    /// <summary>
    /// Returns recorded per-item returned quantities keyed by item id. With no returns object the
    /// map is empty.
    /// </summary>
    private static Dictionary<string, decimal> ReadItemReturns(
        PosOrderRefundRuntimeLocalCurrentReturns? returns,
        PosOpenOrderSnapshot order)
    {
        var result = new Dictionary<string, decimal>(StringComparer.Ordinal);
        if (returns is null) return result;
        // Item returns must be present and already in ordinal id order.
        if (returns.Items.IsDefault ||
            !returns.Items.Select(value => value.OrderItemStableSyncId)
                .SequenceEqual(returns.Items.Select(value => value.OrderItemStableSyncId).Order(StringComparer.Ordinal), StringComparer.Ordinal)) throw Invalid();
        // The map named paidByItemId holds each item's Quantity, not its paid quantity.
        Dictionary<string, decimal> paidByItemId = order.Items.ToDictionary(
            item => item.OrderItemStableSyncId, item => item.Quantity, StringComparer.Ordinal);
        foreach (PosOrderRefundRuntimeLocalCurrentItemReturn value in returns.Items)
        {
            // Each return must be positive, have at most three decimal places and be no larger
            // than the item's quantity. Unknown and duplicate ids are rejected.
            if (!CanonicalGuid(value.OrderItemStableSyncId) || value.ReturnedQuantity <= 0m ||
                decimal.Round(value.ReturnedQuantity, 3) != value.ReturnedQuantity ||
                !paidByItemId.TryGetValue(value.OrderItemStableSyncId, out decimal paidQuantity) ||
                value.ReturnedQuantity > paidQuantity || !result.TryAdd(
                    value.OrderItemStableSyncId, value.ReturnedQuantity)) throw Invalid();
        }
        return result;
    }

    /// <summary>
    /// Holds the verified artifacts by role, filled from RequireArtifacts positions 0 to 3.
    /// </summary>
    private sealed record ExactArtifacts(
        PosOrderRefundRuntimeArtifact Bootstrap,
        PosOrderRefundRuntimeArtifact Floor,
        PosOrderRefundRuntimeArtifact Policy,
        PosOrderRefundRuntimeArtifact Targets);

    /// <summary>
    /// One replay step. Kind 0, 1 or 2 says which proof field is set, and also breaks ties between
    /// steps with the same previous order version.
    /// </summary>
    private sealed record ReplayEvent(
        long PreviousOrderVersion,
        int Kind,
        PosOrderRefundRuntimeLocalPaymentTenderProof? LocalPaymentProof,
        PosOrderRefundRuntimeLocalOrderRefundProof? OrderRefundProof,
        PosOrderRefundRuntimeLocalPaymentRefundProof? PaymentRefundProof);
}
