/*
 * Evaluates a change to an order item's quantity on an edge node by collecting signed snapshot
 * evidence and passing it to the kernel's quantity adapter. ExecuteAsync validates the request,
 * then acquires the bootstrap, floor and inventory bundles in that fixed order, checking each
 * binding before it resolves the order's current local state. Orders with campaign or discount
 * history also need catalog and ledger artifacts. Each acquisition may return a principal lease
 * rotation, and the newest token is applied to every later request and returned with the result.
 * Provider and binding failures become NotEvaluated results with a reason code, while revision
 * conflicts and cancellation propagate.
 */
using System.Linq;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderItemQuantityRuntimeService
{
    /// <summary>
    /// Upper bound for node, user, operation, idempotency and order identifiers checked by
    /// IsCanonicalIdentity.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// Upper bound for snapshot version strings checked by IsValidSnapshotVersion.
    /// </summary>
    private const int MaximumSnapshotVersionLength = 256;

    /// <summary>
    /// Bootstrap acquisition is held as a delegate so the two constructors can supply either a
    /// provider method or an arbitrary function.
    /// </summary>
    private readonly Func<
        HybridEdgeBundleAcquisitionRequest,
        CancellationToken,
        Task<HybridEdgePosBootstrapKernelSnapshotResult>> _acquireBootstrapAsync;

    /// <summary>
    /// Floor acquisition also takes the target order's stable sync id as its string argument.
    /// </summary>
    private readonly Func<
        HybridEdgeBundleAcquisitionRequest,
        string,
        CancellationToken,
        Task<HybridEdgePosFloorOrderItemCancelSnapshotResult>> _acquireFloorAsync;

    /// <summary>
    /// Inventory acquisition is bound to one bundle type, in the first constructor through a
    /// lambda.
    /// </summary>
    private readonly Func<
        HybridEdgeBundleAcquisitionRequest,
        CancellationToken,
        Task<HybridEdgeBundleAcquisitionResult>> _acquireInventoryAsync;

    /// <summary>
    /// Resolves the order's current local state; both constructors require it.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver _currentStateResolver;
    /// <summary>
    /// The catalog, ledger and campaign dependencies are optional, but the campaign branch of
    /// ExecuteAsync fails closed unless all three are present.
    /// </summary>
    private readonly HybridEdgePosCatalogSnapshotProvider? _catalogProvider;
    private readonly HybridEdgePosDiscountLedgerArtifactProviderV2? _ledgerProvider;
    private readonly HybridEdgePosOrderCampaignCurrentStateResolverV2? _campaignResolver;
    private readonly ILogger<HybridEdgePosOrderItemQuantityRuntimeService>? _logger;

    /// <summary>
    /// Wires the delegates to the providers' cached acquisition methods. The campaign dependencies
    /// and logger stay null unless they are passed.
    /// </summary>
    internal HybridEdgePosOrderItemQuantityRuntimeService(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgePosFloorOrderItemCancelSnapshotProvider floorProvider,
        ILocalNodeEdgeBundleAcquisition bundleAcquisition,
        HybridEdgeCurrentKitchenOrderStateResolver currentStateResolver,
        HybridEdgePosCatalogSnapshotProvider? catalogProvider = null,
        HybridEdgePosDiscountLedgerArtifactProviderV2? ledgerProvider = null,
        HybridEdgePosOrderCampaignCurrentStateResolverV2? campaignResolver = null,
        ILogger<HybridEdgePosOrderItemQuantityRuntimeService>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(bootstrapProvider);
        ArgumentNullException.ThrowIfNull(floorProvider);
        ArgumentNullException.ThrowIfNull(bundleAcquisition);
        _currentStateResolver = currentStateResolver
            ?? throw new ArgumentNullException(nameof(currentStateResolver));

        // Method group conversions bind each delegate to that provider instance.
        _acquireBootstrapAsync = bootstrapProvider.AcquireCachedAsync;
        _acquireFloorAsync = floorProvider.AcquireCachedAsync;
        _catalogProvider = catalogProvider;
        _ledgerProvider = ledgerProvider;
        _campaignResolver = campaignResolver;
        _logger = logger;
        // Fixes the bundle type passed to bundleAcquisition to the inventory catalog type, which
        // IsValidRequest and TryGetInventoryEvidence also check.
        _acquireInventoryAsync = (request, cancellationToken) =>
            bundleAcquisition.AcquireCachedAsync(
                "pos-inventory-order-lifecycle-catalog-v2",
                request,
                cancellationToken
            );
    }

    /// <summary>
    /// Takes the three acquisition delegates directly. The catalog, ledger and campaign
    /// dependencies and the logger stay null, so with this constructor any order that enters the
    /// campaign branch returns snapshot_binding_invalid.
    /// </summary>
    internal HybridEdgePosOrderItemQuantityRuntimeService(
        Func<
            HybridEdgeBundleAcquisitionRequest,
            CancellationToken,
            Task<HybridEdgePosBootstrapKernelSnapshotResult>> acquireBootstrapAsync,
        Func<
            HybridEdgeBundleAcquisitionRequest,
            string,
            CancellationToken,
            Task<HybridEdgePosFloorOrderItemCancelSnapshotResult>> acquireFloorAsync,
        Func<
            HybridEdgeBundleAcquisitionRequest,
            CancellationToken,
            Task<HybridEdgeBundleAcquisitionResult>> acquireInventoryAsync,
        HybridEdgeCurrentKitchenOrderStateResolver currentStateResolver)
    {
        _acquireBootstrapAsync = acquireBootstrapAsync
            ?? throw new ArgumentNullException(nameof(acquireBootstrapAsync));
        _acquireFloorAsync = acquireFloorAsync
            ?? throw new ArgumentNullException(nameof(acquireFloorAsync));
        _acquireInventoryAsync = acquireInventoryAsync
            ?? throw new ArgumentNullException(nameof(acquireInventoryAsync));
        _currentStateResolver = currentStateResolver
            ?? throw new ArgumentNullException(nameof(currentStateResolver));
    }

    /// <summary>
    /// Runs the evaluation. Each step's failure returns NotEvaluated with the reason code for that
    /// step and the newest rotation seen so far, so a token issued before the failure is still
    /// handed back. Exceptions outside the filtered types, such as OperationCanceledException,
    /// reach the caller.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemQuantityRuntimeResult> ExecuteAsync(
        HybridEdgePosOrderItemQuantityRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // An invalid request is refused before any provider is called, so no rotation can exist
        // yet and null is passed.
        if (!IsValidRequest(request))
        {
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_request_invalid",
                null);
        }

        var bundleRequest = request.BundleRequest;
        HybridEdgePosBootstrapKernelSnapshotResult bootstrapResult;
        try
        {
            bootstrapResult = await _acquireBootstrapAsync(bundleRequest, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_runtime_invalid",
                null);
        }

        // Cancellation is checked again after each await, so a provider that completes normally
        // does not hide a cancellation requested while it ran.
        cancellationToken.ThrowIfCancellationRequested();
        if (bootstrapResult is null || !bootstrapResult.IsAvailable)
        {
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_bootstrap_unavailable",
                null);
        }

        // Captured before the binding check so that even a binding failure returns the rotation
        // the bootstrap provider issued.
        var bootstrapRotation = bootstrapResult.PrincipalLeaseRotation;
        if (!TryGetBootstrapEvidence(
                bootstrapResult,
                bundleRequest,
                out var bootstrapSnapshot,
                out var bootstrapEvidence))
        {
            _logger?.LogWarning("Item quantity bootstrap evidence binding is invalid.");
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_snapshot_binding_invalid",
                bootstrapRotation);
        }

        // Example: if the bootstrap result carries a rotation with token T, the floor bundle is
        // requested with principal lease T. Without a rotation the original request is reused.
        var floorRequest = bootstrapRotation is null
            ? bundleRequest
            : CreateRotatedRequest(bundleRequest, bootstrapRotation);
        HybridEdgePosFloorOrderItemCancelSnapshotResult floorResult;
        try
        {
            floorResult = await _acquireFloorAsync(
                floorRequest,
                request.Command.OrderStableSyncId,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_runtime_invalid",
                bootstrapRotation);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A rotation from the floor result replaces the bootstrap one. Otherwise the bootstrap
        // rotation remains the newest.
        var latestRotation = floorResult?.PrincipalLeaseRotation ?? bootstrapRotation;
        if (floorResult is null || !floorResult.IsAvailable)
        {
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_floor_unavailable",
                latestRotation);
        }
        // On success floorSnapshot holds the target order's snapshot, or stays null when the floor
        // result reports no target order. Either value is passed to the resolver below.
        if (!TryGetFloorEvidence(
                floorResult,
                request.Command.OrderStableSyncId,
                out var floorSnapshot,
                out var floorEvidence))
        {
            _logger?.LogWarning("Item quantity floor evidence binding is invalid.");
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_snapshot_binding_invalid",
                latestRotation);
        }

        PosOrderItemCancelSnapshot currentState;
        try
        {
            // The business id was limited to 1..int.MaxValue by IsValidRequest, so this checked
            // cast cannot overflow here. The expected order version and the floor's
            // ReadSignedOrder are passed so the resolver can compare local state with the signed
            // floor data.
            currentState = await _currentStateResolver
                .ResolveItemMutationCurrentStateAsync(
                    checked((int)bundleRequest.BusinessId),
                    request.NodeId,
                    request.Command.OrderStableSyncId,
                    request.Command.ExpectedOrderVersion,
                    floorSnapshot!,
                    cancellationToken,
                    floorResult.ReadSignedOrder)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFailClosedRuntimeException(exception))
        {
            _logger?.LogWarning(
                exception,
                "Item quantity current local state could not be resolved. ExpectedVersion={ExpectedVersion}",
                request.Command.ExpectedOrderVersion);
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_snapshot_binding_invalid",
                latestRotation);
        }

        // Applies the newest rotation to the floor request. When it equals the bootstrap rotation
        // already applied, the same token is set again.
        var inventoryRequest = latestRotation is null
            ? floorRequest
            : CreateRotatedRequest(floorRequest, latestRotation);
        HybridEdgeBundleAcquisitionResult inventoryResult;
        try
        {
            inventoryResult = await _acquireInventoryAsync(inventoryRequest, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_runtime_invalid",
                latestRotation);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // An inventory rotation, when present, becomes the newest token even if the binding check
        // below fails, so the failure result still carries it.
        latestRotation = inventoryResult?.PrincipalLeaseRotation ?? latestRotation;
        // The short-circuit order matters: TryGetInventoryEvidence runs only on a non-null,
        // available result, and inventoryEvidence is definitely assigned only when the whole
        // condition is false.
        if (inventoryResult is null
            || !inventoryResult.IsAvailable
            || !TryGetInventoryEvidence(
                inventoryResult,
                inventoryRequest,
                out var inventoryEvidence))
        {
            _logger?.LogWarning(
                "Item quantity inventory evidence binding is unavailable. Reason={Reason}",
                inventoryResult?.Reason);
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_snapshot_binding_invalid",
                latestRotation);
        }

        // These stay null for orders without campaign or discount history, so the adapter receives
        // a null campaign snapshot and the result carries no catalog or ledger evidence.
        PosOrderItemQuantityCampaignRepricingSnapshot? campaignSnapshot = null;
        HybridEdgePosOrderItemQuantityBundleEvidence? catalogEvidence = null;
        HybridEdgePosOrderItemQuantityBundleEvidence? ledgerEvidence = null;
        // Enters the campaign branch on any campaign history, any discount history, or a non-zero
        // current discount. Example: an order with no history but DiscountAmount 0.50m still needs
        // catalog and ledger artifacts.
        if (currentState.Order.HasCampaignHistory
            || currentState.HasDiscountHistory
            || currentState.Order.DiscountAmount != 0m)
        {
            // Declared outside the try so the catch can still log a pairing obtained before a
            // later step threw.
            HybridEdgeCampaignEvidencePairingV1? pairing = null;
            try
            {
                // Missing dependencies throw InvalidDataException, which the catch below turns
                // into snapshot_binding_invalid like any other campaign failure.
                if (_catalogProvider is null || _ledgerProvider is null
                    || _campaignResolver is null)
                {
                    throw new InvalidDataException(
                        "The quantity campaign authority is unavailable.");
                }

                var campaignRequest = latestRotation is null
                    ? inventoryRequest
                    : CreateRotatedRequest(inventoryRequest, latestRotation);
                var catalog = await _catalogProvider
                    .AcquireCachedAsync(campaignRequest, cancellationToken)
                    .ConfigureAwait(false);
                // The catalog's rotation, if any, is applied to the ledger request before the
                // ledger is fetched, continuing the token chain.
                latestRotation = catalog.PrincipalLeaseRotation ?? latestRotation;
                campaignRequest = latestRotation is null
                    ? campaignRequest
                    : CreateRotatedRequest(campaignRequest, latestRotation);
                var ledger = await _ledgerProvider.AcquireCachedAsync(
                        campaignRequest,
                        request.UserId,
                        cancellationToken)
                    .ConfigureAwait(false);
                latestRotation = ledger.PrincipalLeaseRotation ?? latestRotation;

                // Availability is checked only after both artifacts are fetched, so both rotations
                // are already recorded in latestRotation when this throws.
                if (!catalog.IsAvailable || catalog.Snapshot is null
                    || !ledger.IsAvailable || ledger.Ledger is null)
                {
                    throw new InvalidDataException(
                        "The quantity campaign artifacts are unavailable.");
                }

                // RequireCampaignEvidence throws InvalidDataException on a malformed binding, so
                // bad artifact metadata also ends in the catch below.
                catalogEvidence = RequireCampaignEvidence(
                    catalog.Source,
                    catalog.Freshness,
                    catalog.ETag,
                    catalog.GenerationId,
                    catalog.SnapshotVersion,
                    catalog.Snapshot.SnapshotHash);
                ledgerEvidence = RequireCampaignEvidence(
                    ledger.Source,
                    ledger.Freshness,
                    ledger.ETag,
                    ledger.GenerationId,
                    ledger.SnapshotVersion,
                    ledger.PayloadSha256);
                // The resolver receives the floor order, which may be null when the floor reported
                // no target order, together with the fetched ledger and catalog snapshot. It
                // returns a scoped order, a ledger and a pairing record.
                var scoped = await _campaignResolver.ResolveQuantityAsync(
                        checked((int)bundleRequest.BusinessId),
                        request.NodeId,
                        request.Command.OrderStableSyncId,
                        request.Command.ExpectedOrderVersion,
                        floorSnapshot?.Order,
                        ledger.Ledger,
                        cancellationToken,
                        catalog.Snapshot)
                    .ConfigureAwait(false);
                // Stored before RequireSameOrder so that, if that check throws, the catch can
                // still log the pairing.
                pairing = scoped.Pairing;
                HybridEdgePosOrderItemQuantityCampaignEvidenceV2
                    .RequireSameOrder(currentState.Order, scoped.Order);
                // Combines the catalog snapshot with the ledger as scoped by the resolver, not the
                // raw ledger that was fetched.
                campaignSnapshot = new PosOrderItemQuantityCampaignRepricingSnapshot(
                    catalog.Snapshot,
                    scoped.Ledger);
                if (pairing is not null)
                {
                    LogCampaignEvidencePairing(
                        pairing,
                        currentState.Order.Version,
                        refused: false);
                }
            }
            catch (Exception exception) when (IsFailClosedRuntimeException(exception))
            {
                // A pairing carried by the exception itself is preferred. Otherwise a pairing
                // captured before the failure is logged with its outcome relabelled "same-order",
                // which covers a throw from RequireSameOrder after the resolver succeeded.
                if (HybridEdgeCampaignEvidenceRefusal.TryGet(
                        exception, out var refusedPairing))
                {
                    LogCampaignEvidencePairing(
                        refusedPairing,
                        currentState.Order.Version,
                        refused: true);
                }
                else if (pairing is not null)
                {
                    LogCampaignEvidencePairing(
                        pairing with { Outcome = "same-order" },
                        currentState.Order.Version,
                        refused: true);
                }

                _logger?.LogWarning(
                    exception,
                    "Item quantity campaign evidence could not be resolved. ExpectedVersion={ExpectedVersion}",
                    request.Command.ExpectedOrderVersion);
                return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                    "edge_pos_order_item_quantity_snapshot_binding_invalid",
                    latestRotation);
            }
        }

        // The kernel request combines caller identity, the bundle request's device, scope and
        // role, and the bootstrap and floor snapshot versions. Its second argument is passed as
        // null.
        var coreRequest = new PosOrderItemQuantityRuntimeRequest(
            checked((int)bundleRequest.BusinessId),
            null,
            request.NodeId,
            bundleRequest.LocalDeviceId,
            request.UserId,
            bundleRequest.UserScopeSha256,
            bundleRequest.RoleVersion,
            bootstrapEvidence.SnapshotVersion,
            floorEvidence.SnapshotVersion,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            request.Command
        );
        PosOrderItemQuantityResult coreResult;
        try
        {
            // The adapter receives the floor payload hash, not the floor snapshot object, together
            // with the resolved current state and the optional campaign snapshot.
            coreResult = PosOrderItemQuantityRuntimeAdapter.Execute(
                coreRequest,
                bootstrapSnapshot!,
                floorEvidence.PayloadSha256,
                currentState,
                campaignSnapshot
            );
        }
        catch (Exception exception) when (IsFailClosedRuntimeException(exception))
        {
            return HybridEdgePosOrderItemQuantityRuntimeResult.NotEvaluated(
                "edge_pos_order_item_quantity_runtime_invalid",
                latestRotation);
        }
        // The binding records identity plus each bundle's version and payload hash. BranchId comes
        // from the bundle request, which IsValidRequest required to be null. Catalog and ledger
        // evidence are passed to Evaluated separately and are not part of the binding.
        var binding = new HybridEdgePosOrderItemQuantityRuntimeBinding(
            coreRequest.BusinessId,
            bundleRequest.BranchId,
            coreRequest.NodeId,
            coreRequest.DeviceId,
            coreRequest.UserId,
            coreRequest.UserScopeSha256,
            coreRequest.RoleVersion,
            bootstrapEvidence.SnapshotVersion,
            bootstrapEvidence.PayloadSha256,
            floorEvidence.SnapshotVersion,
            floorEvidence.PayloadSha256,
            inventoryEvidence.SnapshotVersion,
            inventoryEvidence.PayloadSha256
        );
        return HybridEdgePosOrderItemQuantityRuntimeResult.Evaluated(
            coreResult,
            binding,
            bootstrapEvidence,
            floorEvidence,
            inventoryEvidence,
            latestRotation,
            catalogEvidence,
            ledgerEvidence);
    }

    /// <summary>
    /// Builds evidence for a catalog or ledger artifact, or throws InvalidDataException when source
    /// or freshness is missing, either hash is not lowercase SHA-256 hex, the version is invalid,
    /// or the ETag is null, empty or whitespace.
    /// </summary>
    private static HybridEdgePosOrderItemQuantityBundleEvidence RequireCampaignEvidence(
        HybridEdgeBundleAcquisitionSource? source,
        HybridEdgeBundleFreshness? freshness,
        string eTag,
        string generationId,
        string snapshotVersion,
        string payloadSha256)
    {
        if (source is null || freshness is null || !IsLowercaseSha256(generationId)
            || !IsLowercaseSha256(payloadSha256)
            || !IsValidSnapshotVersion(snapshotVersion)
            || string.IsNullOrWhiteSpace(eTag))
        {
            throw new InvalidDataException(
                "The quantity campaign artifact binding is invalid.");
        }
        return new HybridEdgePosOrderItemQuantityBundleEvidence(
            source.Value,
            freshness.Value,
            eTag,
            generationId,
            snapshotVersion,
            payloadSha256);
    }

    /// <summary>
    /// Requires a business id of 1..int.MaxValue so the later checked int casts succeed, a null
    /// branch, and a bundle request valid for all three bundle types. Identities must be canonical
    /// and the creation time a non-default UTC value. Example: a CreatedAtUtc offset of +02:00
    /// fails even when it names the same instant.
    /// </summary>
    private static bool IsValidRequest(HybridEdgePosOrderItemQuantityRuntimeRequest request)
    {
        var bundleRequest = request.BundleRequest;
        return bundleRequest is not null
               && bundleRequest.BusinessId > 0
               && bundleRequest.BusinessId <= int.MaxValue
               && bundleRequest.BranchId is null
               && bundleRequest.IsValidForBundleType("pos-bootstrap-v1")
               && bundleRequest.IsValidForBundleType("pos-floor-v2")
               && bundleRequest.IsValidForBundleType(
                   "pos-inventory-order-lifecycle-catalog-v2")
               && IsCanonicalIdentity(request.NodeId)
               && IsCanonicalIdentity(request.UserId)
               && IsCanonicalIdentity(request.OperationId)
               && IsCanonicalIdentity(request.IdempotencyKey)
               && request.CreatedAtUtc != default
               && request.CreatedAtUtc.Offset == TimeSpan.Zero
               && request.Command is not null
               && IsCanonicalIdentity(request.Command.OrderStableSyncId);
    }

    /// <summary>
    /// Accepts the bootstrap result only when all metadata is present and well formed and the
    /// snapshot's business id, role version and user scope hash match the request, using ordinal
    /// comparison for the hash. On failure both outputs are null.
    /// </summary>
    private static bool TryGetBootstrapEvidence(
        HybridEdgePosBootstrapKernelSnapshotResult result,
        HybridEdgeBundleAcquisitionRequest request,
        out PosBootstrapKernelSnapshot snapshot,
        out HybridEdgePosOrderItemQuantityBundleEvidence evidence)
    {
        snapshot = null!;
        evidence = null!;
        if (result.Snapshot is not { } snapshotValue
            || result.Source is not { } source
            || result.Freshness is not { } freshness
            || result.SnapshotVersion is not { } snapshotVersion
            || !IsValidSnapshotVersion(snapshotVersion)
            || result.ETag is not { } eTag
            || string.IsNullOrWhiteSpace(eTag)
            || result.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !IsLowercaseSha256(snapshotValue.SnapshotHash)
            || snapshotValue.BusinessId != request.BusinessId
            || snapshotValue.RoleVersion != request.RoleVersion
            || !string.Equals(
                snapshotValue.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal))
        {
            return false;
        }

        snapshot = snapshotValue;
        evidence = new HybridEdgePosOrderItemQuantityBundleEvidence(
            source,
            freshness,
            eTag,
            generationId,
            snapshotVersion,
            snapshotValue.SnapshotHash);
        return true;
    }

    /// <summary>
    /// HasTargetOrder must agree with whether Snapshot is present. When the order exists, its hash
    /// must equal the result's payload hash, its sync id must match the target, and its version
    /// must be at least 1. When the order is absent, evidence is still produced and snapshot stays
    /// null.
    /// </summary>
    private static bool TryGetFloorEvidence(
        HybridEdgePosFloorOrderItemCancelSnapshotResult result,
        string targetOrderStableSyncId,
        out PosOrderItemCancelSnapshot snapshot,
        out HybridEdgePosOrderItemQuantityBundleEvidence evidence)
    {
        snapshot = null!;
        evidence = null!;
        if (result.Source is not { } source
            || result.Freshness is not { } freshness
            || result.SnapshotVersion is not { } snapshotVersion
            || !IsValidSnapshotVersion(snapshotVersion)
            || result.ETag is not { } eTag
            || string.IsNullOrWhiteSpace(eTag)
            || result.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || result.PayloadSha256 is not { } payloadSha256
            || !IsLowercaseSha256(payloadSha256)
            || result.HasTargetOrder != (result.Snapshot is not null))
        {
            return false;
        }

        if (result.HasTargetOrder)
        {
            var orderSnapshot = result.Snapshot!;
            if (!IsLowercaseSha256(orderSnapshot.SnapshotHash)
                || !string.Equals(
                    orderSnapshot.SnapshotHash,
                    payloadSha256,
                    StringComparison.Ordinal)
                || !string.Equals(
                    orderSnapshot.Order.OrderStableSyncId,
                    targetOrderStableSyncId,
                    StringComparison.Ordinal)
                || orderSnapshot.Order.Version <= 0)
            {
                return false;
            }

            snapshot = orderSnapshot;
        }
        evidence = new HybridEdgePosOrderItemQuantityBundleEvidence(
            source,
            freshness,
            eTag,
            generationId,
            snapshotVersion,
            payloadSha256);
        return true;
    }

    /// <summary>
    /// Inventory metadata is read from the verified envelope's manifest. The bundle type and the
    /// business, branch, role and user scope must match the request. Unlike the other checks, the
    /// ETag here only needs to be non-empty, so a whitespace-only ETag passes.
    /// </summary>
    private static bool TryGetInventoryEvidence(
        HybridEdgeBundleAcquisitionResult result,
        HybridEdgeBundleAcquisitionRequest request,
        out HybridEdgePosOrderItemQuantityBundleEvidence evidence)
    {
        evidence = null!;
        if (result.VerifiedEnvelope?.Manifest is not { } manifest
            || result.Source is not { } source
            || result.Freshness is not { } freshness
            || result.ETag is not { } eTag
            || eTag.Length == 0
            || result.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !string.Equals(
                manifest.BundleType,
                "pos-inventory-order-lifecycle-catalog-v2",
                StringComparison.Ordinal)
            || manifest.BusinessId != request.BusinessId
            || manifest.BranchId != request.BranchId
            || manifest.RoleVersion != request.RoleVersion
            || !string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal)
            || !IsValidSnapshotVersion(manifest.SnapshotVersion)
            || !IsLowercaseSha256(manifest.PayloadSha256))
        {
            return false;
        }

        evidence = new HybridEdgePosOrderItemQuantityBundleEvidence(
            source,
            freshness,
            eTag,
            generationId,
            manifest.SnapshotVersion,
            manifest.PayloadSha256);
        return true;
    }

    /// <summary>
    /// Returns a copy of the request carrying the rotation's token as its principal lease.
    /// </summary>
    private static HybridEdgeBundleAcquisitionRequest CreateRotatedRequest(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation rotation)
    {
        return request.WithPrincipalLease(rotation.Token);
    }

    /// <summary>
    /// Length 1 to 256, not all whitespace, no leading or trailing whitespace and no control
    /// characters. Example: " node-1" fails because Trim changes it, and "node\t1" fails on the
    /// tab.
    /// </summary>
    private static bool IsCanonicalIdentity(string? value)
    {
        return value is not null
               && value.Length is > 0 and <= MaximumIdentityLength
               && !string.IsNullOrWhiteSpace(value)
               && string.Equals(value, value.Trim(), StringComparison.Ordinal)
               && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Applies the same rules as IsCanonicalIdentity, with the separate snapshot version length
    /// limit.
    /// </summary>
    private static bool IsValidSnapshotVersion(string? value)
    {
        return value is not null
               && value.Length is > 0 and <= MaximumSnapshotVersionLength
               && !string.IsNullOrWhiteSpace(value)
               && string.Equals(value, value.Trim(), StringComparison.Ordinal)
               && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f. Uppercase hex, prefixes and separators are
    /// rejected, so a 64-character uppercase digest fails.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
    {
        return value is not null
               && value.Length == 64
               && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Exception types a bundle provider may throw that are reported as runtime_invalid. Unlike
    /// IsFailClosedRuntimeException, this does not exempt revision conflicts.
    /// </summary>
    private static bool IsSanitizableProviderException(Exception exception)
    {
        return exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or System.Text.Json.JsonException
            or NotSupportedException
            or OverflowException;
    }

    /// <summary>
    /// Logs refused pairings at Information and accepted ones at Debug. The IsEnabled check skips
    /// building the arguments when that level is off. Missing floor or ledger versions are written
    /// as "absent".
    /// </summary>
    private void LogCampaignEvidencePairing(
        HybridEdgeCampaignEvidencePairingV1 pairing,
        long headRevision,
        bool refused)
    {
        if (_logger is null)
        {
            return;
        }

        var level = refused
            ? LogLevel.Information
            : LogLevel.Debug;
        if (!_logger.IsEnabled(level))
        {
            return;
        }

        _logger.Log(
            level,
            "Campaign evidence pairing. Order={Order}, Expected={Expected}, Floor={FloorVersion}, Ledger={LedgerVersion}, Head={HeadRevision}, OwnPayments={Count}, Path={Path}, Outcome={Outcome}",
            pairing.OrderStableSyncId,
            pairing.ExpectedOrderVersion,
            pairing.FloorVersion ?? "absent",
            pairing.LedgerVersion ?? "absent",
            headRevision,
            pairing.OwnPayments,
            pairing.Path,
            pairing.Outcome);
    }

    /// <summary>
    /// The pattern combinators bind inside the is-expression, so this matches only when no revision
    /// conflict is found and the exception is one of the listed types.
    /// </summary>
    private static bool IsFailClosedRuntimeException(Exception exception)
    {
        // A retryable revision conflict must propagate to the caller.
        return HybridEdgeLocalOrderRevisionConflictException.Find(exception) is null
               && exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or System.Text.Json.JsonException
            or NotSupportedException
            or OverflowException;
    }
}
