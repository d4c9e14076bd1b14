namespace DraviLin.Bridge.Services;

/// <summary>
/// Resolves the local POS order fence of an order for the command journal. The journal accepts an optional resolver at
/// construction; no member is called yet.
/// </summary>
internal interface IHybridEdgeLocalPosOrderFenceResolverV2
{
}
