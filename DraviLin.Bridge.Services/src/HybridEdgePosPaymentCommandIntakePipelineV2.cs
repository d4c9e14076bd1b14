/*
 * Turns one offline POS payment create, manual or cash, into a durable journal entry or a coded
 * rejection. TryAcceptPostAdmissionAsync parses and gates the request, reads a trusted clock,
 * builds an acquisition binding and a command descriptor, and holds a shared retention reservation
 * while TryAcceptCreateAsync runs. TryAcceptCreateAsync obtains a capability lease, either by
 * claiming a prepared authority or by acquiring a fresh one. It re-proves the lease binding,
 * returns a stored acceptance when one exists, acquires cached artifacts and bundle pins, adds a
 * cash fence pin, and prepares a value-ledger debit when needed. AppendAsync builds the typed
 * command, evaluates kernel evidence, resolves exact duplicates, attaches print authority and
 * appends to the journal. AcceptAndWakeAsync wakes dispatch only for new inserts, and a per-call
 * timing object feeds a slow-intake log.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Accepts the two approved offline payment creates through the same shared
/// command kernel used by future write operations.
/// </summary>
internal sealed class HybridEdgePosPaymentCommandIntakePipelineV2 : IHybridEdgePosPaymentCommandIntakePath
{
    /// <summary>
    /// Used only to deserialize the cash-register fence envelope in TryCreateCashFencePin. Property
    /// names must match case exactly, unknown members are refused and nesting is capped at 8, so an
    /// envelope with an extra or differently cased property throws JsonException and yields no
    /// fence pin.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJson = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly IHybridEdgePosPaymentArtifactAcquisitionServiceV2 _artifactAcquisition;
    private readonly IHybridEdgePaymentCapabilityLeaseAcquisition _leaseAcquisition;
    private readonly HybridEdgePosPaymentCommandEvidenceBuilderV2 _evidenceBuilder;
    private readonly HybridEdgeCommandJournalV2Store _journalStore;
    /// <summary>
    /// Optional; passed unchanged, possibly null, to the accepted-result projection in
    /// AcceptAndWakeAsync.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2? _aggregateOverlayStore;
    private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal;
    private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate
        _leaseRetentionGate;
    /// <summary>
    /// Built in the constructor only when a bundle acquisition is supplied. When it is null, every
    /// append that reaches the print-authority step fails closed with stage
    /// print_authority_dependency_missing.
    /// </summary>
    private readonly HybridEdgeOperationBoundPrintAuthorityAcquisitionV1?
        _printAuthorityAcquisition;
    private readonly IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1?
        _fullOfflineShiftPrintAuthorityResolver;
    private readonly HybridEdgeFullOfflineShiftAuthorityAdmissionV1?
        _fullOfflineShiftAuthorityAdmission;
    /// <summary>
    /// Optional. When null, both warmup queue methods do nothing, and any draft carrying a
    /// value-ledger claim is rejected as value_ledger_evidence_unavailable before append.
    /// </summary>
    private readonly HybridEdgePosPaymentValueLedgerStoreV1? _valueLedgerStore;
    /// <summary>
    /// Required, but consulted only when the caller passes a prepared authority context id;
    /// otherwise a fresh lease is acquired instead.
    /// </summary>
    private readonly HybridEdgePosPaymentPreparedAuthorityStoreV2 _preparedAuthorityStore;
    private readonly ILogger<HybridEdgePosPaymentCommandIntakePipelineV2>? _logger;

    /// <summary>
    /// Required dependencies throw ArgumentNullException at construction, so later code can use
    /// them without null checks. Optional ones stay null and switch off their feature paths, as
    /// described on their fields.
    /// </summary>
    internal HybridEdgePosPaymentCommandIntakePipelineV2(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        IHybridEdgePosPaymentArtifactAcquisitionServiceV2 artifactAcquisition,
        IHybridEdgePaymentCapabilityLeaseAcquisition leaseAcquisition,
        HybridEdgePosPaymentCommandEvidenceBuilderV2 evidenceBuilder,
        HybridEdgeCommandJournalV2Store journalStore,
        IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
        HybridEdgePosPaymentPreparedAuthorityStoreV2 preparedAuthorityStore,
        ILocalNodeEdgeBundleAcquisition? printAuthorityBundleAcquisition = null,
        IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1?
            fullOfflineShiftPrintAuthorityResolver = null,
        ILogger<HybridEdgePosPaymentCommandIntakePipelineV2>? logger = null,
        HybridEdgeFullOfflineShiftAuthorityAdmissionV1?
            fullOfflineShiftAuthorityAdmission = null,
        HybridEdgePosPaymentValueLedgerStoreV1? valueLedgerStore = null,
        HybridEdgeAggregateOverlayStoreV2? aggregateOverlayStore = null)
    {
        _configurationService = configurationService
            ?? throw new ArgumentNullException(nameof(configurationService));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _artifactAcquisition = artifactAcquisition
            ?? throw new ArgumentNullException(nameof(artifactAcquisition));
        _leaseAcquisition = leaseAcquisition
            ?? throw new ArgumentNullException(nameof(leaseAcquisition));
        _evidenceBuilder = evidenceBuilder
            ?? throw new ArgumentNullException(nameof(evidenceBuilder));
        _journalStore = journalStore
            ?? throw new ArgumentNullException(nameof(journalStore));
        _aggregateOverlayStore = aggregateOverlayStore;
        _dispatchWakeSignal = dispatchWakeSignal
            ?? throw new ArgumentNullException(nameof(dispatchWakeSignal));
        _leaseRetentionGate = leaseRetentionGate
            ?? throw new ArgumentNullException(nameof(leaseRetentionGate));
        _preparedAuthorityStore = preparedAuthorityStore
            ?? throw new ArgumentNullException(nameof(preparedAuthorityStore));
        // The raw bundle acquisition is wrapped once here, so every intake through this instance
        // shares one print-authority acquisition object.
        _printAuthorityAcquisition = printAuthorityBundleAcquisition is null
            ? null
            : new HybridEdgeOperationBoundPrintAuthorityAcquisitionV1(
                printAuthorityBundleAcquisition);
        _fullOfflineShiftPrintAuthorityResolver = fullOfflineShiftPrintAuthorityResolver;
        _logger = logger;
        _fullOfflineShiftAuthorityAdmission = fullOfflineShiftAuthorityAdmission;
        _valueLedgerStore = valueLedgerStore;
    }

    /// <summary>
    /// Warms only a customer already selected on this same terminal while
    /// deliberately preserving reusable selections after local checkout.
    /// </summary>
    public void QueueCustomerReadWarmupAfterResponse(
        HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1? warmupIntent)
        => _valueLedgerStore?.QueueCustomerReadWarmupAfterResponse(warmupIntent);

    /// <summary>
    /// Warms only the submitted card or an already released permanent/temporary ID.
    /// Failed or card-number lookups remain absent from this bounded intent.
    /// </summary>
    public void QueueGiftCardWarmupAfterResponse(
        HybridEdgePosPaymentGiftCardWarmupIntentV1? warmupIntent)
        => _valueLedgerStore?.QueueGiftCardWarmupAfterResponse(warmupIntent);

    /// <summary>
    /// Expected failures come back as a Rejected result carrying a reason code rather than as
    /// exceptions; only cancellation and exception types not listed in the catches below escape.
    /// Gates run cheapest first: parse, configuration, clock, acquisition binding, descriptor,
    /// retention key. Only then is the shared retention reservation taken and the lease and journal
    /// work done.
    /// </summary>
    public async Task<HybridEdgePosPaymentCommandIntakeResultV2> TryAcceptPostAdmissionAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        string? preparedAuthorityContextId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Starts the per-call clock here, so TotalMs in the slow-intake log includes parsing and
        // the first trusted-clock read.
        var timing = new PaymentIntakeTiming();

        // A draft with a courier collection is refused here, just like a parse failure. The reason
        // code depends on the envelope alone. For example, operation type payment.cash-created
        // with schema 1, no branch and a UTC creation time but a malformed body gives
        // body_invalid, while any other operation type gives operation_unsupported.
        if (!HybridEdgePosPaymentCommandParserV2.TryParse(request, out var draft)
            || draft is null
            || draft.CourierCollection is not null)
        {
            return Reject(IsSupportedOperation(request)
                ? "edge_pos_payment_body_invalid"
                : "edge_pos_payment_operation_unsupported");
        }
        // Recorded only after a successful parse; early rejections leave the timing label as
        // "unknown", but they never reach the slow log anyway.
        timing.CommandType = draft.CommandType;

        var configuration = _configurationService.GetConfiguration();
        // Offline writes are switched on per command type in configuration, so manual and cash
        // creates can be enabled independently.
        if (!configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(draft.CommandType))
        {
            return Reject("edge_pos_payment_offline_writes_disabled");
        }

        DateTimeOffset trustedNowUtc;
        try
        {
            // Cancellation is rethrown so the caller sees it. Any other clock failure becomes
            // runtime_unavailable, because no later step can judge lease activity without a
            // trusted instant.
            trustedNowUtc = await _clock.GetTrustedUtcNowAsync(
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Reject("edge_pos_payment_runtime_unavailable");
        }

        var acquisitionFactory = new HybridEdgeBundleAcquisitionRequestFactory(
            _configurationService);
        // A lease carrying a managed LAN session binding takes the managed-LAN factory path. A
        // null lease or an ordinary lease goes through Create, which also receives the possibly
        // null lease.
        var acquisition = authenticatedLease?.ManagedLanSessionBinding is null
            ? acquisitionFactory.Create(
                authenticatedLease,
                null,
                trustedNowUtc)
            : acquisitionFactory.CreateManagedLan(
                authenticatedLease,
                null,
                trustedNowUtc);
        // Everything after this reads acquisition.Binding, so a missing binding must stop here.
        if (!acquisition.IsCreated || acquisition.Binding is null)
        {
            return Reject("edge_pos_payment_acquisition_binding_rejected");
        }

        HybridEdgePosCommandDescriptorV2 descriptor;
        try
        {
            // Pins command contract version 1 and the single engine version from
            // RequiredEngineVersion. That helper throws ArgumentOutOfRangeException, which is an
            // ArgumentException, so an unknown type lands in the catch below as
            // operation_unsupported.
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                draft.CommandType,
                1,
                RequiredEngineVersion(draft.CommandType));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return Reject("edge_pos_payment_operation_unsupported");
        }

        // Keyed by business, node and device only. Any User-scoped work on the same device
        // therefore contends for the same retention pool, as the comment inside explains.
        HybridEdgeOfflineCapabilityLeaseRetentionGateKey retentionGateKey;
        try
        {
            // Payment and every approved offline editor share this exact
            // cross-domain fail-closed retention pool. One User-scoped lease
            // may cover Order and Payment work; the adjacent compiled
            // journals, artifacts, customer reads, ambient window, and one
            // self-contained immutable winner remain command-specific.
            retentionGateKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                acquisition.Binding.BusinessId,
                acquisition.Binding.NodeId,
                acquisition.Binding.DeviceId);
        }
        catch (ArgumentException)
        {
            return Reject("edge_pos_payment_capability_lease_unavailable");
        }

        // Names the step in progress when a listed exception escapes, and is used as the Stage
        // field in the warning log below. It still reads payment_kernel_append while the whole
        // create runs.
        var journalStage = "retention_reserve";
        try
        {
            var retentionStartedTimestamp = Stopwatch.GetTimestamp();
            // Waiting for the shared reservation is timed separately. Both the reservation and the
            // activation are disposed at scope exit, the activation first because it is declared
            // later, and that happens after the result and the slow-intake log are produced.
            await using var retentionReservation = await _leaseRetentionGate
                .ReserveSharedAsync(
                    retentionGateKey,
                    cancellationToken)
                .ConfigureAwait(false);
            timing.RetentionWaitMs += ElapsedMilliseconds(retentionStartedTimestamp);
            journalStage = "retention_activate";
            using var retentionActivation = retentionReservation.Activate();
            journalStage = "capability_lease_request";
            // No principal rotation exists yet at this point; any rotation is discovered later
            // from the artifacts, and the lease request built here keeps the binding's own
            // principal lease token.
            if (!TryCreateLeaseRequest(
                    acquisition.Binding,
                    null,
                    configuration,
                    trustedNowUtc,
                    out var leaseRequest))
            {
                return Reject("edge_pos_payment_capability_lease_unavailable");
            }

            journalStage = "payment_kernel_append";
            // Bundle pins start empty and the rotation starts null. TryAcceptCreateAsync replaces
            // both with values from the acquired artifacts, so these arguments only satisfy the
            // signature.
            var result = await TryAcceptCreateAsync(
                request,
                draft,
                descriptor,
                acquisition.Binding,
                acquisition.Binding.AcquisitionRequest,
                ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty,
                leaseRequest,
                principalLeaseRotation: null,
                configuration,
                authenticatedLease,
                trustedNowUtc,
                timing,
                cancellationToken,
                preparedAuthorityContextId).ConfigureAwait(false);
            journalStage = "retention_release";
            // Only intakes that returned from TryAcceptCreateAsync are timed in the log; earlier
            // rejections and exceptions skip it.
            LogSlowAcceptance(timing);
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            // Preserve the safe retry contract while sharing the same active
            // winner between Payment and every approved offline editor.
            return Reject("edge_pos_payment_capability_lease_unavailable");
        }
        catch (HybridEdgePosPaymentValueLedgerException exception)
        {
            // Only the insufficient-balance reason passes through to the client; every other
            // value-ledger reason is collapsed by MapValueLedgerReason.
            return Reject(MapValueLedgerReason(exception.Reason));
        }
        // Every resolver failure is generic, but the safe Bridge log keeps the
        // original failure class. Detail intentionally excludes lease, device,
        // HTTP, SQL, path, and exception messages.
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException
            or CryptographicException
            or JsonException
            or OverflowException)
        {
            // Logs the exception with the command type and stage, then collapses it into the
            // generic journal_unavailable rejection, with the exception type name as detail.
            _logger?.LogWarning(
                exception,
                "Payment admission failed before a journal receipt. CommandType={CommandType}, Stage={Stage}",
                draft.CommandType,
                journalStage);
            return RejectJournalUnavailable(
                draft.CommandType,
                journalStage,
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Runs inside the retention activation. The order is: locate the principal lease, obtain a
    /// capability lease and re-prove it against the authority and descriptor, and return any stored
    /// acceptance. Otherwise it acquires artifacts, builds cash fence and value-ledger pieces, and
    /// hands off to AppendAsync. Each failure maps to one reason code; none of these steps writes
    /// the journal.
    /// </summary>
    private async Task<HybridEdgePosPaymentCommandIntakeResultV2> TryAcceptCreateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosPaymentCommandDraftV2 draft,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeBundleAcquisitionAuthorityBinding authority,
        HybridEdgeBundleAcquisitionRequest printAuthorityRequest,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> bundlePins,
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation,
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        DateTimeOffset trustedNowUtc,
        PaymentIntakeTiming timing,
        CancellationToken cancellationToken,
        string? preparedAuthorityContextId = null)
    {
        // The principal locator is required both by the prepared-authority claim, for the parent
        // lease id, and by the later continuity check in GetLeaseBindingMismatch.
        var principalLocatorResult = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
            leaseRequest.CloudAuthority.PrincipalLease,
            leaseRequest.PrincipalExpectation);
        if (!principalLocatorResult.IsLocated
            || principalLocatorResult.Locator is null)
        {
            return Reject("edge_pos_payment_capability_lease_rejected");
        }
        var principalLocator = principalLocatorResult.Locator;

        // Lease time is added to the timing only on success; a rejected lease returns before the
        // accumulation line.
        var leaseStartedTimestamp = Stopwatch.GetTimestamp();
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 leaseResult;
        // The claim binds the prepared authority to this exact command by operation id,
        // idempotency key, intent hash, creation time and envelope hash. A missing operational
        // envelope hashes as an empty string, and a missing authenticated lease contributes an
        // empty revision and default timestamps.
        if (preparedAuthorityContextId is not null)
        {
            // A command naming a prepared authority claims it: the lease the manual authority
            // context held for this exact payment, bound now to this command's envelope.
            var claim = await _preparedAuthorityStore.TryClaimAsync(
                new HybridEdgePosPaymentPreparedAuthorityClaimRequestV2(
                    preparedAuthorityContextId, request.OperationId, request.IdempotencyKey, draft.PaymentTypeStableSyncId,
                    HybridEdgePosPaymentPreparedIntentV2.ComputeSha256(draft), request.CreatedAtUtc!.Value,
                    request.OperationalEnvelope is { } envelope
                        ? Convert.ToHexStringLower(SHA256.HashData(envelope.GetCanonicalJsonUtf8()))
                        : string.Empty,
                    descriptor, authority, principalLocator.ParentPrincipalLeaseId, authority.ManagedLanExpectation,
                    authenticatedLease?.LocalLeaseRevisionSha256 ?? string.Empty,
                    authenticatedLease?.LeaseIssuedAtUtc ?? default, authenticatedLease?.LeaseExpiresAtUtc ?? default),
                cancellationToken).ConfigureAwait(false);
            if (claim.Kind != HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Acquired || claim.Authority is null)
            {
                // Missing, Unavailable and any other non-acquired kind each map to their own
                // prepared-authority reason. An Acquired kind with a null authority also falls to
                // the rejected reason.
                return Reject(claim.Kind switch
                {
                    HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Missing =>
                        HybridEdgePosPaymentCommandIntakeResultV2.PreparedAuthorityRequiredReason,
                    HybridEdgePosPaymentPreparedAuthorityClaimKindV2.Unavailable =>
                        HybridEdgePosPaymentCommandIntakeResultV2.PreparedAuthorityUnavailableReason,
                    _ => HybridEdgePosPaymentCommandIntakeResultV2.PreparedAuthorityRejectedReason,
                });
            }

            // The claimed lease is wrapped as an ordinary acquired result, so the rest of the
            // method treats both lease sources the same way.
            leaseResult = HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Acquired(claim.Authority.Lease);
        }
        else
        {
            leaseResult = await _leaseAcquisition.TryAcquireActiveCreateAsync(
                leaseRequest,
                descriptor,
                cancellationToken).ConfigureAwait(false);
        }
        // Unavailable and RateLimited map to lease_unavailable; every other non-acquired kind maps
        // to lease_rejected.
        if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
        {
            return Reject(MapLeaseFailure(leaseResult.Kind));
        }
        timing.LeaseAcquisitionMs += ElapsedMilliseconds(leaseStartedTimestamp);

        var trustedAfterLeaseUtc = trustedNowUtc;
        if (leaseResult.Kind == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
        {
            try
            {
                // The trusted clock is read again once a lease exists, so the active-time check on
                // the lease and the cash fence judge an instant taken after the acquisition wait.
                trustedAfterLeaseUtc = await _clock.GetTrustedUtcNowAsync(
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return Reject("edge_pos_payment_runtime_unavailable");
            }
        }

        // Returns the first field that differs, in GetLeaseBindingMismatch's fixed order, or null
        // when the lease matches.
        var leaseBindingMismatch = leaseResult.Kind
            == HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
            ? GetLeaseBindingMismatch(
                leaseResult.State,
                authority,
                descriptor,
                trustedAfterLeaseUtc,
                principalLocator)
            : null;
        if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
            || leaseBindingMismatch is not null)
        {
            if (leaseBindingMismatch is not null)
            {
                _logger?.LogWarning(
                    "Payment capability lease failed its exact Bridge binding. "
                    + "CommandType={CommandType}, Mismatch={Mismatch}",
                    descriptor.CommandType,
                    leaseBindingMismatch);
            }
            // A binding mismatch reaches here with Kind still Acquired, and MapLeaseFailure turns
            // that into lease_rejected rather than lease_unavailable.
            return Reject(MapLeaseFailure(leaseResult.Kind));
        }

        // Checked after the lease is proven, so a replay still needs a valid lease. A stored
        // acceptance is used only when it has a non-empty receipt id, a local sequence and a
        // canonical result hash; anything less falls through to the full path.
        var storedAcceptance = await HybridEdgeKnownOperationV1
            .TryReadStoredAcceptanceWithCommandAsync(
                _journalStore,
                request,
                authority,
                descriptor,
                cancellationToken)
            .ConfigureAwait(false);
        if (storedAcceptance is { } stored
            && stored.Result.ReceiptId is [_, ..] receiptId
            && stored.Result.LocalSequence is { } storedLocalSequence
            && IsCanonicalSha256(stored.Result.DeterministicResultHash))
        {
            // The stored outcome is passed through, so dispatch is woken only if that outcome is
            // Inserted.
            return await AcceptAndWakeAsync(
                    stored.Command.OperationId,
                    receiptId,
                    storedLocalSequence,
                    stored.Result.DeterministicResultHash,
                    stored.Result.Outcome,
                    stored.Command,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // A customer financial mutation needs one extra customer-read artifact pin, which also
        // raises the pin count expected by GetArtifactRejectionReason.
        var requireCustomerRead = draft.CustomerFinancialMutation is not null;
        var artifactsStartedTimestamp = Stopwatch.GetTimestamp();
        var artifacts = await _artifactAcquisition.AcquireCachedAsync(
            printAuthorityRequest,
            authority.NodeId,
            draft.PaymentTypeStableSyncId,
            descriptor,
            cancellationToken,
            requireCustomerRead).ConfigureAwait(false);
        timing.ArtifactAcquisitionMs += ElapsedMilliseconds(artifactsStartedTimestamp);

        // A null result means the artifacts are usable.
        var artifactRejectionReason = GetArtifactRejectionReason(
            artifacts,
            descriptor,
            requireCustomerRead);
        if (artifactRejectionReason is not null)
        {
            // If the exact canonical comparison is unavailable, keep the safe
            // unknown/pending contract instead.
            var noPriorAcceptance = await TryReadNoPriorAcceptanceAsync(
                    request,
                    authority,
                    timing,
                    cancellationToken).ConfigureAwait(false);
            // The client is told the command is known not committed only when the journal confirms
            // it never saw the identity and the reason is not requires_online. Otherwise the flag
            // stays null, meaning unknown. The detached warmup is returned so the caller can
            // prefetch artifacts for a retry.
            var exactReplayMismatch = noPriorAcceptance == true
                && artifactRejectionReason != "edge_pos_payment_kernel_requires_online";
            return Reject(
                artifactRejectionReason,
                artifacts.DetachedWarmup,
                knownNotCommitted: exactReplayMismatch ? true : null);
        }
        // From here on, the pins and principal rotation come from the artifacts, replacing the
        // placeholder arguments.
        bundlePins = artifacts.BundlePins;
        principalLeaseRotation = artifacts.PrincipalLeaseRotation;
        // The exact rotated token already inside the artifact authority
        // becomes the effective print authorization for the remainder of
        // this append.
        printAuthorityRequest = CreateEffectiveAcquisitionRequest(
            printAuthorityRequest,
            principalLeaseRotation);

        // A cash create needs a register fence from the lease. The fence is proven and turned into
        // a pin, then spliced into the pin list. Example: artifact pins [A, B,
        // pos-customer-read-v1] become [A, B, fence, pos-customer-read-v1]; without a customer
        // read, [A, B] become [A, B, fence].
        if (string.Equals(draft.CommandType, "payment.cash-created", StringComparison.Ordinal))
        {
            if (leaseResult.CashRegisterFence is not { } fence)
            {
                return Reject("edge_pos_payment_capability_lease_rejected");
            }
            if (!TryCreateCashFencePin(
                draft,
                leaseResult.State,
                fence,
                trustedAfterLeaseUtc,
                out var fencePin))
            {
                return Reject("edge_pos_payment_kernel_rejected");
            }
            if (requireCustomerRead)
            {
                // POS inserts the fence between Order and the customer-read
                // baseline in the immutable command manifest.
                if (bundlePins.IsDefaultOrEmpty
                    || !string.Equals(
                        bundlePins[^1].BundleType,
                        "pos-customer-read-v1",
                        StringComparison.Ordinal))
                {
                    return Reject("edge_pos_payment_runtime_unavailable");
                }

                var customerRead = bundlePins[^1];
                bundlePins = bundlePins.RemoveAt(bundlePins.Length - 1).Add(fencePin);
                bundlePins = bundlePins.Add(customerRead);
            }
            else
            {
                bundlePins = bundlePins.Add(fencePin);
            }
        }

        IHybridEdgeCommandJournalV2TransactionalSideEffect? transactionalSideEffect = null;
        if (draft.ValueLedgerClaim is { } valueLedgerClaim)
        {
            // A draft carrying both a cash claim and a value-ledger claim is refused, as is any
            // value-ledger claim when no ledger store was supplied.
            if (draft.CashClaim is not null || _valueLedgerStore is null)
            {
                return Reject("edge_pos_payment_value_ledger_evidence_unavailable");
            }

            var orderCustomerStableSyncId = (
                string?)null;
            // Customer-id-only store credit and loyalty claims need exactly one signed
            // order-to-customer binding for this order; the resolved customer id is handed to the
            // debit preparation, and stays null for other claims.
            if (RequiresSignedOrderCustomerBinding(valueLedgerClaim)
                && !TryResolveSignedOrderCustomerStableSyncId(
                    artifacts.OrderCustomerBindings,
                    draft.OrderStableSyncId,
                    out orderCustomerStableSyncId))
            {
                return Reject(
                    "edge_pos_payment_value_ledger_evidence_unavailable");
            }

            // Prepares but does not commit the debit. Its side effect is handed to the journal
            // append, so the debit travels in the same transactional append as the command.
            var valueLedger = await _valueLedgerStore.PrepareDebitAsync(
                authority.BusinessId,
                valueLedgerClaim,
                draft.Amount,
                request.OperationId,
                request.IdempotencyKey,
                orderCustomerStableSyncId,
                printAuthorityRequest,
                cancellationToken).ConfigureAwait(false);
            if (!valueLedger.IsReady
                || valueLedger.Claim is null
                || valueLedger.SideEffect is null)
            {
                // A not-ready ledger result returns its warmup intents, so the caller can queue
                // customer or gift-card warmups after responding.
                return Reject(
                    MapValueLedgerReason(valueLedger.Reason),
                    customerWarmupIntent: valueLedger.CustomerWarmupIntent,
                    giftCardWarmupIntent: valueLedger.GiftCardWarmupIntent);
            }

            // The prepared claim replaces the submitted one, so the canonical payload built in
            // AppendAsync carries the ledger's version of the claim.
            draft = draft with { ValueLedgerClaim = valueLedger.Claim };
            transactionalSideEffect = valueLedger.SideEffect;
        }

        // The post-lease trusted instant, not the first clock read, is passed on.
        return await AppendAsync(
            request,
            draft,
            descriptor,
            authority,
            printAuthorityRequest,
            bundlePins,
            leaseResult.State,
            transactionalSideEffect,
            configuration,
            authenticatedLease,
            trustedAfterLeaseUtc,
            timing,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the typed command from request identity, authority, lease id and fencing epoch,
    /// payload and pins. It then evaluates kernel evidence. When a print-authority request is
    /// present, it first looks for an exact duplicate and otherwise attaches print authority before
    /// appending. Only Inserted or ExactDuplicate outcomes with a full receipt become Accepted.
    /// </summary>
    private async Task<HybridEdgePosPaymentCommandIntakeResultV2> AppendAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgePosPaymentCommandDraftV2 draft,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeBundleAcquisitionAuthorityBinding authority,
        HybridEdgeBundleAcquisitionRequest? printAuthorityRequest,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> bundlePins,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        IHybridEdgeCommandJournalV2TransactionalSideEffect? transactionalSideEffect,
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        DateTimeOffset? trustedNowUtc,
        PaymentIntakeTiming timing,
        CancellationToken cancellationToken)
    {
        // These canonical payload bytes are zeroed in the finally block on every exit, including
        // exceptions.
        var canonicalPayload = HybridEdgePosPaymentCommandParserV2.CreateCanonicalPayload(draft);
        try
        {
            // Branch is passed as null, matching the branchless requests accepted by
            // IsSupportedOperation. The lease id is formatted as a lowercase hyphenated GUID.
            var command = HybridEdgeTypedPosCommandV2.Create(
                descriptor,
                request.OperationId,
                request.IdempotencyKey,
                authority.BusinessId,
                null,
                authority.NodeId,
                authority.DeviceId,
                authority.UserId,
                authority.UserScopeSha256,
                authority.RoleVersion,
                lease.LeaseId.ToString("D"),
                lease.FencingEpoch,
                request.CreatedAtUtc!.Value,
                draft.OrderStableSyncId,
                draft.ExpectedOrderVersion,
                canonicalPayload,
                bundlePins);
            var leaseBinding = CreateLeaseBinding(lease);
            HybridEdgeCommandKernelEvidenceV2 evidence;
            try
            {
                var evidenceStartedTimestamp = Stopwatch.GetTimestamp();
                // InvalidDataException from evidence evaluation becomes kernel_rejected, and
                // value-ledger exceptions keep their mapped reason. Other listed exception types
                // escape to TryAcceptPostAdmissionAsync and are logged at stage
                // payment_kernel_append.
                evidence = await _evidenceBuilder.EvaluateAsync(
                    command,
                    leaseBinding,
                    cancellationToken).ConfigureAwait(false);
                timing.EvidencePreflightMs += ElapsedMilliseconds(evidenceStartedTimestamp);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (HybridEdgePosPaymentValueLedgerException exception)
            {
                return Reject(MapValueLedgerReason(exception.Reason));
            }
            catch (InvalidDataException exception)
            {
                _logger?.LogWarning(
                    exception,
                    "Payment exact shared-kernel evidence was rejected. CommandType={CommandType}",
                    descriptor.CommandType);
                return Reject("edge_pos_payment_kernel_rejected");
            }
            HybridEdgeCommandJournalV2AppendResult durableResult;
            try
            {
                // Without a ledger side effect, the short constructor is used. With one, the three
                // authority slots are explicitly null, and print authority may be filled in below
                // with a with-expression.
                var appendRequest = transactionalSideEffect is null
                    ? new HybridEdgeCommandJournalV2AppendRequest(
                        command,
                        evidence,
                        leaseBinding,
                        request.OperationalEnvelope)
                    : new HybridEdgeCommandJournalV2AppendRequest(
                        command,
                        evidence,
                        leaseBinding,
                        request.OperationalEnvelope,
                        transactionalSideEffect,
                        PrintAuthority: null,
                        FullOfflineShiftPrintAuthority: null,
                        RegisterOpenAuthority: null);
                // TryAcceptCreateAsync always passes a request here, so for payments from this
                // class the duplicate lookup and print-authority step always run.
                if (printAuthorityRequest is not null)
                {
                    var existingReceiptStartedTimestamp = Stopwatch.GetTimestamp();
                    // Checked before print authority is acquired, so an exact duplicate returns
                    // its earlier receipt without needing a new print authority.
                    durableResult = await _journalStore.ResolveAcceptedAsync(
                        appendRequest,
                        cancellationToken).ConfigureAwait(false);
                    timing.ExistingReceiptLookupMs += ElapsedMilliseconds(
                        existingReceiptStartedTimestamp);
                    if (durableResult.Outcome == HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate)
                    {
                        // A duplicate missing a receipt id, a positive sequence or a canonical
                        // hash is treated as a journal failure rather than a fresh insert.
                        if (durableResult.ReceiptId is not [_, ..] replayReceiptId
                            || durableResult.LocalSequence is not > 0
                            || !IsCanonicalSha256(durableResult.DeterministicResultHash))
                        {
                            return RejectJournalUnavailable(
                                descriptor.CommandType,
                                "exact_replay_evidence_invalid");
                        }

                        var wakeStartedTimestamp = Stopwatch.GetTimestamp();
                        var replay = await AcceptAndWakeAsync(
                            command.OperationId,
                            replayReceiptId,
                            durableResult.LocalSequence!.Value,
                            durableResult.DeterministicResultHash,
                            durableResult.Outcome,
                            command,
                            cancellationToken).ConfigureAwait(false);
                        timing.AcceptWakeMs += ElapsedMilliseconds(wakeStartedTimestamp);
                        return replay;
                    }
                    if (_printAuthorityAcquisition is null)
                    {
                        return RejectJournalUnavailable(
                            descriptor.CommandType,
                            "print_authority_dependency_missing");
                    }

                    var printAuthorityStartedTimestamp = Stopwatch.GetTimestamp();
                    // The print authority is bound to this node, user and the lease's cloud bridge
                    // device, using the effective request that may carry a rotated principal
                    // token.
                    var printAuthority = await _printAuthorityAcquisition.AcquireCachedAsync(
                        printAuthorityRequest,
                        authority.NodeId,
                        authority.UserId,
                        lease.CloudBridgeDeviceId,
                        cancellationToken).ConfigureAwait(false);
                    timing.PrintAuthorityMs += ElapsedMilliseconds(printAuthorityStartedTimestamp);
                    if (!printAuthority.IsAvailable || printAuthority.PrintAuthority is null)
                    {
                        // The acquirer's reason is reduced to a short tag by
                        // NormalizePrintAuthorityFailure before logging; the client still receives
                        // the generic journal_unavailable reason.
                        return RejectJournalUnavailable(
                            descriptor.CommandType,
                            "print_authority_acquire",
                            NormalizePrintAuthorityFailure(printAuthority.Reason));
                    }
                    appendRequest = appendRequest with
                    {
                        PrintAuthority = printAuthority.PrintAuthority
                    };
                }

                var evidenceStartedTimestamp = Stopwatch.GetTimestamp();
                // Timed into JournalAppendMs. The append may itself report ExactDuplicate or
                // Conflict, which are handled below.
                durableResult = await _journalStore.AppendAsync(
                    appendRequest,
                    cancellationToken).ConfigureAwait(false);
                timing.JournalAppendMs += ElapsedMilliseconds(evidenceStartedTimestamp);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidDataException exception)
            {
                // An append rejected with InvalidDataException is logged with a fixed stage name
                // and collapsed into journal_unavailable.
                _logger?.LogWarning(
                    exception,
                    "Payment journal append was rejected after exact shared-kernel evaluation. "
                    + "CommandType={CommandType}, Stage={Stage}, ExceptionType={ExceptionType}",
                    descriptor.CommandType,
                    "journal_append",
                    exception.GetType().Name);
                return RejectJournalUnavailable(
                    descriptor.CommandType,
                    "journal_append_invalid_data");
            }

            // Both new inserts and exact duplicates are accepted, but only with a non-empty
            // receipt id, a positive local sequence and a canonical lowercase hash.
            if ((durableResult.Outcome is HybridEdgeCommandJournalV2AppendOutcome.Inserted
                    or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate)
                && durableResult.ReceiptId is [_, ..] receiptId
                && durableResult.LocalSequence is > 0
                && durableResult.DeterministicResultHash is { } resultHash
                && IsCanonicalSha256(resultHash))
            {
                var wakeStartedTimestamp = Stopwatch.GetTimestamp();
                var result = await AcceptAndWakeAsync(
                    command.OperationId,
                    receiptId,
                    durableResult.LocalSequence!.Value,
                    resultHash,
                    durableResult.Outcome,
                    command,
                    cancellationToken).ConfigureAwait(false);
                timing.AcceptWakeMs += ElapsedMilliseconds(wakeStartedTimestamp);
                return result;
            }

            // A Conflict outcome gets its own reason. Any other outcome, including Inserted with
            // an incomplete receipt, becomes journal_unavailable.
            return durableResult.Outcome switch
            {
                HybridEdgeCommandJournalV2AppendOutcome.Conflict
                    => Reject("edge_pos_payment_journal_conflict"),
                _ => RejectJournalUnavailable(
                    descriptor.CommandType,
                    "journal_append_outcome")
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }
    /// <summary>
    /// Swaps in the rotated principal token when artifacts supplied a rotation; otherwise the
    /// original request is kept.
    /// </summary>
    private static HybridEdgeBundleAcquisitionRequest CreateEffectiveAcquisitionRequest(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation? rotation)
        => rotation is null
            ? request
            : request.WithPrincipalLease(rotation.Token);

    /// <summary>
    /// Proves the fence against the lease and the trusted instant, then decodes the fence envelope
    /// with the strict options and validates its payload against every lease identity field. The
    /// register id, shift id and epoch must equal the draft's cash claim. Every listed failure
    /// returns false with a null pin, and both byte buffers are zeroed on all exits.
    /// </summary>
    private static bool TryCreateCashFencePin(
        HybridEdgePosPaymentCommandDraftV2 draft,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence,
        DateTimeOffset trustedNowUtc,
        out HybridEdgeCommandDispatchBundlePinV2 pin)
    {
        // Assigned first so the out parameter is set on every early return.
        pin = null!;
        var claim = draft.CashClaim;
        // A cash-created draft without a cash claim cannot get a fence pin.
        if (claim is null) return false;

        var envelopeUtf8 = Array.Empty<byte>();
        var canonicalPayload = Array.Empty<byte>();
        try
        {
            // Re-prove this command's own lease row, device, content, and
            // active interval immediately before serializing its manifest pin.
            HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(
                fence,
                lease);
            if (!HybridEdgeOfflineCashRegisterFenceStateContractV2.IsActiveAt(
                    fence,
                    trustedNowUtc))
            {
                return false;
            }

            envelopeUtf8 = fence.GetCanonicalEnvelopeUtf8();
            var envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(
                envelopeUtf8,
                EnvelopeJson);
            if (envelope is null) return false;
            canonicalPayload = envelope.DecodeCanonicalPayloadUtf8();
            // Every identity the lease carries, plus the fence's register id and epoch, must match
            // the decoded payload, or validation throws.
            var parsed = PosCashRegisterFencePayloadV2Validator.ParseAndValidate(
                canonicalPayload,
                lease.BusinessId,
                lease.NodeId,
                lease.LocalDeviceId,
                lease.CloudBridgeDeviceId.ToString("D"),
                lease.BridgeTokenId.ToString("D"),
                lease.UserId.ToString("D"),
                lease.UserScopeSha256,
                lease.RoleVersion,
                lease.LeaseId.ToString("D"),
                lease.FencingEpoch,
                fence.RegisterSyncId.ToString("D"),
                fence.RegisterEpoch);
            // Ordinal comparisons, so a register or shift id differing only in letter case does
            // not match.
            if (!string.Equals(
                    claim.RegisterStableSyncId,
                    parsed.RegisterSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    claim.CashShiftStableSyncId,
                    parsed.ShiftSyncId,
                    StringComparison.Ordinal)
                || claim.RegisterEpoch != parsed.RegisterEpoch)
            {
                return false;
            }

            // Pinned as type pos-cash-register-fence-v2 with a null branch, the fence envelope
            // hash, and the envelope's snapshot version and payload hash.
            pin = new HybridEdgeCommandDispatchBundlePinV2(
                "pos-cash-register-fence-v2",
                lease.BusinessId,
                null,
                lease.UserScopeSha256,
                lease.RoleVersion,
                lease.NodeId,
                lease.LocalDeviceId,
                fence.EnvelopeSha256,
                envelope.Manifest.SnapshotVersion,
                envelope.PayloadSha256);
            return true;
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or FormatException
                or InvalidDataException
                or InvalidOperationException
                or JsonException)
        {
            pin = null!;
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelopeUtf8);
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Returns false before building anything when configuration lacks a non-empty device id or an
    /// API URL, or when the binding's user id is not a non-empty GUID in D format. For example, a
    /// braced GUID fails the D-format parse. Constructor ArgumentExceptions also return false with
    /// a null request.
    /// </summary>
    private static bool TryCreateLeaseRequest(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePrincipalLeaseRotation? rotation,
        Configuration configuration,
        DateTimeOffset trustedNowUtc,
        out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    {
        request = null;
        if (configuration.DeviceId is not { } cashierDeviceId
            || cashierDeviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(configuration.ApiUrl)
            || !Guid.TryParseExact(binding.UserId, "D", out var cashierUserId)
            || cashierUserId == Guid.Empty)
        {
            return false;
        }

        try
        {
            request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
                new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
                    configuration.ApiUrl,
                    binding.AcquisitionRequest.DeviceToken,
                    binding.DeviceId,
                    // Use the rotated continuity token when one is supplied,
                    // but never widen the immutable AcquisitionRequest.
                    rotation?.Token ?? binding.AcquisitionRequest.PrincipalLease,
                    binding.AcquisitionRequest.ManagedLanSessionId),
                new HybridEdgePrincipalLeaseLocatorExpectation(
                    cashierDeviceId,
                    binding.BusinessId,
                    binding.NodeId,
                    binding.DeviceId,
                    cashierUserId,
                    binding.RoleVersion,
                    rotation?.ExpiresAtUtc ?? binding.PrincipalLeaseExpiresAtUtc),
                null,
                binding.ManagedLanExpectation,
                trustedNowUtc);
            return true;
        }
        catch (ArgumentException)
        {
            request = null;
            return false;
        }
    }

    /// <summary>
    /// Re-proves the common and immutable local binding before writes consume
    /// a lease or create a new artifact capability.
    /// </summary>
    private static string? GetLeaseBindingMismatch(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeBundleAcquisitionAuthorityBinding authority,
        HybridEdgePosCommandDescriptorV2 descriptor,
        DateTimeOffset trustedNowUtc,
        HybridEdgePrincipalLeaseLocator? currentPrincipal)
    {
        // Checks run in a fixed order and the first failing check names the returned tag. The
        // caller logs only that tag, never lease values.
        if (lease is null)
        {
            return "lease_missing";
        }
        // The authority user id must be a D-format GUID to compare with the lease's GUID user id
        // below.
        if (!Guid.TryParseExact(authority.UserId, "D", out var authorityUserId))
        {
            return "authority_user_invalid";
        }
        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        }
        catch (ArgumentException)
        {
            return "lease_state_invalid";
        }

        if (lease.BusinessId != authority.BusinessId)
        {
            return "business";
        }
        // Any branch-scoped lease is refused; these payment commands are created with a null
        // branch.
        if (lease.BranchId.HasValue)
        {
            return "branch";
        }
        // The lease must descend from the currently located principal lease.
        if (!HybridEdgeOfflineCapabilityPrincipalContinuity.Matches(
                lease,
                currentPrincipal))
        {
            return "parent_principal";
        }
        if (lease.UserId != authorityUserId)
        {
            return "user";
        }
        if (lease.RoleVersion != authority.RoleVersion)
        {
            return "role_version";
        }
        if (lease.CommandContractVersion != descriptor.CommandContractVersion)
        {
            return "command_contract";
        }
        if (!string.Equals(lease.CommandType, descriptor.CommandType, StringComparison.Ordinal))
        {
            return "command_type";
        }
        if (!string.Equals(lease.EngineVersion, descriptor.EngineVersion, StringComparison.Ordinal))
        {
            return "engine";
        }
        if (!string.Equals(lease.NodeId, authority.NodeId, StringComparison.Ordinal))
        {
            return "node";
        }
        if (!string.Equals(lease.LocalDeviceId, authority.DeviceId, StringComparison.Ordinal))
        {
            return "device";
        }
        if (!string.Equals(lease.UserScopeSha256, authority.UserScopeSha256, StringComparison.Ordinal))
        {
            return "user_scope";
        }
        if (!string.Equals(lease.ScopeKey, descriptor.OfflineLeaseScopeKey, StringComparison.Ordinal))
        {
            return "scope_key";
        }
        if (!string.Equals(lease.Capability, descriptor.RequiredCapability, StringComparison.Ordinal))
        {
            return "capability";
        }
        if (!string.Equals(lease.Permission, descriptor.RequiredLeasePermission, StringComparison.Ordinal))
        {
            return "permission";
        }
        // Checked even though this payment's capability does not use the parent grants, as the
        // summary above notes.
        if (!HasExactRequiredUserPermissionBinding(lease, descriptor))
        {
            return "required_user_permission";
        }
        // Uses the instant read after lease acquisition.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNowUtc))
        {
            return "active_time";
        }

        return null;
    }

    /// <summary>
    /// Re-proves the exact descriptor-sorted parent User grants even though
    /// this payment's current capability does not use them.
    /// </summary>
    private static bool HasExactRequiredUserPermissionBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // Requires both an ordinal element-by-element match with the descriptor's expected list
        // and a fixed-time equal hash of that list. Example: the same permissions in a different
        // order fail the sequence check. Argument or data exceptions from either helper count as a
        // mismatch.
        try
        {
            var expectedUserPermissions =
                HybridEdgeRequiredUserPermissionsV2.RequireExact(
                    descriptor,
                    lease.RequiredUserPermissions);
            return lease.RequiredUserPermissions.SequenceEqual(
                    expectedUserPermissions,
                    StringComparer.Ordinal)
                && HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                    lease.RequiredUserPermissionsSha256,
                    HybridEdgeRequiredUserPermissionsV2.ComputeSha256(
                        expectedUserPermissions));
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// The cash fence pin comes from the lease, not from artifacts, so it is excluded from the
    /// count. Example: required types [X, Y, pos-cash-register-fence-v2] with a customer read give
    /// 2 + 1 = 3 expected artifact pins.
    /// </summary>
    private static int ExpectedAcquiredArtifactPinCount(
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool requireCustomerRead)
        => descriptor.RequiredBundleTypes.Count(
            bundleType => !string.Equals(
                bundleType,
                "pos-cash-register-fence-v2",
                StringComparison.Ordinal))
            + (requireCustomerRead ? 1 : 0);

    /// <summary>
    /// Returns true when the journal reports the identity as not observed. It returns false for any
    /// other status, including a null status, because the lifted comparison yields false. It
    /// returns null when no envelope exists or the lookup fails with a listed exception.
    /// </summary>
    private async Task<bool?> TryReadNoPriorAcceptanceAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding authority,
        PaymentIntakeTiming timing,
        CancellationToken cancellationToken)
    {
        try
        {
            // Without the operational envelope no identity can be observed, so the answer stays
            // unknown.
            if (request.OperationalEnvelope is null)
            {
                return null;
            }

            // The identity is the operation id, idempotency key and canonical envelope hash,
            // scoped below to business, node, device, user and role version.
            var lookup = new HybridEdgeCommandJournalV2OperationalIdentityLookup(
                request.OperationId,
                request.IdempotencyKey,
                request.OperationalEnvelope.ComputeCanonicalSha256());
            var existingReceiptStartedTimestamp = Stopwatch.GetTimestamp();
            var identityStatus = await _journalStore
                .ReadOperationalIdentityStatusAsync(
                    lookup,
                    authority.BusinessId,
                    authority.NodeId,
                    authority.DeviceId,
                    authority.UserId,
                    authority.RoleVersion,
                    cancellationToken)
                .ConfigureAwait(false);
            timing.ExistingReceiptLookupMs += ElapsedMilliseconds(
                existingReceiptStartedTimestamp);
            return identityStatus?.Kind
                == HybridEdgeCommandJournalV2OperationalIdentityResultKind.NotObserved;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        // Leave the unknown/pending status intact for corruption or local
        // storage failure instead of overclaiming safety.
        catch (Exception exception)
            when (exception is ArgumentException
                or InvalidOperationException
                or InvalidDataException)
        {
            _logger?.LogDebug(
                "Payment pre-append identity observation unavailable. ExceptionType={ExceptionType}",
                exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Unavailable artifacts, or a pin count other than ExpectedAcquiredArtifactPinCount, keep only
    /// the pending or integrity-invalid reasons and collapse the rest to runtime_unavailable.
    /// Available artifacts with any collection mode other than manual-external-record give
    /// requires_online.
    /// </summary>
    private static string? GetArtifactRejectionReason(
        HybridEdgePosPaymentArtifactAcquisitionResultV2 artifacts,
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool requireCustomerRead)
    {
        if (!artifacts.IsAvailable
            || artifacts.BundlePins.Length != ExpectedAcquiredArtifactPinCount(
                descriptor,
                requireCustomerRead))
        {
            return artifacts.Reason is "edge_pos_payment_artifact_pending"
                or "edge_pos_payment_artifact_integrity_invalid"
                ? artifacts.Reason
                : "edge_pos_payment_runtime_unavailable";
        }
        if (!string.Equals(
                artifacts.PaymentCollectionMode,
                "manual-external-record",
                StringComparison.Ordinal))
        {
            return "edge_pos_payment_kernel_requires_online";
        }

        return null;
    }

    private static HybridEdgeOfflineCapabilityLeaseBinding CreateLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease)
        => HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease);

    /// <summary>
    /// Only Unavailable and RateLimited count as retryable unavailability; any other kind,
    /// including Acquired after a binding mismatch, is reported as rejected.
    /// </summary>
    private static string MapLeaseFailure(
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind kind)
        => kind is HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Unavailable
            or HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.RateLimited
            ? "edge_pos_payment_capability_lease_unavailable"
            : "edge_pos_payment_capability_lease_rejected";

    /// <summary>
    /// Insufficient balance is the only ledger reason shown to the client; every other reason
    /// becomes evidence_unavailable.
    /// </summary>
    private static string MapValueLedgerReason(string reason)
        => reason == "edge_pos_payment_value_ledger_insufficient_balance"
            ? reason
            : "edge_pos_payment_value_ledger_evidence_unavailable";

    private static bool RequiresSignedOrderCustomerBinding(
        HybridEdgePosPaymentValueLedgerClaimV1 claim)
        => claim.IsCustomerIdOnlyStoreCredit || claim.IsCustomerIdOnlyLoyalty;

    /// <summary>
    /// A default array or a non-canonical order id fails at once. Take(2) is enough to detect
    /// ambiguity: two bindings for the same order give two matches and false. A single match must
    /// carry a canonical customer id.
    /// </summary>
    private static bool TryResolveSignedOrderCustomerStableSyncId(
        ImmutableArray<HybridEdgePosPaymentSignedOrderCustomerBindingV1> bindings,
        string orderStableSyncId,
        out string? customerStableSyncId)
    {
        customerStableSyncId = null;
        if (bindings.IsDefault || !IsCanonicalStableSyncId(orderStableSyncId)) return false;

        var matches = bindings
            .Where(binding => string.Equals(
                binding.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matches.Length != 1
            || !IsCanonicalStableSyncId(matches[0].CustomerStableSyncId))
        {
            return false;
        }
        customerStableSyncId = matches[0].CustomerStableSyncId;
        return true;
    }

    /// <summary>
    /// Canonical here means a non-empty GUID in lowercase D format. An uppercase string parses but
    /// fails the ordinal round-trip comparison, because ToString("D") produces lowercase.
    /// </summary>
    private static bool IsCanonicalStableSyncId(string? value)
        => value is not null
            && Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty
            && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Used only to choose between body_invalid and operation_unsupported. It requires a payment or
    /// order entity, one of the two payment operation types, schema 1, no branch and a non-default
    /// creation time with zero offset.
    /// </summary>
    private static bool IsSupportedOperation(
        HybridEdgeOperationIntakeRequestV2 request)
        => (request.EntityType.Equals("payment", StringComparison.Ordinal)
            || request.EntityType.Equals("order", StringComparison.Ordinal))
            && request.OperationType is "payment.manual-created" or "payment.cash-created"
            && request.SchemaVersion == 1
            && request.BranchId is null
            && request.CreatedAtUtc is { } createdAt
            && createdAt != default
            && createdAt.Offset == TimeSpan.Zero;

    /// <summary>
    /// Both payment command types share one engine version; any other type throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string RequiredEngineVersion(string commandType)
        => commandType switch
        {
            "payment.manual-created"
                or "payment.cash-created"
                => "pos-payment-create-kernel-v2",
            _ => throw new ArgumentOutOfRangeException(nameof(commandType))
        };

    /// <summary>
    /// Every rejection goes through this method. A null knownNotCommitted means the commit state is
    /// unknown, and warmup intents are carried only when supplied.
    /// </summary>
    private static HybridEdgePosPaymentCommandIntakeResultV2 Reject(
        string reason,
        HybridEdgePosPaymentArtifactWarmupRequestV2? detachedWarmup = null,
        HybridEdgePosPaymentCustomerValueLedgerWarmupIntentV1? customerWarmupIntent = null,
        HybridEdgePosPaymentGiftCardWarmupIntentV1? giftCardWarmupIntent = null,
        bool? knownNotCommitted = null)
        => HybridEdgePosPaymentCommandIntakeResultV2.Rejected(
            reason,
            detachedWarmup,
            customerWarmupIntent,
            giftCardWarmupIntent,
            knownNotCommitted);

    /// <summary>
    /// The stage and detail reach the log only; the client always receives journal_unavailable.
    /// </summary>
    private HybridEdgePosPaymentCommandIntakeResultV2 RejectJournalUnavailable(
        string commandType,
        string stage,
        string detail = "none")
    {
        _logger?.LogWarning(
            "Payment journal admission failed closed. "
            + "CommandType={CommandType}, Stage={Stage}, Detail={Detail}",
            commandType,
            stage,
            detail);
        return Reject("edge_pos_payment_journal_unavailable");
    }

    /// <summary>
    /// Maps the three known print-authority reasons to short log tags; anything else, including
    /// null, becomes "unknown".
    /// </summary>
    private static string NormalizePrintAuthorityFailure(string? reason)
        => reason switch
        {
            "edge_operation_bound_print_authority_request_invalid"
                => "request_invalid",
            "edge_operation_bound_print_authority_bundle_unavailable"
                => "bundle_unavailable",
            "edge_operation_bound_print_authority_integrity_invalid"
                => "integrity_invalid",
            _ => "unknown"
        };

    /// <summary>
    /// Requires exactly 64 characters of lowercase hex; an uppercase digest fails.
    /// </summary>
    private static bool IsCanonicalSha256(string? value)
        => value is not null
            && value.Length == 64
            && value.All(static character
                => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Dispatch is signalled only for a fresh Inserted outcome, so duplicates and stored
    /// acceptances do not wake it again. A missing result projection is logged but the command is
    /// still reported as Accepted, with a null projection.
    /// </summary>
    private async Task<HybridEdgePosPaymentCommandIntakeResultV2> AcceptAndWakeAsync(
        string operationId,
        string receiptId,
        long localSequence,
        string resultSha256,
        HybridEdgeCommandJournalV2AppendOutcome outcome,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        if (outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted)
        {
            _dispatchWakeSignal.Signal();
        }

        var acceptedResult = await HybridEdgePosPaymentAcceptedResultProjectionV2
            .TryReadExactAsync(
                _aggregateOverlayStore,
                command,
                receiptId,
                localSequence,
                resultSha256,
                cancellationToken)
            .ConfigureAwait(false);
        if (acceptedResult is null)
        {
            _logger?.LogWarning(
                "Payment journal accepted without an exact local result projection. "
                + "CommandType={CommandType}, LocalSequence={LocalSequence}",
                command.CommandType,
                localSequence);
        }

        return HybridEdgePosPaymentCommandIntakeResultV2.Accepted(
            operationId,
            receiptId,
            localSequence,
            resultSha256,
            acceptedResult);
    }

    /// <summary>
    /// Total time runs from the timing object's creation. Anything under 250 ms is not logged, and
    /// logging exceptions are swallowed so the returned result stays unchanged.
    /// </summary>
    private void LogSlowAcceptance(PaymentIntakeTiming timing)
    {
        var totalMilliseconds = ElapsedMilliseconds(timing.StartedTimestamp);
        if (totalMilliseconds < 250d) return;
        try
        {
            _logger?.LogInformation(
                "Hybrid Edge POS payment intake timing. "
                + "CommandType={CommandType}, TotalMs={TotalMs}, "
                + "RetentionWaitMs={RetentionWaitMs}, "
                + "LeaseAcquisitionMs={LeaseAcquisitionMs}, "
                + "ArtifactAcquisitionMs={ArtifactAcquisitionMs}, "
                + "EvidencePreflightMs={EvidencePreflightMs}, "
                + "ExistingReceiptLookupMs={ExistingReceiptLookupMs}, "
                + "PrintAuthorityMs={PrintAuthorityMs}, "
                + "JournalAppendMs={JournalAppendMs}, "
                + "AcceptWakeMs={AcceptWakeMs}",
                timing.CommandType,
                totalMilliseconds,
                timing.RetentionWaitMs,
                timing.LeaseAcquisitionMs,
                timing.ArtifactAcquisitionMs,
                timing.EvidencePreflightMs,
                timing.ExistingReceiptLookupMs,
                timing.PrintAuthorityMs,
                timing.JournalAppendMs,
                timing.AcceptWakeMs);
        }
        catch (Exception)
        {
            // Logging must not change an already resolved command.
        }
    }

    /// <summary>
    /// Converts a Stopwatch timestamp into elapsed milliseconds using Stopwatch.GetElapsedTime.
    /// </summary>
    private static double ElapsedMilliseconds(long startedTimestamp)
        => Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;

    /// <summary>
    /// One instance per intake call, passed down by reference so each stage adds its duration with
    /// +=. Stages that never run stay at zero.
    /// </summary>
    private sealed class PaymentIntakeTiming
    {
        internal long StartedTimestamp { get; } = Stopwatch.GetTimestamp();
        internal string CommandType { get; set; } = "unknown";
        internal double RetentionWaitMs { get; set; }
        internal double LeaseAcquisitionMs { get; set; }
        internal double ArtifactAcquisitionMs { get; set; }
        internal double EvidencePreflightMs { get; set; }
        internal double ExistingReceiptLookupMs { get; set; }
        internal double PrintAuthorityMs { get; set; }
        internal double JournalAppendMs { get; set; }
        internal double AcceptWakeMs { get; set; }
    }
}
