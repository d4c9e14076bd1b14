namespace DraviLin.Bridge.Services;

/// <summary>
/// Intake of order item option replacements (order.item-options-replaced). The host is handed one
/// when the node admits the command offline.
/// </summary>
internal sealed class HybridEdgePosOrderItemOptionsCommandIntakeServiceV2
{
}
