namespace DraviLin.Shared.Models;

/// <summary>
/// A revenue center that orders and payment types are booked to. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class RevenueCenter
{
    public int Id { get; set; }
}
