/*
 * Groups string constants, a ToEnum and FromEnum pair, and status predicates for each domain:
 * orders, payments, tables, order items, subscriptions, tenants, waiter calls, QR sessions, QR
 * orders, QR feedback and order types. ToEnum lowercases its input with the invariant culture
 * before matching, so parsing ignores case. Null or unrecognised text falls to a fixed default
 * member instead of throwing. FromEnum maps back to the constant and returns a default for
 * undefined numbers. The predicates compare with plain ==, so they are case-sensitive and need the
 * exact constant spelling. Raw input can be normalised first with FromEnum(ToEnum(s)).
 */
namespace DraviLin.Shared.Enums;

/// <summary>
/// Conversions between status strings and their enums, plus status classification helpers.
/// </summary>
public static class StatusHelpers
{
    /// <summary>
    /// These constants are PascalCase. Merged has a constant but no OrderStatus member, so ToEnum
    /// maps it to New. NonActiveStatuses uses the default ordinal, case-sensitive HashSet comparer.
    /// </summary>
    public static class Order
    {
        public const string New = "New";
        public const string Pending = "Pending";
        public const string Processing = "Processing";
        public const string InProgress = "InProgress";
        public const string Ready = "Ready";
        public const string Delivered = "Delivered";
        public const string Completed = "Completed";
        public const string Cancelled = "Cancelled";
        public const string PartiallyPaid = "PartiallyPaid";
        public const string Paid = "Paid";
        public const string PartiallyRefunded = "PartiallyRefunded";
        public const string Refunded = "Refunded";
        public const string Merged = "Merged";
        public const string Parked = "Parked";

