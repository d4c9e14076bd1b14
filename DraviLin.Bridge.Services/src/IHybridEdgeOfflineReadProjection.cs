namespace DraviLin.Bridge.Services;

/// <summary>
/// Marks the offline read projection that replays local overlays onto a signed read bundle.
/// </summary>
internal interface IHybridEdgeOfflineReadProjection
{
}
