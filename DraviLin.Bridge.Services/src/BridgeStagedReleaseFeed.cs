using Velopack;

namespace DraviLin.Bridge.Services;

/// <summary>Decides what to do with a release already staged, given the newest release the
/// channel offers now.</summary>
internal static class BridgeStagedReleaseFeed
{
    /// <summary>
    /// Compares the channel's newest release with the staged one: newer gives Fetch, equal gives
    /// UseStaged.
    /// </summary>
    internal static BridgeStagedReleaseAction Decide(
        VelopackAsset staged,
        VelopackAsset? newest)
    {
        ArgumentNullException.ThrowIfNull(staged);

        if (newest is null)
        {
            // An empty channel means the staged release can no longer be trusted to be offered.
            return BridgeStagedReleaseAction.Withdrawn;
        }

        var comparison = newest.Version.CompareTo(staged.Version);
        if (comparison > 0)
        {
            return BridgeStagedReleaseAction.Fetch;
        }

        if (comparison == 0)
        {
            return BridgeStagedReleaseAction.UseStaged;
        }

        // A newest release older than the staged one means the staged one was pulled from the
        // channel.
        return BridgeStagedReleaseAction.Withdrawn;
    }
}
