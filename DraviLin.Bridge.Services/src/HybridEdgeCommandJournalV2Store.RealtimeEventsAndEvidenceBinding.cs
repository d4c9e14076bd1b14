/*
 * Turns an admitted POS command into a durable local realtime event and attaches verified evidence
 * to a journal append request before it is written. AppendDomainRealtimeEventAsync maps the
 * command type to a domain and aggregate pair through ResolveDomainRealtimeBinding and writes the
 * event in the caller's SQLite transaction. BindVerifiedLeaseAndKernelEvidenceAsync runs inside
 * that same connection and transaction in a fixed order: resolve the lease binding, read the exact
 * generations, optionally rebind the command to current state, compute or recheck kernel evidence,
 * then derive baseline dependencies. When side effects are requested, it also builds a verified
 * side effect, attaches operation admission and nests both with the caller's effect.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Writes the realtime event inside the caller's transaction, so the event commits or rolls
    /// back with the journal row. localSequence and exactPayloadCanonicalHash come from the caller
    /// unchanged; the hash is stored alongside the event.
    /// </summary>
    private static async Task<LocalNodeDurableEventWriteResult> AppendDomainRealtimeEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        long localSequence,
        string exactPayloadCanonicalHash,
        CancellationToken cancellationToken)
    {
        // The order stock lifecycle command does not append a new event here. It reads the event
        // already recorded under its OperationId in this transaction and fails with
        // InvalidDataException when no such event exists.
        if (string.Equals(
                command.CommandType,
                "inventory.order-stock-lifecycle",
                StringComparison.Ordinal))
        {
            var inventoryLifecycle = await LocalNodeDurableEventStore.ReadLocalOperationAsync(
                connection,
                transaction,
                command.OperationId,
                cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException(
                "The inventory lifecycle realtime event is unavailable.");
            // Wraps the existing row instead of writing a second one for the same OperationId.
            return new LocalNodeDurableEventWriteResult(inventoryLifecycle, true);
        }

        // Every other command type gets its domain and aggregate labels from the mapping below.
        // Unknown types fall back to ("order", "order") rather than failing.
        var (domain, aggregateType) = ResolveDomainRealtimeBinding(command);
        // Invariant culture keeps the version string culture-neutral, for example 12345 becomes
        // "12345" with no group separators. A command without an expected version stores a null
        // version.
        var aggregateVersion = command.ExpectedAggregateVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The checked cast throws OverflowException when BranchId falls outside the int range, so
        // the stored branch is never a wrapped value. CreatedAtUtc is passed for both timestamp
        // arguments.
        var realtimeEvent = new LocalNodeRealtimeEvent(
            domain,
            aggregateType,
            command.AggregateId,
            command.OperationId,
            command.BusinessId,
            command.BranchId is null ? null : checked((int)command.BranchId.Value),
            command.NodeId,
            command.DeviceId,
            command.UserId,
            command.CommandType,
            aggregateVersion,
            localSequence,
            command.CreatedAtUtc,
            command.CreatedAtUtc,
            0);
        // publish: true and the exact payload hash go with the event, so the stored event is tied
        // to the digest of the payload that was admitted.
        return await LocalNodeDurableEventStore.AppendLocalOperationAsync(
            connection,
            transaction,
            realtimeEvent,
            publish: true,
            payloadCanonicalHash: exactPayloadCanonicalHash,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Convenience overload that maps on the command's CommandType only; no other command field
    /// affects the result.
    /// </summary>
    internal static (string Domain, string AggregateType) ResolveDomainRealtimeBinding(
        HybridEdgeTypedPosCommandV2 command) =>
        ResolveDomainRealtimeBinding(command.CommandType);

    /// <summary>
    /// Matching is exact and ordinal, and the first matching arm wins, so listed payment types
    /// resolve before the prefix rule. Any other type starting with "payment." still maps to
    /// ("order", "payment"), for example an unlisted payment.* type. Anything unmatched maps to
    /// ("order", "order").
    /// </summary>
    internal static (string Domain, string AggregateType) ResolveDomainRealtimeBinding(string commandType) => commandType switch
    {
        "kitchen.item-workflow" => ("kitchen", "kitchen-item"),
        "delivery.lifecycle" => ("delivery", "delivery-order"),
        "inventory.stock-mutation" => ("order", "inventory-availability"),
        // Signed order returns are committed by the low-latency Edge lane and
        // later reconciled by the canonical POS kernel. Emit the domain-specific
        // path so the cashier observes one stock transition instead of a generic
        // order refresh followed by a delayed inventory alert.
        "inventory.order-stock-lifecycle" => ("order", "stock-movement"),
        "purchase-order.lifecycle" => ("operation", "purchase-order"),
        "purchase-document.post" => ("order", "inventory-availability"),
        "catalog.product-sold-out-set" => ("order", "inventory-availability"),
        "low-stock.acknowledgement" => ("operation", "low-stock-notification"),
        "cash-shift.lifecycle" => ("operation", "cash-shift"),
        "cash-movement.created" => ("operation", "cash-movement"),
        "customer.balance-transferred" or "customer.balance-adjusted"
            or "customer.created" or "customer.updated" => ("operation", "customer"),
        "order.customer-account-transferred"
            or "order.customer-account-transfer-reversed" => ("order", "customer"),
        "receipt.print-requested" => ("order", "printer-job"),
        // POS currently exposes the canonical local floor/order shape, but not
        // a separate durable table-move aggregate. Selection/table state and
        // seat movement are therefore materialized on the canonical order
        // until POS supplies immutable typed movement objects.
        "table.operational-state-changed" or "order.table-move-requested"
            or "order.table-merge-requested" or "order.items-moved" => ("order", "table"),
        // Guest count is part of the canonical order; attached cart/bill
        // recalculation and waiter attribution are not independent POS rows.
        "order.guest-count-set" => ("order", "order"),
        // A cashier may fire one selected line or the entire cart. POS owns
        // whether an aggregate row is materialized; the bridge never invents
        // per-line order identities.
        "order.items-fired" => ("order", "order"),
        // Payment methods/amounts and exact-key refund targets remain nested in
        // the canonical order detail. Canonical settlement is the authority for
        // minted instruments and CompanyRevision; the low-latency outbox is its
        // immediate notification after the Edge mutation is publication-durable.
        "payment.change-confirmed" or "payment.refunded" or "payment.reversed"
            or "order.refunded"
            => ("order", "payment"),
        _ when commandType.StartsWith("payment.", StringComparison.Ordinal)
            => ("order", "payment"),
        _ => ("order", "order")
    };

    /// <summary>
    /// Returns a new request record and never mutates the input. stored is the binding already in
    /// the journal for a replay, or null for a first admission. When attachTransactionalSideEffects
    /// is false, the result carries evidence and baselines but no side effect at all, including the
    /// caller's.
    /// </summary>
    private async ValueTask<HybridEdgeCommandJournalV2AppendRequest>
        BindVerifiedLeaseAndKernelEvidenceAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2AppendRequest request,
            StoredBinding? stored,
            bool attachTransactionalSideEffects,
            CancellationToken cancellationToken)
    {
        // The three timing marks below are cumulative from this single start. The log later
        // subtracts them to get each phase's own duration.
        var evidenceStarted = HybridEdgeReadDiagnostics.Start();
        var verifiedLeaseBinding = await ResolveVerifiedLeaseBindingAsync(
            request,
            stored,
            cancellationToken).ConfigureAwait(false);
        var leaseMs = HybridEdgeReadDiagnostics.ElapsedMs(evidenceStarted);
        // The generation set is disposed when this method returns. Every consumer below, including
        // the side-effect factory, receives it during the call.
        using var exactGenerations = await _exactGenerationReader.ReadAsync(
            connection,
            transaction,
            request.Command,
            verifiedLeaseBinding,
            cancellationToken).ConfigureAwait(false);
        var generationsMs = HybridEdgeReadDiagnostics.ElapsedMs(evidenceStarted);
        HybridEdgeCurrentCommandEvaluation? currentEvaluation = null;
        // Current-state evaluation only runs on a first admission where the caller supplied no
        // kernel evidence. Replays and caller-evidenced requests skip it.
        if (stored is null && request.KernelEvidence is null)
        {
            // This path needs the concrete transactional evaluator because only it offers
            // EvaluateCurrentAsync. Any other evaluator fails the admission instead of falling
            // back.
            if (_kernelEvidenceEvaluator is not HybridEdgePosCommandKernelEvidenceEvaluatorV2 evaluator)
            {
                throw new InvalidOperationException(
                    "Current-state admission requires the local transactional evaluator.");
            }

            currentEvaluation = await evaluator.EvaluateCurrentAsync(
                connection,
                transaction,
                request.Command,
                exactGenerations,
                verifiedLeaseBinding,
                cancellationToken).ConfigureAwait(false);
            // A different command instance means the evaluator rewrote the command to current
            // state. The same instance means nothing changed, and no extra binding check is
            // needed.
            if (!ReferenceEquals(currentEvaluation.Command, request.Command))
            {
                // Only cash movement, kitchen, delivery and inventory stock commands may be
                // rewritten, and each must prove it still matches the operational envelope. Any
                // other rewritten type yields false and is rejected below.
                var currentStateBinding = request.Command.CommandType switch
                {
                    "cash-movement.created" =>
                        HybridEdgeOperationalCommandPayloadBindingV1.HasExactCashMovementCurrentStateBinding(
                            currentEvaluation.Command,
                            request.OperationalEnvelope),
                    "kitchen.item-workflow" =>
                        HybridEdgeOperationalCommandPayloadBindingV1.HasExactKitchenCurrentStateBinding(
                            currentEvaluation.Command,
                            request.OperationalEnvelope),
                    "delivery.lifecycle" =>
                        HybridEdgeOperationalCommandPayloadBindingV1.HasExactDeliveryCurrentStateBinding(
                            currentEvaluation.Command,
                            request.OperationalEnvelope),
                    "inventory.stock-mutation" =>
                        HybridEdgeOperationalCommandPayloadBindingV1.HasExactInventoryCurrentStateBinding(
                            currentEvaluation.Command,
                            request.OperationalEnvelope),
                    _ => false
                };
                if (!currentStateBinding)
                {
                    throw new InvalidDataException(
                        "Current-state admission changed the original operation intent.");
                }

                // The current state replaces only the optional exact optimistic
                // version. The signed event still contains the operator-entered
                // categorical values and the stored result binds their digest.
                request = request with { Command = currentEvaluation.Command };
                // The substituted command is validated again, so a rewritten command faces the
                // same request rules as the original.
                ValidateRequest(request);
            }
        }
        // Records whether the stock command was rebound. In that case, caller evidence computed
        // against the old revision is not compared further down.
        bool stockRebound = false;
        // Reaches only a first admission with caller-supplied evidence, because without caller
        // evidence currentEvaluation would already be set. The evaluator must also be the concrete
        // transactional type.
        if (currentEvaluation is null && stored is null
            && request.Command.CommandType == "inventory.stock-mutation"
            && _kernelEvidenceEvaluator is HybridEdgePosCommandKernelEvidenceEvaluatorV2 stockEvaluator)
        {
            // Rebind the digest-bound payload to the current authoritative head
            // before evidence is evaluated. Once that payload hash is signed and
            // queued, no later layer may replace the old revision again.
            var currentStockCommand = await stockEvaluator.BindCurrentStockCommandAsync(
                connection,
                transaction,
                request.Command,
                exactGenerations,
                cancellationToken).ConfigureAwait(false);
            // Reference inequality again signals a rewrite to the current stock head. It must
            // still pass the inventory envelope binding, or the operation is rejected.
            stockRebound = !ReferenceEquals(currentStockCommand, request.Command);
            if (stockRebound)
            {
                if (!HybridEdgeOperationalCommandPayloadBindingV1
                    .HasExactInventoryCurrentStateBinding(
                        currentStockCommand,
                        request.OperationalEnvelope))
                {
                    throw new InvalidDataException(
                        "The current stock revision changed the original operation intent.");
                }
                request = request with { Command = currentStockCommand };
                ValidateRequest(request);
            }
        }
        // Both dependency sets come from the possibly rebound command, so they reflect the version
        // the evidence will be computed for.
        var verifiedPaymentBaselineDependency = ResolveVerifiedPaymentBaselineDependency(
            request.Command,
            exactGenerations);
        var verifiedSignedOrderRefundDependencies = ResolveVerifiedSignedOrderRefundDependencies(
            request.Command,
            exactGenerations);
        // Evaluators are tried in order: reuse the current-state result; recheck a stored binding
        // against its recorded hashes; recheck a stored refund; evaluate transactionally;
        // otherwise evaluate without the connection.
        HybridEdgeCommandKernelEvidenceV2? evaluated;
        if (currentEvaluation is not null)
        {
            evaluated = currentEvaluation.Evidence;
        }
        else if (stored is not null
            && _kernelEvidenceEvaluator is HybridEdgePosCommandKernelEvidenceEvaluatorV2 existingEvaluator)
        {
            // On replay, the stored input and result hashes are passed in, so this evaluator
            // recomputes against the same transaction and the previously recorded evidence.
            evaluated = await existingEvaluator.EvaluateExistingAsync(
                connection,
                transaction,
                request.Command,
                exactGenerations,
                verifiedLeaseBinding,
                new HybridEdgeCommandKernelEvidenceV2(
                    stored.KernelCanonicalInputHash,
                    stored.DeterministicResultHash),
                cancellationToken).ConfigureAwait(false);
        }
        else if (stored is not null
            && _kernelEvidenceEvaluator is HybridEdgePosPaymentRefundKernelEvidenceEvaluator refundEvaluator)
        {
            // The refund evaluator's replay call takes no stored hashes; it recomputes from the
            // generations and lease binding alone.
            evaluated = await refundEvaluator.EvaluateExistingAsync(
                connection,
                transaction,
                request.Command,
                exactGenerations,
                verifiedLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        }
        else if (_kernelEvidenceEvaluator is IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator transactionalEvaluator)
        {
            evaluated = await transactionalEvaluator.EvaluateAsync(
                connection,
                transaction,
                request.Command,
                exactGenerations,
                verifiedLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The final fallback gets no connection or transaction, so it cannot see rows written
            // earlier in this transaction.
            evaluated = await _kernelEvidenceEvaluator.EvaluateAsync(
                request.Command,
                exactGenerations,
                verifiedLeaseBinding,
                cancellationToken).ConfigureAwait(false);
        }
        // A null result is treated as corrupt data rather than as "no evidence needed", so every
        // bound request carries evidence.
        if (evaluated is null)
        {
            throw new InvalidDataException("The shared kernel evaluator returned no evidence.");
        }
        // Both hashes are shape-checked before any comparison or use in the baselines below.
        ValidateSha256(
            evaluated.KernelCanonicalInputHash,
            nameof(evaluated.KernelCanonicalInputHash));
        ValidateSha256(
            evaluated.DeterministicResultHash,
            nameof(evaluated.DeterministicResultHash));
        // Caller evidence must match the recomputed evidence on both hashes; either mismatch
        // rejects the request. The check is skipped after a stock rebind, because the caller
        // hashed the pre-rebind command.
        if (!stockRebound
            && request.KernelEvidence is { } callerEvidence
            && (!FixedTimeSha256Equals(
                    callerEvidence.KernelCanonicalInputHash,
                    evaluated.KernelCanonicalInputHash)
                || !FixedTimeSha256Equals(
                    callerEvidence.DeterministicResultHash,
                    evaluated.DeterministicResultHash)))
        {
            throw new InvalidDataException(
                "The caller kernel evidence does not match the recomputed shared-kernel result.");
        }
        // The delivery baseline binds only the input hash. The kitchen, order and customer
        // baselines below bind both hashes.
        var verifiedDeliveryCanonicalBaseline = ResolveVerifiedDeliveryCanonicalBaseline(
            request.Command,
            exactGenerations,
            evaluated.KernelCanonicalInputHash);
        var verifiedKitchenCanonicalBaseline = ResolveVerifiedKitchenCanonicalBaseline(
            request.Command,
            exactGenerations,
            evaluated.KernelCanonicalInputHash,
            evaluated.DeterministicResultHash);
        // Taken before the order and customer baselines, so their cost is reported under
        // FactoryAndAdmissionMs rather than EvaluationMs.
        var evaluationMs = HybridEdgeReadDiagnostics.ElapsedMs(evidenceStarted);
        var verifiedCanonicalPosOrderBaseline = ResolveVerifiedCanonicalPosOrderBaseline(
            request.Command,
            exactGenerations,
            evaluated.KernelCanonicalInputHash,
            evaluated.DeterministicResultHash);
        var verifiedCustomerCanonicalBaseline = ResolveVerifiedCustomerCanonicalBaseline(
            request.Command,
            exactGenerations,
            evaluated.KernelCanonicalInputHash,
            evaluated.DeterministicResultHash);

        // Evidence-only binding: there is no factory call, no admission attachment and no timing
        // log, and any side effect on the incoming request is cleared.
        if (!attachTransactionalSideEffects)
        {
            return request with
            {
                KernelEvidence = evaluated,
                OfflineLeaseBinding = verifiedLeaseBinding,
                TransactionalSideEffect = null,
                VerifiedPaymentBaselineDependency = verifiedPaymentBaselineDependency,
                VerifiedSignedOrderRefundDependencies = verifiedSignedOrderRefundDependencies,
                VerifiedDeliveryCanonicalBaseline = verifiedDeliveryCanonicalBaseline,
                VerifiedKitchenCanonicalBaseline = verifiedKitchenCanonicalBaseline,
                VerifiedCanonicalPosOrderBaseline = verifiedCanonicalPosOrderBaseline,
                VerifiedCustomerCanonicalBaseline = verifiedCustomerCanonicalBaseline
            };
        }

        // The boolean is true for a replay of a stored binding, so the factory can tell replay
        // from first admission.
        var context = new HybridEdgeCommandJournalV2VerifiedSideEffectContext(
            request.Command,
            exactGenerations,
            verifiedLeaseBinding,
            evaluated,
            request.PrintAuthority,
            request.FullOfflineShiftPrintAuthority,
            request.RegisterOpenAuthority,
            stored is not null,
            request.LocalOrderRefundCashShiftId);
        // A factory implementing the transactional interface gets the connection and transaction;
        // otherwise the plain factory is called without them.
        var verifiedSideEffect =
            _verifiedSideEffectFactory is IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
                transactionalSideEffectFactory
                    ? await transactionalSideEffectFactory.CreateAsync(
                        connection,
                        transaction,
                        context,
                        cancellationToken).ConfigureAwait(false)
                    : await _verifiedSideEffectFactory.CreateAsync(
                        context,
                        cancellationToken).ConfigureAwait(false);
        // The caller's side effect is split by type: an admission-binding effect goes in the first
        // slot and anything else in the second. At most one of the two is non-null, and both are
        // null when the caller supplied none.
        var admissionBindingSideEffect = request.TransactionalSideEffect
                is IHybridEdgeCommandJournalV2OperationAdmissionBindingSideEffect
            ? request.TransactionalSideEffect
            : null;
        var postAdmissionSideEffect = admissionBindingSideEffect is null
            ? request.TransactionalSideEffect
            : null;
        // The caller's side effect is cleared before AttachAsync. Any effect on the attached
        // result therefore comes from admission itself, and the caller's effect is reinserted only
        // in the composition.
        var evidenceBound = request with
        {
            KernelEvidence = evaluated,
            OfflineLeaseBinding = verifiedLeaseBinding,
            TransactionalSideEffect = null,
            VerifiedPaymentBaselineDependency = verifiedPaymentBaselineDependency,
            VerifiedSignedOrderRefundDependencies = verifiedSignedOrderRefundDependencies,
            VerifiedDeliveryCanonicalBaseline = verifiedDeliveryCanonicalBaseline,
            VerifiedKitchenCanonicalBaseline = verifiedKitchenCanonicalBaseline,
            VerifiedCanonicalPosOrderBaseline = verifiedCanonicalPosOrderBaseline,
            VerifiedCustomerCanonicalBaseline = verifiedCustomerCanonicalBaseline
        };
        // Admission is attached only after evidence and every baseline are on the request.
        var admissionBound = await _operationAdmissionV3.AttachAsync(
            evidenceBound,
            cancellationToken).ConfigureAwait(false);
        // The next-log mark is passed by reference so ShouldLog can advance it. Whether this call
        // logs depends on that shared field.
        if (HybridEdgeReadDiagnostics.ShouldLog(
                ref _nextEvidenceTimingLogAt,
                evidenceStarted))
        {
            // Cumulative marks are turned into per-phase durations. For example, marks of 3, 10
            // and 25 ms with a 31 ms total log 3 lease, 7 generations, 15 evaluation and 6
            // factory/admission.
            HybridEdgeReadDiagnostics.TryWrite(() => Log.Information(
                "Hybrid Edge evidence timing. CommandType={CommandType}, LeaseMs={LeaseMs}, " +
                "GenerationsMs={GenerationsMs}, EvaluationMs={EvaluationMs}, " +
                "FactoryAndAdmissionMs={FactoryAndAdmissionMs}",
                request.Command.CommandType,
                leaseMs,
                generationsMs - leaseMs,
                evaluationMs - generationsMs,
                HybridEdgeReadDiagnostics.ElapsedMs(evidenceStarted) - evaluationMs));
        }
        // The admission binding is a journal fact and runs first, but the
        // operation remains NEW until this composite inventory/outbox effect has
        // succeeded under the same transaction and lease row guard.
        return admissionBound with
        {
            TransactionalSideEffect = ComposeSideEffects(
                verifiedSideEffect,
                ComposeSideEffects(
                    admissionBindingSideEffect,
                    ComposeSideEffects(
                        admissionBound.TransactionalSideEffect,
                        postAdmissionSideEffect)))
        };
    }

    /// <summary>
    /// Returns only the refund dependencies that exactly one signed reversal target proves.
    /// Unproven or ambiguous dependencies are dropped silently rather than failing the command.
    /// </summary>
    private static ImmutableArray<HybridEdgeOperationalDependencyReceipt>
        ResolveVerifiedSignedOrderRefundDependencies(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations)
    {
        // Non-refund commands, branch-scoped commands, commands without an expected version and
        // commands whose expectations cannot be read all yield an empty set. The signed generation
        // is not read for them.
        if (!IsRefundCommand(command)
            || command.BranchId is not null
            || command.ExpectedAggregateVersion is not { } expectedVersion
            || !TryReadRefundDependencyExpectations(
                command,
                out var dependencies))
        {
            return [];
        }
        // Once dependencies are claimed, the reversal-targets generation must be present and
        // signature-verified, or the request fails.
        var generation = exactGenerations.Require("pos-payment-reversal-targets-v2");
        if (!generation.IsEnvelopeSignatureVerified)
        {
            throw new InvalidDataException(
                "The refund target generation is not signature verified.");
        }
        // The payload is validated against the command's business, user scope and role version,
        // plus the generation's issue time.
        var payload = PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
            generation.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion,
            generation.IssuedAtUtc);
        // Capacity is the claimed count, the most that can be verified.
        var verified = ImmutableArray.CreateBuilder<HybridEdgeOperationalDependencyReceipt>(
            dependencies.Length);
        foreach (var dependency in dependencies)
        {
            var provenMatches = payload.Targets
                .Where(target => string.Equals(
                    target.SourcePaymentOperationId,
                    dependency.OperationId,
                    StringComparison.Ordinal)
                    && string.Equals(
                        target.OrderStableSyncId,
                        command.AggregateId,
                        StringComparison.Ordinal)
                    // The source payment row must have been proven up to the
                    // refund's observed version. A follow-on refund advances the
                    // aggregate even though its dependency is the original
                    // payment receipt, so equality is too strict.
                    && target.OrderVersion <= expectedVersion
                    && string.Equals(
                        target.OriginalPaymentReceiptId,
                        dependency.ReceiptId,
                        StringComparison.Ordinal)
                    && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                        target.OriginalPaymentResultSha256,
                        dependency.ResultSha256))
                .Take(2)
                .ToArray();
            // Take(2) is enough to tell zero, one or several matches apart. For three claimed
            // dependencies where one matches twice and one matches none, only the remaining one is
            // kept.
            if (provenMatches.Length == 1)
            {
                verified.Add(new HybridEdgeOperationalDependencyReceipt(
                    dependency.OperationId,
                    dependency.ReceiptId,
                    dependency.ResultSha256));
            }
        }
        return verified.ToImmutable();
    }

    /// <summary>
    /// Returns the predecessor receipt that a payment-create command depends on. It returns null
    /// for other commands and for orders not yet in the signed open-orders bundle, and throws when
    /// the baseline is ambiguous or stale.
    /// </summary>
    private static HybridEdgeOperationalDependencyReceipt? ResolveVerifiedPaymentBaselineDependency(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations)
    {
        if (!IsPaymentCreateCommand(command))
        {
            return null;
        }
        // Payment-create commands always need this generation, even when the order later proves
        // absent from it.
        var openOrdersGeneration = exactGenerations.Require("pos-payment-open-orders-v1");
        if (!openOrdersGeneration.IsEnvelopeSignatureVerified)
        {
            throw new InvalidDataException(
                "The payment open-orders generation is not signature verified.");
        }
        // Take(2) keeps only enough matches to detect duplicates of the order sync id.
        var orders = PosPaymentOpenOrdersPayloadV1Validator.ParseAndValidate(
                openOrdersGeneration
                    .CanonicalPayloadUtf8,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion)
            .OpenOrders
            .Where(order => string.Equals(order.SyncId, command.AggregateId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (orders.Length == 0)
        {
            // The first money change happens before an order exists. This
            // dependency is only for a change after the available-order bundle
            // has seen the order.
            return null;
        }
        // Two matches, or a version that differs from the command's expected version, reject the
        // command. For example, bundle version 7 with expected 6 throws, and a null expected
        // version compares unequal to any bundle version and also throws.
        if (orders.Length != 1
            || command.ExpectedAggregateVersion != orders[0].Version)
        {
            throw new InvalidDataException(
                "The exact payment-order generation has no unique command baseline.");
        }
        // The dependency is the predecessor receipt the bundle recorded for that order version,
        // not one supplied by the command.
        var receipt = orders[0].PredecessorReceipt;
        return new HybridEdgeOperationalDependencyReceipt(
            receipt.OperationId,
            receipt.ReceiptId,
            receipt.ResultSha256);
    }

    /// <summary>
    /// Unlike the payment baseline, every mismatch here returns null instead of throwing, so a
    /// delivery command proceeds without a baseline when it cannot be proven.
    /// </summary>
    private static HybridEdgeVerifiedDeliveryCanonicalBaselineV1? ResolveVerifiedDeliveryCanonicalBaseline(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        string kernelCanonicalInputHash)
    {
        // Only an order aggregate mutation can prove the delivery custody
        // predecessor. The POS floor v2 order detail is the verified source;
        // created/workflow commands with a non-order aggregate are unrelated.
        if (!string.Equals(command.CommandType, "delivery.lifecycle", StringComparison.Ordinal)
            || !string.Equals(command.AggregateType, "order", StringComparison.Ordinal)
            || command.BranchId is not null
            || command.ExpectedAggregateVersion is not { } expectedVersion)
        {
            return null;
        }

        // Once the command qualifies, the floor generation must be present and signature-verified,
        // or the command fails.
        var generation = exactGenerations.Require("pos-floor-v2");
        if (!generation.IsEnvelopeSignatureVerified)
        {
            throw new InvalidDataException(
                "The delivery canonical baseline generation is not signature-verified.");
        }
        var payload = PosFloorPayloadV2Validator.ParseAndValidate(
            generation.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        // A floor bundle whose order-detail section is unavailable or empty yields no baseline
        // rather than an error.
        if (payload.OrderDetails.State
                != PosBundleSectionStateV1.Available
            || payload.OrderDetails.Data is null)
        {
            return null;
        }
        // Take(2) distinguishes a unique order from duplicates without scanning further.
        var orders = payload.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(
                order.SyncId,
                command.AggregateId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // The baseline requires exactly one matching order at exactly the expected version; a
        // duplicate or a version drift returns null.
        if (orders.Length != 1
            || orders[0].Version != expectedVersion)
        {
            return null;
        }
        // The baseline ties the aggregate and its version to the kernel input hash computed for
        // this command.
        return new HybridEdgeVerifiedDeliveryCanonicalBaselineV1(
            command.AggregateId,
            expectedVersion,
            kernelCanonicalInputHash);
    }
}
