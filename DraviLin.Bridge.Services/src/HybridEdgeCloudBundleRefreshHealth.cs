/*
 * Immutable snapshot of cloud bundle refresh health that lists the failing bundle types, with an
 * optional time they began failing.
 */
using System.Collections.Generic;

namespace DraviLin.Bridge.Services;

public sealed record HybridEdgeCloudBundleRefreshHealth(
    string State,
    IReadOnlyList<string> FailingBundleTypes,
    DateTimeOffset? FailingSinceUtc,
    string KitchenEvidence);
