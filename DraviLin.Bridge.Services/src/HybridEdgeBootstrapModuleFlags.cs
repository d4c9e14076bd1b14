using System.Collections.Concurrent;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeBootstrapModuleView(
    int BusinessId,
    bool IsBusinessOwner,
    bool PosModuleEnabled,
    bool KitchenModuleEnabled,
    bool DeliveryModuleEnabled,
    bool StockModuleEnabled,
    DateTimeOffset IssuedAtUtc);

// Keeps the newest bootstrap module view per business and tells subscribers
// when its Kitchen or Delivery flag has just been switched on.
internal sealed class HybridEdgeBootstrapModuleFlags
{
    // A hostile bootstrap stream could keep minting fresh business ids and grow
    // this map forever; a sane installation has a handful of tenants, so a
    // runaway map is a flood and its map drained to start over.
    private const int MaximumBusinesses = 1024;

    /// <summary>
    /// Only written under _gate. The concurrent type covers readers outside the lock.
    /// </summary>
    private readonly ConcurrentDictionary<int, HybridEdgeBootstrapModuleView>
        _newest = new();
    private readonly object _gate = new();
    private Action<int, string>? _switchedOn;

    internal event Action<int, string>? SwitchedOn
    {
        add { lock (_gate) { _switchedOn += value; } }
        remove { lock (_gate) { _switchedOn -= value; } }
    }

    // A newest-wins view whose Kitchen or Delivery flag went up, raised once per
    // flag so either can be acted on independently.
    internal bool Observe(HybridEdgeBootstrapModuleView view)
    {
        ArgumentNullException.ThrowIfNull(view);

        // Ids of zero or below are ignored and never stored.
        if (view.BusinessId <= 0)
        {
            return false;
        }

        var kitchenJustEnabled = false;
        var deliveryJustEnabled = false;
        Action<int, string>? handlers;
        lock (_gate)
        {
            if (_newest.TryGetValue(view.BusinessId, out var previous))
            {
                // An equal timestamp is rejected too, so a replayed view cannot raise a second
                // time.
                if (view.IssuedAtUtc <= previous.IssuedAtUtc)
                {
                    return false;
                }

                kitchenJustEnabled = !previous.KitchenModuleEnabled
                                     && view.KitchenModuleEnabled;
                deliveryJustEnabled = !previous.DeliveryModuleEnabled
                                          && view.DeliveryModuleEnabled;
            }
            else if (_newest.Count >= MaximumBusinesses)
            {
                // Draining forgets every business. Each one's next view then counts as a first
                // view and stores silently.
                _newest.Clear();
            }

            _newest[view.BusinessId] = view;
            // The delegate is captured under the lock and invoked after it is released. Handlers
            // can then subscribe or unsubscribe without deadlocking, and a concurrent change does
            // not alter this call's list.
            handlers = kitchenJustEnabled || deliveryJustEnabled
                ? _switchedOn
                : null;
        }

        if (handlers is not null)
        {
            if (kitchenJustEnabled)
            {
                Raise(handlers, view.BusinessId, "kitchen.item-workflow");
            }

            if (deliveryJustEnabled)
            {
                Raise(handlers, view.BusinessId, "delivery.lifecycle");
            }
        }

        // True only when at least one flag went from off to on. A newer view that stores without a
        // switch-on still returns false.
        return kitchenJustEnabled || deliveryJustEnabled;
    }

    private static void Raise(
        Action<int, string> handlers,
        int businessId,
        string commandType)
    {
        // Each subscriber is called on its own, so one throwing does not skip the later ones.
        foreach (Action<int, string> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(businessId, commandType);
            }
            catch (Exception exception) when (
                exception is not OutOfMemoryException
                && exception is not StackOverflowException
                && exception is not AccessViolationException)
            {
                // A failing subscriber must never stop the others or the caller.
            }
        }
    }

    /// <summary>
    /// Maps the command types raised above back to the flag they report. Any other command type
    /// returns null, not false.
    /// </summary>
    internal static bool? ModuleOf(
        HybridEdgeBootstrapModuleView view,
        string commandType) => commandType switch
    {
        "kitchen.item-workflow" => view.KitchenModuleEnabled,
        "delivery.lifecycle" => view.DeliveryModuleEnabled,
        _ => null,
    };
}
