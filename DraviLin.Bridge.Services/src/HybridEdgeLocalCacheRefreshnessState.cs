namespace DraviLin.Bridge.Services;

/// <summary>
/// How current the local cache's copy of a bundle is. StaleRetained is a copy past its stale
/// window that is kept but no longer served; this Bridge's cache drops such copies, so its
/// acquisition results report Fresh, Stale or Missing.
/// </summary>
internal enum HybridEdgeLocalCacheRefreshnessState
{
    Fresh,
    Stale,
    StaleRetained,
    Missing,
}
