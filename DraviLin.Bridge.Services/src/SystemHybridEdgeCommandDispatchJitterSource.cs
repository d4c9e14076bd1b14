using System;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Production jitter generator for a single dispatch dispatcher task.
/// </summary>
internal sealed class SystemHybridEdgeCommandDispatchJitterSource : IHybridEdgeCommandDispatchJitterSource
{
    /// <summary>
    /// Returns a uniformly distributed value in [0, 1).
    /// </summary>
    public double NextUnitInterval()
    {
        // Random.Shared is thread-safe, so no locking is needed here.
        return Random.Shared.NextDouble();
    }
}
