/*
 * Maps each command type to how its capabilities are prepared, and keeps a small queue that runs
 * background warmup work. Command types whose route is the Operational marker, and whose
 * descriptor is one of the registry's own offline descriptors, form a fixed list built once when
 * the type is first used. The warmup queue tracks pending work by key, drops duplicates and
 * overflow, runs each item on the thread pool under a 30-second deadline, and lets at most two run
 * at once. Disposing the queue cancels all work, but its resources are released only once the last
 * tracked run has finished.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Capability preparation path for each v2 command type. Only command types
/// mapped to <see cref="Operational"/> yield operational descriptors.
/// </summary>
internal static class HybridEdgeCapabilityPreparationManifestV1
{
    /// <summary>
    /// Values are compared by ordinal string equality, so a route only counts as operational when
    /// its value is exactly this text.
    /// </summary>
    internal const string Operational = "operational";

    /// <summary>
    /// Returns false for an unknown command type or a non-operational route. It also needs
    /// reference identity with an entry in SourceOfflineDescriptors, so an equal-looking descriptor
    /// built elsewhere is rejected.
    /// </summary>
    internal static bool IsOperationalDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor) =>
        Routes.TryGetValue(
                descriptor.CommandType,
                out var preparation)
            && preparation == Operational
            && HybridEdgePosCommandRegistryV2.SourceOfflineDescriptors.Any(current =>
                ReferenceEquals(current, descriptor));

    /// <summary>
    /// Lookups are ordinal and case-sensitive. For example, "Order.created" finds no entry. Values
    /// other than Operational are free-text notes naming other preparation paths, and only the
    /// Operational check reads them.
    /// </summary>
    internal static ImmutableDictionary<string, string> Routes { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal) {
            ["order.item-added"] = Operational,
            ["order.item-options-replaced"] = Operational,
            ["order.menu-amended"] = Operational,
            ["order.item-complimentary"] = Operational,
            ["order.item-note-updated"] = Operational,
            ["order.note-updated"] = Operational,
            ["order.table-move-requested"] = Operational,
            ["order.table-merge-requested"] = Operational,
            ["table.operational-state-changed"] = Operational,
            ["order.discount-applied"] = Operational,
            ["order.discount-reversed"] = Operational,
            ["order.status-changed"] = Operational,
            ["order.completed"] = Operational,
            ["order.operations-finalized"] = Operational,
            ["order.item-status-changed"] = Operational,
            ["payment.change-confirmed"] = Operational,
            ["customer.created"] = Operational,
            ["customer.updated"] = Operational,
            ["customer.balance-adjusted"] = Operational,
            ["customer.balance-transferred"] = Operational,
            ["order.customer-bound"] = Operational,
            ["order.customer-rebound"] = Operational,
            ["order.customer-account-transferred"] = Operational,
            ["order.customer-account-transfer-reversed"] = Operational,
            ["catalog.product-sold-out-set"] = Operational,
            ["order.items-moved"] = Operational,
            ["order.guest-count-set"] = Operational,
            ["order.items-fired"] = Operational,
            ["order.created"] =
                "PrefetchExactAsync: pinned prepared generation",
            ["order.item-cancelled"] =
                "PrefetchOrderItemCancelCapabilityAsync; operator preparation: PrefetchStaffCommandCapabilitiesAsync",
            ["order.item-quantity-updated"] =
                "PrefetchOrderItemQuantityCapabilitiesAsync: directional grants",
            ["order.campaign-applied"] =
                "PrefetchOrderCampaignApplyCapabilityAsync; operator preparation: PrefetchStaffCommandCapabilitiesAsync",
            ["order.campaign-reversed"] =
                "PrefetchOrderCampaignReverseCapabilityAsync; operator preparation: PrefetchStaffCommandCapabilitiesAsync",
            ["order.refunded"] =
                "PrefetchOrderRefundCapabilityAsync: exact refund artifacts; operator preparation: PrefetchStaffCommandCapabilitiesAsync",
            ["receipt.print-requested"] =
                "operation-bound print authority or emergency printer grant",
            ["payment.cash-created"] =
                "local-current payment authority; legacy cash-fenced payment preparation",
            ["payment.manual-created"] =
                "local-current payment authority; legacy prepared payment authority",
            ["payment.reversed"] =
                "local-current reversal source and refund authority; legacy reversal preparation",
            ["payment.refunded"] =
                "payment refund source and action-bound refund preparation",
            ["cash-shift.lifecycle"] =
                "PrefetchCashShiftLifecycleAsync: cash-register fence",
            ["cash-movement.created"] =
                "PrefetchCashMovementAsync: exact cash-shift context",
            ["kitchen.item-workflow"] =
                "kitchen action and operation-bound print preparation",
            ["delivery.lifecycle"] =
                "delivery action and operation-bound print preparation",
            ["inventory.stock-mutation"] =
                "PrefetchInventoryStockCapabilityAsync",
            ["inventory.order-stock-lifecycle"] =
                "AcquireInventoryOrderLifecycleAsync: action-specific permissions",
            ["low-stock.acknowledgement"] =
                "AcquireLowStockAcknowledgementAsync: action-specific permissions",
            ["purchase-order.lifecycle"] =
                "PrefetchPurchaseOrderCapabilityAsync",
            ["purchase-document.post"] =
                "PrefetchPurchaseDocumentCapabilityAsync"
        }.ToImmutableDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Static initializers run in textual order, so Routes is already filled when this filter runs.
    /// Moving this above Routes would make IsOperationalDescriptor see a null dictionary. The
    /// result keeps the registry's order and wraps the new array without copying it.
    /// </summary>
    internal static ImmutableArray<HybridEdgePosCommandDescriptorV2> OperationalDescriptors { get; } =
        ImmutableCollectionsMarshal.AsImmutableArray(
            HybridEdgePosCommandRegistryV2.SourceOfflineDescriptors
                .Where(IsOperationalDescriptor)
                .ToArray());
}

/// <summary>
/// Bounded, coalesced post-response warmups, at most two running at once.
/// </summary>
internal sealed class HybridEdgeCapabilityWarmupQueue : IDisposable
{
    /// <summary>
    /// Guards both _keys and _disposed.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds keys that are pending or running. Each run removes its key when it ends, so the same
    /// key can be queued again afterwards.
    /// </summary>
    private readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Linked into every run's deadline, so Dispose cancels both waiting runs and running work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _concurrency = new(2, 2);
    private bool _disposed;

    /// <summary>
    /// Drops the request without telling the caller when the queue is disposed, when 32 keys are
    /// already tracked, or when the key is already present. For example, a 33rd distinct key
    /// arriving while 32 are outstanding is ignored.
    /// </summary>
    internal void Queue(
        string key,
        Func<CancellationToken, Task> work,
        Action<Exception> onFailure)
    {
        lock (_gate) {
            if (_disposed || _keys.Count >= 32 || !_keys.Add(key)) {
                return;
            }
        }

        // Stops the caller's ExecutionContext, such as AsyncLocal values, from flowing into the
        // background task. The task is not awaited because RunAsync handles its own failures.
        using (System.Threading.ExecutionContext.SuppressFlow()) {
            _ = Task.Run(() => RunAsync(key, work, onFailure));
        }
    }

    private async Task RunAsync(
        string key,
        Func<CancellationToken, Task> work,
        Action<Exception> onFailure)
    {
        // Makes sure only a permit actually acquired is released. Releasing after a cancelled wait
        // would push the semaphore past its maximum of two and throw.
        var entered = false;
        try {
            using var deadline =
                CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // The 30 seconds include time spent waiting for a permit, so work stuck behind two
            // long runs can be cancelled before it starts.
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            await _concurrency.WaitAsync(deadline.Token)
                .ConfigureAwait(false);
            entered = true;
            await work(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) {
            // Shutdown or deadline expiry is not a route failure.
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException) {
            // If onFailure itself throws, the finally block still runs, and the exception ends up
            // on the discarded task.
            onFailure(exception);
        }
        finally {
            if (entered) {
                _concurrency.Release();
            }
            // Whichever run finishes last after Dispose frees the resources. This way no run still
            // in flight uses a disposed semaphore or token source.
            lock (_gate) {
                _keys.Remove(key);
                if (_disposed && _keys.Count == 0) {
                    DisposeResources();
                }
            }
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Resources are freed here only when no keys are tracked; otherwise
    /// the last finishing run frees them.
    /// </summary>
    public void Dispose()
    {
        lock (_gate) {
            if (_disposed) {
                return;
            }

            _disposed = true;
            _lifetime.Cancel();
            if (_keys.Count == 0) {
                DisposeResources();
            }
        }
    }

    /// <summary>
    /// Runs under _gate at most once, because no keys can be added after _disposed is set.
    /// </summary>
    private void DisposeResources()
    {
        _lifetime.Dispose();
        _concurrency.Dispose();
    }
}