        /// <summary>
        /// Example: "PartiallyPaid" and "PARTIALLYPAID" both lower to "partiallypaid" and give
        /// OrderStatus.PartiallyPaid. Null, an empty string and "Merged" all give OrderStatus.New.
        /// </summary>
        public static OrderStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                "new" => OrderStatus.New,
                "pending" => OrderStatus.Pending,
                "processing" => OrderStatus.Processing,
                "inprogress" => OrderStatus.InProgress,
                "ready" => OrderStatus.Ready,
                "delivered" => OrderStatus.Delivered,
                "completed" => OrderStatus.Completed,
                "cancelled" => OrderStatus.Cancelled,
                "partiallypaid" => OrderStatus.PartiallyPaid,
                "paid" => OrderStatus.Paid,
                "partiallyrefunded" => OrderStatus.PartiallyRefunded,
                "refunded" => OrderStatus.Refunded,
                "parked" => OrderStatus.Parked,
                _ => OrderStatus.New
            };
        }

        /// <summary>
        /// Every one of the 13 OrderStatus members has an arm. The discard arm only handles numbers
        /// outside the enum: for example, (OrderStatus)42 returns "New".
        /// </summary>
        public static string FromEnum(OrderStatus status)
        {
            return status switch
            {
                OrderStatus.New => New,
                OrderStatus.Pending => Pending,
                OrderStatus.Processing => Processing,
                OrderStatus.InProgress => InProgress,
                OrderStatus.Ready => Ready,
                OrderStatus.Delivered => Delivered,
                OrderStatus.Completed => Completed,
                OrderStatus.Cancelled => Cancelled,
                OrderStatus.PartiallyPaid => PartiallyPaid,
                OrderStatus.Paid => Paid,
                OrderStatus.PartiallyRefunded => PartiallyRefunded,
                OrderStatus.Refunded => Refunded,
                OrderStatus.Parked => Parked,
                _ => New
            };
        }

        /// <summary>
        /// True only for Completed, Cancelled and Refunded. Delivered, Paid and PartiallyRefunded
        /// are in NonActiveStatuses yet return false here, so the two checks are not complements.
        /// </summary>
        public static bool IsTerminal(string status)
        {
            return status == Completed || status == Cancelled || status == Refunded;
        }

        /// <summary>
        /// PartiallyPaid counts as active. Parked is neither active here nor in NonActiveStatuses,
        /// so a parked order fails both checks.
        /// </summary>
        public static bool IsActive(string status)
        {
            return status == New || status == Pending || status == Processing
                || status == InProgress || status == Ready || status == PartiallyPaid;
        }

        /// <summary>
        /// Completed counts as paid along with Paid. PartiallyPaid does not.
        /// </summary>
        public static bool IsPaid(string status)
        {
            return status == Paid || status == Completed;
        }

        /// <summary>
        /// Non-active order statuses (completed, cancelled, paid, etc.)
        /// </summary>
        public static readonly HashSet<string> NonActiveStatuses = new()
        {
            Completed, Cancelled, Refunded, "Delivered", "PartiallyRefunded", "Merged", Paid
        };
    }

    /// <summary>
    /// Payment codes are PascalCase. Null or unknown text parses as Pending, so an unreadable
    /// stored value reads as pending, not failed.
    /// </summary>
    public static class Payment
    {
        public const string Pending = "Pending";
        public const string Processing = "Processing";
        public const string Completed = "Completed";
        public const string Failed = "Failed";
        public const string Refunded = "Refunded";

        public static PaymentStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                "pending" => PaymentStatus.Pending,
                "processing" => PaymentStatus.Processing,
                "completed" => PaymentStatus.Completed,
                "failed" => PaymentStatus.Failed,
                "refunded" => PaymentStatus.Refunded,
                _ => PaymentStatus.Pending
            };
        }

        /// <summary>
        /// Each of the five PaymentStatus members has an arm, so the Pending fallback only applies
        /// to undefined numbers.
        /// </summary>
        public static string FromEnum(PaymentStatus status)
        {
            return status switch
            {
                PaymentStatus.Pending => Pending,
                PaymentStatus.Processing => Processing,
                PaymentStatus.Completed => Completed,
                PaymentStatus.Failed => Failed,
                PaymentStatus.Refunded => Refunded,
                _ => Pending
            };
        }

        public static bool IsSuccessful(string status)
        {
            return status == Completed;
        }

        /// <summary>
        /// Final codes are Completed, Failed and Refunded, so Pending and Processing are the only
        /// non-final codes.
        /// </summary>
        public static bool IsFinal(string status)
        {
            return status == Completed || status == Failed || status == Refunded;
        }
    }
    /// <summary>
    /// TableStatusConstants also defines Available, which has no constant here and no TableStatus
    /// member, so ToEnum maps "Available" to Free.
    /// </summary>
    public static class Table
    {
        public const string Free = "Free";
        public const string Occupied = "Occupied";
        public const string Reserved = "Reserved";
        public const string Admin = "Admin";
        public const string Takeaway = "Takeaway";
        public const string Closed = "Closed";

        public static TableStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                "free" => TableStatus.Free,
                "occupied" => TableStatus.Occupied,
                "reserved" => TableStatus.Reserved,
                "admin" => TableStatus.Admin,
                "takeaway" => TableStatus.Takeaway,
                "closed" => TableStatus.Closed,
                _ => TableStatus.Free
            };
        }

        public static string FromEnum(TableStatus status)
        {
            return status switch
            {
                TableStatus.Free => Free,
                TableStatus.Occupied => Occupied,
                TableStatus.Reserved => Reserved,
                TableStatus.Admin => Admin,
                TableStatus.Takeaway => Takeaway,
                TableStatus.Closed => Closed,
                _ => Free
            };
        }

        /// <summary>
        /// Only Free is available. Admin, Takeaway and Closed pass neither this check nor IsInUse.
        /// </summary>
        public static bool IsAvailable(string status)
        {
            return status == Free;
        }

        /// <summary>
        /// Reserved counts as in use together with Occupied.
        /// </summary>
        public static bool IsInUse(string status)
        {
            return status == Occupied || status == Reserved;
        }
    }

    /// <summary>
    /// The codes mirror OrderItemStatusConstants and cover every OrderItemStatus member. Null or
    /// unknown text parses as Pending.
    /// </summary>
    public static class OrderItem
    {
        public const string Pending = "Pending";
        public const string Preparing = "Preparing";
        public const string Ready = "Ready";
        public const string Served = "Served";
        public const string Cancelled = "Cancelled";
        public const string Paid = "Paid";

        public static OrderItemStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                "pending" => OrderItemStatus.Pending,
                "preparing" => OrderItemStatus.Preparing,
                "ready" => OrderItemStatus.Ready,
                "served" => OrderItemStatus.Served,
                "cancelled" => OrderItemStatus.Cancelled,
                "paid" => OrderItemStatus.Paid,
                _ => OrderItemStatus.Pending
            };
        }

        public static string FromEnum(OrderItemStatus status)
        {
            return status switch
            {
                OrderItemStatus.Pending => Pending,
                OrderItemStatus.Preparing => Preparing,
                OrderItemStatus.Ready => Ready,
                OrderItemStatus.Served => Served,
                OrderItemStatus.Cancelled => Cancelled,
                OrderItemStatus.Paid => Paid,
                _ => Pending
            };
        }

        /// <summary>
        /// IsActive and IsCompleted split the six codes between them: Pending, Preparing and Ready
        /// on one side, and Served, Paid and Cancelled on the other. So for a known code exactly
        /// one of them is true.
        /// </summary>
        public static bool IsActive(string status)
        {
            return status == Pending || status == Preparing || status == Ready;
        }

        /// <summary>
        /// Cancelled counts as completed, so this check cannot tell a served item from a cancelled
        /// one.
        /// </summary>
        public static bool IsCompleted(string status)
        {
            return status == Served || status == Paid || status == Cancelled;
        }
    }

    /// <summary>
    /// Subscription codes are lower case, and PastDue is snake_case. ToEnum uses the constants
    /// themselves as patterns, so "past_due" and "PAST_DUE" parse, but "PastDue" lowers to
    /// "pastdue" and falls to Trialing.
    /// </summary>
    public static class Subscription
    {
        public const string Trialing = "trialing";
        public const string Active = "active";
        public const string Paused = "paused";
        public const string Cancelled = "cancelled";
        public const string Expired = "expired";
        public const string PastDue = "past_due";
        public const string Unpaid = "unpaid";

        /// <summary>
        /// Null or unknown text gives Trialing. A round trip through FromEnum then yields
        /// "trialing", which IsActive accepts.
        /// </summary>
        public static SubscriptionStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                Trialing => SubscriptionStatus.Trialing,
                Active => SubscriptionStatus.Active,
                Paused => SubscriptionStatus.Paused,
                Cancelled => SubscriptionStatus.Cancelled,
                Expired => SubscriptionStatus.Expired,
                PastDue => SubscriptionStatus.PastDue,
                Unpaid => SubscriptionStatus.Unpaid,
                _ => SubscriptionStatus.Trialing
            };
        }

        public static string FromEnum(SubscriptionStatus status)
        {
            return status switch
            {
                SubscriptionStatus.Trialing => Trialing,
                SubscriptionStatus.Active => Active,
                SubscriptionStatus.Paused => Paused,
                SubscriptionStatus.Cancelled => Cancelled,
                SubscriptionStatus.Expired => Expired,
                SubscriptionStatus.PastDue => PastDue,
                SubscriptionStatus.Unpaid => Unpaid,
                _ => Trialing
            };
        }

        /// <summary>
        /// Trialing counts as active. Paused is not active and is not a payment issue either.
        /// </summary>
        public static bool IsActive(string status)
        {
            return status == Active || status == Trialing;
        }

        /// <summary>
        /// True only for past_due and unpaid. Expired and cancelled return false.
        /// </summary>
        public static bool HasPaymentIssue(string status)
        {
            return status == PastDue || status == Unpaid;
        }
    }

    /// <summary>
    /// TenantStatus here resolves to the enum in this namespace, not to the static class of the
    /// same name in the Constants namespace. The code strings match that class's Code values.
    /// </summary>
    public static class Tenant
    {
        public const string Active = "Active";
        public const string Trial = "Trial";
        public const string Suspended = "Suspended";
        public const string Inactive = "Inactive";
        public const string Cancelled = "Cancelled";

        /// <summary>
        /// Null or unrecognised text parses as Active.
        /// </summary>
        public static TenantStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                "active" => TenantStatus.Active,
                "trial" => TenantStatus.Trial,
                "suspended" => TenantStatus.Suspended,
                "inactive" => TenantStatus.Inactive,
                "cancelled" => TenantStatus.Cancelled,
                _ => TenantStatus.Active
            };
        }

        public static string FromEnum(TenantStatus status)
        {
            return status switch
            {
                TenantStatus.Active => Active,
                TenantStatus.Trial => Trial,
                TenantStatus.Suspended => Suspended,
                TenantStatus.Inactive => Inactive,
                TenantStatus.Cancelled => Cancelled,
                _ => Active
            };
        }

        /// <summary>
        /// Trial counts as operational along with Active.
        /// </summary>
        public static bool IsOperational(string status)
        {
            return status == Active || status == Trial;
        }

        /// <summary>
        /// Covers Inactive and Cancelled as well as Suspended, so for the five known codes it is
        /// exactly the opposite of IsOperational.
        /// </summary>
        public static bool IsSuspended(string status)
        {
            return status == Suspended || status == Inactive || status == Cancelled;
        }
    }

    /// <summary>
    /// Lower-case codes that ToEnum matches directly as patterns. Unknown or null text parses as
    /// Pending.
    /// </summary>
    public static class WaiterCall
    {
        public const string Pending = "pending";
        public const string Acknowledged = "acknowledged";
        public const string Completed = "completed";
        public const string Cancelled = "cancelled";

        public static WaiterCallStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                Pending => WaiterCallStatus.Pending,
                Acknowledged => WaiterCallStatus.Acknowledged,
                Completed => WaiterCallStatus.Completed,
                Cancelled => WaiterCallStatus.Cancelled,
                _ => WaiterCallStatus.Pending
            };
        }

        public static string FromEnum(WaiterCallStatus status)
        {
            return status switch
            {
                WaiterCallStatus.Pending => Pending,
                WaiterCallStatus.Acknowledged => Acknowledged,
                WaiterCallStatus.Completed => Completed,
                WaiterCallStatus.Cancelled => Cancelled,
                _ => Pending
            };
        }

        /// <summary>
        /// Pending and Acknowledged are open calls. Completed and Cancelled are not.
        /// </summary>
        public static bool IsActive(string status)
        {
            return status == Pending || status == Acknowledged;
        }
    }

    /// <summary>
    /// Maps the kind of call rather than its state and has no predicates. Unknown or null text
    /// parses as Waiter.
    /// </summary>
    public static class WaiterCallTypeHelper
    {
        public const string Waiter = "waiter";
        public const string Bill = "bill";
        public const string Water = "water";
        public const string Menu = "menu";
        public const string Other = "other";

        public static WaiterCallType ToEnum(string type)
        {
            return type?.ToLowerInvariant() switch
            {
                Waiter => WaiterCallType.Waiter,
                Bill => WaiterCallType.Bill,
                Water => WaiterCallType.Water,
                Menu => WaiterCallType.Menu,
                Other => WaiterCallType.Other,
                _ => WaiterCallType.Waiter
            };
        }

        public static string FromEnum(WaiterCallType type)
        {
            return type switch
            {
                WaiterCallType.Waiter => Waiter,
                WaiterCallType.Bill => Bill,
                WaiterCallType.Water => Water,
                WaiterCallType.Menu => Menu,
                WaiterCallType.Other => Other,
                _ => Waiter
            };
        }
    }

    /// <summary>
    /// Unknown or null text maps to Normal, not to Low, which is the enum's zero value.
    /// </summary>
    public static class WaiterCallPriorityHelper
    {
        public const string Low = "low";
        public const string Normal = "normal";
        public const string High = "high";
        public const string Urgent = "urgent";

        public static WaiterCallPriority ToEnum(string priority)
        {
            return priority?.ToLowerInvariant() switch
            {
                Low => WaiterCallPriority.Low,
                Normal => WaiterCallPriority.Normal,
                High => WaiterCallPriority.High,
                Urgent => WaiterCallPriority.Urgent,
                _ => WaiterCallPriority.Normal
            };
        }

        public static string FromEnum(WaiterCallPriority priority)
        {
            return priority switch
            {
                WaiterCallPriority.Low => Low,
                WaiterCallPriority.Normal => Normal,
                WaiterCallPriority.High => High,
                WaiterCallPriority.Urgent => Urgent,
                _ => Normal
            };
        }

        /// <summary>
        /// High also counts, so this is true for the top two of the four levels.
        /// </summary>
        public static bool IsUrgent(string priority)
        {
            return priority == High || priority == Urgent;
        }
    }

    /// <summary>
    /// Lower-case codes. Null or unknown text parses as Active.
    /// </summary>
    public static class QrSession
    {
        public const string Active = "active";
        public const string Ordering = "ordering";
        public const string Completed = "completed";
        public const string Expired = "expired";
        public const string Abandoned = "abandoned";

        public static QrSessionStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                Active => QrSessionStatus.Active,
                Ordering => QrSessionStatus.Ordering,
                Completed => QrSessionStatus.Completed,
                Expired => QrSessionStatus.Expired,
                Abandoned => QrSessionStatus.Abandoned,
                _ => QrSessionStatus.Active
            };
        }

        public static string FromEnum(QrSessionStatus status)
        {
            return status switch
            {
                QrSessionStatus.Active => Active,
                QrSessionStatus.Ordering => Ordering,
                QrSessionStatus.Completed => Completed,
                QrSessionStatus.Expired => Expired,
                QrSessionStatus.Abandoned => Abandoned,
                _ => Active
            };
        }

        /// <summary>
        /// IsActive and IsEnded split the five codes: active and ordering, against completed,
        /// expired and abandoned.
        /// </summary>
        public static bool IsActive(string status)
        {
            return status == Active || status == Ordering;
        }

        public static bool IsEnded(string status)
        {
            return status == Completed || status == Expired || status == Abandoned;
        }
    }

    /// <summary>
    /// Lower-case codes. Null or unknown text parses as Pending.
    /// </summary>
    public static class QrOrder
    {
        public const string Pending = "pending";
        public const string Confirmed = "confirmed";
        public const string Preparing = "preparing";
        public const string Ready = "ready";
        public const string Delivered = "delivered";
        public const string Cancelled = "cancelled";

        public static QrOrderStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                Pending => QrOrderStatus.Pending,
                Confirmed => QrOrderStatus.Confirmed,
                Preparing => QrOrderStatus.Preparing,
                Ready => QrOrderStatus.Ready,
                Delivered => QrOrderStatus.Delivered,
                Cancelled => QrOrderStatus.Cancelled,
                _ => QrOrderStatus.Pending
            };
        }

        public static string FromEnum(QrOrderStatus status)
        {
            return status switch
            {
                QrOrderStatus.Pending => Pending,
                QrOrderStatus.Confirmed => Confirmed,
                QrOrderStatus.Preparing => Preparing,
                QrOrderStatus.Ready => Ready,
                QrOrderStatus.Delivered => Delivered,
                QrOrderStatus.Cancelled => Cancelled,
                _ => Pending
            };
        }

        /// <summary>
        /// Accepts the same two codes as CanBeCancelled. Once an order reaches preparing, both
        /// checks return false.
        /// </summary>
        public static bool CanBeProcessed(string status)
        {
            return status == Pending || status == Confirmed;
        }

        public static bool CanBeCancelled(string status)
        {
            return status == Pending || status == Confirmed;
        }

        /// <summary>
        /// Delivered and Cancelled both count. Preparing and Ready pass neither this check nor
        /// CanBeProcessed.
        /// </summary>
        public static bool IsCompleted(string status)
        {
            return status == Delivered || status == Cancelled;
        }
    }

    /// <summary>
    /// Null or unknown text parses as Pending, which NeedsModeration accepts once turned back into
    /// a string with FromEnum.
    /// </summary>
    public static class QrFeedback
    {
        public const string Pending = "pending";
        public const string Approved = "approved";
        public const string Rejected = "rejected";
        public const string Flagged = "flagged";

        public static QrFeedbackStatus ToEnum(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                Pending => QrFeedbackStatus.Pending,
                Approved => QrFeedbackStatus.Approved,
                Rejected => QrFeedbackStatus.Rejected,
                Flagged => QrFeedbackStatus.Flagged,
                _ => QrFeedbackStatus.Pending
            };
        }

        public static string FromEnum(QrFeedbackStatus status)
        {
            return status switch
            {
                QrFeedbackStatus.Pending => Pending,
                QrFeedbackStatus.Approved => Approved,
                QrFeedbackStatus.Rejected => Rejected,
                QrFeedbackStatus.Flagged => Flagged,
                _ => Pending
            };
        }

        /// <summary>
        /// Flagged needs moderation along with Pending. Rejected does not.
        /// </summary>
        public static bool NeedsModeration(string status)
        {
            return status == Pending || status == Flagged;
        }

        /// <summary>
        /// Only approved feedback is publishable. Flagged and pending feedback are not.
        /// </summary>
        public static bool IsPublishable(string status)
        {
            return status == Approved;
        }
    }
    /// <summary>
    /// Codes are PascalCase, and ToEnum matches lower-case literals: "Takeaway" and "TAKEAWAY" both
    /// give TakeAway. Null or unknown text gives DineIn.
    /// </summary>
    public static class OrderTypeHelper
    {
        public const string DineIn = "DineIn";
        public const string TakeAway = "TakeAway";
        public const string Delivery = "Delivery";

        public static OrderType ToEnum(string type)
        {
            return type?.ToLowerInvariant() switch
            {
                "dinein" => OrderType.DineIn,
                "takeaway" => OrderType.TakeAway,
                "delivery" => OrderType.Delivery,
                _ => OrderType.DineIn
            };
        }

        public static string FromEnum(OrderType type)
        {
            return type switch
            {
                OrderType.DineIn => DineIn,
                OrderType.TakeAway => TakeAway,
                OrderType.Delivery => Delivery,
                _ => DineIn
            };
        }

        /// <summary>
        /// Exact match on "Delivery", so "delivery" returns false even though ToEnum accepts it.
        /// </summary>
        public static bool RequiresDelivery(string type)
        {
            return type == Delivery;
        }
    }
}
