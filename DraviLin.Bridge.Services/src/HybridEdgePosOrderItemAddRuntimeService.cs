/*
 * Handles a request to add an item to an open POS order on an edge node. It acquires four cached
 * bundles in a fixed order: bootstrap kernel, catalog, floor open-order and inventory lifecycle.
 * Each acquired bundle is checked against the request and turned into evidence of its snapshot
 * version and hash. A principal lease rotation returned by any stage is carried forward and
 * applied to every later request. Optional resolvers can replace the floor order with its current
 * local state and attach a campaign ledger. The kernel adapter then runs the add, and any invalid
 * or unavailable stage returns a NotEvaluated result with a reason code and the latest rotation.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Stateless between calls: every ExecuteAsync run rebuilds its requests and evidence from scratch,
/// and the fields are only read after construction.
/// </summary>
internal sealed class HybridEdgePosOrderItemAddRuntimeService
{
    /// <summary>
    /// When null, the floor bundle's own snapshot is used unchanged and no current-order lookup
    /// happens.
    /// </summary>
    private readonly HybridEdgeCurrentKitchenOrderStateResolver? _currentOrderStateResolver;
    /// <summary>
    /// The ledger provider and the campaign resolver must both be set, and the order must carry a
    /// nonzero discount, before a campaign ledger is looked up.
    /// </summary>
    private readonly HybridEdgePosDiscountLedgerArtifactProviderV2? _ledgerProvider;
    private readonly HybridEdgePosOrderCampaignCurrentStateResolverV2? _campaignResolver;
    /// <summary>
    /// Upper bound on the length of node, user, operation, idempotency and order identifiers
    /// accepted by IsCanonicalIdentity.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    private const int MaximumSnapshotVersionLength = 256;
    /// <summary>
    /// Acquisition delegates let both constructors share one pipeline; the production constructor
    /// binds them to provider methods, and the other constructor takes them directly.
    /// </summary>
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> _acquireBootstrapAsync;
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosCatalogSnapshotResult>> _acquireCatalogAsync;
    private readonly Func<HybridEdgeBundleAcquisitionRequest, string, CancellationToken, Task<HybridEdgePosFloorOpenOrderSnapshotResult>> _acquireFloorAsync;
    private readonly Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgeBundleAcquisitionResult>> _acquireInventoryAsync;

    /// <summary>
    /// The four providers are required and checked for null here; the three resolvers are optional
    /// and stored as given.
    /// </summary>
    internal HybridEdgePosOrderItemAddRuntimeService(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgePosCatalogSnapshotProvider catalogProvider,
        HybridEdgePosFloorOpenOrderSnapshotProvider floorProvider,
        ILocalNodeEdgeBundleAcquisition bundleAcquisition,
        HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver = null,
        HybridEdgePosDiscountLedgerArtifactProviderV2? ledgerProvider = null,
        HybridEdgePosOrderCampaignCurrentStateResolverV2? campaignResolver = null)
    {
        ArgumentNullException.ThrowIfNull(bootstrapProvider);
        ArgumentNullException.ThrowIfNull(catalogProvider);
        ArgumentNullException.ThrowIfNull(floorProvider);
        ArgumentNullException.ThrowIfNull(bundleAcquisition);
        _currentOrderStateResolver = currentOrderStateResolver;
        _ledgerProvider = ledgerProvider;
        _campaignResolver = campaignResolver;
        _acquireBootstrapAsync = bootstrapProvider.AcquireCachedAsync;
        _acquireCatalogAsync = catalogProvider.AcquireCachedAsync;
        _acquireFloorAsync = floorProvider.AcquireCachedAsync;
        // The inventory stage has no dedicated provider, so this closure pins the generic bundle
        // acquisition to the inventory lifecycle bundle type that TryGetInventoryEvidence later
        // expects in the manifest.
        _acquireInventoryAsync = (inventoryRequest, inventoryCancellationToken) =>
            bundleAcquisition.AcquireCachedAsync(
                "pos-inventory-order-lifecycle-catalog-v2",
                inventoryRequest,
                inventoryCancellationToken);
    }

    /// <summary>
    /// Delegate-based constructor; it leaves all three optional resolvers null, so runs through it
    /// never substitute a current order and never attach a campaign ledger.
    /// </summary>
    internal HybridEdgePosOrderItemAddRuntimeService(
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> acquireBootstrapAsync,
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosCatalogSnapshotResult>> acquireCatalogAsync,
        Func<HybridEdgeBundleAcquisitionRequest, string, CancellationToken, Task<HybridEdgePosFloorOpenOrderSnapshotResult>> acquireFloorAsync,
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgeBundleAcquisitionResult>> acquireInventoryAsync)
    {
        _acquireBootstrapAsync = acquireBootstrapAsync ?? throw new ArgumentNullException(nameof(acquireBootstrapAsync));
        _acquireCatalogAsync = acquireCatalogAsync ?? throw new ArgumentNullException(nameof(acquireCatalogAsync));
        _acquireFloorAsync = acquireFloorAsync ?? throw new ArgumentNullException(nameof(acquireFloorAsync));
        _acquireInventoryAsync = acquireInventoryAsync ?? throw new ArgumentNullException(nameof(acquireInventoryAsync));
    }

    /// <summary>
    /// The stages run strictly in sequence because each request depends on the rotation returned by
    /// the stage before it. The first failing check stops the pipeline and returns NotEvaluated
    /// with the most recent rotation.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemAddRuntimeResult> ExecuteAsync(
        HybridEdgePosOrderItemAddRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsValidRequest(request))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_request_invalid",
                null);
        }

        // The null-forgiving operator holds because IsValidRequest has already rejected a null
        // BundleRequest.
        var bundleRequest = request.BundleRequest!;
        HybridEdgePosBootstrapKernelSnapshotResult? bootstrap;
        try
        {
            bootstrap = await _acquireBootstrapAsync(bundleRequest, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_runtime_invalid",
                null);
        }
        // Cancellation is checked again after each await so that a token signalled during
        // acquisition throws instead of letting the next stage start.
        cancellationToken.ThrowIfCancellationRequested();
        if (bootstrap is null || !bootstrap.IsAvailable)
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_bootstrap_unavailable",
                null);
        }

        // Read before the evidence check so that even a binding failure reports the rotation the
        // bootstrap stage produced.
        var bootstrapRotation = bootstrap.PrincipalLeaseRotation;
        if (!TryGetBootstrapEvidence(
                bootstrap,
                bundleRequest,
                out var bootstrapSnapshot,
                out var bootstrapEvidence))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_snapshot_binding_invalid",
                bootstrapRotation);
        }

        // With no rotation the original request is reused; otherwise the request is rebuilt with
        // the new lease token so the catalog call does not present a superseded lease.
        var catalogRequest = bootstrapRotation is null
            ? bundleRequest
            : CreateRotatedRequest(bundleRequest, bootstrapRotation);
        HybridEdgePosCatalogSnapshotResult? catalog;
        try
        {
            catalog = await _acquireCatalogAsync(catalogRequest, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_runtime_invalid",
                bootstrapRotation);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // A rotation from the catalog supersedes the bootstrap one; if the catalog returns none,
        // or returns null itself, the bootstrap rotation is kept.
        var latestRotation = catalog?.PrincipalLeaseRotation ?? bootstrapRotation;
        if (catalog is null || !catalog.IsAvailable)
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_catalog_unavailable",
                latestRotation);
        }
        if (!TryGetCatalogEvidence(
                catalog,
                out var catalogSnapshot,
                out var catalogEvidence))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_snapshot_binding_invalid",
                latestRotation);
        }

        var floorRequest = latestRotation is null
            ? bundleRequest
            : CreateRotatedRequest(bundleRequest, latestRotation);
        HybridEdgePosFloorOpenOrderSnapshotResult floorResult;
        try
        {
            // The floor stage also takes the target order's stable sync id, which IsValidRequest
            // has already required to be a canonical identity.
            floorResult = await _acquireFloorAsync(
                    floorRequest,
                    request.Command!.OrderStableSyncId!,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_runtime_invalid",
                latestRotation);
        }
        cancellationToken.ThrowIfCancellationRequested();
        latestRotation = floorResult?.PrincipalLeaseRotation ?? latestRotation;
        if (floorResult is null || !floorResult.IsAvailable)
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_floor_unavailable",
                latestRotation);
        }
        // Stays null when no resolver is configured or when the resolver returns null; in both
        // cases TryGetFloorEvidence falls back to the floor bundle's snapshot.
        PosOpenOrderSnapshot? currentOrder = null;
        if (_currentOrderStateResolver is not null)
        {
            try
            {
                // The checked cast cannot overflow here because IsValidRequest limited BusinessId
                // to 1 through 2147483647.
                currentOrder = await _currentOrderStateResolver
                    .ResolveOpenOrderCurrentStateAsync(
                        checked((int)bundleRequest.BusinessId),
                        request.NodeId!,
                        request.Command!.OrderStableSyncId!,
                        request.Command.ExpectedOrderVersion,
                        floorResult.Snapshot,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (IsFailClosedRuntimeException(exception))
            {
                return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                    "edge_pos_order_item_add_runtime_invalid",
                    latestRotation);
            }
        }
        if (!TryGetFloorEvidence(
                floorResult,
                request.Command!.OrderStableSyncId!,
                out var floorSnapshot,
                out var floorEvidence,
                currentOrder))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_snapshot_binding_invalid",
                latestRotation);
        }

        // Built from floorRequest rather than bundleRequest, and the latest rotation is applied on
        // top of it.
        var inventoryRequest = latestRotation is null
            ? floorRequest
            : CreateRotatedRequest(floorRequest, latestRotation);
        HybridEdgeBundleAcquisitionResult inventory;
        try
        {
            inventory = await _acquireInventoryAsync(inventoryRequest, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_runtime_invalid",
                latestRotation);
        }
        cancellationToken.ThrowIfCancellationRequested();
        latestRotation = inventory?.PrincipalLeaseRotation ?? latestRotation;
        // The null and availability checks short-circuit, so TryGetInventoryEvidence only sees an
        // available result. Unlike the other stages, inventory problems report
        // snapshot_binding_invalid rather than a separate unavailable code.
        if (inventory is null
            || !inventory.IsAvailable
            || !TryGetInventoryEvidence(inventory, inventoryRequest, out var inventoryEvidence))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_snapshot_binding_invalid",
                latestRotation);
        }

        PosOrderCampaignLedgerSnapshot? campaignLedger = null;
        // floorSnapshot is non-null because TryGetFloorEvidence returned true. An order with a
        // discount of exactly 0m never loads a ledger.
        if (floorSnapshot!.DiscountAmount != 0m
            && _ledgerProvider is not null
            && _campaignResolver is not null)
        {
            try
            {
                var ledgerRequest = latestRotation is null
                    ? inventoryRequest
                    : CreateRotatedRequest(inventoryRequest, latestRotation);
                var ledgerResult = await _ledgerProvider
                    .AcquireCachedAsync(ledgerRequest, request.UserId!, cancellationToken)
                    .ConfigureAwait(false);
                // The ledger stage can rotate the lease too, and that rotation is what the final
                // result reports.
                latestRotation = ledgerResult.PrincipalLeaseRotation ?? latestRotation;
                var ledger = ledgerResult.Ledger;
                // An unavailable ledger, or one with a null Ledger, leaves campaignLedger null and
                // the add still proceeds.
                if (ledgerResult.IsAvailable && ledger is not null)
                {
                    var campaigns = await _campaignResolver.ResolveQuantityAsync(
                            checked((int)bundleRequest.BusinessId),
                            request.NodeId!,
                            request.Command.OrderStableSyncId!,
                            request.Command.ExpectedOrderVersion,
                            floorResult.Snapshot,
                            ledger,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // Called with the order being modified and the order returned by the campaign
                    // resolver, before their ledger is used.
                    HybridEdgePosOrderItemQuantityCampaignEvidenceV2.RequireSameOrder(
                        floorSnapshot,
                        campaigns.Order);
                    // Campaigns are re-sorted by ordinal CampaignStableSyncId and then
                    // SourceOperationId, so the adapter sees the same ordering whatever order the
                    // resolver produced them in.
                    campaignLedger = campaigns.Ledger with
                    {
                        Campaigns = campaigns.Ledger.Campaigns
                            .OrderBy(entry => entry.CampaignStableSyncId, StringComparer.Ordinal)
                            .ThenBy(entry => entry.SourceOperationId, StringComparer.Ordinal)
                            .ToImmutableArray(),
                    };
                }
            }
            catch (Exception exception) when (exception is InvalidDataException
                or SqliteException
                || IsFailClosedRuntimeException(exception))
            {
                campaignLedger = null;
            }
        }

        // The three snapshot versions come from the bootstrap, catalog and floor evidence, whose
        // non-null status follows from the successful Try calls above. Inventory evidence is not
        // passed into the kernel request.
        var executionRequest = new PosOrderItemAddRuntimeRequest(
            checked((int)bundleRequest.BusinessId),
            null,
            request.NodeId,
            bundleRequest.LocalDeviceId,
            request.UserId,
            bundleRequest.UserScopeSha256,
            bundleRequest.RoleVersion,
            bootstrapEvidence!.SnapshotVersion,
            catalogEvidence!.SnapshotVersion,
            floorEvidence!.SnapshotVersion,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            request.Command);
        PosOrderItemAddResult addResult;
        try
        {
            // The adapter receives the snapshots already validated above. The campaign ledger may
            // be null when no discount applies or the optional stage failed.
            addResult = PosOrderItemAddRuntimeAdapter.Execute(
                executionRequest,
                bootstrapSnapshot!,
                catalogSnapshot!,
                floorSnapshot!,
                campaignLedger);
        }
        catch (Exception exception) when (IsFailClosedRuntimeException(exception))
        {
            return HybridEdgePosOrderItemAddRuntimeResult.NotEvaluated(
                "edge_pos_order_item_add_runtime_invalid",
                latestRotation);
        }
        // Records the identity, scope and per-bundle version and hash that the add was evaluated
        // against. BranchId comes from the bundle request, which IsValidRequest required to have
        // no value.
        var binding = new HybridEdgePosOrderItemAddRuntimeBinding(
            executionRequest.BusinessId,
            bundleRequest.BranchId,
            executionRequest.NodeId,
            executionRequest.DeviceId,
            executionRequest.UserId,
            executionRequest.UserScopeSha256,
            executionRequest.RoleVersion,
            bootstrapEvidence.SnapshotVersion,
            bootstrapEvidence.PayloadSha256,
            catalogEvidence.SnapshotVersion,
            catalogEvidence.PayloadSha256,
            floorEvidence.SnapshotVersion,
            floorEvidence.PayloadSha256,
            inventoryEvidence!.SnapshotVersion,
            inventoryEvidence.PayloadSha256);
        // The campaign ledger is returned only when the add actually produced a campaign
        // repricing; otherwise null is reported even if a ledger was loaded.
        return HybridEdgePosOrderItemAddRuntimeResult.Evaluated(
            addResult,
            binding,
            bootstrapEvidence,
            catalogEvidence,
            floorEvidence,
            inventoryEvidence,
            latestRotation,
            addResult.CampaignRepricing is null ? null : campaignLedger);
    }

    /// <summary>
    /// Rejects before any acquisition. The BusinessId range keeps the later checked int casts from
    /// throwing. The request must be valid for all four bundle types and carry no branch.
    /// CreatedAtUtc must be non-default with a zero offset, so a value at +02:00 fails even when it
    /// names the same instant.
    /// </summary>
    private static bool IsValidRequest(HybridEdgePosOrderItemAddRuntimeRequest request)
    {
        var bundle = request.BundleRequest;
        return bundle is not null
            && bundle.BusinessId is > 0 and <= 2147483647
            && !bundle.BranchId.HasValue
            && bundle.IsValidForBundleType("pos-bootstrap-v1")
            && bundle.IsValidForBundleType("pos-catalog-v1")
            && bundle.IsValidForBundleType("pos-floor-v1")
            && bundle.IsValidForBundleType("pos-inventory-order-lifecycle-catalog-v2")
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
    /// Returns false on the first missing or malformed field, leaving both outputs null. The
    /// snapshot must also match the request's business, role version and ordinal user-scope hash.
    /// </summary>
    private static bool TryGetBootstrapEvidence(
        HybridEdgePosBootstrapKernelSnapshotResult result,
        HybridEdgeBundleAcquisitionRequest request,
        out PosBootstrapKernelSnapshot? snapshot,
        out HybridEdgePosOrderItemAddBundleEvidence? evidence)
    {
        snapshot = null;
        evidence = null;
        if (result.Snapshot is not PosBootstrapKernelSnapshot bootstrapSnapshot
            || result.Source is not { } source
            || result.Freshness is not { } freshness
            || result.SnapshotVersion is not string snapshotVersion
            || !IsValidSnapshotVersion(snapshotVersion)
            || result.ETag is not { } eTag
            || string.IsNullOrWhiteSpace(eTag)
            || result.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !IsLowercaseSha256(bootstrapSnapshot.SnapshotHash)
            || bootstrapSnapshot.BusinessId != request.BusinessId
            || bootstrapSnapshot.RoleVersion != request.RoleVersion
            || !string.Equals(
                bootstrapSnapshot.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal))
        {
            return false;
        }

        snapshot = bootstrapSnapshot;
        evidence = new HybridEdgePosOrderItemAddBundleEvidence(
            source,
            freshness,
            eTag,
            generationId,
            snapshotVersion,
            bootstrapSnapshot.SnapshotHash);
        return true;
    }

    /// <summary>
    /// Performs the same shape checks as the bootstrap stage but compares no fields against the
    /// request. The evidence hash is the catalog snapshot's own SnapshotHash.
    /// </summary>
    private static bool TryGetCatalogEvidence(
        HybridEdgePosCatalogSnapshotResult result,
        out PosCatalogSnapshot? snapshot,
        out HybridEdgePosOrderItemAddBundleEvidence? evidence)
    {
        snapshot = null;
        evidence = null;
        if (result.Snapshot is not PosCatalogSnapshot catalogSnapshot
            || result.Source is not { } source
            || result.Freshness is not { } freshness
            || result.SnapshotVersion is not string snapshotVersion
            || !IsValidSnapshotVersion(snapshotVersion)
            || result.ETag is not { } eTag
            || string.IsNullOrWhiteSpace(eTag)
            || result.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !IsLowercaseSha256(catalogSnapshot.SnapshotHash))
        {
            return false;
        }

        snapshot = catalogSnapshot;
        evidence = new HybridEdgePosOrderItemAddBundleEvidence(
            source,
            freshness,
            eTag,
            generationId,
            snapshotVersion,
            catalogSnapshot.SnapshotHash);
        return true;
    }

    /// <summary>
    /// The snapshot validated is currentOrder when one was resolved, otherwise the bundle's
    /// snapshot, and its order id must equal the target ordinally. Version, ETag, generation and
    /// payload hash still come from the bundle result, so the evidence describes the bundle, not
    /// the substituted order.
    /// </summary>
    private static bool TryGetFloorEvidence(
        HybridEdgePosFloorOpenOrderSnapshotResult result,
        string targetOrderStableSyncId,
        out PosOpenOrderSnapshot? snapshot,
        out HybridEdgePosOrderItemAddBundleEvidence? evidence,
        PosOpenOrderSnapshot? currentOrder = null)
    {
        snapshot = null;
        evidence = null;
        var selectedSnapshot = currentOrder ?? result.Snapshot;
        if (selectedSnapshot is not { } floorSnapshot
            || result.Source is not { } source
            || result.Freshness is not { } freshness
            || result.SnapshotVersion is not string snapshotVersion
            || !IsValidSnapshotVersion(snapshotVersion)
            || result.ETag is not { } eTag
            || string.IsNullOrWhiteSpace(eTag)
            || result.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !IsLowercaseSha256(result.PayloadSha256)
            || !IsLowercaseSha256(floorSnapshot.SnapshotHash)
            || !string.Equals(
                floorSnapshot.OrderStableSyncId,
                targetOrderStableSyncId,
                StringComparison.Ordinal))
        {
            return false;
        }

        snapshot = floorSnapshot;
        evidence = new HybridEdgePosOrderItemAddBundleEvidence(
            source,
            freshness,
            eTag,
            generationId,
            snapshotVersion,
            result.PayloadSha256);
        return true;
    }

    /// <summary>
    /// Validates the verified envelope's manifest rather than a typed snapshot. The bundle type,
    /// business, branch, role version and user scope must all match the request. An empty ETag is
    /// rejected, but unlike the other stages a whitespace-only ETag passes this check.
    /// </summary>
    private static bool TryGetInventoryEvidence(
        HybridEdgeBundleAcquisitionResult result,
        HybridEdgeBundleAcquisitionRequest request,
        out HybridEdgePosOrderItemAddBundleEvidence? evidence)
    {
        evidence = null;
        if (result.VerifiedEnvelope?.Manifest is not EdgeBundleManifestV1 manifest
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

        evidence = new HybridEdgePosOrderItemAddBundleEvidence(
            source,
            freshness,
            eTag,
            generationId,
            manifest.SnapshotVersion,
            manifest.PayloadSha256);
        return true;
    }

    /// <summary>
    /// Only the principal lease changes; all other request fields are kept as they are.
    /// </summary>
    private static HybridEdgeBundleAcquisitionRequest CreateRotatedRequest(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation rotation)
        => request.WithPrincipalLease(rotation.Token);

    /// <summary>
    /// Accepts 1 to 256 characters with no leading or trailing whitespace and no control
    /// characters. For example, "table-7" passes, " table-7" fails the Trim comparison, and "a\tb"
    /// fails the control-character check.
    /// </summary>
    private static bool IsCanonicalIdentity(string? value)
        => value is not null
            && value.Length is > 0 and <= MaximumIdentityLength
            && !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);

    /// <summary>
    /// Applies the same rules as IsCanonicalIdentity, with its own length limit, to snapshot
    /// version strings.
    /// </summary>
    private static bool IsValidSnapshotVersion(string? value)
        => value is not null
            && value.Length is > 0 and <= MaximumSnapshotVersionLength
            && !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);

    /// <summary>
    /// Accepts exactly 64 characters drawn from 0-9 and a-f. A hash in uppercase hex, or one 63
    /// characters long, is rejected.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is not null
           && value.Length == 64
           && value.All(character => character is >= '0' and <= '9'
                                     or >= 'a' and <= 'f');

    /// <summary>
    /// The `or` patterns all bind inside the single `is`, so the test reads as "no revision
    /// conflict found anywhere in the exception, and the exception is one of these five types".
    /// Anything else, including a conflict wrapped in one of these types, is left to propagate.
    /// </summary>
    private static bool IsFailClosedRuntimeException(Exception exception)
        => HybridEdgeLocalOrderRevisionConflictException.Find(exception) is null
            && exception is ArgumentException
                or InvalidOperationException
                or System.Text.Json.JsonException
                or NotSupportedException
                or OverflowException;

    /// <summary>
    /// Accepts every exception except cancellation and three fatal runtime types.
    /// OperationCanceledException therefore escapes from acquisition calls instead of becoming a
    /// NotEvaluated result.
    /// </summary>
    private static bool IsSanitizableProviderException(Exception exception)
        => exception is not OperationCanceledException
            and not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException;

}
