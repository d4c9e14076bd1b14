namespace DraviLin.Shared.Models;

/// <summary>
/// A notice raised when an ingredient falls below its minimum stock. Only its key is held here, for the navigation properties that reference it.
/// </summary>
public class LowStockNotification
{
    public int Id { get; set; }
}
