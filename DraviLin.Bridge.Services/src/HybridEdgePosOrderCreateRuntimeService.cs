/*
 * Runs one POS order-create evaluation on an edge node. It validates the request, then acquires
 * the bootstrap, catalog, optional identity-settings and inventory bundles in a fixed order, plus
 * floor and customer bundles when the command needs them. Each bundle is fetched either live or
 * pinned to a prepared generation id and payload hash. Every acquisition may return a principal
 * lease rotation; the newest one is carried into the next request and returned with every outcome,
 * failures included. A missing, unavailable or mis-scoped bundle, or a provider exception other
 * than cancellation or fatal runtime errors, ends the run with a NotEvaluated reason code.
 * Otherwise the bootstrap and catalog snapshots feed PosOrderCreateRuntimeAdapter.Execute, and the
 * result is returned with a binding of scope, snapshot versions and payload hashes.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Customers;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Executes exact pinned POS bootstrap, catalog, explicit identity-settings and
/// inventory/order-lifecycle evidence plus the pure POS order/create projection.
/// </summary>
internal sealed partial class HybridEdgePosOrderCreateRuntimeService
{
    /// <summary>
    /// Upper bound on the node, user, operation and idempotency identifiers checked by
    /// IsCanonicalIdentity; for example, a 257-character operation id makes the request invalid.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// Upper bound on snapshot version strings from pins, providers and manifests, enforced by
    /// IsValidSnapshotVersion.
    /// </summary>
    private const int MaximumSnapshotVersionLength = 256;
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching when deserializing.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Live bootstrap acquisition, used whenever the request carries no prepared pins; every
    /// constructor sets it.
    /// </summary>
    private readonly Func<
        HybridEdgeBundleAcquisitionRequest,
        CancellationToken,
        Task<HybridEdgePosBootstrapKernelSnapshotResult>> _acquireBootstrapAsync;
    private readonly Func<
        HybridEdgeBundleAcquisitionRequest,
        CancellationToken,
        Task<HybridEdgePosCatalogSnapshotResult>> _acquireCatalogAsync;
    /// <summary>
    /// When null, ExecuteAsync skips the identity-settings step entirely and the result carries no
    /// print policy and no identity-settings evidence.
    /// </summary>
    private readonly Func<
        HybridEdgeBundleAcquisitionRequest,
        CancellationToken,
        Task<HybridEdgeBundleAcquisitionResult>>? _acquireIdentitySettingsAsync;
    /// <summary>
    /// IsValidRequest rejects every request while this is null, so an instance without it never
    /// reaches any bundle acquisition.
    /// </summary>
    private readonly Func<
        HybridEdgeBundleAcquisitionRequest,
        CancellationToken,
        Task<HybridEdgeBundleAcquisitionResult>>? _acquireInventoryAsync;
    /// <summary>
    /// Needed only for DineIn commands; without it those requests fail validation before any
    /// transport call.
    /// </summary>
    private readonly IHybridEdgePosOrderCreateFloorSourceV3? _floorSource;
    /// <summary>
    /// Needed only when the command names a customer stable sync id; validation rejects such
    /// requests when this is null.
    /// </summary>
    private readonly HybridEdgeCustomerBundleSnapshotProvider? _customerProvider;
    /// <summary>
    /// The bootstrap provider, catalog provider and pinned acquisition are the three handles that
    /// HasExactPreparedGenerationPins requires before any prepared-pin request is accepted.
    /// </summary>
    private readonly HybridEdgePosBootstrapKernelSnapshotProvider? _bootstrapProvider;
    private readonly HybridEdgePosCatalogSnapshotProvider? _catalogProvider;
    private readonly ILocalNodeEdgeBundleAcquisition? _pinnedAcquisition;

    /// <summary>
    /// Live-only wiring over the two snapshot providers. It sets no identity-settings, inventory,
    /// floor, customer or pinned acquisition, so the optional steps and prepared pins are
    /// unavailable on instances built this way.
    /// </summary>
    internal HybridEdgePosOrderCreateRuntimeService(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgePosCatalogSnapshotProvider catalogProvider)
    {
        ArgumentNullException.ThrowIfNull(bootstrapProvider);
        ArgumentNullException.ThrowIfNull(catalogProvider);
        _acquireBootstrapAsync =
            (request, cancellationToken) => bootstrapProvider.AcquireAsync(request, cancellationToken);
        _acquireCatalogAsync =
            (request, cancellationToken) => catalogProvider.AcquireAsync(request, cancellationToken);
        _acquireIdentitySettingsAsync = null;
        _acquireInventoryAsync = null;
        _floorSource = null;
        _bootstrapProvider = bootstrapProvider;
        _catalogProvider = catalogProvider;
        _pinnedAcquisition = null;
    }

    /// <summary>
    /// Full wiring: the shared acquisition serves the identity-settings and inventory bundles under
    /// their fixed bundle type names, and also backs the floor source and pinned reads. The
    /// customer provider and current-table availability are optional.
    /// </summary>
    internal HybridEdgePosOrderCreateRuntimeService(
        HybridEdgePosBootstrapKernelSnapshotProvider bootstrapProvider,
        HybridEdgePosCatalogSnapshotProvider catalogProvider,
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeCustomerBundleSnapshotProvider customerProvider = null,
        HybridEdgeCurrentTableAvailability currentTables = null)
    {
        ArgumentNullException.ThrowIfNull(bootstrapProvider);
        ArgumentNullException.ThrowIfNull(catalogProvider);
        ArgumentNullException.ThrowIfNull(acquisition);
        _acquireBootstrapAsync =
            (request, cancellationToken) => bootstrapProvider.AcquireAsync(request, cancellationToken);
        _acquireCatalogAsync =
            (request, cancellationToken) => catalogProvider.AcquireAsync(request, cancellationToken);
        // The bundle type string here must match the one IsValidRequest and the prepared-pin
        // lookup use, or live and pinned runs would read different bundles.
        _acquireIdentitySettingsAsync = (request, cancellationToken) => acquisition.AcquireAsync(
            "pos-identity-settings-read-v1",
            request,
            cancellationToken);
        _acquireInventoryAsync = (request, cancellationToken) => acquisition.AcquireAsync(
            "pos-inventory-order-lifecycle-catalog-v2",
            request,
            cancellationToken);
        // The floor source is built from the same acquisition, so floor reads share its lease
        // handling and pinning with the other bundles.
        _floorSource = new HybridEdgePosOrderCreateFloorSourceV3(acquisition, currentTables);
        _customerProvider = customerProvider;
        _bootstrapProvider = bootstrapProvider;
        _catalogProvider = catalogProvider;
        _pinnedAcquisition = acquisition;
    }

    /// <summary>
    /// Delegate-based wiring. With no providers or pinned acquisition stored, any request carrying
    /// prepared pins fails HasExactPreparedGenerationPins.
    /// </summary>
    internal HybridEdgePosOrderCreateRuntimeService(
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> acquireBootstrapAsync,
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosCatalogSnapshotResult>> acquireCatalogAsync)
    {
        _acquireBootstrapAsync = acquireBootstrapAsync
            ?? throw new ArgumentNullException(nameof(acquireBootstrapAsync));
        _acquireCatalogAsync = acquireCatalogAsync
            ?? throw new ArgumentNullException(nameof(acquireCatalogAsync));
        _acquireIdentitySettingsAsync = null;
        _acquireInventoryAsync = null;
        _floorSource = null;
        _bootstrapProvider = null;
        _catalogProvider = null;
        _pinnedAcquisition = null;
    }

    /// <summary>
    /// Same as the delegate form but adds a required identity-settings delegate, so each request
    /// must also be valid for the identity-settings bundle type.
    /// </summary>
    internal HybridEdgePosOrderCreateRuntimeService(
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> acquireBootstrapAsync,
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosCatalogSnapshotResult>> acquireCatalogAsync,
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgeBundleAcquisitionResult>> acquireIdentitySettingsAsync)
    {
        _acquireBootstrapAsync = acquireBootstrapAsync
            ?? throw new ArgumentNullException(nameof(acquireBootstrapAsync));
        _acquireCatalogAsync = acquireCatalogAsync
            ?? throw new ArgumentNullException(nameof(acquireCatalogAsync));
        _acquireIdentitySettingsAsync = acquireIdentitySettingsAsync
            ?? throw new ArgumentNullException(nameof(acquireIdentitySettingsAsync));
        _acquireInventoryAsync = null;
        _floorSource = null;
        _bootstrapProvider = null;
        _catalogProvider = null;
        _pinnedAcquisition = null;
    }

    /// <summary>
    /// Chains to the three-delegate constructor and then adds the floor source, which DineIn
    /// commands need.
    /// </summary>
    internal HybridEdgePosOrderCreateRuntimeService(
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosBootstrapKernelSnapshotResult>> acquireBootstrapAsync,
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgePosCatalogSnapshotResult>> acquireCatalogAsync,
        Func<HybridEdgeBundleAcquisitionRequest, CancellationToken, Task<HybridEdgeBundleAcquisitionResult>> acquireIdentitySettingsAsync,
        IHybridEdgePosOrderCreateFloorSourceV3 floorSource)
        : this(acquireBootstrapAsync, acquireCatalogAsync, acquireIdentitySettingsAsync)
    {
        _floorSource = floorSource ?? throw new ArgumentNullException(nameof(floorSource));
    }

    /// <summary>
    /// Returns NotEvaluated with a reason code for every expected failure. Only a null request,
    /// cancellation, fatal runtime errors and exceptions outside the handled sets escape as
    /// exceptions.
    /// </summary>
    internal async Task<HybridEdgePosOrderCreateRuntimeResult> ExecuteAsync(
        HybridEdgePosOrderCreateRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // Validation runs before any transport, so a malformed request never consumes or rotates a
        // principal lease.
        if (!IsValidRequest(request))
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_request_invalid");

        var bundleRequest = request.BundleRequest;
        // A non-empty pin set switches every acquisition below to its pinned form. IsValidRequest
        // has already checked that there is exactly one correctly bound pin per required bundle
        // type, so the later FindPreparedPin lookups cannot come back empty.
        var usesPreparedGeneration = !request.PreparedBundlePins.IsDefaultOrEmpty;
        var bootstrapPin = usesPreparedGeneration
            ? FindPreparedPin(request.PreparedBundlePins, "pos-bootstrap-v1")
            : null;
        HybridEdgePosBootstrapKernelSnapshotResult bootstrapResult;
        try
        {
            // The null-forgiving provider is safe here because prepared pins only pass validation
            // when _bootstrapProvider is set.
            bootstrapResult = usesPreparedGeneration
                ? await _bootstrapProvider!.AcquirePinnedAsync(
                    bundleRequest,
                    bootstrapPin!,
                    cancellationToken).ConfigureAwait(false)
                : await _acquireBootstrapAsync(bundleRequest, cancellationToken)
                    .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            // No rotation exists yet at this point, so none is returned.
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_runtime_invalid");
        }
        // A cancellation that arrives while awaiting surfaces as an exception instead of a
        // NotEvaluated result.
        cancellationToken.ThrowIfCancellationRequested();
        // Any rotation from an unavailable result is still returned so the caller keeps the newest
        // lease.
        if (bootstrapResult is null || !bootstrapResult.IsAvailable)
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_bootstrap_unavailable",
                bootstrapResult?.PrincipalLeaseRotation);

        var bootstrapRotation = bootstrapResult.PrincipalLeaseRotation;
        // Rejects a bootstrap snapshot whose business id, role version or user scope differs from
        // the request, even when the provider reported it as available.
        if (!TryGetBootstrapEvidence(
                bootstrapResult,
                bundleRequest,
                out var bootstrapSnapshot,
                out var bootstrapEvidence))
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_snapshot_binding_invalid",
                bootstrapRotation);

        // A successful provider hands off a fresh lease for the exact user
        // scope. Reusing the original request on the distinct catalog
        // manifest would silently violate the successor-lease lifecycle.
        var catalogRequest = bootstrapRotation is null
            ? bundleRequest
            : CreateRotatedBundleRequest(bundleRequest, bootstrapRotation);
        // Pinned mode takes the catalog pin from the same prepared set, so bootstrap and catalog
        // come from one prepared generation.
        var catalogPin = usesPreparedGeneration
            ? FindPreparedPin(request.PreparedBundlePins, "pos-catalog-v1")
            : null;
        HybridEdgePosCatalogSnapshotResult catalogResult;
        try
        {
            catalogResult = usesPreparedGeneration
                ? await _catalogProvider!.AcquirePinnedAsync(
                    catalogRequest,
                    catalogPin!,
                    cancellationToken).ConfigureAwait(false)
                : await _acquireCatalogAsync(catalogRequest, cancellationToken)
                    .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            // From here on every failure returns the newest known rotation. For example, a
            // bootstrap that rotated the lease followed by a catalog exception still returns the
            // bootstrap rotation.
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_runtime_invalid",
                bootstrapRotation);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The catalog's rotation wins when present; otherwise the bootstrap rotation stays
        // current, or null when neither rotated.
        var latestRotation = catalogResult?.PrincipalLeaseRotation ?? bootstrapRotation;
        if (catalogResult is null || !catalogResult.IsAvailable)
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_catalog_unavailable",
                latestRotation);

        // Catalog evidence checks only the evidence fields and hash shapes, not business or user
        // scope.
        if (!TryGetCatalogEvidence(catalogResult, out var catalogSnapshot, out var catalogEvidence))
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_snapshot_binding_invalid",
                latestRotation);
        // Both stay null when the identity-settings step is not configured, and they are passed to
        // the result that way.
        HybridEdgePosOrderCreatePrintPolicy printPolicy = null;
        HybridEdgePosOrderCreateBundleEvidence identitySettingsEvidence = null;
        if (_acquireIdentitySettingsAsync is not null)
        {
            // The request is always rebuilt from the original bundle request with the newest lease
            // token, so only the principal lease differs between steps.
            var identityRequest = latestRotation is null
                ? bundleRequest
                : CreateRotatedBundleRequest(bundleRequest, latestRotation);
            HybridEdgeBundleAcquisitionResult identityResult;
            try
            {
                // The pin is looked up twice to pass its generation id and payload hash
                // separately; both lookups return the same single matching pin.
                identityResult = usesPreparedGeneration
                    ? await _pinnedAcquisition!.AcquirePinnedAsync(
                        "pos-identity-settings-read-v1",
                        FindPreparedPin(request.PreparedBundlePins, "pos-identity-settings-read-v1").GenerationId,
                        FindPreparedPin(request.PreparedBundlePins, "pos-identity-settings-read-v1").PayloadSha256,
                        identityRequest,
                        cancellationToken).ConfigureAwait(false)
                    : await _acquireIdentitySettingsAsync(identityRequest, cancellationToken)
                        .ConfigureAwait(false);
            }
            catch (Exception exception) when (IsSanitizableProviderException(exception))
            {
                return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                    "edge_pos_order_create_identity_settings_unavailable",
                    latestRotation);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The rotation is recorded before the availability check so that a failing result
            // still hands back its fresh lease.
            latestRotation = identityResult?.PrincipalLeaseRotation
                ?? latestRotation;
            if (identityResult is null || !identityResult.IsAvailable)
                return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                    "edge_pos_order_create_identity_settings_unavailable",
                    latestRotation);
            // The identity-settings bundle is checked against identityRequest, the request
            // actually sent, not against the original bundle request.
            if (!TryGetIdentitySettingsPrintPolicy(identityResult, identityRequest,
                    out printPolicy, out identitySettingsEvidence))
                return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                    "edge_pos_order_create_identity_settings_invalid",
                    latestRotation);
        }

        // Validation already requires the inventory delegate, so this return is only reached by an
        // instance whose validation was bypassed.
        if (_acquireInventoryAsync is null)
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_inventory_unavailable",
                latestRotation);
        var inventoryRequest = latestRotation is null
            ? bundleRequest
            : CreateRotatedBundleRequest(bundleRequest, latestRotation);
        HybridEdgeBundleAcquisitionResult inventoryResult;
        try
        {
            inventoryResult = usesPreparedGeneration
                ? await _pinnedAcquisition!.AcquirePinnedAsync(
                    "pos-inventory-order-lifecycle-catalog-v2",
                    FindPreparedPin(request.PreparedBundlePins, "pos-inventory-order-lifecycle-catalog-v2").GenerationId,
                    FindPreparedPin(request.PreparedBundlePins, "pos-inventory-order-lifecycle-catalog-v2").PayloadSha256,
                    inventoryRequest,
                    cancellationToken).ConfigureAwait(false)
                : await _acquireInventoryAsync(inventoryRequest, cancellationToken)
                    .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsSanitizableProviderException(exception))
        {
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_inventory_unavailable",
                latestRotation);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Record a fresh inventory lease before the final fail-closed check.
        latestRotation = inventoryResult?.PrincipalLeaseRotation ?? latestRotation;
        // Inventory evidence is only verified here; no inventory data feeds the kernel projection,
        // only its version and hash go into the binding.
        if (inventoryResult is null || !inventoryResult.IsAvailable
            || !TryGetInventoryEvidence(inventoryResult, inventoryRequest, out var inventoryEvidence))
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_inventory_unavailable",
                latestRotation);
        HybridEdgePosOrderCreateBundleEvidence floorEvidence = null;
        // The comparison is ordinal and case-sensitive, so an order type of "dinein" skips the
        // floor step, just as it skips the DineIn checks in IsValidRequest.
        if (string.Equals(request.Command.OrderType, "DineIn", StringComparison.Ordinal))
        {
            // A DineIn command without a table stable sync id cannot be bound to a floor bundle
            // and is reported as floor unavailable.
            if (_floorSource is null || request.Command.TableStableSyncId is null)
                return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                    "edge_pos_order_create_floor_unavailable",
                    latestRotation);
            var floorRequest = latestRotation is null ? bundleRequest : CreateRotatedBundleRequest(bundleRequest, latestRotation);
            HybridEdgePosOrderCreateFloorAcquisitionV3 floorResult;
            try
            {
                // The operation id is forwarded to the floor source in both the pinned and the
                // live form.
                floorResult = usesPreparedGeneration
                    ? await _floorSource.AcquirePinnedAsync(
                        floorRequest, request.Command.TableStableSyncId,
                        FindPreparedPin(request.PreparedBundlePins, "pos-floor-v3"),
                        cancellationToken, request.OperationId).ConfigureAwait(false)
                    : await _floorSource.AcquireAsync(
                        floorRequest, request.Command.TableStableSyncId,
                        cancellationToken, request.OperationId).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsSanitizableProviderException(exception))
            {
                return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                    "edge_pos_order_create_floor_unavailable", latestRotation);
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (floorResult is null)
                return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                    "edge_pos_order_create_floor_unavailable", latestRotation);
            floorEvidence = floorResult.Evidence;
            // The floor rotation, when present, replaces the previous one before the customer step
            // builds its request.
            latestRotation = floorResult.PrincipalLeaseRotation ?? latestRotation;
        }

        HybridEdgePosOrderCreateBundleEvidence customerEvidence = null;
        // The customer step runs only when the command names a customer, and it runs after floor,
        // so it uses any lease the floor step rotated.
        if (request.Command.CustomerStableSyncId is not null)
        {
            if (_customerProvider is null)
                return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                    "edge_pos_order_create_customer_unavailable", latestRotation);
            var customerRequest = latestRotation is null ? bundleRequest : CreateRotatedBundleRequest(bundleRequest, latestRotation);
            HybridEdgeCustomerBundleSnapshotResult customerResult;
            try
            {
                customerResult = usesPreparedGeneration
                    ? await _customerProvider.AcquirePinnedAsync(
                        customerRequest,
                        FindPreparedPin(request.PreparedBundlePins, "pos-customer-read-v1"),
                        cancellationToken).ConfigureAwait(false)
                    : await _customerProvider.AcquireAsync(customerRequest, cancellationToken)
                        .ConfigureAwait(false);
            }
            catch (Exception exception) when (IsSanitizableProviderException(exception))
            {
                return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                    "edge_pos_order_create_customer_unavailable", latestRotation);
            }
            // As with the other steps, any returned rotation is kept before the result is checked.
            latestRotation = customerResult?.PrincipalLeaseRotation ?? latestRotation;
            // Beyond availability, the named customer must be bound in the acquired kernel
            // snapshot; an unknown customer id fails the same way as a missing bundle.
            if (customerResult is null || !customerResult.IsAvailable
                || customerResult.KernelSnapshot is not {} customerKernelSnapshot
                || customerResult.Evidence is not {} customerBundleEvidence
                || !PosOrderCustomerBindingKernel.IsBound(
                    request.Command.CustomerStableSyncId, customerKernelSnapshot))
                return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                    "edge_pos_order_create_customer_unavailable", latestRotation);
            // Copies the customer bundle's evidence fields into the order-create evidence type
            // used by the result.
            customerEvidence = new HybridEdgePosOrderCreateBundleEvidence(
                customerBundleEvidence.Source,
                customerBundleEvidence.Freshness,
                customerBundleEvidence.ETag,
                customerBundleEvidence.GenerationId,
                customerBundleEvidence.SnapshotVersion,
                customerBundleEvidence.PayloadSha256);
        }

        // IsValidRequest bounded BusinessId to 1..int.MaxValue, so the checked narrowing cannot
        // overflow for a request that passed validation.
        var runtimeRequest = new PosOrderCreateRuntimeRequest(
            checked((int)bundleRequest.BusinessId),
            null,
            request.NodeId,
            bundleRequest.LocalDeviceId,
            request.UserId,
            bundleRequest.UserScopeSha256,
            bundleRequest.RoleVersion,
            bootstrapEvidence.SnapshotVersion,
            catalogEvidence.SnapshotVersion,
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            request.Command);
        PosOrderCreateResult result;
        try
        {
            // Only the bootstrap and catalog snapshots feed the projection. Identity settings,
            // inventory, floor and customer contribute only evidence and the print policy to the
            // result.
            result = PosOrderCreateRuntimeAdapter.Execute(
                runtimeRequest,
                bootstrapSnapshot!,
                catalogSnapshot!);
        }
        catch (Exception exception) when (IsFailClosedRuntimeException(exception))
        {
            // Only the listed argument, state, JSON, unsupported and overflow exceptions are
            // converted; anything else from the adapter propagates.
            return HybridEdgePosOrderCreateRuntimeResult.NotEvaluated(
                "edge_pos_order_create_runtime_invalid",
                latestRotation);
        }

        // The binding ties the result to the exact scope and to the snapshot version and payload
        // hash of the bootstrap, catalog and inventory bundles used.
        var binding = new HybridEdgePosOrderCreateRuntimeBinding(
            runtimeRequest.BusinessId,
            bundleRequest.BranchId,
            runtimeRequest.NodeId,
            runtimeRequest.DeviceId,
            runtimeRequest.UserId,
            runtimeRequest.UserScopeSha256,
            runtimeRequest.RoleVersion,
            bootstrapEvidence.SnapshotVersion,
            bootstrapEvidence.PayloadSha256,
            catalogEvidence.SnapshotVersion,
            catalogEvidence.PayloadSha256,
            inventoryEvidence.SnapshotVersion,
            inventoryEvidence.PayloadSha256);

        // Optional evidence and the print policy are null whenever their step did not run.
        return HybridEdgePosOrderCreateRuntimeResult.Evaluated(
            result,
            binding,
            bootstrapEvidence,
            catalogEvidence,
            identitySettingsEvidence,
            inventoryEvidence,
            customerEvidence, floorEvidence, printPolicy, latestRotation);
    }

    /// <summary>
    /// Evaluates the request against the configured dependencies, so the same request can be valid
    /// on one instance and invalid on another. Null-conditional reads of Command keep the customer
    /// and DineIn checks from throwing when Command is null; the later Command check then rejects
    /// it.
    /// </summary>
    private bool IsValidRequest(HybridEdgePosOrderCreateRuntimeRequest request)
    {
        var bundleRequest = request.BundleRequest;
        // Clean scope only: the branch must be omitted.
        return bundleRequest is not null
            && bundleRequest.BusinessId is > 0 and <= int.MaxValue
            && !bundleRequest.BranchId.HasValue
            && bundleRequest.IsValidForBundleType("pos-bootstrap-v1")
            && bundleRequest.IsValidForBundleType("pos-catalog-v1")
            && (_acquireIdentitySettingsAsync is null
                || bundleRequest.IsValidForBundleType("pos-identity-settings-read-v1"))
            && _acquireInventoryAsync is not null
            && bundleRequest.IsValidForBundleType(
                "pos-inventory-order-lifecycle-catalog-v2")
            && (request.Command?.CustomerStableSyncId is null
                || (_customerProvider is not null
                    && bundleRequest.IsValidForBundleType("pos-customer-read-v1")))
            // Fail before transport when a dine-in request has no exact floor provider.
            && (!string.Equals(request.Command?.OrderType, "DineIn", StringComparison.Ordinal)
                || (_floorSource is not null
                    && bundleRequest.IsValidForBundleType("pos-floor-v3")
                    && HasExactFullOfflineProfile(request)))
            && IsCanonicalIdentity(request.NodeId)
            && IsCanonicalIdentity(request.UserId)
            && IsCanonicalIdentity(request.OperationId)
            && IsCanonicalIdentity(request.IdempotencyKey)
            && request.CreatedAtUtc != default
            && request.CreatedAtUtc.Offset == TimeSpan.Zero
            && request.Command is not null
            && HasExactPreparedGenerationPins(request);
    }

    /// <summary>
    /// An empty or default pin set means live acquisition and passes. Otherwise all pinned handles
    /// must be configured and the pins must cover exactly the required bundle types.
    /// </summary>
    private bool HasExactPreparedGenerationPins(
        HybridEdgePosOrderCreateRuntimeRequest request)
    {
        if (request.PreparedBundlePins.IsDefaultOrEmpty)
            return true;
        if (_bootstrapProvider is null || _catalogProvider is null || _pinnedAcquisition is null)
            return false;
        // Identity settings and inventory are always required in pinned mode. Customer and floor
        // pins are added only when the command needs those steps.
        List<string> requiredTypes =
        [
            "pos-bootstrap-v1",
            "pos-catalog-v1",
            "pos-identity-settings-read-v1",
            "pos-inventory-order-lifecycle-catalog-v2"
        ];
        if (request.Command.CustomerStableSyncId is not null)
            requiredTypes.Add("pos-customer-read-v1");
        if (string.Equals(request.Command.OrderType, "DineIn", StringComparison.Ordinal))
            requiredTypes.Add("pos-floor-v3");
        // An ambiguous, under-sized, or duplicatable canonical set means no
        // prepared object may be mixed into the other pinned acquisitions.
        if (request.PreparedBundlePins.Length != requiredTypes.Count)
            return false;
        // Because the length equals the required count and each required type matches exactly
        // once, no pin of any other type can be present.
        foreach (var requiredType in requiredTypes)
        {
            var matches = request.PreparedBundlePins
                .Where(pin => string.Equals(pin.BundleType, requiredType, StringComparison.Ordinal))
                .ToArray();
            if (matches.Length != 1
                || !HasExactPreparedPinBinding(matches[0], request.BundleRequest,
                    request.NodeId))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The pin must match the request's business, branch, role version, user scope and device, plus
    /// the executing node. Its generation id and payload hash must be 64-character lowercase hex.
    /// Since validation requires an absent branch, a pinned branch must also be absent.
    /// </summary>
    private static bool HasExactPreparedPinBinding(
        HybridEdgeCommandDispatchBundlePinV2 pin,
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId)
        => pin.BusinessId == request.BusinessId
            && pin.BranchId == request.BranchId
            && pin.RoleVersion == request.RoleVersion
            && string.Equals(pin.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal)
            && string.Equals(pin.NodeId, nodeId, StringComparison.Ordinal)
            && string.Equals(pin.DeviceId, request.LocalDeviceId, StringComparison.Ordinal)
            && IsLowercaseSha256(pin.GenerationId)
            && IsValidSnapshotVersion(pin.SnapshotVersion)
            && IsLowercaseSha256(pin.PayloadSha256);

    /// <summary>
    /// Returns null when no pin has the type. Callers rely on HasExactPreparedGenerationPins having
    /// already ensured one exists.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 FindPreparedPin(
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins,
        string bundleType)
    {
        return pins.FirstOrDefault(pin =>
            string.Equals(pin.BundleType, bundleType, StringComparison.Ordinal));
    }

    /// <summary>
    /// Both conditions are needed: the profile id, contract set hash and command types must form an
    /// exact catalog binding, and that binding must be the full-offline profile rather than some
    /// other exact profile.
    /// </summary>
    private static bool HasExactFullOfflineProfile(
        HybridEdgePosOrderCreateRuntimeRequest request)
    {
        var profile = HybridEdgePosRuntimeReleaseProfileCatalogV1.FullOffline;
        return HybridEdgePosRuntimeReleaseProfileCatalogV1.HasExactBinding(
            request.OfflineWriteProfileId,
            request.OfflineWriteCommandContractSetSha256,
            request.OfflineWriteCommandTypes)
            && string.Equals(
                request.OfflineWriteProfileId,
                profile.ProfileId,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Outputs stay null on failure. The snapshot's own hash becomes the evidence payload hash, and
    /// scope is compared against the request actually sent to the provider.
    /// </summary>
    private static bool TryGetBootstrapEvidence(
        HybridEdgePosBootstrapKernelSnapshotResult result,
        HybridEdgeBundleAcquisitionRequest request,
        out PosBootstrapKernelSnapshot snapshot,
        out HybridEdgePosOrderCreateBundleEvidence evidence)
    {
        snapshot = null;
        evidence = null;
        var candidate = result.Snapshot;
        if (candidate is null || result.Source is not { } source
            || result.Freshness is not { } freshness
            || result.SnapshotVersion is not { } snapshotVersion
            || !IsValidSnapshotVersion(snapshotVersion)
            || result.ETag is not { } etag
            || string.IsNullOrWhiteSpace(etag)
            || result.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !IsLowercaseSha256(candidate.SnapshotHash)
            || candidate.BusinessId != request.BusinessId
            || candidate.RoleVersion != request.RoleVersion
            || !string.Equals(
                candidate.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal))
            return false;
        snapshot = candidate;
        evidence = new HybridEdgePosOrderCreateBundleEvidence(
            source,
            freshness,
            etag,
            generationId,
            snapshotVersion,
            candidate.SnapshotHash);
        return true;
    }

    /// <summary>
    /// Reads the kitchen auto-print flag from a verified identity-settings bundle scoped to the
    /// request. The bundle must match the request scope and carry the plain settings response
    /// first, with the flag as a JSON boolean; anything else yields false.
    /// </summary>
    private static bool TryGetIdentitySettingsPrintPolicy(
        HybridEdgeBundleAcquisitionResult result,
        HybridEdgeBundleAcquisitionRequest request,
        out HybridEdgePosOrderCreatePrintPolicy printPolicy,
        out HybridEdgePosOrderCreateBundleEvidence evidence)
    {
        // Outputs are reset first so that every false return leaves them null.
        printPolicy = null;
        evidence = null;
        // Starts as an empty array so that the finally block can always zero it, even if
        // extraction throws before producing a payload.
        byte[] payload = Array.Empty<byte>();
        try
        {
            if (result.Source is not { } source
                || result.Freshness is not { } freshness
                || result.ETag is not { Length: > 0 } etag
                || result.GenerationId is not { } generationId
                || !IsLowercaseSha256(generationId)
                || !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                    result,
                    request,
                    "pos-identity-settings-read-v1",
                    out var envelope,
                    out payload)
                || envelope?.Manifest is not { } manifest
                || !MatchesIdentitySettingsScope(manifest, request))
                return false;
            var readModel = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(
                payload,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // A null read model, zero or several "responses" resources, a non-array entry list or
            // an empty list all lead to false.
            var responses = readModel?.Resources
                .Where(resource => string.Equals(resource.Name, "responses", StringComparison.Ordinal))
                .ToArray();
            // Example: a single "responses" resource whose data holds
            // {"responses":[{"body":{"autoPrintKitchenOrders":true}}]} yields a true policy. A
            // string "true" or a missing flag yields false. Only the first entry is read.
            if (responses is not { Length: 1 }
                || !responses[0].Data.TryGetProperty("responses", out var entries)
                || entries.ValueKind != JsonValueKind.Array
                || entries.GetArrayLength() == 0
                || !entries[0].TryGetProperty("body", out var body)
                || !body.TryGetProperty("autoPrintKitchenOrders", out var autoPrint)
                || autoPrint.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return false;
            // The policy records the manifest payload hash, which ties the flag to the exact
            // bundle it came from.
            printPolicy = new HybridEdgePosOrderCreatePrintPolicy(autoPrint.GetBoolean(), manifest.PayloadSha256);
            evidence = new HybridEdgePosOrderCreateBundleEvidence(
                source, freshness, etag, generationId,
                manifest.SnapshotVersion, manifest.PayloadSha256);
            return true;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or ArgumentException or NotSupportedException)
        {
            printPolicy = null;
            evidence = null;
            return false;
        }
        finally
        {
            // The decoded settings payload is wiped whether parsing succeeds, fails or throws.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static bool MatchesIdentitySettingsScope(
        EdgeBundleManifestV1 manifest,
        HybridEdgeBundleAcquisitionRequest request)
    {
        // Both the request and the manifest must omit the branch, matching the clean-scope rule in
        // IsValidRequest.
        return string.Equals(
                manifest.BundleType, "pos-identity-settings-read-v1",
                StringComparison.Ordinal)
            && request.BusinessId is > 0 and <= int.MaxValue
            && manifest.BusinessId == request.BusinessId
            && !request.BranchId.HasValue
            && !manifest.BranchId.HasValue
            && manifest.RoleVersion == request.RoleVersion
            && string.Equals(manifest.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal)
            && IsValidSnapshotVersion(manifest.SnapshotVersion)
            && IsLowercaseSha256(manifest.PayloadSha256);
    }

    /// <summary>
    /// Compares the raw response body with the envelope's canonical JSON in constant time; bodies
    /// of different lengths compare unequal. Serialization errors give false rather than throwing.
    /// </summary>
    private static bool ResponseMatchesVerifiedEnvelope(
        HybridEdgeBundleAcquisitionResult result,
        EdgeBundleEnvelopeV1 envelope)
    {
        byte[] expected = null;
        try
        {
            expected = envelope.GetCanonicalResponseJsonUtf8();
            return CryptographicOperations.FixedTimeEquals(result.CanonicalResponseBodyUtf8.Span, expected);
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException or JsonException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            // The canonical copy is wiped after comparison; it stays null if
            // GetCanonicalResponseJsonUtf8 threw.
            if (expected is not null)
                CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// Accepts only a JSON true or false. A missing property, a string "true" or a number yields
    /// false, with result left at false.
    /// </summary>
    private static bool TryReadBoolean(
        JsonElement value,
        string propertyName,
        out bool result)
    {
        result = false;
        if (!value.TryGetProperty(propertyName, out var property)
            || property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return false;
        result = property.GetBoolean();
        return true;
    }

    /// <summary>
    /// Accepts only a JSON number that fits in Int32. For example, 3.5 or 3000000000 fails and
    /// result is left at 0.
    /// </summary>
    private static bool TryReadInt32(
        JsonElement value,
        string propertyName,
        out int result)
    {
        result = 0;
        return value.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt32(out result);
    }

    /// <summary>
    /// Both sides must be 64-character lowercase hex before the constant-time comparison; for
    /// example, the same digest written in uppercase compares as false.
    /// </summary>
    private static bool FixedSha256(string left, string right)
    {
        if (!IsLowercaseSha256(left) || !IsLowercaseSha256(right))
            return false;
        byte[] leftBytes = System.Text.Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = System.Text.Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Unlike bootstrap, no business, role or user scope is compared here; only the presence and
    /// shape of the evidence fields are checked.
    /// </summary>
    private static bool TryGetCatalogEvidence(
        HybridEdgePosCatalogSnapshotResult result,
        out PosCatalogSnapshot snapshot,
        out HybridEdgePosOrderCreateBundleEvidence evidence)
    {
        snapshot = null;
        evidence = null;
        var candidate = result.Snapshot;
        if (candidate is null || result.Source is not { } source
            || result.Freshness is not { } freshness
            || result.SnapshotVersion is not { } snapshotVersion
            || !IsValidSnapshotVersion(snapshotVersion)
            || result.ETag is not { } etag
            || string.IsNullOrWhiteSpace(etag)
            || result.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !IsLowercaseSha256(candidate.SnapshotHash))
            return false;
        snapshot = candidate;
        evidence = new HybridEdgePosOrderCreateBundleEvidence(
            source,
            freshness,
            etag,
            generationId,
            snapshotVersion,
            candidate.SnapshotHash);
        return true;
    }

    /// <summary>
    /// Requires a verified envelope whose canonical response matches the delivered body, and a
    /// manifest scoped to the request. Because validation keeps the request branch absent, the
    /// manifest branch must also be absent to pass the inequality check.
    /// </summary>
    private static bool TryGetInventoryEvidence(
        HybridEdgeBundleAcquisitionResult result,
        HybridEdgeBundleAcquisitionRequest request,
        out HybridEdgePosOrderCreateBundleEvidence evidence)
    {
        evidence = null;
        if (result.Source is not { } source || result.Freshness is not { } freshness
            || result.ETag is not { Length: > 0 } etag
            || result.GenerationId is not { } generationId || !IsLowercaseSha256(generationId)
            || result.VerifiedEnvelope is not { } envelope
            || envelope.Manifest is not { } manifest
            || !ResponseMatchesVerifiedEnvelope(result, envelope)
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
            return false;
        evidence = new HybridEdgePosOrderCreateBundleEvidence(
            source, freshness, etag, generationId,
            manifest.SnapshotVersion, manifest.PayloadSha256);
        return true;
    }

    /// <summary>
    /// Applies only the rotation token; every other field still comes from the request passed in.
    /// </summary>
    private static HybridEdgeBundleAcquisitionRequest CreateRotatedBundleRequest(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation rotation)
    {
        return request.WithPrincipalLease(rotation.Token);
    }

    /// <summary>
    /// Rejects empty values, values over 256 characters, leading or trailing whitespace, and
    /// control characters. For example, " node-1" fails the trim comparison and "node\t1" fails the
    /// control check.
    /// </summary>
    private static bool IsCanonicalIdentity(string value)
        => value is
        {
            Length: > 0 and <= MaximumIdentityLength
        } && !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);

    /// <summary>
    /// Applies the same rules as IsCanonicalIdentity, but to snapshot versions under their own
    /// length limit.
    /// </summary>
    private static bool IsValidSnapshotVersion(string value)
        => value is
        {
            Length: > 0 and <= MaximumSnapshotVersionLength
        } && !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);

    /// <summary>
    /// Exactly 64 characters from 0-9 and a-f; any uppercase hex digit fails.
    /// </summary>
    private static bool IsLowercaseSha256(string value)
        => value is { Length: 64 }
            && value.All(character => character is
                (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// These are the exceptions the pure projection may raise on inconsistent snapshots or
    /// commands; they are reported as runtime_invalid.
    /// </summary>
    private static bool IsFailClosedRuntimeException(Exception exception)
        => exception is ArgumentException or InvalidOperationException
            or JsonException or NotSupportedException or OverflowException;

    /// <summary>
    /// The exclusion is by type, so TaskCanceledException, which derives from
    /// OperationCanceledException, also propagates. Cancellation therefore reaches the caller, and
    /// every other provider failure becomes a NotEvaluated reason.
    /// </summary>
    private static bool IsSanitizableProviderException(Exception exception)
        => exception
            is not OperationCanceledException
            and not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException;
}
