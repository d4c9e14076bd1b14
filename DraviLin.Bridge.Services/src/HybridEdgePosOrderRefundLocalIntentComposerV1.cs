/*
 * Composes an order-refund intent on the edge node, and also serves a refund preview and per-item
 * return-to-stock defaults from the same evidence. Each path gets a trusted UTC time, builds an
 * acquisition binding from the authenticated lease, loads cached refund artifacts and resolves the
 * order's current state against them. If that resolution fails, it refreshes order history and
 * fetches fresh artifacts in parallel, waits at most three seconds, and retries once. ComposeAsync
 * then passes everything to the kernel runtime adapter and, when accepted, merges the caller's
 * return-to-stock choices with catalog-derived defaults. Per-stage timings live in an IntentTiming
 * and are logged when a request is slow or not accepted.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Inventory;
using DraviLin.PosKernel.Inventory;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// All collaborators are optional. Without clock, artifactAcquisition or currentStateResolver,
/// ComposeAsync answers unavailable. Without lifecycleStore, no return-to-stock defaults are
/// produced. Without historyClient, the history refresh becomes a no-op.
/// </summary>
internal sealed class HybridEdgePosOrderRefundLocalIntentComposerV1(
    ConfigurationService configurationService,
    IHybridEdgeBundleClockHighWater? clock = null,
    IHybridEdgePosOrderRefundArtifactAcquisitionServiceV2? artifactAcquisition = null,
    HybridEdgeCurrentOrderRefundStateResolverV2? currentStateResolver = null,
    ILogger<HybridEdgePosOrderRefundLocalIntentComposerV1>? logger = null,
    HybridEdgePosInventoryOrderLifecycleOverlayStoreV2? lifecycleStore = null,
    HybridEdgeLocalCurrentOrderHistoryCloudClientV1? historyClient = null)
{
    /// <summary>
    /// Runs the stages in a fixed order: clock, principal binding, cached artifacts, current state
    /// (with one refresh-and-retry), kernel composition, then stock choices. The first failing
    /// stage returns an Unavailable result carrying its reason code. A kernel rejection returns no
    /// intent.
    /// </summary>
    internal async Task<HybridEdgePosOrderRefundLocalIntentResultV1> ComposeAsync(
        HybridEdgePosOrderRefundLocalIntentRequestV1 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Created first so that the total time logged by Complete covers every stage, including
        // early failures.
        IntentTiming timing = new();
        // These three are used below without further null checks, so a missing one must stop the
        // request here.
        if (clock is null || artifactAcquisition is null || currentStateResolver is null)
            return Complete(timing, HybridEdgePosOrderRefundLocalIntentResultV1.Unavailable(
                "order-refund-intent-runtime-unavailable"));
        // Stage is updated before each step, so a logged failure or slow result names where the
        // request stopped.
        timing.Stage = "trusted_clock";
        long trustedClockStartedTimestamp = Stopwatch.GetTimestamp();
        DateTimeOffset trustedNow;
        try
        {
            // Cancellation propagates to the caller. Any other clock failure becomes the
            // clock-unavailable result.
            trustedNow = await clock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            timing.TrustedClockMs = ElapsedMilliseconds(trustedClockStartedTimestamp);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // Elapsed time is recorded on failure too, so a slow clock failure still shows its
            // cost in the log.
            timing.TrustedClockMs = ElapsedMilliseconds(trustedClockStartedTimestamp);
            return Complete(timing,
                HybridEdgePosOrderRefundLocalIntentResultV1.Unavailable("order-refund-intent-clock-unavailable"));
        }
        HybridEdgeBundleAcquisitionRequestFactory factory = new(configurationService);
        // A lease carrying a managed-LAN session binding gets a managed-LAN acquisition request.
        // Any other lease, including null, goes through the plain factory path.
        HybridEdgeBundleAcquisitionRequestFactoryResult acquisition =
            authenticatedLease?.ManagedLanSessionBinding is not null
                ? factory.CreateManagedLan(authenticatedLease, null, trustedNow)
                : factory.Create(authenticatedLease, null, trustedNow);
        // Stage is set to principal_binding only on this failure path, because this step does no
        // timed work.
        if (!acquisition.IsCreated || acquisition.Binding is null)
        {
            timing.Stage = "principal_binding";
            return Complete(timing,
                HybridEdgePosOrderRefundLocalIntentResultV1.Unavailable("order-refund-intent-principal-unavailable"));
        }
        // Pins the order.refunded command at version 1 for the refund kernel. The same descriptor
        // is requested in RefundDescriptor and AcquireCachedRefundEvidenceAsync.
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.refunded", 1, "pos-order-refund-kernel-v1");
        timing.Stage = "artifact_acquisition";
        long artifactStartedTimestamp = Stopwatch.GetTimestamp();
        // The cached path is tried first. The uncached AcquireAsync is used only by the refresh
        // fallback.
        HybridEdgePosOrderRefundArtifactAcquisitionResultV2 artifacts =
            await artifactAcquisition.AcquireCachedAsync(
                acquisition.Binding.AcquisitionRequest.WithTrustedRequestUtc(trustedNow),
                acquisition.Binding.NodeId,
                acquisition.Binding.UserId,
                descriptor,
                cancellationToken).ConfigureAwait(false);
        timing.ArtifactAcquisitionMs = ElapsedMilliseconds(artifactStartedTimestamp);
        if (!artifacts.IsAvailable)
            return Complete(timing,
                HybridEdgePosOrderRefundLocalIntentResultV1.Unavailable("order-refund-intent-artifacts-unavailable"));
        timing.Stage = "current_state";
        long currentStateStartedTimestamp = Stopwatch.GetTimestamp();
        // Returns null on resolver failures of the types TryResolveCurrentStateAsync catches,
        // which triggers the refresh below.
        PosOrderRefundRuntimeCurrentState? currentState = await TryResolveCurrentStateAsync(
            acquisition.Binding, request.OrderStableSyncId, request.ExpectedOrderVersion,
            artifacts.RuntimeArtifacts, cancellationToken).ConfigureAwait(false);
        if (currentState is null)
        {
            // CurrentStateMs is measured across both attempts and the refresh between them, so a
            // slow fallback shows up there.
            timing.Stage = "current_state_fetch";
            HybridEdgePosOrderRefundArtifactAcquisitionResultV2? bundles =
                await RefreshClosedOrderEvidenceAsync(acquisition.Binding, trustedNow, descriptor,
                    request.OrderStableSyncId, cancellationToken).ConfigureAwait(false);
            if (bundles is not null)
            {
                // The fresh bundle replaces the cached one, so kernel composition and the stock
                // defaults use the same artifacts that resolved the state.
                artifacts = bundles;
                currentState = await TryResolveCurrentStateAsync(acquisition.Binding,
                    request.OrderStableSyncId, request.ExpectedOrderVersion,
                    artifacts.RuntimeArtifacts, cancellationToken).ConfigureAwait(false);
            }
        }
        timing.CurrentStateMs = ElapsedMilliseconds(currentStateStartedTimestamp);
        if (currentState is null)
            return Complete(timing,
                HybridEdgePosOrderRefundLocalIntentResultV1.Unavailable("order-refund-intent-current-state-unavailable"));
        // Whitespace in the reason is collapsed before composition. A default Items array is
        // passed as empty, because enumerating a default ImmutableArray throws.
        PosOrderRefundIntentRuntimeResult runtime = PosOrderRefundIntentRuntimeAdapter.Compose(
            new(acquisition.Binding.BusinessId, acquisition.Binding.NodeId,
                acquisition.Binding.DeviceId, acquisition.Binding.UserId,
                acquisition.Binding.UserScopeSha256, acquisition.Binding.RoleVersion,
                request.AuthorizationProofSha256, request.CancellationExcessRefundAmount,
                request.OrderStableSyncId, request.ExpectedOrderVersion,
                NormalizeReason(request.Reason), request.SelectionKind,
                request.Items.IsDefault
                    ? ImmutableArray<PosOrderRefundIntentItemSelection>.Empty
                    : [.. request.Items.Select(
                    item => new PosOrderRefundIntentItemSelection(
                        item.OrderItemStableSyncId, item.Quantity))],
            artifacts.RuntimeArtifacts, currentState),
            cancellationToken);
        HybridEdgePosOrderRefundPayloadV1? refundIntent = runtime.Payload;
        // Stock choices are only filled in for an accepted intent that actually has items.
        // Rejected and unavailable outcomes skip the lifecycle store reads.
        if (runtime.Disposition == PosOrderRefundIntentRuntimeDisposition.Accepted
            && refundIntent is not null && !refundIntent.Items.IsDefaultOrEmpty)
        {
            timing.Stage = "stock_choices";
            // The closed order from the local current proof, when present, feeds the catalog
            // fallback for items with no lifecycle baseline.
            IReadOnlyDictionary<string, bool>? defaults = await ReadReturnToStockDefaultsAsync(
                acquisition.Binding, artifacts.RuntimeArtifacts, request.OrderStableSyncId,
                [.. refundIntent.Items.Select(item => item.OrderItemStableSyncId)],
                cancellationToken, currentState.LocalCurrentProof?.OrderState.Order)
                .ConfigureAwait(false);
            // Keeps only request items that state a choice. If an item id repeats, the first
            // occurrence wins.
            Dictionary<string, bool> chosen = request.Items.IsDefault
                ? new(StringComparer.Ordinal)
                : request.Items.Where(item => item.ReturnToStock.HasValue)
                    .GroupBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First().ReturnToStock!.Value, StringComparer.Ordinal);
            // An item with a default takes the caller's choice if one exists, otherwise the
            // default. An item without a default gets null even if chosen. Example: defaults
            // {A:true}, chosen {A:false, B:true} gives A=false and B=null.
            refundIntent = refundIntent with
            {
                Items = [.. refundIntent.Items.Select(item => item with
                {
                    ReturnToStock = defaults.TryGetValue(item.OrderItemStableSyncId, out bool defaultValue)
                        ? chosen.TryGetValue(item.OrderItemStableSyncId, out bool chosenValue)
                            ? chosenValue : defaultValue
                        : null
                })]
            };
        }
        // Any disposition other than Accepted or Rejected maps to Unavailable with the kernel's
        // reason code.
        HybridEdgePosOrderRefundLocalIntentResultV1 result = runtime.Disposition switch
        {
            PosOrderRefundIntentRuntimeDisposition.Accepted => new(
                HybridEdgePosOrderRefundLocalIntentResultKindV1.Accepted,
                runtime.ReasonCode, refundIntent),
            PosOrderRefundIntentRuntimeDisposition.Rejected => new(
                HybridEdgePosOrderRefundLocalIntentResultKindV1.Rejected,
                runtime.ReasonCode, RefundIntent: null),
            _ => HybridEdgePosOrderRefundLocalIntentResultV1.Unavailable(runtime.ReasonCode)
        };
        // Set last, so the log reports kernel_composition for every result that gets this far,
        // replacing stock_choices.
        timing.Stage = "kernel_composition";
        return Complete(timing, result);
    }

    /// <summary>
    /// Lists the order's refundable lines and each line's return-to-stock default. Failures are
    /// reported as "order-refund-preview-&lt;part&gt;-unavailable", for example
    /// "order-refund-preview-clock-unavailable".
    /// </summary>
    internal async Task<HybridEdgePosOrderRefundLocalPreviewResultV1> PreviewAsync(
        HybridEdgePosOrderRefundLocalPreviewRequestV1 request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the resolver is checked here. The clock and artifact service are checked inside
        // AcquireCachedRefundEvidenceAsync.
        if (currentStateResolver is null) return Unavailable("runtime");
        (CachedRefundEvidence? evidence, string reason) = await AcquireCachedRefundEvidenceAsync(
            authenticatedLease, cancellationToken).ConfigureAwait(false);
        if (evidence is null) return Unavailable(reason);
        PosOrderRefundRuntimeCurrentState? currentState = await TryResolveCurrentStateAsync(evidence.Binding,
            request.OrderStableSyncId, request.ExpectedOrderVersion,
            evidence.Artifacts, cancellationToken).ConfigureAwait(false);
        if (currentState is null)
        {
            // Same refresh fallback as ComposeAsync, reusing the trusted time captured with the
            // cached evidence.
            HybridEdgePosOrderRefundArtifactAcquisitionResultV2? bundles =
                await RefreshClosedOrderEvidenceAsync(evidence.Binding, evidence.TrustedNow,
                    RefundDescriptor(), request.OrderStableSyncId, cancellationToken)
                    .ConfigureAwait(false);
            if (bundles is not null)
            {
                // Only the artifacts change. The binding and trusted time stay those of the first
                // acquisition.
                evidence = evidence with { Artifacts = bundles.RuntimeArtifacts };
                currentState = await TryResolveCurrentStateAsync(evidence.Binding,
                    request.OrderStableSyncId, request.ExpectedOrderVersion,
                    evidence.Artifacts, cancellationToken).ConfigureAwait(false);
            }
        }
        if (currentState is null) return Unavailable("current-state");
        // A line is refundable when it is not Cancelled (case-insensitive) and has quantity left.
        // Quantity 3 with 1 returned is listed; 3 with 3 returned is not. Lines are sorted
        // ordinally so the preview order is stable.
        string[] lines = [.. currentState.Snapshot.Items
            .Where(item => !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)
                && item.Quantity - item.ReturnedQuantity > 0m)
            .Select(item => item.OrderItemStableSyncId).Order(StringComparer.Ordinal)];
        IReadOnlyDictionary<string, bool> defaults = await ReadReturnToStockDefaultsAsync(
            evidence.Binding, evidence.Artifacts, request.OrderStableSyncId, lines, cancellationToken,
            closedOrder: currentState.LocalCurrentProof?.OrderState.Order).ConfigureAwait(false);
        // A line with no computed default is reported with a null value rather than omitted.
        return new(true, "order-refund-preview-ready", [.. lines.Select(line => new HybridEdgePosOrderRefundLocalPreviewItemV1(
            line, defaults.TryGetValue(line, out bool value) ? value : null))]);
    }

    /// <summary>
    /// Returns null when defaults cannot be looked up at all (no lifecycle store or no cached
    /// evidence), as distinct from an empty map. No closed order is passed, so the catalog fallback
    /// gets no item and yields no kinds; only currentOrder informs the baseline.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, bool>?> ReadItemStockDefaultsAsync(
        string orderStableSyncId,
        IEnumerable<string> orderItemStableSyncIds,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken,
        PosOpenOrderSnapshot? currentOrder = null)
    {
        ArgumentNullException.ThrowIfNull(orderItemStableSyncIds);
        if (lifecycleStore is null) return null;
        (CachedRefundEvidence? evidence, _) = await AcquireCachedRefundEvidenceAsync(
            authenticatedLease, cancellationToken).ConfigureAwait(false);
        return evidence is null ? null : await ReadReturnToStockDefaultsAsync(
            evidence.Binding, evidence.Artifacts, orderStableSyncId,
            orderItemStableSyncIds, cancellationToken, currentOrder: currentOrder).ConfigureAwait(false);
    }

    private static HybridEdgePosCommandDescriptorV2 RefundDescriptor() => HybridEdgePosCommandRegistryV2.Require(
        "order.refunded", 1, "pos-order-refund-kernel-v1");

    /// <summary>
    /// Callers reach this only after confirming currentStateResolver is non-null. Argument, data,
    /// operation and overflow failures become null, so callers can try a refresh. Cancellation and
    /// other exception types propagate.
    /// </summary>
    private async Task<PosOrderRefundRuntimeCurrentState?> TryResolveCurrentStateAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string orderStableSyncId,
        long expectedOrderVersion,
        ImmutableArray<PosOrderRefundRuntimeArtifact> artifacts,
        CancellationToken cancellationToken)
    {
        try
        {
            return await currentStateResolver!.ResolveAsync(binding.BusinessId, binding.NodeId,
                binding.UserScopeSha256, binding.RoleVersion, orderStableSyncId,
                expectedOrderVersion, artifacts, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException
            or InvalidOperationException or OverflowException) { return null; }
    }

    private async Task<HybridEdgePosOrderRefundArtifactAcquisitionResultV2?>
        RefreshClosedOrderEvidenceAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        DateTimeOffset trustedNow,
        HybridEdgePosCommandDescriptorV2 descriptor,
        string orderStableSyncId,
        CancellationToken cancellationToken)
    {
        if (artifactAcquisition is null) return null;
        // Request a fresh bundle once even if the history proof has not moved, and bound the user wait.
        Task historyRefresh = RefreshOrderHistoryAsync(binding, orderStableSyncId);
        Task<HybridEdgePosOrderRefundArtifactAcquisitionResultV2?> bundles =
            AcquireFreshArtifactsAsync(binding, trustedNow, descriptor);
        Task both = Task.WhenAll(historyRefresh, bundles);
        // Waits for both tasks or OnDemandFetchWait, whichever comes first. The delay honours the
        // caller's token: cancellation rethrows here, while a plain timeout returns null. The
        // started tasks run on with CancellationToken.None.
        if (await Task.WhenAny(both, Task.Delay(OnDemandFetchWait, cancellationToken))
            .ConfigureAwait(false) != both)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
        // Both tasks have completed at this point. The history task's outcome is not inspected;
        // only the bundle result matters.
        HybridEdgePosOrderRefundArtifactAcquisitionResultV2? result = await bundles
            .ConfigureAwait(false);
        // A result that came back but is not available is treated the same as no result.
        return result is not null && result.IsAvailable ? result : null;
    }

    /// <summary>
    /// Best-effort history refresh. It uses CancellationToken.None so it can finish after the
    /// caller stops waiting, and it swallows every failure except the listed fatal exception types.
    /// </summary>
    private async Task RefreshOrderHistoryAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string orderStableSyncId)
    {
        if (historyClient is null) return;
        try
        {
            await historyClient.RefreshOrderAsync(new(
                binding.BusinessId, binding.NodeId, orderStableSyncId),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException) { }
    }

    /// <summary>
    /// Fetches artifacts through the uncached AcquireAsync, ignoring the caller's token, and
    /// reports any non-fatal failure as null.
    /// </summary>
    private async Task<HybridEdgePosOrderRefundArtifactAcquisitionResultV2?> AcquireFreshArtifactsAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        DateTimeOffset trustedNow,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        try
        {
            return await artifactAcquisition!.AcquireAsync(
                binding.AcquisitionRequest.WithTrustedRequestUtc(trustedNow),
                binding.NodeId, binding.UserId, descriptor,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException) { return null; }
    }

    /// <summary>
    /// Repeats ComposeAsync's clock, binding and cached-artifact steps without timing. Failures
    /// return a short reason ("runtime", "clock", "principal" or "artifacts"), and success returns
    /// an empty reason.
    /// </summary>
    private async Task<(CachedRefundEvidence? Evidence, string Reason)>
        AcquireCachedRefundEvidenceAsync(
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        if (clock is null || artifactAcquisition is null) return (null, "runtime");
        DateTimeOffset trustedNow;
        try
        {
            trustedNow = await clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return (null, "clock"); }
        HybridEdgeBundleAcquisitionRequestFactory factory = new(configurationService);
        HybridEdgeBundleAcquisitionRequestFactoryResult acquisition =
            authenticatedLease?.ManagedLanSessionBinding is not null
                ? factory.CreateManagedLan(authenticatedLease, null, trustedNow)
                : factory.Create(authenticatedLease, null, trustedNow);
        if (!acquisition.IsCreated || acquisition.Binding is null) return (null, "principal");
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            "order.refunded", 1, "pos-order-refund-kernel-v1");
        HybridEdgePosOrderRefundArtifactAcquisitionResultV2 artifacts =
            await artifactAcquisition.AcquireCachedAsync(
                acquisition.Binding.AcquisitionRequest.WithTrustedRequestUtc(trustedNow),
                acquisition.Binding.NodeId, acquisition.Binding.UserId, descriptor,
                cancellationToken).ConfigureAwait(false);
        return artifacts.IsAvailable
            ? (new(acquisition.Binding, artifacts.RuntimeArtifacts, trustedNow), string.Empty)
            : (null, "artifacts");
    }

    /// <summary>
    /// Locates the inventory lifecycle catalog among the artifacts and validates it against the
    /// binding's identity. For each distinct item it reads the lifecycle head, derives the item's
    /// inventory kinds, and asks the transition planner for a return-to-stock default. A missing
    /// store, missing catalog or invalid catalog yields an empty map.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, bool>?> ReadReturnToStockDefaultsAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        ImmutableArray<PosOrderRefundRuntimeArtifact> artifacts,
        string orderStableSyncId,
        IEnumerable<string> orderItemStableSyncIds,
        CancellationToken cancellationToken,
        PosOpenOrderSnapshot? closedOrder = null,
        PosOpenOrderSnapshot? currentOrder = null)
    {
        // currentOrder takes precedence for baseline resolution. The catalog fallback below reads
        // only closedOrder.
        PosOpenOrderSnapshot? order = currentOrder ?? closedOrder;
        Dictionary<string, bool> defaults = new(StringComparer.Ordinal);
        // A default ImmutableArray is checked first because enumerating it throws.
        PosOrderRefundRuntimeArtifact? catalogArtifact = artifacts.IsDefault
            ? null
            : artifacts.FirstOrDefault(value => string.Equals(
                value.Pin.BundleType,
                "pos-inventory-order-lifecycle-catalog-v2",
                StringComparison.Ordinal));
        if (lifecycleStore is null || catalogArtifact is null) return defaults;
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog;
        try
        {
            catalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
                catalogArtifact.CanonicalPayloadUtf8.AsMemory(),
                binding.BusinessId,
                null!,
                binding.NodeId,
                PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(
                    binding.NodeId, binding.DeviceId),
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException
            or InvalidOperationException or FormatException or JsonException) { return defaults; }
        // Distinct means duplicate ids cost one store read each and produce one entry.
        foreach (string itemId in orderItemStableSyncIds.Distinct(StringComparer.Ordinal))
        {
            try
            {
                HybridEdgePosInventoryOrderLifecycleHeadV2? head =
                    await lifecycleStore.ReadHeadAsync(binding.BusinessId,
                        binding.NodeId, itemId, cancellationToken).ConfigureAwait(false);
                HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2.LifecycleBaseline? baseline =
                    HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2
                        .ResolveCurrentLifecycleBaseline(
                            catalog, head, orderStableSyncId, itemId, order);
                // Kinds come from the reservation components of the current lifecycle baseline
                // when one exists; otherwise they are derived from the catalog for the matching
                // closed-order item.
                IEnumerable<PosInventoryItemKind> kinds = baseline is not null
                    ? baseline.Reservation.Components.Select(
                        component => component.InventoryItemKind)
                    : ReadCatalogStockKinds(
                        catalog, orderStableSyncId,
                        closedOrder?.Items.FirstOrDefault(
                            item => string.Equals(item.OrderItemStableSyncId,
                                itemId, StringComparison.Ordinal)));
                bool? defaultValue = PosInventoryOrderLifecycleTransitionPlannerV2
                    .ReturnToStockDefault(kinds);
                // Items for which the planner returns no value are left out, so callers see them
                // as having no default.
                if (defaultValue.HasValue) defaults[itemId] = defaultValue.Value;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException
                or InvalidOperationException or FormatException or OverflowException
                or SqliteException) { }
        }
        return defaults;
    }

    /// <summary>
    /// Builds a ReconcileReservation command from the order item's snapshot so the runtime adapter
    /// can select a catalog snapshot. Returns the kinds of components with stock tracking enabled.
    /// An item that is missing, or has no product id, yields no kinds.
    /// </summary>
    private static IEnumerable<PosInventoryItemKind> ReadCatalogStockKinds(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        string orderStableSyncId,
        PosOpenOrderItemSnapshot? item)
    {
        string? productStableSyncId = item?.ProductStableSyncId;
        if (productStableSyncId is null) return [];
        PosInventoryOrderLifecycleCommandV2 command = new(
            orderStableSyncId,
            item!.OrderItemStableSyncId,
            ExpectedOrderItemLifecycleVersion: 0L,
            PosInventoryOrderLifecycleActionV2.ReconcileReservation,
            productStableSyncId,
            item.VariantStableSyncId,
            [.. item.SelectedOptions.Select(option => option.OptionStableSyncId).Order(
                StringComparer.Ordinal)],
            item.Quantity,
            item.Quantity,
            new('0', 64),
            AuthorizedWaste: null);
        PosInventoryCatalogRevisionSnapshotV2 snapshot =
            PosKernel.EdgeAdapter.Inventory.PosInventoryOrderLifecycleRuntimeAdapterV2
                .SelectCatalogSnapshot(catalog, command, persistedCatalog: null);
        return snapshot.Components.Where(component => component.StockTrackingEnabled)
            .Select(component => component.InventoryItemKind).ToArray();
    }

    /// <summary>
    /// Every ComposeAsync return passes through here, so each outcome is considered for timing
    /// logs.
    /// </summary>
    private HybridEdgePosOrderRefundLocalIntentResultV1 Complete(
        IntentTiming timing,
        HybridEdgePosOrderRefundLocalIntentResultV1 result)
    {
        LogSlowTiming(timing, result);
        return result;
    }

    private void LogSlowTiming(
        IntentTiming timing,
        HybridEdgePosOrderRefundLocalIntentResultV1 result)
    {
        // Logging is skipped only for an accepted result under 250 ms. An accepted result at 180
        // ms is not logged; one at 400 ms is, and so is a rejection at 20 ms.
        double totalMs = ElapsedMilliseconds(timing.StartedTimestamp);
        if (result.Kind == HybridEdgePosOrderRefundLocalIntentResultKindV1.Accepted && totalMs < 250d)
            return;
        // Logging failures are swallowed so diagnostics never change the returned result.
        try
        {
            logger?.LogInformation(
                "Hybrid Edge POS order-refund intent timing. Stage={Stage}, ResultKind={ResultKind}, Reason={Reason}, TotalMs={TotalMs}, TrustedClockMs={TrustedClockMs}, ArtifactAcquisitionMs={ArtifactAcquisitionMs}, CurrentStateMs={CurrentStateMs}",
                timing.Stage,
                result.Kind,
                NormalizeDiagnosticReason(result.Reason),
                totalMs,
                timing.TrustedClockMs,
                timing.ArtifactAcquisitionMs,
                timing.CurrentStateMs);
        }
        catch (Exception) { }
    }

    private static double ElapsedMilliseconds(long startedTimestamp)
        => Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;

    /// <summary>
    /// Returns "redacted" for a blank reason, one over 96 characters, or one with any character
    /// outside ASCII letters, digits, '-' and '_'. "order-refund-intent-clock-unavailable" is
    /// logged as-is; "bad reason" (which has a space) is redacted.
    /// </summary>
    private static string NormalizeDiagnosticReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 96)
            return "redacted";
        foreach (char character in reason)
            if (!IsSafeReasonCharacter(character)) return "redacted";
        return reason;
    }

    private static bool IsSafeReasonCharacter(char character)
        => (character >= 'a' && character <= 'z')
           || (character >= 'A' && character <= 'Z')
           || (character >= '0' && character <= '9')
           || character == '-'
           || character == '_';

    /// <summary>
    /// Per-request mutable timing holder. The start timestamp is captured at construction, and each
    /// stage duration stays 0 until its stage runs.
    /// </summary>
    private sealed class IntentTiming
    {
        internal long StartedTimestamp { get; } = Stopwatch.GetTimestamp();
        /// <summary>
        /// "request" is the stage logged when ComposeAsync stops at the missing-collaborator check,
        /// before any stage is set.
        /// </summary>
        internal string Stage { get; set; } = "request";
        internal double TrustedClockMs { get; set; }
        internal double ArtifactAcquisitionMs { get; set; }
        internal double CurrentStateMs { get; set; }
    }

    // Bounds the wait for an on-demand fetch so an outage answers in bounded time.
    private static readonly TimeSpan OnDemandFetchWait = TimeSpan.FromSeconds(3d);

    /// <summary>
    /// Keeps the binding, artifacts and trusted time together, so a refresh reuses the same
    /// identity and time as the cached read.
    /// </summary>
    private sealed record CachedRefundEvidence(
        HybridEdgeBundleAcquisitionAuthorityBinding Binding,
        ImmutableArray<PosOrderRefundRuntimeArtifact> Artifacts,
        DateTimeOffset TrustedNow);

    /// <summary>
    /// A null separator splits on whitespace. Empty pieces are dropped and the rest joined with
    /// single spaces: "  late   delivery\n" becomes "late delivery", and null becomes "".
    /// </summary>
    private static string NormalizeReason(string? value)
        => string.Join(' ', (value ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A not-ready preview with no items. The reason text embeds the failing part's short name.
    /// </summary>
    internal static HybridEdgePosOrderRefundLocalPreviewResultV1 Unavailable(string missing)
        => new(false, "order-refund-preview-" + missing + "-unavailable", ImmutableArray<HybridEdgePosOrderRefundLocalPreviewItemV1>.Empty);
}
