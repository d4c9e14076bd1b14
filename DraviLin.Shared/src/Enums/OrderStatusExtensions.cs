namespace DraviLin.Shared.Enums;

/// <summary>
/// Extension methods for OrderStatus enum.
/// </summary>
public static class OrderStatusExtensions
{
    /// <summary>
    /// Convert OrderStatus enum to string (for API serialization).
    /// </summary>
    public static string ToStatusString(this OrderStatus status)
    {
        return status.ToString();
    }

    /// <summary>
    /// Parse OrderStatus from string (case-insensitive).
    /// Returns null if parsing fails.
    /// </summary>
    public static OrderStatus? ParseStatus(string status)
    {
        if (string.IsNullOrEmpty(status)) return null;
        // Enum.TryParse also accepts numeric strings such as "2", and any other unparsable text
        // returns null.
        return Enum.TryParse<OrderStatus>(status, ignoreCase: true, out var result) ? result : null;
    }

    /// <summary>
    /// Parse OrderStatus from string with default fallback.
    /// Returns the given default if parsing fails.
    /// </summary>
    public static OrderStatus ParseStatusOrDefault(string status, OrderStatus defaultStatus = OrderStatus.New)
    {
        // Null, empty or unknown text all give the default, which is New unless another value is
        // passed.
        return ParseStatus(status) ?? defaultStatus;
    }

    /// <summary>
    /// Check if status is terminal.
    /// </summary>
    public static bool IsTerminalStatus(this OrderStatus status)
    {
        // Only these three count as terminal here; PartiallyRefunded is not included, which
        // matches CanTransitionTo still allowing it to move to Refunded.
        return status == OrderStatus.Completed ||
               status == OrderStatus.Cancelled ||
               status == OrderStatus.Refunded;
    }

