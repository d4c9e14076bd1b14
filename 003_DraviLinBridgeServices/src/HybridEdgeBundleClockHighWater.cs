using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Clock readings used to judge bundle freshness. By default, refresh and checkpoint simply return
/// the current trusted time.
/// </summary>
internal interface IHybridEdgeBundleClockHighWater
{
    ValueTask<DateTimeOffset> GetTrustedUtcNowAsync(
        CancellationToken cancellationToken);

    ValueTask<DateTimeOffset> RefreshTrustedUtcNowAsync(
        CancellationToken cancellationToken)
        => GetTrustedUtcNowAsync(cancellationToken);

    ValueTask<DateTimeOffset> CheckpointTrustedUtcNowAsync(
        CancellationToken cancellationToken)
        => GetTrustedUtcNowAsync(cancellationToken);
}

internal interface IHybridEdgeBundleClockServerAnchor
{
    ValueTask<TimeSpan> ReanchorToServerUtcAsync(
        DateTimeOffset serverUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default ignores the tolerance, so implementations that do not override this apply no
    /// ahead tolerance.
    /// </summary>
    ValueTask<TimeSpan> ReanchorToServerUtcAsync(
        DateTimeOffset serverUtc,
        TimeSpan tolerance,
        CancellationToken cancellationToken)
        => ReanchorToServerUtcAsync(serverUtc, cancellationToken);

    async ValueTask<TimeSpan> ReanchorToServerUtcAsync(
        Func<HybridEdgeCloudTimeReading?> readCloudTime,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(readCloudTime);

        // When no cloud reading is available, nothing is re-anchored and the result is zero.
        if (readCloudTime() is not { } reading)
            return TimeSpan.Zero;

        return await ReanchorToServerUtcAsync(
            reading.CloudUtc,
            reading.AheadTolerance,
            cancellationToken).ConfigureAwait(false);
    }
}
