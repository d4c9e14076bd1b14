namespace DraviLin.Bridge.Services;

/// <summary>
/// The cloud's current time as this Bridge estimates it, and how far the true time may lie ahead
/// of or behind that estimate.
/// </summary>
internal sealed record HybridEdgeCloudTimeReading(DateTimeOffset CloudUtc, TimeSpan AheadTolerance, TimeSpan BehindTolerance)
{
    /// <summary>A reading whose error may go either way by the same tolerance.</summary>
    internal HybridEdgeCloudTimeReading(DateTimeOffset cloudUtc, TimeSpan tolerance)
        : this(cloudUtc, tolerance, tolerance)
    {
    }
}
