namespace DraviLin.Shared.DTOs;

// Derived states for a courier cash movement row.
public static class CourierPaymentHistoryStatuses
{
    /// <summary>
    /// These texts are lowercase and derived, so they must match whatever produces the history
    /// rows.
    /// </summary>
    public const string Collected = "collected";
    public const string Refunded = "refunded";
    public const string Reversed = "reversed";
}
