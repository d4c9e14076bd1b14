using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using DraviLin.Bridge.Pos;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Admits cash-shift cash movement commands into the command journal.
/// </summary>
internal sealed partial class HybridEdgePosCashMovementCommandIntakeServiceV2(
    ConfigurationService configurationService,
    IHybridEdgeBundleClockHighWater clock,
    IHybridEdgePosCashShiftArtifactAcquisitionServiceV2 artifactAcquisition,
    IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 leaseAcquisition,
    HybridEdgeCommandJournalV2Store journalStore,
    IHybridEdgeCommandDispatchWakeSignal dispatchWakeSignal,
    HybridEdgeDeviceSessionTransitionCoordinator transitionCoordinator,
    IHybridEdgeOfflineCapabilityLeaseRetentionGate leaseRetentionGate,
    Microsoft.Extensions.Logging.ILogger<HybridEdgePosCashMovementCommandIntakeServiceV2>? logger = null)
{
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosCashMovementCommandIntakeServiceV2> _logger =
        logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<HybridEdgePosCashMovementCommandIntakeServiceV2>.Instance;
    internal Task<HybridEdgePosCashMovementIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var descriptor = Descriptor();
        // Offline writes need both the descriptor's own flag and the configured allow-list for
        // this command type.
        if (!descriptor.OfflineAdmissionEnabled ||
            !configurationService.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(descriptor.CommandType))
        {
            return Task.FromResult(HybridEdgePosCashMovementIntakeResultV2.Rejected(
                "edge_pos_cash_movement_offline_writes_disabled"));
        }
        // Shape is checked before parsing. The reason code is then chosen by which step failed: a
        // matching shape with a bad body is reported as body_invalid, anything else as
        // unsupported.
        if (!Matches(request) || !HybridEdgePosCashMovementCommandParserV1.TryParse(request, out var payload))
        {
            return Task.FromResult(HybridEdgePosCashMovementIntakeResultV2.Rejected(
                Matches(request) ? "edge_pos_cash_movement_body_invalid" : "edge_pos_cash_movement_operation_unsupported"));
        }
        // The core acceptance runs under the transition coordinator, and only after the cheap
        // configuration and shape checks have passed.
        return transitionCoordinator.RunCommandAcceptanceAsync<HybridEdgePosCashMovementIntakeResultV2>(
            token => TryAcceptCoreAsync(request, authenticatedLease, token),
            cancellationToken);
    }
    private async Task<HybridEdgePosCashMovementIntakeResultV2> TryAcceptCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        var payloadBytes = Array.Empty<byte>();
        var canonicalPayloadBytes = Array.Empty<byte>();
        try
        {
            payloadBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonicalPayloadBytes = CanonicalJsonV1.CanonicalizeToUtf8(payloadBytes);
            var payload = HybridEdgePosCashMovementPayloadV1.Parse(canonicalPayloadBytes);
            // These identity checks repeat the parser's checks against a fresh canonical parse
            // inside the acquisition scope. BaseVersion must be plain digits: no sign, whitespace
            // or separators under NumberStyles.None. It must also equal the expected shift
            // version.
            if (request.OperationId != payload.SourceOperationId ||
                request.EntityId != payload.CashShiftStableSyncId ||
                !long.TryParse(request.BaseVersion, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var requestVersion) ||
                requestVersion != payload.ExpectedCashShiftVersion)
            {
                return Reject("edge_pos_cash_movement_body_invalid");
            }
            var configuration = configurationService.GetConfiguration();
            if (configuration.ActivationState is not BridgeActivationState.Active)
            {
                return Reject("edge_pos_cash_movement_device_session_stale");
            }
            var binding = HybridEdgeBundleAcquisitionAuthorityResolver.Resolve(configuration);
            // Every field the later lease request, artifact request and journal records depend on
            // must be present. Hash fields must be exactly SHA-256 length and the user id exactly
            // 36 characters, the length of a "D"-format GUID.
            if (!binding.IsResolved || binding.Status != HybridEdgeBundleAcquisitionAuthorityStatus.Resolved ||
                binding.ExpectedManagedLanSessionId == Guid.Empty || binding.BindingHash.Length != SHA256.HashSizeInBytes ||
                binding.RoleVersion <= 0 || string.IsNullOrWhiteSpace(binding.AcquisitionRequest.DeviceToken) ||
                binding.BusinessId == Guid.Empty || binding.NodeId == Guid.Empty ||
                binding.DeviceId == Guid.Empty || binding.UserId.Length != 36 ||
                binding.UserScopeSha256.Length != SHA256.HashSizeInBytes)
            {
                return Reject("edge_pos_cash_movement_acquisition_binding_unavailable");
            }
            // One trusted time is read and used for both the device-lease expiry check and the
            // stored capability-lease activity check, so both are judged at the same instant.
            var trustedStart = await clock.GetNowAsync(cancellationToken).ConfigureAwait(false);
            // The device lease must be valid, unexpired at the trusted time (expiry equal to now
            // counts as expired), and bound to the same fields as the resolved acquisition
            // request.
            if (authenticatedLease.Decision != LocalNodeDeviceLeaseDecision.Valid || trustedStart >=
                authenticatedLease.Locator!.ExpiresAtUtc ||
                !LocalNodeDeviceLeaseLocateDecisions.SameBindingFields(new(authenticatedLease.Locator), binding.AcquisitionRequest))
            {
                return Reject("edge_pos_cash_movement_admission_unavailable");
            }
            var descriptor = Descriptor();
            var capabilityRead = await journalStore.ReadActiveCapabilityLeaseByScopeAsync(
                binding.BusinessId, binding.NodeId, binding.DeviceId, descriptor.OfflineLeaseScopeKey,
                descriptor.RequiredCapability, cancellationToken).ConfigureAwait(false);
            // Missing and present leases are both allowed here. A stored lease must still match
            // the binding and descriptor exactly and be active at the trusted time, and a lease
            // request must be constructible before any remote acquisition is attempted.
            if (capabilityRead.Status is not (HybridEdgeOfflineCapabilityLeaseStoreReadResultStatusV2.Found or
                    HybridEdgeOfflineCapabilityLeaseStoreReadResultStatusV2.Empty) ||
                (capabilityRead.State is not null &&
                 !HasExactLeaseBinding(capabilityRead.State, binding, descriptor, trustedStart)) ||
                !TryCreateLeaseRequest(binding, configuration, out var leaseRequest))
            {
                return Reject("edge_pos_cash_movement_admission_unavailable");
            }
            var artifactResult = await artifactAcquisition
                .ExecuteExactCashShiftAsync(
                    new(request.BusinessId, request.BranchId, request.NodeId, request.SourceDeviceId,
                        request.UserId, request.RoleVersion, request.SchemaVersion, request.OperationId,
                        request.EntityType, request.EntityId, request.BaseVersion, request.CreatedAtUtc!.Value,
                        request.CreatedAtUtc.Value.Offset, request.BodySha256.ToArray(),
                        binding.AcquisitionRequest.ManagedLanSessionId, binding.ExpectedManagedLanSessionId,
                        binding.AcquisitionRequest.PrincipalLease, binding.BindingHash.ToArray()), cancellationToken)
                .ConfigureAwait(false);
            if (artifactResult.Outcome is not HybridEdgePosCashShiftArtifactAcquisitionOutcomeV2.Acquired ||
                artifactResult.Artifact is null)
            {
                // Only a RequiresOnline acquisition outcome is reported as artifact unavailable;
                // every other failure, including an Acquired outcome with no artifact, counts as
                // rejected.
                return artifactResult.Outcome == HybridEdgePosCashShiftArtifactAcquisitionOutcomeV2.RequiresOnline
                    ? Reject("edge_pos_cash_movement_artifact_unavailable")
                    : Reject("edge_pos_cash_movement_artifact_rejected");
            }
            var leaseResult = await leaseAcquisition.AcquireAsync(leaseRequest, cancellationToken).ConfigureAwait(false);
            if (leaseResult.Outcome != HybridEdgeOfflineCapabilityLeaseAcquisitionOutcomeV2.Acquired ||
                leaseResult.State is null)
            {
                return Reject("edge_pos_cash_movement_capability_lease_rejected");
            }
            // Retention is taken only after both the shift snapshot and the capability lease were
            // acquired. It is held across kernel evaluation and the journal write, and always
            // released in the finally below.
            IHybridEdgeOfflineCapabilityLeaseRetentionReservation retention;
            try
            {
                retention = await leaseRetentionGate.AcquireAsync(
                    leaseResult.State.BusinessId, leaseResult.State.Audience,
                    leaseResult.State.CapabilityLeaseId, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return HybridEdgePosCashMovementIntakeResultV2.RequiresOnline(
                    "edge_pos_cash_movement_requires_online_retention_busy");
            }
            try
            {
                var evaluation = HybridEdgePosCashMovementExactEvaluationV2.Evaluate(
                    payload, artifactResult.Artifact, leaseResult.State,
                    configuration.ActivationState
                        is not BridgeActivationState.Active);
                // The typed kernel output and the evidence that gets journalled must agree on the
                // disposition; if they differ, nothing is written.
                if (evaluation.KernelResult.Disposition != evaluation.Evidence.Disposition)
                {
                    return Reject("edge_pos_cash_movement_kernel_binding_mismatch");
                }
                if (MapKernelDisposition(evaluation.Evidence.Disposition)
                     is { } preflightReason)
                {
                    return HybridEdgePosCashMovementIntakeResultV2.Rejected(preflightReason);
                }
                var descriptorReference = descriptor.CreateReference(CodeVersion);
                var bodyHash = request.BodySha256.ToArray();
                var envelope = new HybridEdgeTransportEnvelopeV2(request.OperationId, request.EntityId,
                    request.BaseVersion, request.CreatedAtUtc!.Value, bodyHash);
                var correlation = HybridEdgePosCommandRegistryV2.CorrelationKey(
                    HybridEdgePosCommandRegistryV2.DirectCommandEnvelopeKind, binding.BusinessId, descriptor.CommandType,
                    descriptorReference.CommandContractVersion, descriptorReference.EngineVersion,
                    envelope, binding.BindingHash);
                var commandRecord = new HybridEdgeCommandJournalV2CommandRecord(binding.BusinessId, descriptor.CommandType,
                    descriptorReference.CommandContractVersion, descriptorReference.EngineVersion, descriptor.PayloadSchemaVersion,
                    request.OperationId, request.EntityId, request.BaseVersion, request.CreatedAtUtc!.Value,
                    bodyHash, correlation, HybridEdgeAuthorityBindingV2.Bundle, binding.BindingHash);
                if (!HybridEdgePosCommandRegistryV2.TryCreateAdmission(descriptor, SchemaVersion, envelope,
                        bodyHash, binding.BindingHash, evaluation.Evidence, out var admission))
                {
                    return Reject("edge_pos_cash_movement_kernel_rejected");
                }
                // Only a RequiresOnline outcome gets a connectivity authority. It is what lets a
                // receipt be built for a non-accepted outcome and what the journal needs to record
                // the connectivity-required transaction.
                var connectivityAuthority = evaluation.Evidence.Disposition is PosCashMovementDisposition.RequiresOnline
                    ? HybridEdgeLocalEducationalTransactionConnectivityAuthorityV1.Bind(true)
                    : null;
                var receiptPayload = connectivityAuthority is not null ||
                    evaluation.Evidence.Disposition == PosCashMovementDisposition.Accepted
                    ? HybridEdgePosCommandRegistryV2.CreateReceiptPayload(
                        evaluation.Evidence, leaseResult.State, request.CreatedAtUtc.Value,
                        configuration.ActivationState is not BridgeActivationState.Active,
                        connectivityAuthority)
                    : null;
                // Any outcome that is neither accepted nor backed by both a connectivity authority
                // and a receipt stops here. Past this point, a non-accepted disposition always has
                // a connectivity authority, so the cast and null-forgiving use below hold.
                if (evaluation.Evidence.Disposition != PosCashMovementDisposition.Accepted &&
                    (connectivityAuthority is null || receiptPayload is null))
                {
                    return Reject("edge_pos_cash_movement_kernel_rejected");
                }
                var rejectionAuthority = evaluation.Evidence.Disposition == PosCashMovementDisposition.Accepted
                    ? null
                    : ((IHybridEdgeCommandRejectionAuthority)connectivityAuthority!).Bind(
                        descriptor.CommandType, descriptorReference.CommandContractVersion);
                HybridEdgeCommandJournalV2TransactionResult append;
                // RequiresOnline outcomes are recorded without an outbox entry. Only accepted
                // outcomes reach the outbox branch, because the earlier preflight mapping returns
                // for every other disposition.
                if (evaluation.Evidence.Disposition == PosCashMovementDisposition.RequiresOnline)
                {
                    append = await journalStore.RecordConnectivityRequiredTransactionalAsync(
                        commandRecord, admission, rejectionAuthority!, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var outbox = new HybridEdgeOutboxV2Record(binding.BusinessId, binding.NodeId, binding.DeviceId,
                        binding.DeviceId, "bundle-generation-cas-v2",
                        descriptor.CommandType, descriptorReference.CommandContractVersion,
                        descriptorReference.EngineVersion, SchemaVersion, request.OperationId, request.EntityId,
                        request.BaseVersion, request.CreatedAtUtc!.Value, evaluation.Evidence.Disposition
                            is PosCashMovementDisposition.Accepted ? "accepted" : "rejected", DateTimeOffset.UtcNow,
                        HybridEdgeOutboxV2ContractSha256.CreateDomainHash(
                            "pos-command-receipt-canonical-payload", receiptPayload!),
                        HybridEdgeOutboxV2ContractSha256.CreateDomainHash(
                            "pos-command-receipt-idempotency", envelope,
                            receiptPayload!, descriptor.CommandType,
                            descriptorReference.CommandContractVersion, descriptorReference.EngineVersion,
                            SchemaVersion, SchemaVersion),
                        receiptPayload, null, HybridEdgeAuthorityBindingV2.Bundle, binding.BindingHash,
                        PayloadClassification.OperationalSyncMetadataOnly);
                    append = await journalStore.AppendTransactionalAsync(commandRecord, admission, outbox,
                        cancellationToken).ConfigureAwait(false);
                }
                // Replay counts as success alongside Accepted, so a resubmitted operation still
                // reads back its stored identity and receipt.
                if (append.Status == HybridEdgeCommandJournalV2AppendStatus.Conflict) return Reject("edge_pos_cash_movement_journal_conflict");
                if (append.Status != HybridEdgeCommandJournalV2AppendStatus.Accepted && append.Status != HybridEdgeCommandJournalV2AppendStatus.Replay)
                {
                    return Reject("edge_pos_cash_movement_journal_failed");
                }
                // The receipt returned to the caller comes from the journal's stored identity
                // rather than from this request. A replay therefore answers with what was first
                // recorded.
                var identityRead = await journalStore.ReadOperationalIdentityAsync(binding.BusinessId,
                        binding.NodeId, binding.DeviceId, request.UserId, request.OperationId, cancellationToken)
                    .ConfigureAwait(false);
                if (identityRead.Snapshot is null) return Reject("edge_pos_cash_movement_identity_unavailable");
                const HybridEdgeCommandJournalV2OperationalIdentityResultKindV2 fullIdentity =
                    HybridEdgeCommandJournalV2OperationalIdentityResultKindV2.FullOperationalIdentity;
                var stored = new HybridEdgePosCashMovementStoredResultV1(
                    evaluation.Evidence.Disposition is PosCashMovementDisposition.RequiresOnline
                        ? HybridEdgePosCashMovementStoredKindV1.RequiresOnline
                        : evaluation.Evidence.Disposition is PosCashMovementDisposition.Accepted
                            ? HybridEdgePosCashMovementStoredKindV1.Accepted
                            : HybridEdgePosCashMovementStoredKindV1.Rejected,
                    evaluation.Evidence.Disposition.ToString(),
                    evaluation.Evidence.StableKernelReasonCode,
                    evaluation.Evidence.AcceptedCashMovementId,
                    identityRead.Snapshot.Kind == fullIdentity
                        ? identityRead.Snapshot.ReceiptBytes.ToArray()
                        : null);
                _logger.LogInformation(
                    "HYBRID_EDGE_POS_COMMAND_ADMITTED surface=cash-movement owner={Owner} kernel={Kernel} bodyEvaluated={BodyEvaluated} kind={Kind} reason={Reason}",
                    descriptor.OwnerDomain, descriptor.KernelDescriptorId, stored.BodyEvaluated,
                    stored.Kind, stored.ReasonCode);
                return stored.Kind switch
                {
                    HybridEdgePosCashMovementStoredKindV1.Accepted => HybridEdgePosCashMovementIntakeResultV2.Accepted(stored),
                    HybridEdgePosCashMovementStoredKindV1.RequiresOnline => HybridEdgePosCashMovementIntakeResultV2.RequiresOnline(stored),
                    _ => HybridEdgePosCashMovementIntakeResultV2.Rejected(stored),
                };
            }
            finally
            {
                // The reservation is released with CancellationToken.None so that a cancelled
                // request still gives back its retention hold on the capability lease rather than
                // leaving it held.
                await retention.DisposeAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return Reject("edge_pos_cash_movement_admission_unavailable");
        }
        finally
        {
            // Both buffers are wiped on every exit path, including early rejections and
            // exceptions. Each starts as an empty array so the wipe is harmless when encoding or
            // canonicalizing never ran.
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(canonicalPayloadBytes);
        }
    }
    /// <summary>
    /// The accepted shape is fixed: cash-shift entity, schema 1, no branch, and a non-default
    /// creation time whose offset is exactly zero, so local-offset timestamps are refused.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) => request is
    {
        EntityType: "cash-shift",
        OperationType: "cash-movement.created",
        SchemaVersion: 1,
        BranchId: null,
        CreatedAtUtc:
        {
            Offset: var offset
        } createdAtUtc
    } && createdAtUtc != default && offset == TimeSpan.Zero;
    /// <summary>
    /// The descriptor is looked up by command type, schema version and kernel id; both the outer
    /// check and the core path resolve it the same way.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 Descriptor() =>
        HybridEdgePosCommandRegistryV2.Require("cash-movement.created", 1, "pos-cash-movement-kernel-v1");
    /// <summary>
    /// Accepted maps to no reason, which callers read as "proceed". Every disposition other than
    /// RequiresOnline collapses to the generic kernel rejection.
    /// </summary>
    internal static string? MapKernelDisposition(PosCashMovementDisposition disposition) => disposition switch
    {
        PosCashMovementDisposition.Accepted => null,
        PosCashMovementDisposition.RequiresOnline => "edge_pos_cash_movement_requires_online",
        _ => "edge_pos_cash_movement_kernel_rejected",
    };
    /// <summary>
    /// Fails without building a request when the configured device id is missing or empty, the API
    /// URL is blank, or the binding's user id is not a non-empty "D"-format GUID.
    /// </summary>
    private static bool TryCreateLeaseRequest(HybridEdgeBundleAcquisitionAuthorityBinding binding,
        Configuration configuration, out HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request)
    {
        request = null;
        if (configuration.DeviceId is not { } configuredDevice || configuredDevice == Guid.Empty ||
            string.IsNullOrWhiteSpace(configuration.ApiUrl) || !Guid.TryParseExact(binding.UserId, "D", out var userId) ||
            userId == Guid.Empty) return false;
        request = new HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(new HybridEdgeOfflineCapabilityLeaseCloudAuthority(
            configuration.ApiUrl,
            binding.AcquisitionRequest.DeviceToken,
            binding.DeviceId,
            binding.AcquisitionRequest.PrincipalLease,
            binding.AcquisitionRequest.ManagedLanSessionId),
            new HybridEdgePrincipalLeaseLocatorExpectation(configuredDevice, binding.BusinessId, binding.NodeId,
                binding.DeviceId, userId, binding.RoleVersion, binding.PrincipalLeaseExpiresAtUtc), null,
            binding.ManagedLanExpectation);
        return true;
    }
    /// <summary>
    /// Every binding and descriptor field must match exactly. A branch-scoped lease never matches,
    /// because intake only admits requests without a branch. The lease must also be active at the
    /// trusted time passed in.
    /// </summary>
    private static bool HasExactLeaseBinding(HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeBundleAcquisitionAuthorityBinding binding, HybridEdgePosCommandDescriptorV2 descriptor,
        DateTimeOffset trustedNow) =>
        lease is not null &&
        lease.BusinessId == binding.BusinessId && lease.BranchId is null && lease.NodeId == binding.NodeId &&
        lease.LocalDeviceId == binding.DeviceId && lease.UserId.ToString("D") == binding.UserId &&
        lease.UserScopeSha256 == binding.UserScopeSha256 && lease.RoleVersion == binding.RoleVersion &&
        lease.CommandType == descriptor.CommandType && lease.CommandContractVersion == descriptor.CommandContractVersion &&
        lease.EngineVersion == descriptor.EngineVersion && lease.ScopeKey == descriptor.OfflineLeaseScopeKey &&
        lease.Capability == descriptor.RequiredCapability && lease.Permission == descriptor.RequiredLeasePermission &&
        HybridEdgeOfflineCapabilityLeaseBindingGuardsV2.MatchesDescriptorAndUserPermissions(
            lease, descriptor, default(ImmutableArray<string>)) &&
        HybridEdgeOfflineCapabilityLeaseStateContractV2.IsActiveAt(lease, trustedNow);
    private static HybridEdgePosCashMovementIntakeResultV2 Reject(string reason) => HybridEdgePosCashMovementIntakeResultV2.Rejected(reason);
}

/// <summary>
/// Maps a cash movement intake result to an HTTP status code and reason phrase.
/// </summary>
internal static class HybridEdgePosCashMovementHostAdapterV2
{
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request)
        => HybridEdgePosCashMovementCommandIntakeServiceV2.Matches(request);

    /// <summary>
    /// Arms are tried in order. An accepted result is always 202 and any RequiresOnline result is
    /// 422 whatever its reason. Reasons not listed here, such as availability and journal failures,
    /// fall through to 503.
    /// </summary>
    internal static (int StatusCode, string ReasonPhrase) Resolve(HybridEdgePosCashMovementIntakeResultV2 result)
        => result switch
        {
            { IsAccepted: true } => (202, "Accepted"),
            { Kind: HybridEdgePosCashMovementIntakeResultKindV2.RequiresOnline } => (
                422, "Unprocessable Entity"),
            { Reason: "edge_pos_cash_movement_body_invalid" } => (
                400, "Bad Request"),
            { Reason: "edge_pos_cash_movement_acquisition_binding_rejected" or
                        "edge_pos_cash_movement_capability_lease_rejected" } => (
                403, "Forbidden"),
            { Reason: "edge_pos_cash_movement_kernel_rejected" or
                        "edge_pos_cash_movement_journal_conflict" } => (
                409, "Conflict"),
            _ => (503, "Service Unavailable"),
        };
}

