/*
 * Accepts a local payment command for one POS and takes it through a fixed chain of gates before
 * anything is written to the journal. The chain is runtime blocker, input preparation,
 * order-revision reservation, evidence reconnect reservation, executor creation, append-request
 * preparation and operational-evidence attachment. Only when every gate passes is the mutation
 * intent appended and then finalized. Nearly every exit writes a warning diagnostic, which is kept
 * only if its reason code is on an allow-list. The static revision map is read when a revision is
 * reserved and written only when a lease completes as accepted. Any lease taken during reservation
 * is completed in the finally block.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeLocalCurrentPaymentHostServiceV1
{
    /// <summary>
    /// Static, so it is shared by all instances and calls, and keys compare case-insensitively. It
    /// maps an order stable sync id to a revision that is passed to the store as the reference
    /// revision. An id with no entry yields 0.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> ExpectedRevisionByStableSyncId =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The body runs inside HybridEdgeLocalCurrentPaymentProcessExclusionV1.RunAsync keyed by
    /// posId. Every awaited call inside uses the execution_ct token supplied there, not ct.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentHostResult> AcceptPaymentAsync(int posId, string? deviceId, JsonElement payload, CancellationToken ct)
    {
        return await HybridEdgeLocalCurrentPaymentProcessExclusionV1
            .RunAsync(posId, async execution_ct =>
            {
                // The blocker check runs before any parsing, so a blocked runtime rejects without
                // touching the payload. Only the unsafe-side-effect blocker code is logged; any
                // other blocker returns silently.
                var blocker = HybridEdgeLocalCurrentPaymentRuntimeGateV1.GetCurrentPaymentExecutionBlocker();
                if (blocker is not null)
                {
                    if (string.Equals(blocker.Code,
                            HybridEdgeLocalCurrentPaymentRuntimeGateV1
                                .CurrentUnsafeSideEffectPreAppendBlockerCode,
                            StringComparison.Ordinal))
                    {
                        // No intent or device is known yet, so the fallback revision 0 makes the
                        // diagnostic report expected_next_revision 1.
                        LogSafePreAppendDiagnostic(
                            "HYBRID_EDGE_CURRENT_UNSAFE_SIDE_EFFECT_PRE_APPEND_BLOCKED",
                            posId,
                            null,
                            payload,
                            null,
                            0L);
                    }

                    return HybridEdgeLocalCurrentPaymentHostResult.Rejected(blocker);
                }

                // Both variables sit outside the try so that finally can see them. appendRequest
                // is set only after the journal append returns, so every earlier exit completes
                // the lease as not accepted.
                HybridEdgeLocalCurrentPaymentJournalAppendRequestV1? appendRequest = null;
                HybridEdgeLocalCurrentPaymentOrderRevisionLeaseV1? orderRevisionLease = null;
                try
                {
                    // Preparation must report Prepared and yield an envelope. Any other result is
                    // converted straight into the host result without reserving anything.
                    var prepared = HybridEdgeLocalCurrentPaymentApplicationV1.PrepareInputFacts(
                        posId,
                        deviceId,
                        payload);
	                    if (prepared.Outcome != HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1.Prepared ||
	                        prepared.PaymentEnvelope is null)
	                    {
	                        LogSafePreAppendDiagnostic(
	                            prepared.ReasonCode ?? "HYBRID_EDGE_CURRENT_PREPARATION_FAILED",
	                            posId,
	                            deviceId,
	                            payload,
	                            null,
	                            0L);
	                        return prepared.ToHostResult();
	                    }

                    var prepared_intent = prepared.PaymentEnvelope.Payload.Payment;
                    // An explicit command type from preparation wins. Otherwise it is built from
                    // the header, e.g. category "order" and kind "pay" give "order.pay".
                    var command_type = prepared.CommandType ??
                        string.Concat(
                            prepared.PaymentEnvelope.Header.OperationCategory,
                            ".",
                            prepared.PaymentEnvelope.Header.OperationKind);
                    // When the caller gives no device id, the intent's coordination scope id
                    // stands in for it. That value is used for logging and executor creation.
                    var local_device_id = deviceId ?? prepared_intent.OrderCoordinationScopeId;

	                    // The reservation must both return true and report Prepared. A true return
	                    // with DuplicateReplay, Stale or Conflict still takes this path and hands
	                    // the lease's current and reference revisions to the conflict result.
	                    if (!TryReserveOrderRevision(
	                        prepared,
	                        out orderRevisionLease,
	                        out var reservationReasonCode,
	                        out var currentRevision,
	                        out var expectedRevision) ||
	                        !string.Equals(
	                            reservationReasonCode,
	                            HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1.Prepared,
	                            StringComparison.Ordinal))
	                    {
	                        LogSafePreAppendDiagnostic(
	                            reservationReasonCode,
	                            posId,
	                            local_device_id,
	                            payload,
	                            prepared_intent,
	                            prepared_intent.OrderRevision);
	                        return HybridEdgeLocalCurrentPaymentApplicationV1
	                            .PreAppendReservationConflict(
	                                prepared_intent.OrderStableSyncId,
	                                currentRevision,
	                                expectedRevision,
	                                reservationReasonCode);
	                    }

	                    // The evidence reservation targets the same accepted revision as the
	                    // accepted write below, OrderRevision + 1 (e.g. 7 gives 8).
	                    if (!TryReserveCurrentPaymentEvidence(
	                        posId,
	                        prepared_intent.OrderStableSyncId,
	                        prepared_intent.OrderRevision + 1,
	                        out var evidenceReservationReasonCode))
	                    {
	                        LogSafePreAppendDiagnostic(
	                            evidenceReservationReasonCode,
	                            posId,
	                            local_device_id,
	                            payload,
	                            prepared_intent,
	                            prepared_intent.OrderRevision);
	                        return HybridEdgeLocalCurrentPaymentHostResult.Rejected(
	                            HybridEdgeLocalCurrentPaymentAttemptResultV1.Rejected(
	                                HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
	                                    .LocalEvidenceConflictReservation,
	                                evidenceReservationReasonCode));
	                    }

	                    // A null executor means there is no journal to append to, so the attempt
	                    // is rejected with the journal-unavailable code.
	                    var executor = HybridEdgeLocalCurrentPaymentHostV2.CreateCurrentRuntimeExecutor(
	                        posId,
	                        local_device_id);
	                    if (executor is null)
                    {
                        LogSafePreAppendDiagnostic(
                            HybridEdgeLocalCurrentPaymentRuntimeGateV1
                                .CurrentJournalUnavailableBlockerCode,
                            posId,
                            local_device_id,
                            payload,
                            prepared_intent,
                            prepared_intent.OrderRevision);
                        return HybridEdgeLocalCurrentPaymentHostResult.Rejected(
                            HybridEdgeLocalCurrentPaymentRuntimeGateV1
                                .CurrentJournalUnavailableBlockerCode);
                    }

                    // The accepted write also targets OrderRevision + 1. The takeaway-approval
                    // validation adapter is only the initial side effect; a successful evidence
                    // attachment replaces it.
                    var append_request = await HybridEdgeLocalCurrentPaymentApplicationV1
                        .PrepareJournalAppendRequestAsync(
                            execution_ct,
                            prepared,
                            executor.JournalCurrentStateStore,
                            prepared.PaymentEnvelope.Header.CreatedAtUtc,
                            command_type,
                            acceptedWrite: CreateAcceptedOrderWrite(
                                prepared,
                                prepared_intent.OrderRevision + 1),
                            transactionalSideEffect: new HybridEdgeLocalCurrentOrderResultValidationAdapterV1(
                                HybridEdgeLocalCurrentOrderEffectKindV1.TakeawayApproval));
	                    // Evidence is attached only to a non-null request. On failure the request
	                    // is dropped and the attempt is rejected with the reason from the
	                    // attachment step.
	                    if (append_request is not null &&
	                        !TryAttachOrderOperationalEvidence(
	                            execution_ct,
	                            posId,
	                            prepared.PaymentEnvelope,
	                            append_request,
	                            out append_request,
	                            out var operationalProjectionReasonCode))
	                    {
	                        append_request = null;
	                        LogSafePreAppendDiagnostic(
	                            operationalProjectionReasonCode,
	                            posId,
	                            local_device_id,
	                            payload,
	                            prepared_intent,
	                            prepared_intent.OrderRevision);
	                        return HybridEdgeLocalCurrentPaymentApplicationV1.JournalAppendRejected(
	                            operationalProjectionReasonCode);
	                    }

	                    // This single diagnostic covers both outcomes: "PREPARED" for a usable
	                    // request, or the unsafe-side-effect code when preparation produced no
	                    // request.
	                    LogSafePreAppendDiagnostic(
	                        append_request is null
	                            ? HybridEdgeLocalCurrentPaymentRuntimeGateV1
	                                .CurrentUnsafeSideEffectPreAppendBlockerCode
	                            : "PREPARED",
	                        posId,
	                        local_device_id,
	                        payload,
	                        prepared_intent,
	                        prepared_intent.OrderRevision);

	                    if (append_request is null)
	                    {
	                        return HybridEdgeLocalCurrentPaymentApplicationV1
	                            .JournalAppendRejected(
	                                HybridEdgeLocalCurrentPaymentRuntimeGateV1
	                                    .CurrentUnsafeSideEffectPreAppendBlockerCode);
	                    }

                    // Stamping the revision the client sent lets CompleteOrderRevisionLease check
                    // that the lease's requested revision equals it + 1.
                    append_request = append_request with
                    {
                        OriginalOrderRevision = prepared_intent.OrderRevision
                    };

                    var append_result = await HybridEdgeLocalCurrentPaymentApplicationV1
                        .AppendLocalOrderMutationIntentAsync(
                            executor.Journal,
                            append_request,
                            execution_ct);
                    // The request is recorded after the append returns but before finalizing. The
                    // lease is therefore completed against it whatever append_result says, and
                    // even if finalizing throws.
                    appendRequest = append_request;
                    var host_result = await HybridEdgeLocalCurrentPaymentApplicationV1
                        .FinalizeJournalAppendAsync(
                            executor,
                            prepared,
                            append_request,
                            append_result,
                            executor.ArtifactSubmissionService,
                            executor.PendingOperationService,
                            executor.OperationLedger,
                            execution_ct,
                            projectionService: executor.ProjectionService);
	                    // The finalize outcome's enum name is logged as the reason code, so it
	                    // appears only when that name is on the allow-list.
	                    LogSafePreAppendDiagnostic(
	                        host_result.AttemptResult.Outcome.ToString(),
	                        posId,
	                        local_device_id,
	                        payload,
	                        prepared_intent,
	                        prepared_intent.OrderRevision);
	                    return host_result;
                }
	                catch (OperationCanceledException)
	                {
	                    // Cancellation anywhere in the try is reported as outcome unknown. By then
	                    // the journal append may or may not have taken place.
	                    LogSafePreAppendDiagnostic(
	                        "HYBRID_EDGE_CURRENT_APPEND_OUTCOME_UNKNOWN",
	                        posId,
	                        deviceId,
	                        payload,
	                        null,
	                        0L);
	                    return HybridEdgeLocalCurrentPaymentHostResult.Rejected(
	                        HybridEdgeLocalCurrentPaymentAttemptResultV1.OutcomeUnknown(
	                            HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
	                                .AppendOutcomeUnknown,
	                            "HYBRID_EDGE_CURRENT_APPEND_OUTCOME_UNKNOWN"));
	                }
	                catch (HybridEdgeLocalCurrentProjectionStateFailureV1)
	                {
	                    // Logged without intent or device, so the diagnostic falls back to
	                    // revision 0 and a sync id parsed from the payload.
	                    LogSafePreAppendDiagnostic(
	                        "HYBRID_EDGE_CURRENT_PROJECTION_STATE_FAILED",
	                        posId,
	                        deviceId,
	                        payload,
	                        null,
	                        0L);
	                    return HybridEdgeLocalCurrentPaymentHostResult.Rejected(
	                        HybridEdgeLocalCurrentPaymentAttemptResultV1.Rejected(
	                            HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
	                                .ProjectionFailed,
	                            "PROJECTION_STATE_FAILED"));
	                }
	                finally
	                {
	                    // Runs on every exit, including returns and the caught exceptions.
	                    // Whenever a lease was handed out it is completed, and accepted is decided
	                    // from appendRequest.
	                    if (orderRevisionLease is not null)
	                    {
	                        CompleteOrderRevisionLease(
	                            orderRevisionLease,
	                            appendRequest);
	                    }
	                }
            });
    }

    /// <summary>
    /// Drops reason codes that are not allow-listed. Otherwise it fills gaps from fallbacks: the
    /// sync id comes from the intent or is parsed from the payload; the scope is the coordination
    /// scope or else the device. The correlation id is "hybrid:" + scope, or "hybrid:preflight"
    /// when there is no scope.
    /// </summary>
    private static void LogSafePreAppendDiagnostic(
        string reason_code,
        int posId,
        string? device_id,
        JsonElement payload,
        DraviLin.PosKernel.LocalEvents.PaymentChargeIntentV1? intent,
        long fallback_original_revision)
    {
        if (!HybridEdgeLocalPreAppendFailureDiagnosticV1.IsAllowedReasonCode(reason_code))
            return;

        var diagnostic = DraviLinHost.Services.LocalPosKernelManager.Instance.Diagnostic;
        var stable_sync_id = intent?.OrderStableSyncId;
        if (string.IsNullOrWhiteSpace(stable_sync_id))
            HybridEdgeLocalRedactedPaymentFactsV1.TryGetOrderStableSyncId(payload, out stable_sync_id);

        // Without an intent the caller's fallback revision is used. Either way the logged next
        // revision is one higher, e.g. 7 gives 8.
        var original_revision = intent?.OrderRevision ?? fallback_original_revision;
        var expected_next_revision = checked(original_revision + 1L);
        var scope = string.IsNullOrWhiteSpace(intent?.OrderCoordinationScopeId)
            ? device_id
            : intent!.OrderCoordinationScopeId;
        var execution_id = intent?.OperationId ?? "preflight";

        diagnostic.Log(
            LogLevel.Warning,
            "HYBRID",
            "hybrid_current_preflight_diag_v4",
            new
            {
                corr_id = string.IsNullOrWhiteSpace(scope)
                    ? "hybrid:preflight"
                    : "hybrid:" + scope,
                unchanged_foundation_tag = HybridEdgeLocalUnchangedModuleFoundationV1.FoundationTag,
                reason_code,
                slice = HybridEdgeLocalCurrentPaymentRuntimeGateV1.PhysicalExecutionSlice,
                pos_id = posId,
                stable_sync_id,
                execution_id,
                original_revision,
                expected_next_revision,
                outcome = reason_code
            },
            box_id: device_id,
            contract_version: DraviLinVersion.Contracts.ToLabel());
    }

    /// <summary>
    /// Builds the write that the journal append applies to the order: the original revision, the
    /// accepted revision, payment authority, whether closed-table settlement is required, and the
    /// print items.
    /// </summary>
    private static LocalCurrentOrderAcceptedWrite CreateAcceptedOrderWrite(
        HybridEdgeLocalCurrentPaymentApplicationV1.PreparedCurrentPaymentV1 prepared,
        long accepted_revision)
    {
        // The null-forgiving operators depend on the caller, which only reaches here after
        // preparation returned a non-null envelope.
        var payment = prepared.PaymentEnvelope!.Payload.Payment!;
        // Blank print JSON gives an empty item array. Parsed items are sorted with an ordinal
        // comparer, so the stored order does not depend on the input order.
        var print_items = string.IsNullOrWhiteSpace(payment.PrintRequestItemsJson)
            ? Array.Empty<HybridEdgeLocalPrintRequestItemFactV1>()
            : HybridEdgeLocalPrintSnapshotFactsV1.Parse(payment.PrintRequestItemsJson)
                .RequestItems
                .Order(StringComparer.Ordinal)
                .ToArray();
        return new LocalCurrentOrderAcceptedWrite(
            payment.OrderStableSyncId,
            payment.OrderRevision,
            accepted_revision,
            payment.PaymentOutcomeAuthority,
            HybridEdgeLocalOrderPaymentMethodFactV1
                .RequiresClosedTableSettlementSink(payment.PaymentMethodCode),
            print_items);
    }

    /// <summary>
    /// Rebuilds the operational evidence headers for the payment and checks them within a short
    /// time window. On success it returns a copy of the request whose transactional side effect
    /// runs those headers. The default reason code covers the cancellation exit.
    /// </summary>
    private static bool TryAttachOrderOperationalEvidence(
        System.Threading.CancellationToken ct,
        int posId,
        HybridEdgeOperationalCommandEnvelope payment_envelope,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 append_request,
        out HybridEdgeLocalCurrentPaymentJournalAppendRequestV1 updated_request,
        out string reason_code)
    {
        updated_request = null!;
        reason_code = HybridEdgeLocalCurrentPaymentApplicationV1.TransactionalSideEffectFailedCode;
        if (ct.IsCancellationRequested)
            return false;

        // The window starts at the envelope's creation time in ms and lasts its own expiry span
        // clamped to 2–5 s. Creation at 10 000 with expiry at 10 800 gives not_after 12 000;
        // expiry at 20 000 gives 15 000.
        var not_before = payment_envelope.Header.CreatedAtUtc.ToUnixTimeMilliseconds();
        var not_after = not_before + Math.Clamp(
            payment_envelope.Header.LocalExpiresAtUtcMs - not_before,
            2_000L,
            5_000L);
        var evidence_headers = new List<HybridEdgeOperationalCommandEnvelope>();
        // With bindings, each binding must reconstruct a header, and a single failure rejects all
        // of them; an empty binding list leaves no headers. Without bindings, exactly one header
        // is reconstructed from the envelope itself.
        if (payment_envelope.Payload.Payment?.OrderEvidenceBindings is { } payment_bindings)
        {
            foreach (var binding in payment_bindings)
            {
                if (!HybridEdgeLocalOrderOperationalEvidenceFactsV1
                        .TryReconstructHeader(payment_envelope, binding, out var bound_header))
                {
                    reason_code =
                        "HYBRID_EDGE_LOCAL_ORDER_OPERATIONAL_EVIDENCE_BINDING_REJECTED";
                    return false;
                }

                evidence_headers.Add(bound_header);
            }
        }
        else if (!HybridEdgeLocalOrderOperationalEvidenceFactsV1
                .TryReconstructHeader(payment_envelope, out var single_header))
        {
            reason_code = "HYBRID_EDGE_LOCAL_ORDER_OPERATIONAL_EVIDENCE_BINDING_REJECTED";
            return false;
        }
        else
        {
            evidence_headers.Add(single_header);
        }
        var evaluation = HybridEdgeLocalCurrentPaymentApplicationV1.EvaluateLocalEvidence(
            evidence_headers,
            not_before,
            not_after);
        // Missing proof can be recovered once: a generated failed-operation envelope is added and
        // the set is evaluated again. The second evaluation must then report pending evidence.
        if (evaluation.Outcome ==
            HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1.LocalProofMissing)
        {
            if (!TryCreateFailedOrderOperationalEnvelope(
                    evidence_headers,
                    not_before,
                    posId,
                    out var generated_envelope,
                    out reason_code))
            {
                return false;
            }

            evidence_headers.Add(generated_envelope);
            evaluation = HybridEdgeLocalCurrentPaymentApplicationV1.EvaluateLocalEvidence(
                evidence_headers,
                not_before,
                not_after);
            if (evaluation.Outcome !=
                HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1.LocalEvidencePending)
            {
                reason_code = evaluation.ReasonCode ??
                    "HYBRID_EDGE_LOCAL_ORDER_OPERATIONAL_EVIDENCE_REJECTED";
                return false;
            }
        }
        else if (evaluation.Outcome !=
                 HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1.LocalEvidencePending)
        {
            reason_code = evaluation.ReasonCode ??
                "HYBRID_EDGE_LOCAL_ORDER_OPERATIONAL_EVIDENCE_REJECTED";
            return false;
        }

        // One header becomes a single adapter. Several are wrapped in a composite so that they all
        // run as one transactional side effect.
        var side_effect = evidence_headers
            .Select(header => new HybridEdgeLocalCurrentOperationalEvidenceHeaderSideEffectAdapterV1(header))
            .ToArray();
        updated_request = side_effect.Length == 1
            ? append_request with { TransactionalSideEffect = side_effect[0] }
            : append_request with
            {
                TransactionalSideEffect =
                    new HybridEdgeLocalCurrentCompositeTransactionalSideEffectV1(side_effect)
            };
        return true;
    }

    /// <summary>
    /// Asks the current-state store to reserve evidence reconnect for this order at the accepted
    /// revision. It distinguishes "cannot reserve" from "already reserved", and only a fresh
    /// reservation succeeds.
    /// </summary>
    private static bool TryReserveCurrentPaymentEvidence(
        int posId,
        string? order_stable_sync_id,
        long accepted_revision,
        out string reason_code)
    {
        var store = DraviLinHost.Services.LocalPosKernelManager.Instance.CurrentStateStore;
        // A missing store, a blank sync id or a revision ≤ 0 all count as unavailable, the same as
        // a store refusal.
        if (store is null ||
            string.IsNullOrWhiteSpace(order_stable_sync_id) ||
            accepted_revision <= 0)
        {
            reason_code =
                "HYBRID_EDGE_ORDER_LOCAL_EVIDENCE_RECONNECT_RESERVATION_UNAVAILABLE";
            return false;
        }

        if (!store.TryReserveOrderLocalEvidenceReconnectAfterAcceptedApply(
                posId,
                order_stable_sync_id,
                accepted_revision,
                out var outcome))
        {
            reason_code =
                "HYBRID_EDGE_ORDER_LOCAL_EVIDENCE_RECONNECT_RESERVATION_UNAVAILABLE";
            return false;
        }

        if (outcome == LocalOrderEvidenceReconnectReservationOutcomeV1.AlreadyReserved)
        {
            reason_code =
                "HYBRID_EDGE_ORDER_LOCAL_EVIDENCE_RECONNECT_RESERVATION_ALREADY_CONSUMED";
            return false;
        }

        reason_code = "HYBRID_EDGE_ORDER_LOCAL_EVIDENCE_RECONNECT_RESERVED";
        return true;
    }

    /// <summary>
    /// Generates a failed evidence envelope only when the headers contain exactly one residual-debt
    /// header and no customer-identity header, or the reverse. Any other mix, including both,
    /// neither or two of one kind, returns false with the generation-unavailable code.
    /// </summary>
    private static bool TryCreateFailedOrderOperationalEnvelope(
        IReadOnlyList<HybridEdgeOperationalCommandEnvelope> evidence_headers,
        long not_before,
        int pos_id,
        out HybridEdgeOperationalCommandEnvelope envelope,
        out string reason_code)
    {
        envelope = null!;
        reason_code = "HYBRID_EDGE_LOCAL_EVIDENCE_GENERATION_UNAVAILABLE";
        var residual = evidence_headers
            .Where(header => string.Equals(
                header.PayloadSchemaId,
                HybridEdgeLocalOrderOperationalEvidenceFactsV1
                    .ResidualDebtSequenceOperationalPayloadSchemaId,
                StringComparison.Ordinal))
            .ToArray();
        var customer = evidence_headers
            .Where(header => string.Equals(
                header.PayloadSchemaId,
                HybridEdgeLocalOrderOperationalEvidenceFactsV1
                    .CustomerIdentityStatusOperationalPayloadSchemaId,
                StringComparison.Ordinal))
            .ToArray();
        if (residual.Length == 1 && customer.Length == 0)
        {
            if (!HybridEdgeLocalResidualDebtSequenceAuthorityHostServiceV1
                .TryCreateFailedEnvelope(
                    residual[0],
                    not_before,
                    out envelope))
            {
                reason_code =
                    "HYBRID_EDGE_LOCAL_RESIDUAL_DEBT_EVIDENCE_GENERATION_REJECTED";
                return false;
            }
        }
        else if (customer.Length == 1 && residual.Length == 0)
        {
            if (!HybridEdgeLocalCustomerIdentityStatusAuthorityHostServiceV1
                .TryCreateFailedEnvelope(
                    customer[0],
                    not_before,
                    out envelope))
            {
                reason_code =
                    "HYBRID_EDGE_LOCAL_CUSTOMER_IDENTITY_EVIDENCE_GENERATION_REJECTED";
                return false;
            }
        }
        else
            return false;

        return true;
    }

    /// <summary>
    /// The lease counts as accepted only when a request was recorded and the lease's requested
    /// revision equals its OriginalOrderRevision + 1, e.g. 7 and 8.
    /// </summary>
    private static void CompleteOrderRevisionLease(
        HybridEdgeLocalCurrentPaymentOrderRevisionLeaseV1 lease,
        HybridEdgeLocalCurrentPaymentJournalAppendRequestV1? append_request)
    {
        var accepted = append_request is not null &&
            lease.RequestedRevision == append_request.OriginalOrderRevision + 1;
        lease.Complete(accepted);
        if (!accepted)
        {
            return;
        }

        // The update function returns the existing value, so only the first accepted request for a
        // sync id stores ExpectedOrderRevision + 1. Later accepted requests leave that entry
        // unchanged.
        ExpectedRevisionByStableSyncId.AddOrUpdate(
            append_request!.OrderStableSyncId,
            append_request.ExpectedOrderRevision + 1,
            static (_, revision) => revision);
    }

    /// <summary>
    /// Returns false only when no lease could be taken or the lease was already released here. A
    /// true return can still carry a non-Prepared reason code, which the caller must check.
    /// </summary>
    private static bool TryReserveOrderRevision(
        HybridEdgeLocalCurrentPaymentApplicationV1.PreparedCurrentPaymentV1 prepared,
        out HybridEdgeLocalCurrentPaymentOrderRevisionLeaseV1 lease,
        out string reason_code,
        out long current_revision,
        out long expected_revision)
    {
        lease = null!;
        reason_code =
            HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
                .OrderRevisionClockUnavailableReservation;
        current_revision = 0;
        expected_revision = 0;

        var payment = prepared.PaymentIntent;
        // Rejecting long.MaxValue keeps the OrderRevision + 1 passed to the store from
        // overflowing.
        if (payment is null || payment.OrderRevision == long.MaxValue)
            return false;

        var store = DraviLinHost.Services.LocalPosKernelManager.Instance.CurrentStateStore;
        if (store is null)
            return false;

        // Unknown sync ids give 0 here, and the store receives that as the reference revision.
        var dictionaryReferenceRevision =
            ExpectedRevisionByStableSyncId.GetValueOrDefault(
                payment.OrderStableSyncId);
        if (!store.TryReserveOrderAdvance(
                prepared.PosId,
                payment.OrderStableSyncId,
                payment.OrderRevision,
                payment.OrderRevision + 1,
                dictionaryReferenceRevision,
                out var reserved))
        {
            reason_code =
                HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
                    .OrderRevisionClockUnavailableReservation;
            return false;
        }

        lease = reserved.Lease;
        current_revision = reserved.Lease.CurrentRevision;
        expected_revision = reserved.Lease.ReferenceRevision;
        // When the store asks for corroboration, the corroborated revision replaces
        // current_revision. If corroboration fails, the lease is released and the attempt reports
        // current state unavailable.
        if (reserved.Result ==
            LocalOrderRevisionReservationResultV1.NeedsPayloadCorroboration &&
            !HybridEdgeLocalCurrentPaymentRuntimeGateV1
                .TryCorroborateOrderRevision(
                    prepared.PosId,
                    payment.OrderStableSyncId,
                    out current_revision))
        {
            reason_code =
                HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
                    .CurrentStateUnavailable;
            lease.Complete(false);
            return false;
        }

        // A durable advance skips the range check below and is always classified as a conflict.
        var durable_advance = reserved.Result ==
            LocalOrderRevisionReservationResultV1.AdvanceReserved;
        if (!durable_advance &&
            (current_revision < 0 || current_revision == long.MaxValue))
        {
            reason_code =
                HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
                    .OrderRevisionClockUnavailableReservation;
            lease.Complete(false);
            return false;
        }

        // current_revision is below long.MaxValue here unless a durable advance was reserved, and
        // then the sum is not used. With current 7: requested 8 gives Prepared, 7 gives Stale, 10
        // gives Conflict.
        var revision = lease.RequestedRevision;
        var expected_next_revision = unchecked(current_revision + 1);
        // The checks run in order: duplicate, then durable advance as a conflict, then stale when
        // the requested revision is at or below the current one, then conflict when it differs
        // from the current one + 1, then prepared.
        reason_code =
            reserved.Result == LocalOrderRevisionReservationResultV1.Duplicate
                ? HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1.DuplicateReplay
                : durable_advance
                    ? HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
                        .OrderRevisionReservationConflict
                    : revision <= current_revision
                        ? HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
                            .StaleOrderRevisionReservation
                    : revision != expected_next_revision
                        ? HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1
                            .OrderRevisionReservationConflict
                        : HybridEdgeLocalCurrentPaymentAttemptOutcomeCodeV1.Prepared;
        return true;
    }
}