    /// <summary>
    /// Determines whether an order may be silently linked to a customer account in bulk/batch contexts.
    /// Terminal orders (Completed, Cancelled, Refunded, PartiallyRefunded, Merged, Paid) are excluded.
    /// </summary>
    public static bool IsTransferableToCustomerAccount(this string status)
    {
        // Compares raw strings while ignoring case, so unknown or misspelled statuses count as
        // transferable; a null status also passes every check and returns true.
        return !string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status, "Cancelled", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status, "Refunded", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status, "PartiallyRefunded", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status, "Merged", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status, "Paid", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Check if status designates a parked order.
    /// </summary>
    public static bool IsParkedStatus(this OrderStatus status)
    {
        return status == OrderStatus.Parked;
    }

    /// <summary>
    /// Check if status is cancellable (can transition to Cancelled).
    /// </summary>
    public static bool IsCancellableStatus(this OrderStatus status)
    {
        // Paid is in this list while Delivered and Completed are not.
        return status is OrderStatus.New
            or OrderStatus.Pending
            or OrderStatus.Processing
            or OrderStatus.InProgress
            or OrderStatus.Ready
            or OrderStatus.PartiallyPaid
            or OrderStatus.Paid
            or OrderStatus.Parked;
    }

    /// <summary>
    /// Check if status is paid (any payment state).
    /// </summary>
    public static bool IsPaidStatus(this OrderStatus status)
    {
        return status is OrderStatus.Completed
            or OrderStatus.Paid
            or OrderStatus.PartiallyRefunded
            or OrderStatus.Refunded;
    }

    /// <summary>
    /// Check if status is editable (can add/modify/remove items).
    /// </summary>
    public static bool IsEditableStatus(this OrderStatus status)
    {
        // Ready, PartiallyPaid and Paid are left out, so lines cannot be edited once an order is
        // ready or payment has started.
        return status is OrderStatus.New
            or OrderStatus.Pending
            or OrderStatus.Processing
            or OrderStatus.InProgress
            or OrderStatus.Parked;
    }

    /// <summary>
    /// Check if status is active (order is in progress).
    /// </summary>
    public static bool IsActiveStatus(this OrderStatus status)
    {
        return status is OrderStatus.New
            or OrderStatus.Pending
            or OrderStatus.Processing
            or OrderStatus.InProgress
            or OrderStatus.Ready
            or OrderStatus.PartiallyPaid
            or OrderStatus.Paid;
    }

    /// <summary>
    /// Check if transition from current status to target status is valid.
    /// </summary>
    public static bool CanTransitionTo(this OrderStatus currentStatus, OrderStatus targetStatus)
    {
        // Same status is always valid (idempotency)
        if (currentStatus == targetStatus)
            return true;

        // Statuses not listed, including any enum value added later, fall through to false, so
        // they can only make the same-status move handled above.
        return currentStatus switch
        {
            OrderStatus.Pending => targetStatus is OrderStatus.New or OrderStatus.Processing or OrderStatus.InProgress or OrderStatus.Cancelled or OrderStatus.Parked,
            OrderStatus.New => targetStatus is OrderStatus.Processing or OrderStatus.InProgress or OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.PartiallyPaid or OrderStatus.Parked,
            OrderStatus.Processing => targetStatus is OrderStatus.Ready or OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.PartiallyPaid or OrderStatus.Parked,
            OrderStatus.InProgress => targetStatus is OrderStatus.Ready or OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Parked,
            OrderStatus.Ready => targetStatus is OrderStatus.Delivered or OrderStatus.Completed or OrderStatus.PartiallyPaid or OrderStatus.Parked or OrderStatus.Cancelled,
            OrderStatus.Delivered => targetStatus is OrderStatus.Completed or OrderStatus.PartiallyRefunded or OrderStatus.Refunded,
            OrderStatus.PartiallyPaid => targetStatus is OrderStatus.Processing or OrderStatus.InProgress or OrderStatus.Ready or OrderStatus.Delivered or OrderStatus.Completed or OrderStatus.Cancelled or OrderStatus.Paid or OrderStatus.PartiallyRefunded or OrderStatus.Refunded or OrderStatus.Parked,
            OrderStatus.Paid => targetStatus is OrderStatus.Processing or OrderStatus.InProgress or OrderStatus.Ready or OrderStatus.Delivered or OrderStatus.Completed or OrderStatus.PartiallyRefunded or OrderStatus.Refunded or OrderStatus.Parked,
            OrderStatus.Completed => targetStatus is OrderStatus.PartiallyRefunded or OrderStatus.Refunded,

            // Terminal statuses never transition
            OrderStatus.Cancelled => false,
            OrderStatus.Refunded => false,
            OrderStatus.PartiallyRefunded => targetStatus is OrderStatus.Refunded,

            // Special
            OrderStatus.Parked => targetStatus is OrderStatus.New or OrderStatus.Processing or OrderStatus.InProgress or OrderStatus.Cancelled,

            _ => false
        };
    }

    /// <summary>
    /// Get display name for UI.
    /// </summary>
    public static string GetDisplayName(this OrderStatus status)
    {
        // Any status without a Turkish label falls back to its enum name.
        return status switch
        {
            OrderStatus.New => "Yeni",
            OrderStatus.Pending => "Beklemede",
            OrderStatus.Processing => "Hazırlanıyor",
            OrderStatus.InProgress => "Devam Ediyor",
            OrderStatus.Ready => "Hazır",
            OrderStatus.Delivered => "Teslim Edildi",
            OrderStatus.Completed => "Tamamlandı",
            OrderStatus.Cancelled => "İptal Edildi",
            OrderStatus.PartiallyPaid => "Kısmi Ödeme",
            OrderStatus.Paid => "Ödendi",
            OrderStatus.PartiallyRefunded => "Kısmi İade",
            OrderStatus.Refunded => "İade Edildi",
            OrderStatus.Parked => "Askıda",
            _ => status.ToString()
        };
    }
}
