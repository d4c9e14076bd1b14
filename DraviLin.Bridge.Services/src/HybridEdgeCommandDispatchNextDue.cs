namespace DraviLin.Bridge.Services;

/// <summary>
/// When the next pending row becomes due, and how long that is from the moment it was measured.
/// </summary>
internal readonly record struct HybridEdgeCommandDispatchNextDue(
    DateTimeOffset DueAtLaneClock,
    TimeSpan DueIn)
{
    /// <summary>
    /// No due time gives null; a due time already passed waits zero.
    /// </summary>
    internal static HybridEdgeCommandDispatchNextDue? Measure(
        DateTimeOffset? dueAtUtc,
        DateTimeOffset nowUtc)
    {
        if (dueAtUtc is not { } due)
        {
            return null;
        }

        TimeSpan dueIn = due > nowUtc ? due - nowUtc : TimeSpan.Zero;
        return new HybridEdgeCommandDispatchNextDue(due, dueIn);
    }
}
