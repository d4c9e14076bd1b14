/*
 * Runs one Edge command dispatch cycle per call: the authority resolver picks the next operation,
 * its lease evidence is checked, and the cycle then either asks Cloud about an ack-uncertain
 * operation or claims a batch from the store and sends it. Each claimed row is marked send-started
 * before the batch leaves. Each verified result is persisted by its response class, and any claim
 * left without one is marked ack-uncertain. A Cloud that does not support batches gets the claims
 * one at a time. If anything throws after claiming, every claimed row gets one coded ack-uncertain
 * update before the exception is rethrown. Applied or replayed outcomes fire the optional wake
 * signals, the gift-card refresh queue and callbacks, and callback failures never break the cycle.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Edge/Bridge V2 authority decides exactly which command may leave. Cloud receives only
/// pure transport; transport failure or malformed success evidence becomes ack_uncertain.
/// </summary>
internal sealed class HybridEdgeCommandDispatcherV2
{
    /// <summary>
    /// Fresh for each dispatcher instance and passed to ClaimBatchAsync, so two dispatchers never
    /// claim under the same identity.
    /// </summary>
    private readonly string _dispatcherId = $"hybrid-edge-command-v2-{Guid.NewGuid():D}";
    private readonly IHybridEdgeCommandDispatchStoreV2 _store;
    private readonly IHybridEdgeCommandDispatchAuthorityResolverV2 _authorityResolver;
    private readonly IHybridEdgeCommandCloudSenderV2 _cloudSender;
    private readonly IHybridEdgeCommandStatusInquiryCloudClientV2 _statusInquiryCloudClient;
    /// <summary>
    /// The optional collaborators below are reached only through null-conditional calls, so a null
    /// one just skips its step.
    /// </summary>
    private readonly IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1? _overlayInclusionWakeSignal;
    private readonly IHybridEdgePosOrderDiscountCanonicalizationWakeSignalV2?
        _discountCanonicalizationWakeSignal;
    private readonly HybridEdgePosPaymentValueLedgerStoreV1? _paymentValueLedgerStore;
    private readonly HybridEdgeCommandDispatchWorkerOptions _dispatchWorkerOptions;
    private readonly ILogger<HybridEdgeCommandDispatcherV2>? _logger;
    /// <summary>
    /// These three callbacks are only invoked through Acknowledged, WantsAcknowledgedOrder and
    /// AcknowledgedOrder, which swallow non-fatal exceptions.
    /// </summary>
    private readonly Action? _acknowledged;
    private readonly Action<string>? _acknowledgedOrder;
    private readonly Func<bool>? _wantsAcknowledgedOrders;

    internal const string StepRefusedMessage =
        "Cloud refused a Bridge step for good; the Bridge undid it.";

    /// <summary>
    /// The four required dependencies throw ArgumentNullException when null. Missing options fall
    /// back to Default.
    /// </summary>
    internal HybridEdgeCommandDispatcherV2(
        IHybridEdgeCommandDispatchStoreV2 store,
        IHybridEdgeCommandDispatchAuthorityResolverV2 authorityResolver,
        IHybridEdgeCommandCloudSenderV2 cloudSender,
        IHybridEdgeCommandStatusInquiryCloudClientV2 statusInquiryCloudClient,
        IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1? overlayInclusionWakeSignal = null,
        IHybridEdgePosOrderDiscountCanonicalizationWakeSignalV2?
            discountCanonicalizationWakeSignal = null,
        HybridEdgePosPaymentValueLedgerStoreV1? paymentValueLedgerStore = null,
        HybridEdgeCommandDispatchWorkerOptions? dispatchWorkerOptions = null,
        ILogger<HybridEdgeCommandDispatcherV2>? logger = null,
        Action? acknowledged = null,
        Action<string>? acknowledgedOrder = null,
        Func<bool>? wantsAcknowledgedOrders = null)
    {
        _acknowledged = acknowledged;
        _acknowledgedOrder = acknowledgedOrder;
        _wantsAcknowledgedOrders = wantsAcknowledgedOrders;
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _authorityResolver = authorityResolver
            ?? throw new ArgumentNullException(nameof(authorityResolver));
        _cloudSender = cloudSender ?? throw new ArgumentNullException(nameof(cloudSender));
        _statusInquiryCloudClient = statusInquiryCloudClient
            ?? throw new ArgumentNullException(nameof(statusInquiryCloudClient));
        _overlayInclusionWakeSignal = overlayInclusionWakeSignal;
        _discountCanonicalizationWakeSignal = discountCanonicalizationWakeSignal;
        _paymentValueLedgerStore = paymentValueLedgerStore;
        _dispatchWorkerOptions = dispatchWorkerOptions
            ?? HybridEdgeCommandDispatchWorkerOptions.Default;
        // Options are validated here, so a bad batch size throws at construction rather than in a
        // later cycle.
        _dispatchWorkerOptions.Validate();
        _logger = logger;
    }

    internal async Task<HybridEdgeCommandDispatchCycleResult> DispatchOnceAsync(
        CancellationToken cancellationToken)
    {
        // Checked before the resolver runs, so an already-cancelled token throws without touching
        // the store or Cloud.
        cancellationToken.ThrowIfCancellationRequested();
        HybridEdgeResolvedCommandDispatchAuthorityV2? resolved =
            await _authorityResolver.ResolveNextAsync(cancellationToken).ConfigureAwait(false);
        if (resolved is null)
        {
            return await IdleAsync("edge_v2_command_dispatch_idle", cancellationToken)
                .ConfigureAwait(false);
        }

        // Runs outside the try below: invalid evidence throws ArgumentException before anything is
        // claimed, so there is nothing to restore.
        ValidateResolvedAuthority(resolved);
        if (resolved.IsAckUncertain)
        {
            return await ResolveAckUncertainAsync(resolved, cancellationToken).ConfigureAwait(false);
        }

        // Preparing before claiming means an unusable Cloud authority returns AuthorityUnavailable
        // without locking any rows.
        HybridEdgeCommandCloudPreparation preparation =
            _cloudSender.Prepare(resolved.CloudAuthority);
        if (!preparation.IsPrepared || preparation.Authority is null)
        {
            return Result(
                HybridEdgeCommandDispatchCycleKind.AuthorityUnavailable,
                preparation.Reason);
        }

        // Both are declared outside the try so the catch blocks know which rows were claimed and
        // how many reached send-started. Example: with three claims, if marking the second one
        // throws, sendStartedCount is 1. Row 0 is restored as transport_interrupted and rows 1 and
        // 2 as cancelled_before_send or local_fault.
        HybridEdgeCommandDispatchBatchClaimV2? batchClaim = null;
        var sendStartedCount = 0;
        try
        {
            // Claims at most MaximumBatchSize rows for the resolved operation under this
            // dispatcher's identity.
            batchClaim = await _store.ClaimBatchAsync(
                    _dispatcherId,
                    resolved.OperationId,
                    _dispatchWorkerOptions.MaximumBatchSize,
                    cancellationToken)
                .ConfigureAwait(false);
            // Nothing due is reported as Idle, carrying the store's next due time when it can be
            // read.
            if (batchClaim is null || batchClaim.IsEmpty)
            {
                return await IdleAsync("edge_v2_command_dispatch_not_due", cancellationToken)
                    .ConfigureAwait(false);
            }
            ImmutableArray<HybridEdgeCommandDispatchClaimV2> claims = batchClaim.Claims;
            // Only the first claim is compared with the resolved operation. On a mismatch, every
            // claimed row is marked ack-uncertain with local_fault and nothing is sent.
            // CancellationToken.None lets these updates finish even if the caller cancels.
            if (!string.Equals(
                    claims[0].OperationId,
                    resolved.OperationId,
                    StringComparison.Ordinal))
            {
                foreach (HybridEdgeCommandDispatchClaimV2 abandonedClaim in claims)
                {
                    await _store.MarkAckUncertainAsync(
                            abandonedClaim,
                            "local_fault",
                            "edge_v2_command_dispatch_authority_raced",
                            CancellationToken.None)
                        .ConfigureAwait(false);
                }
                return Result(
                    HybridEdgeCommandDispatchCycleKind.AuthorityUnavailable,
                    "edge_v2_command_dispatch_authority_raced");
            }

            // Every row is marked send-started before any byte leaves, and sendStartedCount counts
            // only marks that succeeded.
            foreach (HybridEdgeCommandDispatchClaimV2 dispatchedClaim in claims)
            {
                await _store.MarkSendStartedAsync(dispatchedClaim, cancellationToken)
                    .ConfigureAwait(false);
                sendStartedCount++;
            }
            HybridEdgeCommandBatchCloudSendResultV2 sent =
                await _cloudSender.SendBatchAsync(
                        preparation.Authority,
                        claims,
                        cancellationToken)
                    .ConfigureAwait(false);
            // Unsupported means Cloud cannot take a batch, so the same claims are resent one by
            // one with the same prepared authority.
            if (sent.Kind == HybridEdgeCommandBatchCloudSendKindV2.Unsupported)
            {
                return await SendSingleFallbackAsync(
                        preparation.Authority,
                        claims,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            return await PersistBatchResultAsync(claims, sent).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Every claimed row is put into a coded ack-uncertain state before the cancellation
            // propagates.
            await RestoreSafeStateAsync(
                    batchClaim?.Claims ?? [],
                    sendStartedCount,
                    isCancellation: true)
                .ConfigureAwait(false);
            // A bare throw rethrows the original exception with its stack.
            throw;
        }
        catch
        {
            // Any other failure, including InvalidDataException from an unknown response class,
            // restores with local_fault or transport_interrupted codes and is rethrown.
            await RestoreSafeStateAsync(
                    batchClaim?.Claims ?? [],
                    sendStartedCount,
                    isCancellation: false)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Handles an operation whose earlier send has no verified answer. The store builds a status
    /// inquiry and Cloud answers it. Only a verified, non-deferred answer is written back, and then
    /// the cycle reports ResponseApplied.
    /// </summary>
    private async Task<HybridEdgeCommandDispatchCycleResult> ResolveAckUncertainAsync(
        HybridEdgeResolvedCommandDispatchAuthorityV2 resolved,
        CancellationToken cancellationToken)
    {
        HybridEdgeCommandCloudPreparation preparation =
            _statusInquiryCloudClient.Prepare(resolved.CloudAuthority);
        // Without a prepared inquiry authority the operation simply stays ack-uncertain, and the
        // store is not touched.
        if (!preparation.IsPrepared || preparation.Authority is null)
        {
            return Result(
                HybridEdgeCommandDispatchCycleKind.AckUncertain,
                preparation.Reason);
        }

        HybridEdgeCommandStatusInquiryRequestV2? inquiry = await _store
            .CreateAckUncertainStatusInquiryAsync(
                resolved.OperationId,
                cancellationToken)
            .ConfigureAwait(false);
        // A null inquiry means the store has nothing due for this operation yet.
        if (inquiry is null)
        {
            return await IdleAsync("edge_v2_status_inquiry_not_due", cancellationToken)
                .ConfigureAwait(false);
        }

        HybridEdgeCommandStatusInquiryCloudResultV2 result = await _statusInquiryCloudClient
            .InquireAsync(
                preparation.Authority,
                inquiry,
                cancellationToken)
            .ConfigureAwait(false);
        // An unverified or empty answer leaves the row as it is; nothing is persisted.
        if (result.Kind != HybridEdgeCommandStatusInquiryCloudResultKindV2.Verified
            || result.Response is null)
        {
            return Result(
                HybridEdgeCommandDispatchCycleKind.AckUncertain,
                result.Reason);
        }
        // Deferred means Cloud has not decided, so it is treated like no answer and the inquiry is
        // retried on a later cycle.
        if (result.Response.Response.Disposition
            == HybridEdgeCommandStatusInquiryDispositionV2.Deferred)
        {
            return Result(
                HybridEdgeCommandDispatchCycleKind.AckUncertain,
                result.Reason);
        }

        // CancellationToken.None makes sure a verified answer, once fetched, is stored even if
        // cancellation arrives now.
        await _store.ApplyAckUncertainStatusInquiryResponseAsync(
                result.Response,
                CancellationToken.None)
            .ConfigureAwait(false);
        if (result.Response.Response.Disposition
            == HybridEdgeCommandStatusInquiryDispositionV2.PermanentlyRejected)
        {
            // The command details come from the inquiry's own envelope, not from a claim.
            await LogTerminalRejectionCoreAsync(
                inquiry.DispatchEnvelope.Command.CommandType,
                inquiry.DispatchEnvelope.Command.OperationId,
                inquiry.DispatchEnvelope.Command.AggregateId,
                permanentlyRejected: true,
                result.Response.Response.Disposition.ToString(),
                result.Response.Response.ReasonCode,
                result.Response.Response.CanonicalResultJson).ConfigureAwait(false);
        }
        // Only Applied and Replayed wake downstream work. Other final dispositions are stored but
        // wake nothing, and still return ResponseApplied.
        if (result.Response.Response.Disposition is
            HybridEdgeCommandStatusInquiryDispositionV2.Applied
            or HybridEdgeCommandStatusInquiryDispositionV2.Replayed)
        {
            // Unlike NotifyVerifiedApplied, this passes the typed command and the caller's token.
            _paymentValueLedgerStore?.QueueVerifiedGiftCardDebitRefresh(
                inquiry.DispatchEnvelope.Command,
                cancellationToken);
            _overlayInclusionWakeSignal?.Signal();
            _discountCanonicalizationWakeSignal?.Signal();
            Acknowledged();
            if (WantsAcknowledgedOrder())
            {
                AcknowledgedOrder(inquiry.DispatchEnvelope.Command.AggregateId);
            }
        }
        return Result(
            HybridEdgeCommandDispatchCycleKind.ResponseApplied,
            result.Reason);
    }

    /// <summary>
    /// Builds an Idle result with the store's next due time. InvalidOperationException,
    /// InvalidDataException and SqliteException leave nextDue null; any other exception propagates
    /// to the caller.
    /// </summary>
    private async Task<HybridEdgeCommandDispatchCycleResult> IdleAsync(
        string reason,
        CancellationToken cancellationToken)
    {
        HybridEdgeCommandDispatchNextDue? nextDue = null;
        try
        {
            nextDue = await _store.ReadNextDispatchDueAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or InvalidDataException or SqliteException)
        {
            // Availability read only. The idle wake falls back to the refresh cadence.
        }
        return new HybridEdgeCommandDispatchCycleResult(
            HybridEdgeCommandDispatchCycleKind.Idle,
            reason,
            nextDue);
    }

    /// <summary>
    /// Runs the optional acknowledgement callback. Its exceptions are swallowed except
    /// OutOfMemoryException, StackOverflowException and AccessViolationException.
    /// </summary>
    private void Acknowledged()
    {
        try
        {
            _acknowledged?.Invoke();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException)
        {
        }
    }

    /// <summary>
    /// True only when an order callback exists and the predicate exists and returns true. A
    /// throwing predicate counts as false.
    /// </summary>
    private bool WantsAcknowledgedOrder()
    {
        if (_acknowledgedOrder is null)
        {
            return false;
        }
        try
        {
            return _wantsAcknowledgedOrders?.Invoke() == true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null or empty aggregate ids are not passed to the order callback.
    /// </summary>
    private void AcknowledgedOrder(string? aggregateId)
    {
        if (string.IsNullOrEmpty(aggregateId))
        {
            return;
        }
        try
        {
            _acknowledgedOrder?.Invoke(aggregateId);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException)
        {
        }
    }

    /// <summary>
    /// Throws ArgumentException unless the operation id passes the bounded-identity check at 256,
    /// the permission lease id is a canonical UUID, the fencing epoch is positive, both digests are
    /// canonical SHA-256, and a Cloud authority is present.
    /// </summary>
    private static void ValidateResolvedAuthority(
        HybridEdgeResolvedCommandDispatchAuthorityV2 resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        HybridEdgeCommandDispatchGuard.ValidateBoundedIdentity(
            resolved.OperationId,
            256,
            nameof(resolved));
        HybridEdgeCommandDispatchGuard.ValidateCanonicalUuid(
            resolved.LeaseBinding.PermissionLeaseId,
            nameof(resolved));
        // Zero and negative epochs are both rejected, so the first valid epoch is 1.
        if (resolved.LeaseBinding.FencingEpoch <= 0)
        {
            throw new ArgumentException(
                "The resolved V2 lease epoch is invalid.",
                nameof(resolved));
        }
        HybridEdgeCommandDispatchGuard.ValidateSha256(
            resolved.LeaseBinding.CapabilityTokenSha256,
            nameof(resolved));
        if (!HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(
                resolved.LeaseBinding.RequiredUserPermissionsSha256))
        {
            throw new ArgumentException(
                "The resolved V2 permission evidence is invalid.",
                nameof(resolved));
        }
        // The parameter name is given as a literal because nameof cannot name a member path.
        ArgumentNullException.ThrowIfNull(
            resolved.CloudAuthority,
            "resolved.CloudAuthority");
    }

    /// <summary>
    /// Builds a result with no next due time; only IdleAsync supplies one.
    /// </summary>
    private static HybridEdgeCommandDispatchCycleResult Result(
        HybridEdgeCommandDispatchCycleKind kind,
        string reason)
    {
        return new HybridEdgeCommandDispatchCycleResult(kind, reason);
    }

    /// <summary>
    /// The store write happens first, so a store failure skips the logging. Money reconciliation
    /// logging applies only to applied or replayed responses, and rejection logging only to
    /// terminal rejections.
    /// </summary>
    private async Task PersistVerifiedResponseByClassAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        HybridEdgeCommandVerifiedResponseClassV2 responseClass)
    {
        await PersistVerifiedResponseByClassCoreAsync(claim, response, responseClass)
            .ConfigureAwait(false);
        if (responseClass == HybridEdgeCommandVerifiedResponseClassV2.AppliedOrReplayed)
        {
            await LogReconciledMoneyAsync(claim, response).ConfigureAwait(false);
        }
        else if (responseClass == HybridEdgeCommandVerifiedResponseClassV2.TerminalRejected)
        {
            await LogTerminalRejectionAsync(claim, response).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Command type and aggregate id are read from the claim's request body, not from Cloud's
    /// answer. Only a PermanentlyRejected disposition sets the flag. Other terminal dispositions
    /// skip the rejection log but can still reach the money log.
    /// </summary>
    private Task LogTerminalRejectionAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        (string? commandType, string? aggregateId) = ReadCommand(claim);
        return LogTerminalRejectionCoreAsync(
            commandType,
            claim.OperationId,
            aggregateId,
            response.Disposition
                == HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected,
            response.Disposition.ToString(),
            response.ReasonCode,
            response.CanonicalResultJson);
    }

    /// <summary>
    /// Two independent logs. The first fires only for permanent rejections. The second fires for
    /// any money command type with non-blank canonical result JSON. That log's aggregate id and
    /// reason code come from the JSON, its amount comes from the store, and its disposition text is
    /// fixed as cloud-reconciled.
    /// </summary>
    private async Task LogTerminalRejectionCoreAsync(
        string? commandType,
        string operationId,
        string? aggregateId,
        bool permanentlyRejected,
        string disposition,
        string? reasonCode,
        string? canonicalResultJson)
    {
        if (_logger is not null && permanentlyRejected)
        {
            _logger.LogError(
                BridgeErrorMonitoringCollector.TerminalRejectionEvent,
                "Cloud permanently rejected a Bridge command. Order={OrderSyncId}, Command={CommandType}, Disposition={Disposition}, RejectionCode={RejectionCode}, OperationId={OperationId}",
                aggregateId,
                commandType,
                disposition,
                reasonCode,
                operationId);
        }
        if (_logger is not null
            && commandType is not null
            && HybridEdgeCommandJournalV2Store.IsMoneyCommandType(commandType)
            && !string.IsNullOrWhiteSpace(canonicalResultJson))
        {
            try
            {
                // The using declaration disposes the parsed document when the try block ends. Text
                // returns a property only when it is a JSON string, and null otherwise.
                using var document = JsonDocument.Parse(canonicalResultJson);
                JsonElement root = document.RootElement;
                string? Text(string name) =>
                    root.TryGetProperty(name, out JsonElement value)
                    && value.ValueKind == JsonValueKind.String
                    ? value.GetString()
                    : null;
                // Read with CancellationToken.None; a null amount is logged as null.
                decimal? amount = await _store.ReadMoneyCommandAmountAsync(
                        operationId,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                // reasonCode fills both the Reason and RejectionCode slots. A JSON or
                // InvalidOperationException failure drops only this money log.
                _logger.LogError(
                    BridgeErrorMonitoringCollector.MoneyRefusalEvent,
                    "Cloud kept its own record for a Bridge money command. Order={OrderSyncId}, Command={CommandType}, Disposition={Disposition}, Reason={Reason}, RejectionCode={RejectionCode}, Amount={Amount}",
                    Text("aggregateId"),
                    commandType,
                    "cloud-reconciled",
                    Text("reasonCode"),
                    Text("reasonCode"),
                    amount?.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
                when (ex is JsonException or InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Parses the claim's request body as a V3 dispatch request. The parsed type and aggregate id
    /// are returned only when the embedded operation id equals the claim's, compared ordinally. A
    /// mismatch or any non-fatal parse failure yields ("unknown", null).
    /// </summary>
    private static (string? commandType, string? aggregateId) ReadCommand(
        HybridEdgeCommandDispatchClaimV2 claim)
    {
        try
        {
            HybridEdgeTypedPosCommandV2 command =
                HybridEdgeCommandDispatchRequestV3.Parse(claim.RequestBody.AsSpan()).Envelope.Command;
            return string.Equals(command.OperationId, claim.OperationId, StringComparison.Ordinal)
                ? (command.CommandType, command.AggregateId)
                : ("unknown", null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException)
        {
            return ("unknown", null);
        }
    }

    /// <summary>
    /// Logs a money reconciliation for an applied or replayed response. It needs a logger, a
    /// response IsReconciled accepts, and non-empty canonical result JSON. Unlike the rejection
    /// path, the command type comes from that JSON.
    /// </summary>
    private async Task LogReconciledMoneyAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        string? canonicalResultJson;
        // The assignment inside the condition runs only when the first two tests pass. After the
        // return, canonicalResultJson is always set and non-empty.
        if (_logger is null
            || !HybridEdgeCommandResultStatusV1.IsReconciled(response)
            || string.IsNullOrEmpty(canonicalResultJson
                = response.CanonicalResultJson))
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(canonicalResultJson);
            JsonElement root = document.RootElement;
            string? Text(string name) => root.TryGetProperty(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
            string? commandType = Text("commandType");
            // Non-money command types, or a missing commandType string, produce no log.
            if (commandType is null
                || !HybridEdgeCommandJournalV2Store.IsMoneyCommandType(commandType))
            {
                return;
            }
            string? aggregateId = Text("aggregateId");
            decimal? amount = await _store.ReadMoneyCommandAmountAsync(
                    claim.OperationId,
                    CancellationToken.None)
                .ConfigureAwait(false);

            _logger.LogError(
                BridgeErrorMonitoringCollector.MoneyRefusalEvent,
                "Cloud kept its own record for a Bridge money command. Order={OrderSyncId}, Command={CommandType}, Disposition={Disposition}, Reason={Reason}, RejectionCode={RejectionCode}, Amount={Amount}",
                aggregateId,
                commandType,
                "cloud-reconciled",
                Text("reasonCode"),
                Text("reasonCode"),
                amount?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
            when (ex is JsonException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Maps each verified response class to its store write, always with CancellationToken.None. An
    /// undefined enum value throws InvalidDataException, which DispatchOnceAsync answers by
    /// restoring the claims.
    /// </summary>
    private Task PersistVerifiedResponseByClassCoreAsync(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response,
        HybridEdgeCommandVerifiedResponseClassV2 responseClass)
    {
        return responseClass switch
        {
            HybridEdgeCommandVerifiedResponseClassV2.AppliedOrReplayed =>
                _store.PersistVerifiedResponseAsync(
                    claim,
                    response,
                    CancellationToken.None),
            HybridEdgeCommandVerifiedResponseClassV2.TerminalRejected =>
                _store.PersistVerifiedTerminalRejectionAsync(
                    claim,
                    response,
                    CancellationToken.None),
            HybridEdgeCommandVerifiedResponseClassV2.Deferred =>
                _store.PersistVerifiedDeferredResponseAsync(
                    claim,
                    response,
                    CancellationToken.None),
            _ => throw new InvalidDataException(
                "The verified V2 command response class is invalid.")
        };
    }

    /// <summary>
    /// Sends each claim on its own, in order. A verified result is persisted and notified; anything
    /// else marks that claim ack-uncertain. The result is AckUncertain if any claim was uncertain.
    /// Example: three claims with only the second unverified give AckUncertain, with the third
    /// claim's reason.
    /// </summary>
    private async Task<HybridEdgeCommandDispatchCycleResult> SendSingleFallbackAsync(
        HybridEdgePreparedCommandCloudAuthority authority,
        IReadOnlyList<HybridEdgeCommandDispatchClaimV2> claims,
        CancellationToken cancellationToken)
    {
        var hasUncertain = false;
        // Each send overwrites this, so the returned reason is the last claim's, whatever its
        // outcome.
        string reason = "edge_v2_cloud_batch_unsupported";
        foreach (HybridEdgeCommandDispatchClaimV2 claim in claims)
        {
            HybridEdgeCommandCloudSendResultV2 sent = await _cloudSender
                .SendAsync(authority, claim, cancellationToken)
                .ConfigureAwait(false);
            // Verified alone is not enough: both the response and its class must be non-null to be
            // persisted.
            if (sent is
                {
                    Kind: HybridEdgeCommandCloudSendKind.Verified,
                    Response: not null,
                    VerifiedResponseClass: not null,
                })
            {
                await PersistVerifiedResponseByClassAsync(
                        claim,
                        sent.Response,
                        sent.VerifiedResponseClass.Value)
                    .ConfigureAwait(false);
                NotifyVerifiedApplied(claim, sent.VerifiedResponseClass.Value);
                reason = sent.Reason;
                continue;
            }

            hasUncertain = true;
            reason = sent.Reason;
            await _store.MarkAckUncertainAsync(
                    claim,
                    MapUncertainTransportCode(sent.Reason),
                    sent.Reason,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        return Result(
            hasUncertain
                ? HybridEdgeCommandDispatchCycleKind.AckUncertain
                : HybridEdgeCommandDispatchCycleKind.ResponseApplied,
            reason);
    }

    /// <summary>
    /// Matches batch items to claims by operation id. Each claim gets its verified result persisted
    /// at most once; every other claim is marked ack-uncertain with the batch reason. Example:
    /// claims A, B and C with items A verified, A again and an unknown D. A is persisted, the
    /// duplicate and D set incomplete, B and C are marked ack-uncertain, and the result is
    /// AckUncertain.
    /// </summary>
    private async Task<HybridEdgeCommandDispatchCycleResult> PersistBatchResultAsync(
        IReadOnlyList<HybridEdgeCommandDispatchClaimV2> claims,
        HybridEdgeCommandBatchCloudSendResultV2 sentBatch)
    {
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(sentBatch);

        // ToDictionary throws ArgumentException if two claims share an operation id.
        Dictionary<string, HybridEdgeCommandDispatchClaimV2> claimsByOperation =
            claims.ToDictionary(claim => claim.OperationId, StringComparer.Ordinal);
        var completed = new HashSet<string>(StringComparer.Ordinal);
        // A batch reported Uncertain stays incomplete even if every item verifies.
        bool incomplete =
            sentBatch.Kind == HybridEdgeCommandBatchCloudSendKindV2.Uncertain;

        foreach (HybridEdgeCommandBatchItemCloudSendResultV2 item in sentBatch.Items)
        {
            HybridEdgeCommandDispatchClaimV2? claim;
            // An item is skipped if its operation was not claimed, its result is not fully
            // verified, or its operation was already completed. Because of short-circuiting, Add
            // runs only after the first two tests pass.
            if (!claimsByOperation.TryGetValue(item.OperationId, out claim)
                || item.Result is not
                {
                    Kind: HybridEdgeCommandCloudSendKind.Verified,
                    Response: not null,
                    VerifiedResponseClass: not null,
                }
                || !completed.Add(item.OperationId))
            {
                incomplete = true;
                continue;
            }

            // The pattern above already proved Response and VerifiedResponseClass non-null, which
            // is why the null-forgiving operators are used.
            HybridEdgeCommandCloudSendResultV2 verified = item.Result;
            await PersistVerifiedResponseByClassAsync(
                    claim,
                    verified.Response!,
                    verified.VerifiedResponseClass!.Value)
                .ConfigureAwait(false);
            _logger?.LogInformation(
                "Hybrid Edge Cloud batch result persisted: AttemptId={AttemptId}, Disposition={Disposition}",
                claim.Handle.AttemptId,
                verified.Response!.Disposition);
            NotifyVerifiedApplied(claim, verified.VerifiedResponseClass.Value);
        }

        // This batch-level reason is used for every leftover claim and for the returned result.
        string reason = sentBatch.Reason;
        foreach (HybridEdgeCommandDispatchClaimV2 claim in claims)
        {
            if (completed.Contains(claim.OperationId))
            {
                continue;
            }
            incomplete = true;
            await _store.MarkAckUncertainAsync(
                    claim,
                    MapUncertainTransportCode(reason),
                    reason,
                    CancellationToken.None)
                .ConfigureAwait(false);
            _logger?.LogInformation(
                "Hybrid Edge Cloud batch result pending: AttemptId={AttemptId}, Reason={Reason}",
                claim.Handle.AttemptId,
                reason);
        }

        return Result(
            incomplete
                ? HybridEdgeCommandDispatchCycleKind.AckUncertain
                : HybridEdgeCommandDispatchCycleKind.ResponseApplied,
            reason);
    }

    /// <summary>
    /// Fires only for AppliedOrReplayed: it queues the gift-card debit refresh, signals both wakes,
    /// then runs the callbacks. The aggregate id is parsed from the claim only if an order callback
    /// wants it.
    /// </summary>
    private void NotifyVerifiedApplied(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeCommandVerifiedResponseClassV2 responseClass)
    {
        if (responseClass != HybridEdgeCommandVerifiedResponseClassV2.AppliedOrReplayed)
        {
            return;
        }
        _paymentValueLedgerStore?.QueueVerifiedGiftCardDebitRefresh(
            claim,
            CancellationToken.None);
        _overlayInclusionWakeSignal?.Signal();
        _discountCanonicalizationWakeSignal?.Signal();
        Acknowledged();
        if (WantsAcknowledgedOrder())
        {
            (_, string? aggregateId) = ReadCommand(claim);
            AcknowledgedOrder(aggregateId);
        }
    }

    /// <summary>
    /// Gives each claimed row one coded ack-uncertain update. Rows below sendStartedCount get
    /// transport_interrupted. Later rows get cancelled_before_send on cancellation and local_fault
    /// otherwise, each with a matching reason.
    /// </summary>
    private async Task RestoreSafeStateAsync(
        IReadOnlyList<HybridEdgeCommandDispatchClaimV2> claims,
        int sendStartedCount,
        bool isCancellation)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // An empty or never-made claim has nothing to restore.
        if (claims.Count == 0)
        {
            return;
        }
        // A claimed batch that the process walked away from must not stay
        // dispatching until lease expiry. Each row gets one coded safe update.
        for (int i = 0; i < claims.Count; i++)
        {
            bool transportStarted = i < sendStartedCount;
            try
            {
                await _store.MarkAckUncertainAsync(
                        claims[i],
                        transportStarted
                            ? "transport_interrupted"
                            : isCancellation ? "cancelled_before_send" : "local_fault",
                        transportStarted
                            ? "edge_command_cloud_transport_interrupted"
                            : isCancellation
                                ? "edge_v2_command_dispatch_cancelled_before_send"
                                : "edge_v2_command_dispatch_local_fault",
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Safe restoration must not replace original cancellation/failure.
            }
        }
    }

    /// <summary>
    /// Only the exact interrupted-transport reason maps to transport_interrupted; every other
    /// reason, including unsupported-batch text, maps to response_unverified.
    /// </summary>
    private static string MapUncertainTransportCode(string reason)
    {
        return string.Equals(
                reason,
                "edge_command_cloud_transport_interrupted",
                StringComparison.Ordinal)
            ? "transport_interrupted"
            : "response_unverified";
    }
}

/// <summary>
/// An IOException subtype with message-only and message-plus-inner-exception constructors.
/// </summary>
internal sealed class HybridEdgeCommandDispatchEvidenceInvalidException : IOException
{
    internal HybridEdgeCommandDispatchEvidenceInvalidException(string message)
        : base(message)
    {
    }

    internal HybridEdgeCommandDispatchEvidenceInvalidException(
        string message,
        Exception innerException)
        : base(message, innerException)
    {
    }
}
