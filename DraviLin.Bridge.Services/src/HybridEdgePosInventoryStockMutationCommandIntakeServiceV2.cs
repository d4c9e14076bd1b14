/*
 * Admits offline inventory stock-mutation commands into the local command journal. TryAcceptAsync
 * runs inside the session coordinator's acceptance scope. It then takes one of 128 static gates
 * picked by hashing the entity id, so requests for the same item run one at a time. The core
 * checks that the command type is enabled and parses the body, with an optional current-stock
 * pre-check. It then validates the device lease against a trusted clock and builds an acquisition
 * binding. Next it acquires signed artifact bundles, reserves lease retention and obtains a
 * capability lease that must match the binding field by field. Finally it builds the canonical
 * typed command, prepares the stock base and appends, and the append outcome becomes the result
 * record.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.Inventory;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of one intake attempt. ReceiptId, LocalSequence and ResultSha256 are set only on
/// acceptance. KnownNotCommitted marks refusals made before anything could be written, and
/// WithholdsNoCommitProof marks a refusal that cannot vouch for that.
/// </summary>
internal sealed record HybridEdgePosInventoryStockMutationIntakeResultV2
{
    /// <summary>
    /// Reason codes returned in Reason; each intake path maps to one of them.
    /// </summary>
    internal const string AcceptedReason = "edge_pos_inventory_stock_mutation_command_accepted";
    internal const string DisabledReason = "edge_pos_inventory_stock_mutation_offline_writes_disabled";
    internal const string BodyInvalidReason = "edge_pos_inventory_stock_mutation_body_invalid";
    internal const string BindingRejectedReason = "edge_pos_inventory_stock_mutation_acquisition_binding_rejected";
    internal const string RuntimeUnavailableReason = "edge_pos_inventory_stock_mutation_runtime_unavailable";
    internal const string KernelRejectedReason = "edge_pos_inventory_stock_mutation_kernel_rejected";
    internal const string RequiresOnlineReason = "edge_pos_inventory_stock_mutation_requires_online";
    internal const string LeaseUnavailableReason = "edge_pos_inventory_stock_mutation_capability_lease_unavailable";
    internal const string LeaseRejectedReason = "edge_pos_inventory_stock_mutation_capability_lease_rejected";
    internal const string JournalConflictReason = "edge_pos_inventory_stock_mutation_journal_conflict";
    internal const string CountStockConflictReason =
        "edge_pos_inventory_count_stock_conflict";
    internal const string JournalUnavailableReason = "edge_pos_inventory_stock_mutation_journal_unavailable";

    /// <summary>
    /// Hand-written constructor with the shape of a positional record; both no-commit flags default
    /// to false.
    /// </summary>
    public HybridEdgePosInventoryStockMutationIntakeResultV2(bool IsAccepted, string Reason, string? ReceiptId, long? LocalSequence, string? ResultSha256 = null, bool KnownNotCommitted = false, bool WithholdsNoCommitProof = false)
    { this.IsAccepted = IsAccepted; this.Reason = Reason; this.ReceiptId = ReceiptId; this.LocalSequence = LocalSequence; this.ResultSha256 = ResultSha256; this.KnownNotCommitted = KnownNotCommitted; this.WithholdsNoCommitProof = WithholdsNoCommitProof; }
    public bool IsAccepted { get; init; }
    public string Reason { get; init; }
    public string? ReceiptId { get; init; }
    public long? LocalSequence { get; init; }
    public string? ResultSha256 { get; init; }
    public bool KnownNotCommitted { get; init; }
    public bool WithholdsNoCommitProof { get; init; }
    /// <summary>
    /// The reason is always AcceptedReason, and both no-commit flags stay false.
    /// </summary>
    internal static HybridEdgePosInventoryStockMutationIntakeResultV2 Accepted(string receiptId, long sequence, string? resultSha256 = null)
        => new(true, AcceptedReason, receiptId, sequence, resultSha256);
    /// <summary>
    /// Receipt, sequence and result hash are always null on a rejection.
    /// </summary>
    internal static HybridEdgePosInventoryStockMutationIntakeResultV2 Rejected(string reason, bool knownNotCommitted = false, bool withholdsNoCommitProof = false)
        => new(false, reason, null, null, null, knownNotCommitted, withholdsNoCommitProof);
    /// <summary>
    /// Prints only IsAccepted and Reason; receipt, sequence, hash and flags are replaced by a fixed
    /// placeholder, so logging the record does not print them.
    /// </summary>
    public override string ToString() => nameof(HybridEdgePosInventoryStockMutationIntakeResultV2) + " { " + $"IsAccepted = {IsAccepted}, Reason = {Reason}, " + "Receipt = [REDACTED] }";
    /// <summary>
    /// Out parameters follow the constructor's order.
    /// </summary>
    public void Deconstruct(out bool IsAccepted, out string Reason, out string? ReceiptId, out long? LocalSequence, out string? ResultSha256, out bool KnownNotCommitted, out bool WithholdsNoCommitProof)
    { IsAccepted = this.IsAccepted; Reason = this.Reason; ReceiptId = this.ReceiptId; LocalSequence = this.LocalSequence; ResultSha256 = this.ResultSha256; KnownNotCommitted = this.KnownNotCommitted; WithholdsNoCommitProof = this.WithholdsNoCommitProof; }
}

internal sealed partial class HybridEdgePosInventoryStockMutationCommandIntakeServiceV2
{
    /// <summary>
    /// Static, so all instances of the service share the 128 gates, and each gate admits one holder
    /// at a time. Entity ids that hash to the same bucket are serialized even when they name
    /// different items.
    /// </summary>
    private static readonly SemaphoreSlim[] ItemGates = Enumerable.Range(
        0,
        128)
        .Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    /// <summary>
    /// Optional; every logging call is null-conditional.
    /// </summary>
    private readonly ILogger<HybridEdgePosInventoryStockMutationCommandIntakeServiceV2>? logger;
    /// <summary>
    /// Optional; when null, both the new-stock refusal check and stock-base preparation are
    /// skipped.
    /// </summary>
    private readonly HybridEdgeCurrentInventoryStockStateResolver? currentStock;
    private readonly ConfigurationService _configurationService; private readonly IHybridEdgeBundleClockHighWater _clock; private readonly IHybridEdgePosInventoryArtifactAcquisitionServiceV2 _artifactAcquisition; private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _leaseAcquisition; private readonly HybridEdgeCommandJournalV2Store _journalStore; private readonly IHybridEdgeCommandDispatchWakeSignal _dispatchWakeSignal; private readonly HybridEdgeDeviceSessionTransitionCoordinator _sessionCoordinator; private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _leaseRetentionGate;
    /// <summary>
    /// Every dependency except logger and currentStock throws ArgumentNullException when null.
    /// </summary>
    public HybridEdgePosInventoryStockMutationCommandIntakeServiceV2(ConfigurationService configurationService, IHybridEdgeBundleClockHighWater clock, IHybridEdgePosInventoryArtifactAcquisitionServiceV2 artifactAcquisition, IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition, HybridEdgeCommandJournalV2Store journalStore, IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal, HybridEdgeDeviceSessionTransitionCoordinator sessionCoordinator, IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate, ILogger<HybridEdgePosInventoryStockMutationCommandIntakeServiceV2>? logger = null, HybridEdgeCurrentInventoryStockStateResolver? currentStock = null)
    { this.logger = logger; this.currentStock = currentStock; _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService)); _clock = clock ?? throw new ArgumentNullException(nameof(clock)); _artifactAcquisition = artifactAcquisition ?? throw new ArgumentNullException(nameof(artifactAcquisition)); _leaseAcquisition = leaseAcquisition ?? throw new ArgumentNullException(nameof(leaseAcquisition)); _journalStore = journalStore ?? throw new ArgumentNullException(nameof(journalStore)); _dispatchWakeSignal = dispatchWakeSignal ?? throw new ArgumentNullException(nameof(dispatchWakeSignal)); _sessionCoordinator = sessionCoordinator ?? throw new ArgumentNullException(nameof(sessionCoordinator)); _leaseRetentionGate = leaseRetentionGate ?? throw new ArgumentNullException(nameof(leaseRetentionGate)); }

    /// <summary>
    /// A null request throws immediately, before the coordinator is entered.
    /// </summary>
    internal Task<HybridEdgePosInventoryStockMutationIntakeResultV2> TryAcceptAsync(HybridEdgeOperationIntakeRequestV2 request, LocalNodeDeviceLeaseValidationResult authenticatedLease, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The serialized body uses the token the coordinator hands it, not the caller's token
        // directly.
        return _sessionCoordinator.RunCommandAcceptanceAsync(token => TryAcceptSerializedAsync(request, authenticatedLease, token), cancellationToken);
    }

    private async Task<HybridEdgePosInventoryStockMutationIntakeResultV2>
        TryAcceptSerializedAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult lease,
            CancellationToken cancellationToken)
    {
        // Disposed on every exit from this method; Mark records named stages along the way.
        using var timing = new HybridEdgeLocalOperationTiming(
            "inventory.admission");
        // The ordinal hash is cast to uint so that negative hashes still land in range; for
        // example, hash -1 becomes 4294967295, and 4294967295 % 128 = 127. A null entity id uses
        // the empty string's hash.
        SemaphoreSlim gate = ItemGates[
            (int)((uint)StringComparer.Ordinal.GetHashCode(
                request.EntityId ?? string.Empty) %
                (uint)ItemGates.Length)];
        // If the wait is cancelled, the gate is never taken, and because the try block has not
        // started, Release is not called either.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        timing.Mark("item-gate");
        try
        {
            return await TryAcceptCoreAsync(
                request,
                lease,
                cancellationToken,
                timing).ConfigureAwait(false);
        }
        finally
        {
            // Released on every exit of the core, including exceptions, so the bucket is not left
            // held.
            gate.Release();
        }
    }

    /// <summary>
    /// Parses and binds the mutation, acquires the signed artifacts and an exact capability lease,
    /// then appends the command; the journal evaluates it against current stock inside its writer
    /// transaction.
    /// </summary>
    private async Task<HybridEdgePosInventoryStockMutationIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken,
        HybridEdgeLocalOperationTiming timing)
    {
        // Both the descriptor's own flag and the configuration's allow-list must permit offline
        // writes for this command type.
        var descriptor = Descriptor();
        var configuration = _configurationService.GetConfiguration();
        if (!descriptor.OfflineAdmissionEnabled ||
            !configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(descriptor.CommandType))
        {
            return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.DisabledReason, knownNotCommitted: true);
        }

        // Envelope fields are checked before the body is parsed, and a parse that succeeds but
        // yields null is also refused.
        if (!IsSupported(request) ||
            !HybridEdgePosInventoryStockMutationCommandParserV2.TryParse(request, out var payload) ||
            payload is null)
        {
            return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.BodyInvalidReason, knownNotCommitted: true);
        }

        // A payload the current-stock rule cannot re-base is refused before any artifact is read.
        if (currentStock?.RefusesNewStockAdmission(payload) == true)
        {
            return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.RequiresOnlineReason, knownNotCommitted: true);
        }

        // Starts as an empty array so the zeroing in the finally block is valid on paths that
        // return before a payload exists.
        var commandPayloadBytes = Array.Empty<byte>();
        try
        {
            // Uses the trusted clock rather than local system time. The device lease must be valid
            // and have an expiry strictly later than this instant, so an expiry equal to the start
            // time is refused.
            var trustedStart = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if (lease is not { IsValid: true, LeaseExpiresAtUtc: { } leaseExpiresAtUtc } ||
                trustedStart >= leaseExpiresAtUtc)
            {
                return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.BindingRejectedReason, knownNotCommitted: true);
            }

            var factory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
            // A lease carrying a managed LAN session binding takes the managed-LAN creation path.
            var created = lease.ManagedLanSessionBinding is null
                ? factory.Create(lease, null, trustedStart)
                : factory.CreateManagedLan(lease, null, trustedStart);
            if (!created.IsCreated || created.Binding is not { } binding)
            {
                return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.BindingRejectedReason, knownNotCommitted: true);
            }

            // The lease request is built before artifacts are fetched, so a configuration problem
            // refuses without any acquisition work.
            if (!TryCreateLeaseRequest(binding, configuration, out var leaseRequest) || leaseRequest is null)
            {
                return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.LeaseUnavailableReason, knownNotCommitted: true);
            }

            var artifacts = await _artifactAcquisition
                .AcquireAsync(binding.AcquisitionRequest, binding.NodeId, binding.UserId, descriptor, cancellationToken)
                .ConfigureAwait(false);
            timing.Mark("artifacts");
            // Bundle pin types must equal the descriptor's required types in the same order under
            // ordinal comparison; the same types in a different order are refused.
            if (!artifacts.IsAvailable ||
                !artifacts.BundlePins.Select(static pin => pin.BundleType)
                    .SequenceEqual(descriptor.RequiredBundleTypes, StringComparer.Ordinal))
            {
                return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.RuntimeUnavailableReason, knownNotCommitted: true);
            }

            // The reservation is keyed by business, node and device. Only the
            // retention-unavailable exception is mapped to a refusal here; other failures fall to
            // the outer catch.
            IHybridEdgeOfflineCapabilityLeaseRetentionReservation retention;
            try
            {
                retention = await _leaseRetentionGate.ReserveSharedAsync(
                    HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
                        binding.BusinessId, binding.NodeId, binding.DeviceId),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
            {
                return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.LeaseUnavailableReason, knownNotCommitted: true);
            }

            // The retention reservation and its activation stay held through lease acquisition,
            // command building and the journal append. The activation is disposed before the
            // reservation at the end of the block.
            await using (retention)
            {
                using var activation = retention.Activate();
                // An already active lease is tried first, and a full acquisition runs only when
                // that attempt is not Acquired.
                var leaseResult = await _leaseAcquisition
                    .TryAcquireActiveAsync(leaseRequest, descriptor, cancellationToken)
                    .ConfigureAwait(false);
                if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
                {
                    leaseResult = await _leaseAcquisition.AcquireAsync(leaseRequest, descriptor, cancellationToken)
                        .ConfigureAwait(false);
                }

                timing.Mark("capability-lease");
                // A second trusted time is read after lease acquisition, so the activeness check
                // reflects any delay spent acquiring.
                var trustedNow = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
                if (leaseResult.Kind != HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired ||
                    leaseResult.State is not { } capabilityLease)
                {
                    return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.LeaseUnavailableReason, knownNotCommitted: true);
                }

                // Every identity field, the descriptor permissions and activeness at trustedNow
                // must match, or the lease is refused.
                if (!HasExactLeaseBinding(capabilityLease, binding, descriptor, trustedNow))
                {
                    return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.LeaseRejectedReason, knownNotCommitted: true);
                }

                // The canonical payload is built from the parsed fields only; its buffer is
                // cleared in the outer finally.
                commandPayloadBytes = HybridEdgePosInventoryStockMutationPayloadV1.CreateCanonicalPayload(
                    payload.Action,
                    payload.ExpectedInventorySnapshotSha256,
                    payload.ExpectedItemVersion,
                    payload.ItemKind,
                    payload.ItemStableSyncId,
                    payload.NegativeStockPolicy,
                    payload.Note,
                    payload.ParentProductStableSyncId,
                    payload.QuantityDelta,
                    payload.Reason);
                // Branch is always null here, matching IsSupported's rule, and IsSupported has
                // already required CreatedAtUtc to have a value. The lease id uses the "D" GUID
                // format, and the item's stable sync id and expected version key the command.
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
                    capabilityLease.LeaseId.ToString("D"),
                    capabilityLease.FencingEpoch,
                    request.CreatedAtUtc!.Value,
                    payload.ItemStableSyncId,
                    payload.ExpectedItemVersion,
                    commandPayloadBytes,
                    artifacts.BundlePins);
                // The verified stock base is read outside the writer transaction so the journal
                // only has to bind it.
                if (currentStock is not null)
                {
                    await currentStock.PrepareImmutableStockBaseAsync(command, cancellationToken).ConfigureAwait(false);
                    timing.Mark("stock-base");
                }

                HybridEdgeCommandJournalV2AppendResult append;
                try
                {
                    // The append request carries the command, a binding built from the acquired
                    // lease state, and the request's operational envelope.
                    append = await _journalStore.AppendAsync(
                            new HybridEdgeCommandJournalV2AppendRequest(
                                command,
                                null!,
                                HybridEdgeOfflineCapabilityLeaseBinding.FromState(capabilityLease),
                                request.OperationalEnvelope!),
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (HybridEdgeCurrentCommandRejectedException rejected)
                {
                    // RequiresOnline takes precedence; otherwise the exception's own reason is
                    // used, or the generic kernel-rejected reason when it has none. The journal
                    // refused the command, so it is known not to be committed.
                    return Reject(
                        rejected.RequiresOnline
                            ? HybridEdgePosInventoryStockMutationIntakeResultV2.RequiresOnlineReason
                            : rejected.Reason ?? HybridEdgePosInventoryStockMutationIntakeResultV2.KernelRejectedReason,
                        knownNotCommitted: true);
                }
                catch (HybridEdgeCurrentStockBaseUnavailableException unavailable)
                {
                    // Without a usable stock base the item can continue online only when Edge holds
                    // no unsent entry or compact receipt for it; otherwise the refusal is no proof
                    // that nothing was committed.
                    var continues = unavailable.Evidence.AllowsCloudContinuation;
                    // Exactly one of the two flags is set here, depending on whether the evidence
                    // allows cloud continuation.
                    return Reject(
                        HybridEdgePosInventoryStockMutationIntakeResultV2.RequiresOnlineReason,
                        knownNotCommitted: continues,
                        withholdsNoCommitProof: !continues);
                }

                timing.Mark("journal");
                // Logs only the command type and append outcome, not identifiers or the payload.
                logger?.LogInformation(
                    "HYBRID_EDGE_POS_COMMAND_ADMITTED surface=inventory-stock-mutation command={Command} outcome={Outcome}",
                    descriptor.CommandType,
                    append.Outcome);
                // Maps the append outcome to a result and decides whether dispatch should be
                // woken.
                var result = ResolveAppend(append, out var shouldWake);
                if (shouldWake)
                {
                    // Only a fresh insert wakes the dispatcher; an exact duplicate is reported as
                    // accepted without a wake.
                    _dispatchWakeSignal.Signal();
                }

                return result;
            }
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested &&
            exception is ArgumentException or InvalidDataException or InvalidOperationException or
                System.Text.Json.JsonException or OverflowException or IOException or
                Microsoft.Data.Sqlite.SqliteException)
        {
            // Only these exception types, and only when not cancelled, are turned into a refusal.
            // It leaves KnownNotCommitted false, so the refusal makes no claim about whether
            // anything was written. Cancellation and other exception types propagate, and only the
            // exception's type name is logged.
            logger?.LogWarning(
                "Hybrid Edge inventory stock mutation admission failed closed. FailureType={FailureType}",
                exception.GetType().Name);
            return Reject(HybridEdgePosInventoryStockMutationIntakeResultV2.RuntimeUnavailableReason);
        }
        finally
        {
            // Clears the canonical payload on every path; before the payload exists this clears
            // the empty array.
            CryptographicOperations.ZeroMemory(commandPayloadBytes);
        }
    }

    /// <summary>
    /// Requires entity type "inventory-item", operation "inventory.stock-mutation", schema 1, no
    /// branch, and a non-default CreatedAtUtc at UTC offset zero. A +02:00 timestamp is refused
    /// even though it names a valid instant.
    /// </summary>
    private static bool IsSupported(HybridEdgeOperationIntakeRequestV2 request) => request.EntityType == "inventory-item" && request.OperationType == "inventory.stock-mutation" && request.SchemaVersion == 1 && !request.BranchId.HasValue && request.CreatedAtUtc is { } created && created != default && created.Offset == TimeSpan.Zero;
    /// <summary>
    /// Looks up the registered descriptor for "inventory.stock-mutation", version 1, with its
    /// kernel name.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 Descriptor() => HybridEdgePosCommandRegistryV2.Require("inventory.stock-mutation", 1, "pos-inventory-stock-mutation-kernel-v1");
    /// <summary>
    /// Accepted maps to null (no refusal), RequiresOnline to the requires-online reason, and
    /// Rejected or any other value to the kernel-rejected reason.
    /// </summary>
    internal static string? MapKernelDisposition(PosInventoryStockDisposition disposition) => disposition switch { PosInventoryStockDisposition.Accepted => null, PosInventoryStockDisposition.RequiresOnline => HybridEdgePosInventoryStockMutationIntakeResultV2.RequiresOnlineReason, PosInventoryStockDisposition.Rejected => HybridEdgePosInventoryStockMutationIntakeResultV2.KernelRejectedReason, _ => HybridEdgePosInventoryStockMutationIntakeResultV2.KernelRejectedReason };
    /// <summary>
    /// Accepts only Inserted or ExactDuplicate with a non-empty receipt and a sequence above zero;
    /// for example, Inserted with sequence 7 is accepted and wakes. Any other case resets
    /// shouldWake to false, so an Inserted outcome with no receipt neither accepts nor wakes.
    /// Conflict maps to the conflict reason and every other outcome to journal-unavailable.
    /// </summary>
    internal static HybridEdgePosInventoryStockMutationIntakeResultV2 ResolveAppend(HybridEdgeCommandJournalV2AppendResult append, out bool shouldWake)
    { ArgumentNullException.ThrowIfNull(append); shouldWake = append.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Inserted; if ((append.Outcome is HybridEdgeCommandJournalV2AppendOutcome.Inserted or HybridEdgeCommandJournalV2AppendOutcome.ExactDuplicate) && !string.IsNullOrEmpty(append.ReceiptId) && append.LocalSequence is > 0) return HybridEdgePosInventoryStockMutationIntakeResultV2.Accepted(append.ReceiptId, append.LocalSequence.Value, append.DeterministicResultHash); shouldWake = false; return Reject(append.Outcome == HybridEdgeCommandJournalV2AppendOutcome.Conflict ? HybridEdgePosInventoryStockMutationIntakeResultV2.JournalConflictReason : HybridEdgePosInventoryStockMutationIntakeResultV2.JournalUnavailableReason); }
    /// <summary>
    /// Needs a non-empty configured device id, a non-blank API URL, and a user id that parses in
    /// "D" format and is not Guid.Empty. An ArgumentException thrown while building the request
    /// becomes false with a null request.
    /// </summary>
    private static bool TryCreateLeaseRequest(HybridEdgeBundleAcquisitionAuthorityBinding binding, Configuration configuration, out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    { request = null; if (configuration.DeviceId is not { } deviceId || deviceId == Guid.Empty || string.IsNullOrWhiteSpace(configuration.ApiUrl) || !Guid.TryParseExact(binding.UserId, "D", out Guid userId) || userId == Guid.Empty) return false; try { request = new(new(configuration.ApiUrl, binding.AcquisitionRequest.DeviceToken, binding.DeviceId, binding.AcquisitionRequest.PrincipalLease, binding.AcquisitionRequest.ManagedLanSessionId), new(deviceId, binding.BusinessId, binding.NodeId, binding.DeviceId, userId, binding.RoleVersion, binding.PrincipalLeaseExpiresAtUtc), null, binding.ManagedLanExpectation); return true; } catch (ArgumentException) { request = null; return false; } }
    /// <summary>
    /// The binding's user id must parse in "D" format, and the lease must pass contract validation.
    /// The lease must also match the binding's business, user, role version, node, device and scope
    /// hash, have no branch, satisfy the descriptor's permissions, and be active at trustedNowUtc.
    /// </summary>
    private static bool HasExactLeaseBinding(HybridEdgeOfflineCapabilityLeaseStateV2? lease, HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgePosCommandDescriptorV2 descriptor, DateTimeOffset trustedNowUtc)
    { if (lease is null || !Guid.TryParseExact(binding.UserId, "D", out Guid userId)) return false; try { HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease); } catch (ArgumentException) { return false; } return lease.BusinessId == binding.BusinessId && !lease.BranchId.HasValue && lease.UserId == userId && lease.RoleVersion == binding.RoleVersion && lease.NodeId == binding.NodeId && lease.LocalDeviceId == binding.DeviceId && lease.UserScopeSha256 == binding.UserScopeSha256 && HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(lease, descriptor, default) && HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNowUtc); }
    /// <summary>
    /// Both no-commit flags default to false, so callers state knownNotCommitted explicitly where a
    /// refusal precedes any write.
    /// </summary>
    private static HybridEdgePosInventoryStockMutationIntakeResultV2 Reject(string reason, bool knownNotCommitted = false, bool withholdsNoCommitProof = false)
        => HybridEdgePosInventoryStockMutationIntakeResultV2.Rejected(reason, knownNotCommitted, withholdsNoCommitProof);
}
