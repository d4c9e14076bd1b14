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

    ValueTask<DateTimeOffset> GetNowAsync(CancellationToken cancellationToken)
        => GetTrustedUtcNowAsync(cancellationToken);

    /// <summary>
    /// The later of the trusted time and an observed instant, so a caller never judges expiry
    /// against a time behind what it has already seen.
    /// </summary>
    async ValueTask<DateTimeOffset> GetObservedUtcAsync(
        DateTimeOffset? observedUtc,
        CancellationToken cancellationToken)
    {
        var trusted = await GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        return observedUtc is { } observed && observed > trusted ? observed.ToUniversalTime() : trusted;
    }

    /// <summary>
    /// Synchronous form of GetObservedUtcAsync: the trusted time counts only when it can be read
    /// without waiting.
    /// </summary>
    DateTimeOffset Observe(DateTimeOffset observedUtc)
    {
        var trusted = GetTrustedUtcNowAsync(CancellationToken.None);
        return trusted.IsCompletedSuccessfully && trusted.Result > observedUtc
            ? trusted.Result
            : observedUtc.ToUniversalTime();
    }

    /// <summary>
    /// A monotonic stamp for measuring elapsed time; only differences between stamps are
    /// meaningful.
    /// </summary>
    DateTimeOffset GetMonotonicUtcNow()
        => DateTimeOffset.UnixEpoch + System.Diagnostics.Stopwatch.GetElapsedTime(0);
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
