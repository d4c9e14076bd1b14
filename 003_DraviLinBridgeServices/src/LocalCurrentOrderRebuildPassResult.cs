using System.Collections.Generic;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Current-order keys still waiting for a cloud copy, and those already reseeded.
/// </summary>
internal sealed record LocalCurrentOrderRebuildPassResult(
    IReadOnlyList<LocalCurrentOrderKey> AwaitingCloudCopy,
    IReadOnlyList<LocalCurrentOrderKey> AlreadyReseeded);
