namespace DraviLin.Bridge.Services;

/// <summary>
/// Resolves the local menu catalog an order was taken against for the command journal. The journal accepts an optional resolver at
/// construction; no member is called yet.
/// </summary>
internal interface IHybridEdgeLocalOrderMenuCatalogResolverV2
{
}
