/*
 * Evaluates one campaign command against four locally cached artifacts: the bootstrap kernel
 * snapshot, the catalog, the floor open-order snapshot and the discount ledger. The base class
 * does all the work, and the two sealed subclasses only fix the command type. EvaluateAsync
 * follows this path: parse the command, acquire the artifacts, pick a signed or local-genesis
 * order base, resolve current state, run the runtime mapper, then build a runtime plan. Some
 * rejections return an action that queues detached warmups or refreshes of those artifacts.
 * ReadCurrentCampaignsAsync reuses the same floor/ledger base logic to report the applied
 * campaigns for an order.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal class HybridEdgePosOrderCampaignAdmissionStrategyV2 :
    IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosBootstrapKernelSnapshotProvider _bootstrap;
    private readonly HybridEdgePosCatalogSnapshotProvider _catalog;
    private readonly HybridEdgePosFloorOpenOrderSnapshotProvider _floor;
    private readonly HybridEdgePosDiscountLedgerArtifactProviderV2 _ledger;
    private readonly HybridEdgePosOrderCampaignCurrentStateResolverV2 _currentStateResolver;

    public HybridEdgePosOrderCampaignAdmissionStrategyV2(
        string commandType,
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgePosCatalogSnapshotProvider catalogProvider,
        HybridEdgePosFloorOpenOrderSnapshotProvider floorProvider,
        HybridEdgePosDiscountLedgerArtifactProviderV2 ledgerProvider,
        HybridEdgePosOrderCampaignCurrentStateResolverV2 currentStateResolver)
    {
        _bootstrap = bootstrapProvider ?? throw new ArgumentNullException(nameof(bootstrapProvider));
        _catalog = catalogProvider ?? throw new ArgumentNullException(nameof(catalogProvider));
        _floor = floorProvider ?? throw new ArgumentNullException(nameof(floorProvider));
        _ledger = ledgerProvider ?? throw new ArgumentNullException(nameof(ledgerProvider));
        _currentStateResolver = currentStateResolver ??
            throw new ArgumentNullException(nameof(currentStateResolver));
        // The descriptor is fixed at construction from the command type, contract version 1 and
        // the engine string. Each instance therefore serves exactly one command type, which
        // EvaluateAsync re-checks against the request.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            commandType, 1, "pos-order-campaign-kernel-v3");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    /// <summary>
    /// Returns null whenever the campaigns cannot be tied to the caller's order. That includes an
    /// unavailable floor or ledger, no usable base, one of the listed resolver exceptions, or any
    /// mismatch in order totals or status.
    /// </summary>
    internal async Task<HybridEdgeLocalOperationalAppliedCampaignsV1?> ReadCurrentCampaignsAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        PosOpenOrderSnapshot currentOrder,
        CancellationToken cancellationToken)
    {
        var floor = await _floor.AcquireCachedAsync(
            binding.AcquisitionRequest,
            currentOrder.OrderStableSyncId,
            cancellationToken).ConfigureAwait(false);
        var ledger = await _ledger.AcquireCachedAsync(
            binding.AcquisitionRequest,
            binding.UserId,
            cancellationToken).ConfigureAwait(false);
        if (!floor.IsAvailable || !ledger.IsAvailable || ledger.Ledger is null) return null;
        // Taking two matches is enough to tell none, one and several apart. Only exactly one
        // ledger order, together with a floor snapshot, counts as a signed base.
        var ledgerOrder = ledger.Ledger.Orders
            .Where(order => order.OrderStableSyncId == currentOrder.OrderStableSyncId)
            .Take(2)
            .ToArray();
        // Without a signed base, the mapper decides whether a local genesis base is allowed for
        // this order. If it is not, there is nothing to read.
        var hasSignedBase = floor.Snapshot is not null && ledgerOrder.Length == 1;
        if (!hasSignedBase &&
            !HybridEdgePosOrderCampaignRuntimeMapperV2.AllowsLocalGenesisBase(
                currentOrder.OrderStableSyncId, floor, ledger))
            return null;
        HybridEdgePosOrderCampaignCurrentStateV2 current;
        try
        {
            // The signed path resolves from the floor snapshot and the mapped ledger order. The
            // genesis path uses only identity and the caller's order version.
            current = hasSignedBase
                ? await _currentStateResolver.ResolveAsync(binding.BusinessId,
                    binding.NodeId,
                    currentOrder.OrderStableSyncId,
                    currentOrder.Version,
                    floor.Snapshot!,
                    HybridEdgePosOrderCampaignRuntimeMapperV2.MapLedger(ledgerOrder[0]),
                    cancellationToken).ConfigureAwait(false)
                : await _currentStateResolver.ResolveLocalGenesisAsync(
                    binding.BusinessId,
                    binding.NodeId,
                    currentOrder.OrderStableSyncId,
                    currentOrder.Version,
                    cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is InvalidDataException or ArgumentException or InvalidOperationException or
                System.Text.Json.JsonException or OverflowException)
        {
            // Only the listed exception types become null. Any other exception, including
            // cancellation, propagates to the caller.
            return null;
        }
        // The resolved order must match the caller's snapshot on version, every amount and status.
        // For example, if the caller shows AmountDue 10.00 but the resolved order shows 9.50, null
        // is returned rather than possibly stale campaigns.
        if (current.Order.Version != currentOrder.Version ||
            current.Order.TotalAmount != currentOrder.TotalAmount ||
            current.Order.DiscountAmount != currentOrder.DiscountAmount ||
            current.Order.TaxAmount != currentOrder.TaxAmount ||
            current.Order.FinalAmount != currentOrder.FinalAmount ||
            current.Order.AmountPaid != currentOrder.AmountPaid ||
            current.Order.AmountDue != currentOrder.AmountDue ||
            current.Order.ChangeAmount != currentOrder.ChangeAmount ||
            current.Order.Status != currentOrder.Status)
            return null;
        // Reversed campaigns are kept and flagged by IsReversed, not filtered out. The result is
        // stamped with the caller's order version.
        return new HybridEdgeLocalOperationalAppliedCampaignsV1(currentOrder.Version,
            [.. current.Ledger.Campaigns.Select(entry => new HybridEdgeLocalOperationalAppliedCampaignEntryV1(
                entry.CampaignStableSyncId,
                entry.SourceOperationId,
                entry.DiscountAmount,
                entry.IsReversed))]);
    }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Parsing is repeated here, and the operation type must equal this strategy's command
        // type. This stops an apply strategy from evaluating a reverse payload.
        if (!HybridEdgePosOrderCampaignCommandV1.TryParse(
                request.OperationType,
                request.Payload,
                out var command) ||
            command is null ||
            request.OperationType != Descriptor.CommandType)
            return Reject(HybridEdgePosOrderCampaignCommandIntakeResultV2.InvalidReason);

        var acquisition = binding.AcquisitionRequest;
        // All four artifacts are awaited in turn before any availability check, so each
        // acquisition is attempted even when an earlier one is unavailable.
        var bootstrap = await _bootstrap.AcquireCachedAsync(
            acquisition, cancellationToken).ConfigureAwait(false);
        var catalog = await _catalog.AcquireCachedAsync(
            acquisition, cancellationToken).ConfigureAwait(false);
        var floor = await _floor.AcquireCachedAsync(
            acquisition, command.OrderStableSyncId, cancellationToken)
            .ConfigureAwait(false);
        var ledger = await _ledger.AcquireCachedAsync(
            acquisition, binding.UserId, cancellationToken)
            .ConfigureAwait(false);
        // The returned action queues warmups for all four artifacts but is not run here. It
        // travels back with the rejection so the caller decides when to invoke it.
        if (!bootstrap.IsAvailable || !catalog.IsAvailable ||
            !floor.IsAvailable || !ledger.IsAvailable)
            return Reject(HybridEdgePosOrderCampaignCommandIntakeResultV2.ArtifactUnavailableReason,
                CreateDetachedArtifactWarmup(acquisition));

        // A signed base needs TryGetSignedBase to succeed and both out values to be non-null.
        var hasSignedBase =
            HybridEdgePosOrderCampaignRuntimeMapperV2.TryGetSignedBase(
                command, floor, ledger,
                out var bundleOrder, out var ledgerOrder) &&
            bundleOrder is not null &&
            ledgerOrder is not null;
        // With neither a signed nor an allowed genesis base, the command is rejected with no
        // warmup action.
        if (!hasSignedBase &&
            !HybridEdgePosOrderCampaignRuntimeMapperV2.AllowsLocalGenesisBase(
                command.OrderStableSyncId, floor, ledger))
            return Reject(HybridEdgePosOrderCampaignCommandIntakeResultV2.RejectedReason);
        HybridEdgePosOrderCampaignCurrentStateV2 current;
        try
        {
            // The genesis path trusts the command's ExpectedOrderVersion because there is no
            // bundle order to take a version from.
            current = hasSignedBase
                ? await _currentStateResolver.ResolveAsync(
                        binding.BusinessId,
                        binding.NodeId,
                        command,
                        bundleOrder!,
                        ledgerOrder!,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _currentStateResolver.ResolveLocalGenesisAsync(
                        binding.BusinessId,
                        binding.NodeId,
                        command.OrderStableSyncId,
                        command.ExpectedOrderVersion,
                        cancellationToken)
                    .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown ahead of the filtered handler so it is never turned into a
            // rejection.
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or
                InvalidDataException or System.Text.Json.JsonException or
                OverflowException)
        {
            // Resolver failures reject with a warmup action. On the genesis path, renewOrderBase
            // is true, so floor and ledger are queued for refresh rather than warmup.
            return Reject(
                HybridEdgePosOrderCampaignCommandIntakeResultV2.RejectedReason,
                CreateDetachedArtifactWarmup(acquisition,
                    renewOrderBase: !hasSignedBase));
        }
        // The mapper runs the kernel evaluation against all artifacts and the resolved state. A
        // false return or a null result is a plain rejection with no warmup.
        if (!HybridEdgePosOrderCampaignRuntimeMapperV2.TryEvaluateCurrent(
                command,
                request.OperationId,
                request.IdempotencyKey,
                request.CreatedAtUtc!.Value,
                binding,
                bootstrap,
                catalog,
                floor,
                ledger,
                current,
                out var result,
                out var currentOrder,
                out var intents) || result is null)
            return Reject(HybridEdgePosOrderCampaignCommandIntakeResultV2.RejectedReason);
        // The refusal code is recorded for every non-accepted disposition, including
        // RequiresOnlineEvaluation, before the outcome is chosen.
        if (result.Disposition != PosOrderCampaignDisposition.Accepted)
            HybridEdgeOperationRefusalCode.Record(result.RejectionCode);
        if (result.Disposition == PosOrderCampaignDisposition.RequiresOnlineEvaluation)
            return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                HybridEdgePosOrderCampaignCommandIntakeResultV2.RequiresOnlineReason);
        // Even an Accepted disposition is rejected if either hash or the current order is missing.
        if (result.Disposition != PosOrderCampaignDisposition.Accepted ||
            result.KernelInputSha256 is null ||
            result.ResultSha256 is null ||
            currentOrder is null)
            return Reject(HybridEdgePosOrderCampaignCommandIntakeResultV2.RejectedReason);
        // The plan binds the caller's identity, role version, order id, expected version,
        // canonical payload, both kernel hashes and the intents from the mapper.
        var canonicalPayload = command.CreateCanonicalPayload();
        return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(
            new HybridEdgePosCommandRuntimePlanV2(
                binding.BusinessId,
                binding.NodeId,
                binding.DeviceId,
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion,
                command.OrderStableSyncId,
                command.ExpectedOrderVersion,
                canonicalPayload,
                result.KernelInputSha256,
                result.ResultSha256,
                intents));
    }
    private static HybridEdgePosCommandAdmissionEvaluationV2 Reject(
        string reason,
        Action? afterResponse = null) =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(reason, afterResponse);

    /// <summary>
    /// Builds a closure, so nothing is queued until the caller invokes it. Bootstrap and catalog
    /// always get warmups. Floor and ledger get refreshes when renewOrderBase is true, and warmups
    /// otherwise.
    /// </summary>
    private Action CreateDetachedArtifactWarmup(
        HybridEdgeBundleAcquisitionRequest request,
        bool renewOrderBase = false) =>
        () =>
        {
            _bootstrap.QueueDetachedWarmup(request);
            _catalog.QueueDetachedWarmup(request);
            if (renewOrderBase)
            {
                _floor.QueueDetachedRefresh(request);
                _ledger.QueueDetachedRefresh(request);
            }
            else
            {
                _floor.QueueDetachedWarmup(request);
                _ledger.QueueDetachedWarmup(request);
            }
        };
}

/// <summary>
/// Differs from the base only in passing "order.campaign-applied" as the command type.
/// </summary>
internal sealed class HybridEdgePosOrderCampaignApplyAdmissionStrategyV2 :
    HybridEdgePosOrderCampaignAdmissionStrategyV2
{
    public HybridEdgePosOrderCampaignApplyAdmissionStrategyV2(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgePosCatalogSnapshotProvider catalogProvider,
        HybridEdgePosFloorOpenOrderSnapshotProvider floorProvider,
        HybridEdgePosDiscountLedgerArtifactProviderV2 ledgerProvider,
        HybridEdgePosOrderCampaignCurrentStateResolverV2 currentStateResolver)
        : base("order.campaign-applied", bootstrapProvider, catalogProvider, floorProvider,
            ledgerProvider, currentStateResolver)
    {
    }
}

/// <summary>
/// Differs from the base only in passing "order.campaign-reversed" as the command type.
/// </summary>
internal sealed class HybridEdgePosOrderCampaignReverseAdmissionStrategyV2 :
    HybridEdgePosOrderCampaignAdmissionStrategyV2
{
    public HybridEdgePosOrderCampaignReverseAdmissionStrategyV2(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgePosCatalogSnapshotProvider catalogProvider,
        HybridEdgePosFloorOpenOrderSnapshotProvider floorProvider,
        HybridEdgePosDiscountLedgerArtifactProviderV2 ledgerProvider,
        HybridEdgePosOrderCampaignCurrentStateResolverV2 currentStateResolver)
        : base("order.campaign-reversed", bootstrapProvider, catalogProvider, floorProvider,
            ledgerProvider, currentStateResolver)
    {
    }
}
