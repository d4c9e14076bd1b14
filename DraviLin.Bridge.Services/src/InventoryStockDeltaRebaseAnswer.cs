namespace DraviLin.Bridge.Services;

/// <summary>What the cloud answered this run about the inventory stock-delta rebase.</summary>
internal enum InventoryStockDeltaRebaseAnswer
{
    /// <summary>Not asked yet, or asked for another device session.</summary>
    Unknown,
    Confirmed,
    Denied,
}