/// <summary>Parses the cash movement body and binds it to the operation identity.</summary>
internal static class HybridEdgePosCashMovementCommandParserV1
{
    /// <summary>
    /// Only the listed parse and format exceptions turn into false. Any other exception escapes to
    /// the caller.
    /// </summary>
    internal static bool TryParse(HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosCashMovementPayloadV1? payload)
    {
        ArgumentNullException.ThrowIfNull(request);
        payload = null;
        var payloadBytes = Array.Empty<byte>();
        var canonicalPayloadBytes = Array.Empty<byte>();
        try
        {
            // The raw JSON text is canonicalized before parsing, so equivalent encodings of the
            // same body yield the same payload.
            payloadBytes = System.Text.Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            canonicalPayloadBytes = CanonicalJsonV1.CanonicalizeToUtf8(payloadBytes);
            var parsed = HybridEdgePosCashMovementPayloadV1.Parse(canonicalPayloadBytes);
            if (request.OperationId != parsed.SourceOperationId ||
                request.EntityId != parsed.CashShiftStableSyncId ||
                !long.TryParse(request.BaseVersion, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var requestVersion) ||
                requestVersion != parsed.ExpectedCashShiftVersion) return false;
            payload = parsed;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or
                                     FormatException or OverflowException or System.Text.Json.JsonException) { return false; }
        finally
        {
            // Plaintext body buffers are wiped whether parsing succeeds, fails or throws.
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(canonicalPayloadBytes);
        }
    }

    internal static byte[] CreateCanonicalPayload(HybridEdgePosCashMovementPayloadV1 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return payload.CreateCanonicalPayload();
    }
}

/// <summary>Kernel evidence together with the typed kernel output.</summary>
internal sealed record HybridEdgePosCashMovementExactEvaluationV2(
    HybridEdgeCommandKernelEvidenceV2 Evidence,
    PosCashMovementResult KernelResult);
