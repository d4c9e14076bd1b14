namespace DraviLin.Shared.Enums;

/// <summary>
/// QR Order statuses
/// </summary>
public enum QrOrderStatus
{
    /// <summary>Order newly placed by customer</summary>
    Pending = 0,

    /// <summary>Order verified by cashier or manager</summary>
    Confirmed = 1,

    /// <summary>Order is currently being prepared in kitchen</summary>
    Preparing = 2,

    /// <summary>Order is ready for delivery to table or pickup</summary>
    Ready = 3,

    /// <summary>Order was successfully delivered or served</summary>
    Delivered = 4,

    /// <summary>Order was cancelled by the customer or cashier</summary>
    Cancelled = 5
}
