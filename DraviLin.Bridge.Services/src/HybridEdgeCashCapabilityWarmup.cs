namespace DraviLin.Bridge.Services;

/// <summary>
/// Write-cart cash preparation. The coordinator never synthesizes a
/// capability locally. When the current capability is ready and outside
/// the renewal window, it is returned as is. If a register permit
/// source is supplied, that source is prepared first and the current
/// capability is then read again. Otherwise a single refresh supplies
/// the result.
/// </summary>
internal static class HybridEdgeCashCapabilityWarmup
{
    /// <summary>
    /// The warmup never builds a capability itself. It only returns a result from readCurrent or
    /// refreshAndReadCurrent, or the clock-unavailable failure.
    /// </summary>
    internal static async Task<HybridEdgePosOrderCreatePrefetchResultV2> PrepareAsync(
        Func<CancellationToken, Task<HybridEdgePosOrderCreatePrefetchResultV2>>
            readCurrent,
        Func<CancellationToken, ValueTask<DateTimeOffset?>> readTrustedUtc,
        Func<CancellationToken, Task<HybridEdgePosOrderCreatePrefetchResultV2>>
            refreshAndReadCurrent,
        TimeSpan renewalWindow,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task>? prepareRegisterPermits = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DateTimeOffset? trustedNow =
            await readTrustedUtc(cancellationToken).ConfigureAwait(false);
        // Without a trusted clock, the time left before expiry cannot be judged, so preparation
        // fails without reading or refreshing.
        if (trustedNow is null)
            return new HybridEdgePosOrderCreatePrefetchResultV2(
                false, "cash_capability_prefetch_clock_unavailable",
                null, null, null, null, null, null, null);
        HybridEdgePosOrderCreatePrefetchResultV2 current =
            await readCurrent(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The remaining lifetime must be strictly greater than renewalWindow. For example, 10
        // minutes left with a 10 minute window goes to refresh.
        if (current.Ready && current.ExpiresAtUtc is { } expiresAt &&
            expiresAt - trustedNow.Value > renewalWindow)
        {
            if (prepareRegisterPermits is null)
                return current;
            await prepareRegisterPermits(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The capability is read again after permits are prepared, and that second read is
            // returned even if it is no longer ready.
            return await readCurrent(cancellationToken).ConfigureAwait(false);
        }

        // The capability is missing, not ready or close to expiry: one
        // refresh produces the final result.
        return await refreshAndReadCurrent(cancellationToken)
            .ConfigureAwait(false);
    }
}
