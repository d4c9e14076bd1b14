/*
 * Admits an offline customer-create command at the edge. The intake service first checks that
 * offline customer.created writes are allowed and that the request parses. It then passes the
 * request and an admission strategy to a shared intake core. The core calls the strategy's
 * EvaluateAsync, which loads cached bootstrap and customer bundle snapshots and runs the kernel
 * create rule against two customer snapshots. It returns a runtime plan pinned to both bundles,
 * carrying a contact-store side effect. The core's outcome is then narrowed back to an accepted or
 * rejected result, and the same parser gates both the service and the strategy.
 */
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Customers;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Customers;
using System.Collections.Immutable;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome returned to the caller. AfterResponse is copied from the core's result on both the
/// accepted and the rejected path, so a callback from the core is never dropped by the narrowing in
/// TryAcceptAsync.
/// </summary>
internal sealed record HybridEdgeCustomerCreateIntakeResultV2(bool IsAccepted, string Reason, string? OperationId, string? ReceiptId, long? LocalSequence, string? ResultSha256, Action? AfterResponse = null)
{
    /// <summary>
    /// Accepted results always carry the fixed reason "customer_create_accepted", whatever reason
    /// the core gave.
    /// </summary>
    internal static HybridEdgeCustomerCreateIntakeResultV2 Accepted(string receiptId, long localSequence,
        string resultSha256, string operationId)
        => new(true, "customer_create_accepted", operationId, receiptId, localSequence, resultSha256);

    /// <summary>
    /// Rejections carry only the reason; the operation, receipt, sequence and hash fields stay
    /// null.
    /// </summary>
    internal static HybridEdgeCustomerCreateIntakeResultV2 Rejected(string reason)
        => new(false, reason, null, null, null, null);
}

internal sealed class HybridEdgeCustomerCreateCommandIntakeServiceV2
{
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    /// <summary>
    /// Built once per service from the injected providers and contact store. Its Descriptor also
    /// decides here whether offline admission is enabled at all.
    /// </summary>
    private readonly HybridEdgeCustomerCreateAdmissionStrategyV2 _strategy;
    public HybridEdgeCustomerCreateCommandIntakeServiceV2(ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgeCustomerBundleSnapshotProvider customerProvider,
        HybridEdgeCustomerContactStore contactStore)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _strategy = new HybridEdgeCustomerCreateAdmissionStrategyV2(bootstrapProvider, customerProvider, contactStore);
    }
    internal async Task<HybridEdgeCustomerCreateIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Both the configuration allow-list and the registry descriptor must permit offline
        // customer.created writes, otherwise nothing reaches the core.
        if (!_configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed("customer.created")
            || !_strategy.Descriptor.OfflineAdmissionEnabled)
            return HybridEdgeCustomerCreateIntakeResultV2.Rejected("offline_writes_disabled");
        // Malformed bodies are rejected before the core runs. EvaluateAsync parses again because
        // the core may call the strategy independently.
        if (!HybridEdgeCustomerCreateRequestParserV2.TryParse(request, out _))
            return HybridEdgeCustomerCreateIntakeResultV2.Rejected("customer_create_body_invalid");
        var result = await _core.TryAcceptAsync(request, authenticatedLease, _strategy, cancellationToken).ConfigureAwait(false);
        // Even a core result of kind Accepted becomes a rejection unless the receipt id is
        // non-empty, the local sequence is above zero and the result hash is exactly 64
        // characters. For example, an Accepted result with LocalSequence 0 returns Rejected
        // carrying the core's Reason.
        return result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted
            && result.ReceiptId is { Length: > 0 }
            && result.LocalSequence > 0
            && result.ResultSha256 is { Length: 64 }
            ? HybridEdgeCustomerCreateIntakeResultV2.Accepted(result.ReceiptId, result.LocalSequence.Value,
                result.ResultSha256, request.OperationId) with
            { AfterResponse = result.AfterResponse }
            : HybridEdgeCustomerCreateIntakeResultV2.Rejected(result.Reason) with
            { AfterResponse = result.AfterResponse };
    }
}

internal sealed class HybridEdgeCustomerCreateAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosBootstrapKernelSnapshotProvider _bootstrap;
    private readonly HybridEdgeCustomerBundleSnapshotProvider _customers;
    private readonly HybridEdgeCustomerContactStore _contactStore;
    public HybridEdgeCustomerCreateAdmissionStrategyV2(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgeCustomerBundleSnapshotProvider customerProvider,
        HybridEdgeCustomerContactStore contactStore)
    {
        _bootstrap = bootstrapProvider ?? throw new ArgumentNullException(nameof(bootstrapProvider));
        _customers = customerProvider ?? throw new ArgumentNullException(nameof(customerProvider));
        _contactStore = contactStore ?? throw new ArgumentNullException(nameof(contactStore));
        // Looks up the registered descriptor for customer.created version 1 with this kernel id.
        // Require is called in the constructor, so the lookup runs when the strategy is built.
        Descriptor = HybridEdgePosCommandRegistryV2.Require("customer.created", 1, "pos-customer-create-kernel-v1");
    }
    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }
    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        if (!HybridEdgeCustomerCreateRequestParserV2.TryParse(request, out HybridEdgePosCustomerCreateCommandV1? edgeCommand)
            || edgeCommand is null)
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("customer_create_body_invalid");
        HybridEdgePosBootstrapKernelSnapshotResult bootstrap;
        // Only exceptions matched by IsFailClosed become a "runtime unavailable" rejection; any
        // other exception propagates to the core.
        try { bootstrap = await _bootstrap.AcquireCachedAsync(binding.AcquisitionRequest, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (IsFailClosed(exception))
        { return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("customer_create_runtime_unavailable"); }
        // The bootstrap snapshot must be available and have every identifying field: non-empty
        // ETag and version, and a 64-character generation id.
        if (bootstrap is not { IsAvailable: true, Snapshot: { } bootstrapData, Source: { } bootstrapSource,
            Freshness: { } bootstrapFreshness, ETag: { Length: > 0 } bootstrapEtag,
            GenerationId: { Length: 64 } bootstrapGeneration, SnapshotVersion: { Length: > 0 } bootstrapVersion })
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("customer_create_bootstrap_unavailable");
        // When the bootstrap reply carries a principal lease rotation, the customer bundle is
        // fetched with the rotated lease token instead of the original request.
        var rotation = bootstrap.PrincipalLeaseRotation;
        var freshRequest = rotation is null ? binding.AcquisitionRequest : Rotate(binding.AcquisitionRequest, rotation);
        HybridEdgeCustomerBundleSnapshotResult customers;
        try { customers = await _customers.AcquireCachedAsync(freshRequest, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (IsFailClosed(exception))
        { return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("customer_create_runtime_unavailable"); }
        // Both the working kernel snapshot and the exact kernel snapshot are required, along with
        // the evidence used later for the bundle pin.
        if (customers is not { IsAvailable: true, KernelSnapshot: { } kernelData,
            ExactKernelSnapshot: { } exactKernel, Evidence: { } evidence })
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("customer_create_contacts_unavailable");
        // Base version 0L matches the parser's requirement that BaseVersion be "0".
        var createCommand = new PosCustomerCreateCommand(edgeCommand.CustomerStableSyncId, 0L, edgeCommand.Name,
            edgeCommand.Phone, edgeCommand.Email, edgeCommand.Address, edgeCommand.IsActive);
        // The checked cast throws OverflowException when BusinessId does not fit in an int. This
        // line sits outside the try blocks, so that exception leaves EvaluateAsync. CreatedAtUtc
        // is known non-null because TryParse already rejected null timestamps.
        var runtimeRequest = new PosCustomerCreateRuntimeRequest(checked((int)binding.AcquisitionRequest.BusinessId),
            null, binding.NodeId, binding.AcquisitionRequest.LocalDeviceId, binding.UserId,
            binding.AcquisitionRequest.UserScopeSha256, binding.AcquisitionRequest.RoleVersion, bootstrapVersion,
            evidence.SnapshotVersion, request.OperationId, request.IdempotencyKey, request.CreatedAtUtc!.Value, createCommand);
        // First run against the working kernel snapshot. A RequiresOnlineEvaluation verdict
        // becomes a RequiresOnline outcome rather than a rejection, using the kernel's code when
        // it gives one.
        var createdVerdict = PosCustomerCreateRuntimeAdapter.Execute(runtimeRequest, bootstrapData, kernelData);
        if (createdVerdict.Disposition == PosCustomerCreateDisposition.RequiresOnlineEvaluation)
            return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(createdVerdict.RejectionCode
                ?? "customer_create_requires_online");
        // Acceptance needs a created contact and two 64-character hashes; any other verdict is
        // rejected with the kernel's code or a generic fallback.
        if (createdVerdict is not { Disposition: PosCustomerCreateDisposition.Accepted, Contact: { } created,
            PreStateSha256: { Length: 64 }, ResultSha256: { Length: 64 } })
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(createdVerdict.RejectionCode ?? "customer_create_rejected");
        // Second run against the exact kernel snapshot, and it must also accept. The hashes from
        // this run, not the first, go into the plan.
        var exactVerdict = PosCustomerCreateRuntimeAdapter.Execute(runtimeRequest, bootstrapData, exactKernel);
        if (exactVerdict is not { Disposition: PosCustomerCreateDisposition.Accepted, PreStateSha256: { Length: 64 },
            ResultSha256: { Length: 64 } })
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("customer_create_exact_evidence_invalid");
        var canonicalPayload = edgeCommand.CreateCanonicalPayload();
        // The stored contact is built from the kernel's created customer, not from the raw edge
        // payload, so any values the kernel sets are the ones persisted.
        var contact = new PosCustomerContactV1(null, created.CustomerStableSyncId, runtimeRequest.BusinessId,
            created.Name, created.Phone, created.Email, created.Address, created.IsActive, created.CreatedAtUtc, null,
            1L, null);
        // Pins the plan to the exact bootstrap and customer-read bundle generations, versions and
        // hashes this decision was evaluated against.
        var bundlePins = ImmutableArray.Create(
            new HybridEdgeCommandDispatchBundlePinV2("pos-bootstrap-v1", runtimeRequest.BusinessId,
                null, runtimeRequest.UserScopeSha256, runtimeRequest.RoleVersion, runtimeRequest.NodeId, runtimeRequest.DeviceId,
                bootstrapGeneration, bootstrapVersion, bootstrapData.SnapshotHash),
            new HybridEdgeCommandDispatchBundlePinV2("pos-customer-read-v1",
                runtimeRequest.BusinessId, null, runtimeRequest.UserScopeSha256, runtimeRequest.RoleVersion,
                runtimeRequest.NodeId, runtimeRequest.DeviceId, evidence.GenerationId, evidence.SnapshotVersion,
                evidence.PayloadSha256));
        // Creates the contact-store side effect now; when it runs is left to the core.
        return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(new HybridEdgePosCommandRuntimePlanV2(
            runtimeRequest.BusinessId, runtimeRequest.NodeId, runtimeRequest.DeviceId, runtimeRequest.UserId,
            runtimeRequest.UserScopeSha256, runtimeRequest.RoleVersion, created.CustomerStableSyncId, 0L,
            canonicalPayload, exactVerdict.PreStateSha256, exactVerdict.ResultSha256, bundlePins,
            _contactStore.CreateSideEffect(contact)));
    }
    private static HybridEdgeBundleAcquisitionRequest Rotate(HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation rotation)
        => request.WithPrincipalLease(rotation.Token);
    /// <summary>
    /// Exception types treated as a recoverable "runtime unavailable" rejection; everything else
    /// propagates.
    /// </summary>
    private static bool IsFailClosed(Exception exception)
        => exception is ArgumentException or InvalidDataException or InvalidOperationException or JsonException
            or NotSupportedException or OverflowException;
}

internal static class HybridEdgeCustomerCreateRequestParserV2
{
    internal static bool TryParse(HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosCustomerCreateCommandV1? command)
    {
        command = null;
        // The envelope must describe a version-1 customer.created operation with no branch and
        // base version "0". Its timestamp must be non-default with a zero UTC offset, and its
        // payload must parse.
        if (request.EntityType != "customer" || request.OperationType != "customer.created"
            || request.SchemaVersion != 1 || request.BranchId is not null || request.BaseVersion != "0"
            || request.CreatedAtUtc is not { } createdAt || createdAt == default
            || createdAt.Offset != TimeSpan.Zero
            || !HybridEdgePosCustomerCreateCommandV1.TryParse(request.Payload, out command)
            || command is null)
            return false;
        // The envelope's EntityId must equal the payload's CustomerStableSyncId. A mismatch fails
        // the parse even though command stays set.
        return request.EntityId == command.CustomerStableSyncId;
    }
}
