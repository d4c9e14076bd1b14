namespace DraviLin.PosKernel;

using System.Collections.Immutable;

/// <summary>
/// The late fire step for held order lines, as pure functions over the line state plus tenant settings.
/// Firing is one-way: only waiting lines (held, not yet fired, positive quantity, not cancelled or refunded)
/// ever fire, and a request with nothing waiting is reported rather than treated as a silent empty success.
/// Every returned stable id is a line the caller must both announce and stamp with the fire time.
/// </summary>
public static class PosOrderItemFireRule
{
    /// <summary>
    /// The comparison ignores case, so "closed" and "CLOSED" also close the order.
    /// </summary>
    private static readonly ImmutableHashSet<string> ClosedOrderStatuses = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase,
        "Cancelled", "Completed", "Refunded", "Merged", "Closed");

    private static readonly ImmutableHashSet<string> GoneLineStatuses = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase,
        "Cancelled", "Refunded");

    /// <summary>
    /// The ids of every requested line that is currently waiting on an order that is still open, in request
    /// order and with duplicate ids collapsed. An empty result means there is nothing to announce or stamp.
    /// A requested id that does not resolve to exactly one line of this order is ignored here.
    /// </summary>
    public static ImmutableArray<string> LinesToFire(
        string? orderStatus,
        IReadOnlyCollection<Line> orderLines,
        ImmutableArray<string> requestedLineIds)
    {
        ArgumentNullException.ThrowIfNull(orderLines);
        // A default (uninitialised) array counts as empty here, so no request can reach the
        // enumeration below.
        if (requestedLineIds.IsDefaultOrEmpty || IsClosed(orderStatus))
        {
            return [];
        }

        // Lines whose stable id appears more than once are dropped entirely, so an ambiguous id
        // can never fire either of its lines.
        var byStableId = orderLines
            .GroupBy(line => line.OrderItemStableSyncId, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        var firable = ImmutableArray.CreateBuilder<string>();
        // Duplicates are collapsed with the first occurrence kept, so the result follows the order
        // of the request; for ["b","a","b"] it is ["b","a"] when both lines are waiting.
        foreach (var id in requestedLineIds.Distinct(StringComparer.Ordinal))
        {
            if (byStableId.TryGetValue(id, out var line) && IsWaiting(line))
            {
                firable.Add(id);
            }
        }

        return firable.ToImmutable();
    }

    /// <summary>
    /// The stable reason a fire request is certain to be rejected, or <c>null</c> when at least one requested
    /// line is waiting. A closed order, an empty request or an id that is not a line of the order, and a
    /// request with nothing waiting each yield their own reason.
    /// </summary>
    public static string? DecideForScreen(
        string? orderStatus,
        IReadOnlyCollection<Line> orderLines,
        ImmutableArray<string> requestedLineIds)
    {
        ArgumentNullException.ThrowIfNull(orderLines);
        // The closed check comes first, so a closed order reports closed even when the ids are
        // also unknown.
        if (IsClosed(orderStatus))
        {
            return "item-fire-order-closed";
        }

        var knownLineIds = orderLines
            .Select(line => line.OrderItemStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        // A single unknown id rejects the whole request, even when other requested lines are
        // waiting. A duplicated line id still counts as known here, while LinesToFire will skip
        // that line.
        if (requestedLineIds.IsDefaultOrEmpty || requestedLineIds.Any(id => !knownLineIds.Contains(id)))
        {
            return "item-fire-line-not-found";
        }

        return LinesToFire(orderStatus, orderLines, requestedLineIds).IsEmpty
            ? "item-fire-nothing-waiting"
            : null;
    }

    /// <summary>
    /// The order status an item fire moves the order to. With the kitchen module on, a Ready or Delivered
    /// order goes back to "New" so the kitchen picks up the fired lines. With the kitchen off but delivery on,
    /// a Delivered order goes back to "Ready". Every other case keeps the status as it was.
    /// </summary>
    public static string ResultingOrderStatus(string status, bool kitchenModuleEnabled, bool deliveryModuleEnabled)
    {
        // The kitchen arm comes first, so with both modules on, a Delivered order goes to "New"
        // and never to "Ready". A "Ready" order with the kitchen off is left as it is.
        return status switch
        {
            "Ready" or "Delivered" when kitchenModuleEnabled => "New",
            "Delivered" when deliveryModuleEnabled => "Ready",
            _ => status,
        };
    }

    /// <summary>
    /// A line is waiting when it has not been fired yet, still carries a positive quantity, and has neither
    /// been cancelled nor refunded.
    /// </summary>
    public static bool IsWaiting(Line line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Whether a line counts as fired is left to PosHeldLineRule, so its rule for held lines
        // applies here as well.
        return !PosHeldLineRule.IsFired(line.IsHeld, line.FiredAtUtc)
            && line.Quantity > 0m
            && (line.Status is null || !GoneLineStatuses.Contains(line.Status));
    }

    /// <summary>
    /// Whether the order is closed (or has no status): a closed order never has lines to fire.
    /// </summary>
    public static bool IsClosed(string? orderStatus)
    {
        return orderStatus is null || ClosedOrderStatuses.Contains(orderStatus);
    }

    /// <summary>
    /// The one fired-at time a whole request shares, truncated to the microsecond. The command's recorded time
    /// must already be a UTC offset value; a local-offset time is rejected rather than shifted.
    /// </summary>
    public static DateTimeOffset FireTime(DateTimeOffset commandCreatedAtUtc)
    {
        // The default value is rejected alongside non-UTC offsets, so an unset command time can
        // never become a fire time.
        if (commandCreatedAtUtc == default || commandCreatedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("A fired line needs the command's UTC time.", nameof(commandCreatedAtUtc));
        }

        // This removes the sub-microsecond ticks: a time at ...1234567 ticks becomes ...1234560,
        // since a microsecond is 10 ticks.
        var truncated = commandCreatedAtUtc.UtcTicks - (commandCreatedAtUtc.UtcTicks % TimeSpan.TicksPerMicrosecond);
        return new DateTimeOffset(truncated, TimeSpan.Zero);
    }

    public sealed record Line(
        string OrderItemStableSyncId,
        bool IsHeld,
        DateTimeOffset? FiredAtUtc,
        string? Status,
        decimal Quantity);
}
