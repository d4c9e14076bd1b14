namespace DraviLin.Bridge.Services;

/// <summary>
/// Resolves local operational dependencies of a command for the command journal. The journal accepts an optional resolver at
/// construction; no member is called yet.
/// </summary>
internal interface IHybridEdgeLocalOperationalDependencyResolverV2
{
}
