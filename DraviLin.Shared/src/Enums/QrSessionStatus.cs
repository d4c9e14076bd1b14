namespace DraviLin.Shared.Enums;

/// <summary>
/// QR Session statuses
/// </summary>
public enum QrSessionStatus
{
    /// <summary>Initial scan, not ordered yet</summary>
    Active = 0,

    /// <summary>Customer is actively selecting items</summary>
    Ordering = 1,

    /// <summary>Customer has placed at least one order</summary>
    Completed = 2,

    /// <summary>Session expired due to time limit</summary>
    Expired = 3,

    /// <summary>Customer left or timed out without interaction</summary>
    Abandoned = 4
}
