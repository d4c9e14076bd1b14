/*
 * Decides whether a POS payment refund or reversal on an order can be accepted on this node
 * without the cloud, and if it can, writes it to the local command journal. The public entry
 * screens the request shape and checks that every required dependency is present. It then runs the
 * core inside the device-session coordinator. The core parses the payload, reads a trusted clock
 * once, derives the authority binding and the lease request, and reserves the lease retention
 * gate. Under that reservation it takes the active lease and cash register fence, pins cached
 * artifacts to the exact cash shift snapshot, binds the fence, evaluates kernel evidence and
 * appends the command. Anything it cannot prove locally returns requires-online, sometimes with a
 * background warm-up that runs after the response.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosPaymentRefundCommandIntakeService
{
    /// <summary>
    /// Strict envelope parsing for the cash register fence uses web defaults, matches property
    /// names case-sensitively, nests at most 8 levels and throws JsonException on unknown members.
    /// TryCreateCashFencePin turns that exception into a failed pin.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJson = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Every dependency below except the configuration service may be null. TryAcceptAsync answers
    /// requires-online when any of the eight kernel dependencies is missing. It does not check the
    /// overlay store or the logger.
    /// </summary>
    private ConfigurationService configurationService;
    private IHybridEdgeBundleClockHighWater? trustedClock;
    private IHybridEdgePosPaymentRefundArtifactAcquisitionService? artifactAcquisitionService;
    private IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2? leaseAcquisitionService;
    private HybridEdgePosPaymentRefundCommandEvidenceBuilder? evidenceBuilder;
    private HybridEdgeCommandJournalV2Store? commandJournalStore;
    private IHybridEdgeCommandDispatchWakeSignal? dispatchWakeSignal;
    private HybridEdgeDeviceSessionTransitionCoordinator? transitionCoordinator;
    private IHybridEdgeOfflineCapabilityLeaseRetentionGate? leaseRetentionGate;
    private HybridEdgeAggregateOverlayStoreV2? aggregateOverlayStore;
    private ILogger<HybridEdgePosPaymentRefundCommandIntakeService>? logger;

    /// <summary>
    /// Stores the dependencies as given. A partially wired instance is still constructible, and it
    /// answers requires-online instead of throwing.
    /// </summary>
    public HybridEdgePosPaymentRefundCommandIntakeService(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater? clock = null,
        IHybridEdgePosPaymentRefundArtifactAcquisitionService? artifactAcquisition = null,
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2? leaseAcquisition = null,
        HybridEdgePosPaymentRefundCommandEvidenceBuilder? evidenceBuilder = null,
        HybridEdgeCommandJournalV2Store? journalStore = null,
        IHybridEdgeCommandDispatchWakeSignal? dispatchWakeSignal = null,
        HybridEdgeDeviceSessionTransitionCoordinator? transitionCoordinator = null,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate? leaseRetentionGate = null,
        HybridEdgeAggregateOverlayStoreV2? aggregateOverlayStore = null,
        ILogger<HybridEdgePosPaymentRefundCommandIntakeService>? logger = null)
    {
        this.configurationService = configurationService;
        this.trustedClock = clock;
        this.artifactAcquisitionService = artifactAcquisition;
        this.leaseAcquisitionService = leaseAcquisition;
        this.evidenceBuilder = evidenceBuilder;
        this.commandJournalStore = journalStore;
        this.dispatchWakeSignal = dispatchWakeSignal;
        this.transitionCoordinator = transitionCoordinator;
        this.leaseRetentionGate = leaseRetentionGate;
        this.aggregateOverlayStore = aggregateOverlayStore;
        this.logger = logger;
    }
    /// <summary>
    /// Screens the request in a fixed order of cheap checks. An unsupported shape is rejected, and
    /// a descriptor with offline admission off is also rejected. Missing dependencies mean
    /// requires-online. Only after all of these does the core run under the transition coordinator.
    /// Every early result completes synchronously.
    /// </summary>
    internal Task<HybridEdgePosPaymentRefundIntakeResult> TryAcceptAsync(HybridEdgeOperationIntakeRequestV2 request, LocalNodeDeviceLeaseValidationResult authenticatedLease, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A request that fails Matches is refused outright, not deferred, because it could never
        // be admitted offline.
        if (!Matches(request)) return Task.FromResult(HybridEdgePosPaymentRefundIntakeResult.Rejected("edge_pos_payment_refund_operation_unsupported"));
        var descriptor = Descriptor(request.OperationType);
        if (!descriptor.OfflineAdmissionEnabled)
            return Task.FromResult(HybridEdgePosPaymentRefundIntakeResult.Rejected("edge_pos_payment_refund_offline_writes_disabled"));
        if (trustedClock == null || artifactAcquisitionService == null || leaseAcquisitionService == null || evidenceBuilder == null || commandJournalStore == null || dispatchWakeSignal == null || transitionCoordinator == null || leaseRetentionGate == null)
            return Task.FromResult(HybridEdgePosPaymentRefundIntakeResult.RequiresOnline("edge_pos_payment_refund_kernel_requires_online"));
        // The core receives the coordinator's token rather than the caller's. Cancellation inside
        // acceptance therefore follows whatever the coordinator passes down.
        return transitionCoordinator.RunCommandAcceptanceAsync(token =>
            TryAcceptCoreAsync(request, authenticatedLease, token),
            cancellationToken);
    }
    /// <summary>
    /// Accepts a payment refund or reversal offline: parse, bind the cashier, take the active
    /// lease, pin the exact cached artifacts with the lease's cash shift snapshot and fence,
    /// evaluate the kernel evidence and append the typed command. Anything the node cannot prove
    /// locally goes online, with a warm-up queued for after the response.
    /// </summary>
    private async Task<HybridEdgePosPaymentRefundIntakeResult> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // The descriptor is resolved again because the core runs as a separate callback.
        cancellationToken.ThrowIfCancellationRequested();
        var descriptor = Descriptor(request.OperationType);
        // Matches has already limited the type to the two payment operations, so any type other
        // than "payment.reversed" is a refund.
        var reversal = request.OperationType == "payment.reversed";
        HybridEdgePosPaymentRefundPayloadV1? refundPayload = null;
        HybridEdgePosPaymentReversalPayloadV1? reversalPayload = null;
        // Exactly one parser runs, chosen by the flag. A false result or a null payload both count
        // as an invalid body and are rejected.
        if (reversal
                ? !HybridEdgePosPaymentReversalCommandParser.TryParse(request, out reversalPayload) || reversalPayload is null
                : !HybridEdgePosPaymentRefundCommandParser.TryParse(request, out refundPayload) || refundPayload is null)
        {
            return HybridEdgePosPaymentRefundIntakeResult.Rejected(HybridEdgePosPaymentRefundIntakeResult.BodyInvalidReason);
        }

        // The pinned artifact set carries no customer read, so customer ledger changes go online.
        if ((reversalPayload?.CustomerFinancialMutation ?? refundPayload?.CustomerFinancialMutation) is not null)
        {
            return RequiresOnline();
        }

        // This single trusted instant is reused for the artifact window, the lease activity check
        // and the fence activity check. All three are judged at the same moment.
        DateTimeOffset trustedNow;
        try
        {
            trustedNow = await trustedClock!.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException)
        {
            return RequiresOnline();
        }

        var factory = new HybridEdgeBundleAcquisitionRequestFactory(configurationService);
        // The factory method depends on whether the authenticated lease carries a managed LAN
        // session binding. Both paths pass no rotation.
        var created = authenticatedLease?.ManagedLanSessionBinding is null
            ? factory.Create(authenticatedLease!, null, trustedNow)
            : factory.CreateManagedLan(authenticatedLease, null, trustedNow);
        var configuration = configurationService.GetConfiguration();
        // Any missing piece sends the request online. That includes a failed binding, a lease
        // request the configuration cannot support, or a user id that is not a hyphenated "D"
        // GUID.
        if (!created.IsCreated
            || created.Binding is not { } binding
            || !TryCreateLeaseRequest(binding, null, configuration, out var leaseRequest)
            || leaseRequest is null
            || !Guid.TryParseExact(binding.UserId, "D", out var userId))
        {
            return RequiresOnline();
        }

        // The principal lease token is located against the expectation built into the lease
        // request. The located bridge device and token ids feed the lease identity and the
        // continuity check in HasExactLeaseBinding.
        var locator = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
            binding.AcquisitionRequest.PrincipalLease,
            leaseRequest.PrincipalExpectation);
        if (!locator.IsLocated || locator.Locator is null)
        {
            return RequiresOnline();
        }

        // The branch is always null here, matching Matches and the lease check, which both require
        // a null branch.
        var identity = HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
            descriptor,
            binding.BusinessId,
            branchId: null,
            binding.NodeId,
            binding.DeviceId,
            locator.Locator.CloudBridgeDeviceId,
            locator.Locator.BridgeTokenId,
            userId,
            binding.UserScopeSha256,
            binding.RoleVersion);
        // The retention key comes from the full identity. Requests for the same principal and
        // descriptor therefore share one gate entry.
        var retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(identity);
        // These canonical bytes are zeroed in the outer finally. Any warm-up closure made before
        // then copies them first.
        var canonicalPayload = reversal
            ? reversalPayload!.CreateCanonicalPayload()
            : refundPayload!.CreateCanonicalPayload();
        try
        {
            // The shared reservation is held for the whole acceptance and released by await using
            // on every exit. If the gate cannot reserve, its unavailable exception is caught below
            // as requires-online.
            await using var reservation = await leaseRetentionGate!
                .ReserveSharedAsync(retentionKey, cancellationToken)
                .ConfigureAwait(false);
            using (reservation.Activate())
            {
                // The lease must be acquired and carry both a state and a cash register fence.
                // Otherwise the response goes online and queues a warm-up that also tries to
                // acquire the lease.
                var leaseResult = await leaseAcquisitionService!
                    .TryAcquireActiveAsync(leaseRequest, descriptor, cancellationToken)
                    .ConfigureAwait(false);
                if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired
                    || leaseResult.State is not { } lease
                    || leaseResult.CashRegisterFence is not { } fence)
                {
                    return RequiresOnline(CreateAfterResponseWarmup(
                        leaseRequest, binding, descriptor, retentionKey, canonicalPayload, acquireLease: true));
                }

                // The fresh flag is false, so a cached snapshot that matches the lease and fence
                // exactly is enough. A null snapshot skips artifact acquisition and is treated as
                // unavailable.
                var snapshot = await leaseAcquisitionService
                    .TryReadExactCachedCashShiftSnapshotAsync(lease, fence, requireFresh: false, cancellationToken)
                    .ConfigureAwait(false);
                var artifacts = snapshot is null
                    ? HybridEdgePosPaymentRefundArtifactAcquisitionResult.Unavailable
                    : await artifactAcquisitionService!.AcquireCachedWithExactCashShiftSnapshotAsync(
                            binding.AcquisitionRequest,
                            binding.NodeId,
                            binding.UserId,
                            descriptor,
                            snapshot,
                            cancellationToken)
                        .ConfigureAwait(false);
                // The reversal targets are valid on a half-open window, captured <= now < expires.
                // With a capture at 10:00 and expiry at 10:05, a trusted now of exactly 10:05 goes
                // online. The warm-up then skips lease acquisition, since a lease is already held.
                if (!artifacts.IsAvailable
                    || trustedNow < artifacts.ReversalTargetsCapturedAtUtc
                    || trustedNow >= artifacts.ReversalTargetsExpiresAtUtc)
                {
                    return RequiresOnline(CreateAfterResponseWarmup(
                        leaseRequest, binding, descriptor, retentionKey, canonicalPayload, acquireLease: false));
                }

                // An acquired lease can still differ from the current principal, descriptor or
                // time. Such a mismatch goes online without a warm-up.
                if (!HasExactLeaseBinding(lease, binding, descriptor, trustedNow, locator.Locator))
                {
                    return RequiresOnline();
                }

                // The overload matches the parsed payload type. A failed fence binding reports the
                // cash authority reason instead of the generic one.
                HybridEdgeCommandDispatchBundlePinV2? fencePin;
                var fenceBound = reversal
                    ? TryCreateCashFencePin(reversalPayload!, lease, fence, trustedNow, out fencePin)
                    : TryCreateCashFencePin(refundPayload!, lease, fence, trustedNow, out fencePin);
                if (!fenceBound || fencePin is null)
                {
                    return HybridEdgePosPaymentRefundIntakeResult.RequiresOnline(
                        HybridEdgePosPaymentRefundIntakeResult.CashAuthorityRequiredReason);
                }

                // && binds tighter than ||, so this reads as reversal-with-claim-and-rejected OR
                // refund-with-claim-and-rejected. A payload without a cash claim never queries the
                // journal.
                if (reversal && reversalPayload!.CashClaim is { } reversalClaim
                    && await HasCloudRejectedCashMovementAsync(binding, reversalClaim.CashShiftSyncId, request.OperationId, cancellationToken).ConfigureAwait(false)
                    || !reversal && refundPayload!.CashClaim is { } refundClaim
                    && await HasCloudRejectedCashMovementAsync(binding, refundClaim.CashShiftSyncId, request.OperationId, cancellationToken).ConfigureAwait(false))
                {
                    return HybridEdgePosPaymentRefundIntakeResult.RequiresOnline(
                        HybridEdgePosPaymentRefundIntakeResult.CloudRejectedCashShiftOnlineOnlyReason);
                }

                // The command carries the lease id and fencing epoch. It also carries the
                // CreatedAtUtc that Matches already proved non-default and UTC, and the artifact
                // pins with the fence pin added.
                var command = HybridEdgeTypedPosCommandV2.Create(
                    descriptor,
                    request.OperationId,
                    request.IdempotencyKey,
                    binding.BusinessId,
                    null,
                    binding.NodeId,
                    binding.DeviceId,
                    binding.UserId,
                    binding.UserScopeSha256,
                    binding.RoleVersion,
                    lease.LeaseId.ToString("D"),
                    lease.FencingEpoch,
                    request.CreatedAtUtc!.Value,
                    reversal ? reversalPayload!.OrderStableSyncId : refundPayload!.OrderStableSyncId,
                    reversal ? reversalPayload!.ExpectedOrderVersion : refundPayload!.ExpectedOrderVersion,
                    canonicalPayload,
                    artifacts.BundlePins.Add(fencePin));
                // The same lease binding is used for evaluating evidence and for the journal
                // append, so both see one lease.
                var leaseBinding = HybridEdgeOfflineCapabilityLeaseBinding.FromState(lease);
                HybridEdgeCommandKernelEvidenceV2 evidence;
                // Exceptions that mean the cloud or cash authority must decide become
                // requires-online. InvalidDataException is logged and rejected. Any other
                // exception propagates.
                try
                {
                    evidence = await evidenceBuilder!.EvaluateAsync(command, leaseBinding, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is HybridEdgePosPaymentRefundRequiresCloudException
                    or HybridEdgePosPaymentReversalRequiresCloudException
                    or HybridEdgePosPaymentRefundCashConflictException)
                {
                    return RequiresOnline();
                }
                catch (InvalidDataException exception)
                {
                    logger?.LogWarning(
                        exception,
                        "Payment return evidence was rejected. CommandType={CommandType}",
                        descriptor.CommandType);
                    return HybridEdgePosPaymentRefundIntakeResult.Rejected("edge_pos_payment_refund_kernel_rejected");
                }

                var appended = await commandJournalStore!.AppendAsync(
                        new HybridEdgeCommandJournalV2AppendRequest(
                            command,
                            evidence,
                            leaseBinding,
                            request.OperationalEnvelope!),
                        cancellationToken)
                    .ConfigureAwait(false);
                // Acceptance needs an inserted or exact-duplicate outcome, a non-empty receipt id,
                // a positive local sequence and a 64-character lowercase hex result hash. For
                // example, an inserted append with sequence 0 falls through to requires-online.
                if (appended.Outcome is HybridEdgeCommandJournalV2AppendOutcome.Inserted
                        or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate
                    && appended.ReceiptId is [_, ..] receiptId
                    && appended.LocalSequence is > 0
                    && IsCanonicalSha256(appended.DeterministicResultHash))
                {
                    return await AcceptAndWakeAsync(
                            command.OperationId,
                            receiptId,
                            appended.LocalSequence.Value,
                            appended.DeterministicResultHash!,
                            appended.Outcome,
                            command,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                // Only a journal conflict is a hard rejection. Every other unusable append result
                // defers to the cloud.
                return appended.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict
                    ? HybridEdgePosPaymentRefundIntakeResult.Rejected(HybridEdgePosPaymentRefundIntakeResult.JournalConflictReason)
                    : RequiresOnline();
            }
        }
        catch (Exception exception) when (exception is HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException
            or HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2
            or HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2)
        {
            return RequiresOnline();
        }
        finally
        {
            // Runs on every path, including early returns inside the reservation, so the payload
            // bytes never outlive the call.
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// A shift whose earlier drawer movement the cloud rejected is settled online only.
    /// </summary>
    private async Task<bool> HasCloudRejectedCashMovementAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string cashShiftStableSyncId,
        string operationId,
        CancellationToken cancellationToken)
        => commandJournalStore is IHybridEdgeLocalCurrentPaymentJournalV1 journal
           && await journal.HasCloudRejectedCashMovementAsync(
                   binding.BusinessId, binding.NodeId, cashShiftStableSyncId, cancellationToken, operationId)
               .ConfigureAwait(false);

    /// <summary>
    /// Only order entities with schema version 1, no branch, and a non-default creation time at
    /// zero offset qualify. A time of 12:00+02:00 fails even though it names a valid instant.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType == "order"
        && request.OperationType is "payment.refunded" or "payment.reversed"
        && request.SchemaVersion == 1
        && request.BranchId == null
        && request.CreatedAtUtc is { } createdAtUtc && createdAtUtc != default && createdAtUtc.Offset == TimeSpan.Zero;
    /// <summary>
    /// With no lease acquired, this returns the pre-lease instant unchanged. Otherwise it reads the
    /// clock again. Cancellation is rethrown, and any other failure returns null so the caller can
    /// treat the time as unknown.
    /// </summary>
    internal static async ValueTask<DateTimeOffset?> ResolvePostLeaseTrustedNowAsync(IHybridEdgeBundleClockHighWater trustedClock, bool leaseAcquired, DateTimeOffset trustedBeforeLease, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(trustedClock);
        if (!leaseAcquired) return trustedBeforeLease;
        try { return await trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// The registry lookup is fixed at contract version 1. The engine name is chosen by operation
    /// type, and every type other than "payment.reversed" maps to the refund kernel.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 Descriptor(string commandType) =>
        HybridEdgePosCommandRegistryV2.Require(
            commandType,
            1,
            commandType == "payment.reversed"
                ? "pos-payment-reversal-kernel-v2"
                : "pos-payment-refund-kernel-v1");
    /// <summary>
    /// Projects the refund's drawer flag and optional claim fields into the shared check. A missing
    /// claim yields three nulls.
    /// </summary>
    private static bool TryCreateCashFencePin(HybridEdgePosPaymentRefundPayloadV1 payload, HybridEdgeOfflineCapabilityLeaseStateV2 lease, HybridEdgeOfflineCashRegisterFenceStateV2 fence, DateTimeOffset trustedNowUtc, out HybridEdgeCommandDispatchBundlePinV2? pin) =>
        TryCreateCashFencePin(payload.AffectsCashDrawer, payload.CashClaim?.RegisterSyncId, payload.CashClaim?.CashShiftSyncId, payload.CashClaim?.RegisterEpoch, lease, fence, trustedNowUtc, out pin);
    /// <summary>
    /// Same projection for the reversal payload.
    /// </summary>
    private static bool TryCreateCashFencePin(HybridEdgePosPaymentReversalPayloadV1 payload, HybridEdgeOfflineCapabilityLeaseStateV2 lease, HybridEdgeOfflineCashRegisterFenceStateV2 fence, DateTimeOffset trustedNowUtc, out HybridEdgeCommandDispatchBundlePinV2? pin) =>
        TryCreateCashFencePin(payload.AffectsCashDrawer, payload.CashClaim?.RegisterSyncId, payload.CashClaim?.CashShiftSyncId, payload.CashClaim?.RegisterEpoch, lease, fence, trustedNowUtc, out pin);
    /// <summary>
    /// Validates the fence against the lease and requires it to be active at the trusted instant.
    /// It then parses the envelope strictly and validates the payload against every lease identity
    /// field and the fence register. Finally it compares the claim. A rejected input of the listed
    /// exception types returns false instead of throwing.
    /// </summary>
    private static bool TryCreateCashFencePin(bool affectsCashDrawer, string? claimedRegisterSyncId, string? claimedCashShiftSyncId, long? claimedRegisterEpoch, HybridEdgeOfflineCapabilityLeaseStateV2 lease, HybridEdgeOfflineCashRegisterFenceStateV2 fence, DateTimeOffset trustedNowUtc, out HybridEdgeCommandDispatchBundlePinV2? pin)
    {
        pin = null;
        // The buffers start empty so the finally can zero them even when validation fails before
        // they are filled.
        byte[] envelopeBytes = [];
        byte[] payloadBytes = [];
        try
        {
            HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(fence, lease);
            if (!HybridEdgeOfflineCashRegisterFenceStateContractV2.IsActiveAt(fence, trustedNowUtc))
                return false;
            envelopeBytes = fence.GetCanonicalEnvelopeUtf8();
            EdgeBundleEnvelopeV1? envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(envelopeBytes, EnvelopeJson);
            if (envelope == null)
                return false;
            payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
            PosCashRegisterFencePayloadV2 cashPayload = PosCashRegisterFencePayloadV2Validator.ParseAndValidate(
                payloadBytes,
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
            // A drawer-affecting payment must claim the exact register, shift and epoch in the
            // fence payload. For example, a claim of epoch 4 against a fence payload at epoch 5
            // fails.
            if (affectsCashDrawer)
            {
                if (claimedRegisterSyncId == null ||
                    claimedCashShiftSyncId == null ||
                    claimedRegisterEpoch == null ||
                    !string.Equals(claimedRegisterSyncId, cashPayload.RegisterSyncId, StringComparison.Ordinal) ||
                    !string.Equals(claimedCashShiftSyncId, cashPayload.ShiftSyncId, StringComparison.Ordinal) ||
                    claimedRegisterEpoch != cashPayload.RegisterEpoch)
                    return false;
            }
            else if (claimedRegisterSyncId != null || claimedCashShiftSyncId != null || claimedRegisterEpoch != null)
            {
                return false;
            }
            // The pin ties the command to this fence envelope's hash, snapshot version and payload
            // hash, with no branch.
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
        catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidDataException or InvalidOperationException or JsonException)
        {
            pin = null;
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelopeBytes);
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }
    /// <summary>
    /// Requires a configured non-empty device id, a non-blank API URL and a non-empty "D" user id.
    /// A rotation, when given, replaces the principal token and its expiry. Constructor
    /// ArgumentExceptions become false.
    /// </summary>
    private static bool TryCreateLeaseRequest(HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgePrincipalLeaseRotation? rotation, Configuration configuration, out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    {
        request = null;
        if (configuration.DeviceId is not { } deviceId || deviceId == Guid.Empty || string.IsNullOrWhiteSpace(configuration.ApiUrl) ||
            !Guid.TryParseExact(binding.UserId, "D", out var userId) || userId == Guid.Empty) return false;
        try
        {
            request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(new HybridEdgeOfflineCapabilityLeaseCloudAuthority(configuration.ApiUrl, binding.AcquisitionRequest.DeviceToken, binding.DeviceId, rotation?.Token ?? binding.AcquisitionRequest.PrincipalLease, binding.AcquisitionRequest.ManagedLanSessionId), new HybridEdgePrincipalLeaseLocatorExpectation(deviceId, binding.BusinessId, binding.NodeId, binding.DeviceId, userId, binding.RoleVersion, rotation?.ExpiresAtUtc ?? binding.PrincipalLeaseExpiresAtUtc), null, binding.ManagedLanExpectation);
            return true;
        }
        catch (ArgumentException) { request = null; return false; }
    }
    /// <summary>
    /// Returns false for a null lease or a user id that fails to parse. Otherwise it validates the
    /// lease state and derives the exact required permissions from the descriptor. It then requires
    /// every identity, contract, scope and permission field to match, and the lease to be active at
    /// the trusted instant.
    /// </summary>
    private static bool HasExactLeaseBinding(HybridEdgeOfflineCapabilityLeaseStateV2? lease, HybridEdgeBundleAcquisitionAuthorityBinding authority, HybridEdgePosCommandDescriptorV2 descriptor, DateTimeOffset trustedNow, HybridEdgePrincipalLeaseLocator? currentPrincipal)
    {
        if (lease == null || !Guid.TryParseExact(authority.UserId, "D", out var userId) || userId == Guid.Empty) return false;
        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
            ImmutableArray<string> permissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(descriptor, lease.RequiredUserPermissions, false);
            // Permissions are compared in ordinal order, and their stored hash with a fixed-time
            // comparison against a freshly computed hash.
            return lease.BusinessId == authority.BusinessId && lease.BranchId == null
                && HybridEdgeOfflineCapabilityPrincipalContinuity.Matches(lease, currentPrincipal)
                && lease.NodeId == authority.NodeId && lease.LocalDeviceId == authority.DeviceId
                && lease.UserId == userId && lease.UserScopeSha256 == authority.UserScopeSha256
                && lease.RoleVersion == authority.RoleVersion && lease.CommandType == descriptor.CommandType
                && lease.CommandContractVersion == descriptor.CommandContractVersion && lease.EngineVersion == descriptor.EngineVersion
                && lease.ScopeKey == descriptor.OfflineLeaseScopeKey && lease.Capability == descriptor.RequiredCapability
                && lease.Permission == descriptor.RequiredLeasePermission && lease.RequiredUserPermissions.SequenceEqual(permissions, StringComparer.Ordinal)
                && HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(lease.RequiredUserPermissionsSha256, HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions))
                && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNow);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException) { return false; }
    }
    /// <summary>
    /// CallerLineNumber fills sourceLine from the call site, so the information log shows which
    /// check deferred and whether a warm-up was attached.
    /// </summary>
    private HybridEdgePosPaymentRefundIntakeResult RequiresOnline(Action? afterResponseWarmup = null, [CallerLineNumber] int sourceLine = 0)
    {
        logger?.LogInformation("Local payment return admission deferred. SourceLine={SourceLine}, BackgroundRepair={BackgroundRepair}", sourceLine, afterResponseWarmup != null);
        return HybridEdgePosPaymentRefundIntakeResult.RequiresOnline("edge_pos_payment_refund_kernel_requires_online", afterResponseWarmup);
    }
    /// <summary>
    /// Copies the payload now, because the caller zeroes its own bytes before the response is sent.
    /// The returned action queues the warm-up, then zeroes its copy whether or not queuing
    /// succeeded.
    /// </summary>
    private Action CreateAfterResponseWarmup(HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest, HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgePosCommandDescriptorV2 descriptor, HybridEdgeOfflineCapabilityLeaseRetentionGateKey retentionKey, ReadOnlyMemory<byte> canonicalPayload, bool acquireLease)
    {
        var warmPayload = canonicalPayload.ToArray();
        return () =>
        {
            try { QueueDetachedWarmup(leaseRequest, binding, descriptor, retentionKey, warmPayload, acquireLease); }
            finally { CryptographicOperations.ZeroMemory(warmPayload); }
        };
    }
    /// <summary>
    /// Makes a further copy because the action zeroes its copy right after queuing. Flow
    /// suppression keeps the request's execution context out of the background task.
    /// CancellationToken.None detaches it from the request.
    /// </summary>
    private void QueueDetachedWarmup(HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest, HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgePosCommandDescriptorV2 descriptor, HybridEdgeOfflineCapabilityLeaseRetentionGateKey retentionKey, ReadOnlyMemory<byte> canonicalPayload, bool acquireLease)
    {
        var warmPayload = canonicalPayload.ToArray();
        using var flow = ExecutionContext.SuppressFlow();
        _ = Task.Run(() => WarmDetachedAsync(leaseRequest, binding, descriptor, retentionKey, warmPayload, acquireLease), CancellationToken.None);
    }
    /// <summary>
    /// When asked, it first acquires a lease for warm-up and stops unless one is acquired. It then
    /// warms the artifacts. Failures other than the three fatal types are dropped, and the payload
    /// copy is zeroed at the end.
    /// </summary>
    private async Task WarmDetachedAsync(HybridEdgeOfflineCapabilityLeaseAcquisitionRequest leaseRequest, HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgePosCommandDescriptorV2 descriptor, HybridEdgeOfflineCapabilityLeaseRetentionGateKey retentionKey, byte[] canonicalPayload, bool acquireLease)
    {
        try
        {
            if (acquireLease)
            {
                var lease = await leaseAcquisitionService!.AcquireForWarmupAsync(leaseRequest, descriptor, leaseRetentionGate!, CancellationToken.None).ConfigureAwait(false);
                if (lease.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired) return;
            }
            await artifactAcquisitionService!.WarmDetachedAsync(binding.AcquisitionRequest, binding.NodeId, binding.UserId, descriptor, canonicalPayload, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
        {
        }
        finally { CryptographicOperations.ZeroMemory(canonicalPayload); }
    }
    /// <summary>
    /// Only a newly inserted command wakes the dispatcher. An exact duplicate returns its stored
    /// receipt without a signal.
    /// </summary>
    private async Task<HybridEdgePosPaymentRefundIntakeResult> AcceptAndWakeAsync(string operationId, string receiptId, long localSequence, string resultSha256, HybridEdgeCommandJournalV2AppendOutcome outcome, HybridEdgeTypedPosCommandV2 command, CancellationToken cancellationToken)
    {
        if (outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted) dispatchWakeSignal!.Signal();
        // Only reversals read an exact local result projection. Refunds are accepted with a null
        // result.
        HybridEdgePosPaymentAcceptedResultV2? result = command.CommandType == "payment.reversed"
            ? await HybridEdgePosPaymentAcceptedResultProjectionV2.TryReadExactAsync(
                aggregateOverlayStore!,
                command,
                receiptId,
                localSequence,
                resultSha256,
                cancellationToken).ConfigureAwait(false)
            : null;
        // A reversal without a projection is still accepted. The missing projection is only
        // logged.
        if (command.CommandType == "payment.reversed" && result == null)
            logger?.LogWarning("Payment reversal journal accepted without an exact local result projection. LocalSequence={LocalSequence}", localSequence);
        return HybridEdgePosPaymentRefundIntakeResult.Accepted(operationId, receiptId, localSequence, resultSha256, result);
    }
    /// <summary>
    /// Accepts exactly 64 characters of lowercase hex. A hash containing any uppercase letter or a
    /// 63-character value is rejected.
    /// </summary>
    private static bool IsCanonicalSha256(string? value) => value is { Length: 64 } && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
