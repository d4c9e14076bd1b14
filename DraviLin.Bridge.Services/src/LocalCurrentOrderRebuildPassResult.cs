using System.Collections.Generic;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Current-order keys still waiting for a cloud copy, and those already reseeded.
/// </summary>
internal sealed record LocalCurrentOrderRebuildPassResult(
    IReadOnlyList<LocalCurrentOrderKey> AwaitingCloudCopy,
    IReadOnlyList<LocalCurrentOrderKey> AlreadyReseeded)
{
    /// <summary>
    /// The orders a rebuild or rejection pass acted on.
    /// </summary>
    internal IReadOnlyList<LocalCurrentOrderKey> Keys { get; init; } = [];

    /// <summary>
    /// True when a retired order can only come back through a full cloud sync.
    /// </summary>
    internal bool FullSyncRequired { get; init; }

    internal int RetiredOrderCount { get; init; }

    internal int CloudRebaseRetirementCount { get; init; }
}
