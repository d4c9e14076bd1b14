namespace DraviLin.Bridge.Services;

/// <summary>
/// Redispatch of commands parked by a technical conflict. The host is handed one when conflict
/// repair runs on this node.
/// </summary>
internal sealed class HybridEdgeTechnicalConflictRedispatchServiceV1
{
}
