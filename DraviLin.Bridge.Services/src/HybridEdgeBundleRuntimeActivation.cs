/*
 * Holds the result of building the edge bundle runtime. It carries either a ready acquisition with
 * an optional owned lifetime, or an allowlisted reason why no runtime exists. Retire and
 * DrainAsync probe both held objects for the drain interface and skip any object that does not
 * implement it. Retire runs both steps before reporting a failure, and DrainAsync starts both
 * drains before awaiting them together. Dispose takes effect once: it disposes the acquisition
 * first, then the owned lifetime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Platform-mechanism carrier for runtime acquisition and any owned replacement drain dependency.
/// </summary>
internal sealed class HybridEdgeBundleRuntimeActivation : IDisposable
{
    private readonly IDisposable? _ownedLifetime;
    /// <summary>
    /// Set to 1 by the first Dispose through Interlocked.Exchange, so every later call returns at
    /// once.
    /// </summary>
    private int _disposed;

    private HybridEdgeBundleRuntimeActivation(
        ILocalNodeEdgeBundleAcquisition? acquisition,
        string unavailableReason,
        IDisposable? ownedLifetime)
    {
        Acquisition = acquisition;
        UnavailableReason = unavailableReason;
        _ownedLifetime = ownedLifetime;
    }

    internal ILocalNodeEdgeBundleAcquisition? Acquisition { get; }
    internal string UnavailableReason { get; }

    /// <summary>
    /// Stops admission without raw-cancelling admitted work. Both owned dependencies are retired
    /// before reporting whether either of them failed.
    /// </summary>
    internal bool Retire()
    {
        // Each result is stored in a local before the OR, so a throwing first retire cannot
        // short-circuit the second.
        var acquisitionFailed = TryRetire(Acquisition as IHybridEdgeBundleRuntimeDrain);
        var lifetimeFailed = TryRetire(_ownedLifetime as IHybridEdgeBundleRuntimeDrain);
        return acquisitionFailed || lifetimeFailed;
    }

    internal async Task DrainAsync()
    {
        var acquisitionDrain = StartDrain(Acquisition as IHybridEdgeBundleRuntimeDrain);
        var lifetimeDrain = StartDrain(_ownedLifetime as IHybridEdgeBundleRuntimeDrain);
        // StartDrain turns a synchronous throw or a null task into a faulted task. WhenAll
        // therefore still waits for the other drain before the await rethrows.
        await Task.WhenAll([acquisitionDrain, lifetimeDrain]).ConfigureAwait(false);
    }

    private static bool TryRetire(IHybridEdgeBundleRuntimeDrain? drain)
    {
        if (drain is null)
        {
            return false;
        }

        try
        {
            drain.Retire();
            return false;
        }
        catch
        {
            // Any exception counts as a failure and is swallowed, so the caller only sees true.
            return true;
        }
    }

    private static Task StartDrain(IHybridEdgeBundleRuntimeDrain? drain)
    {
        if (drain is null)
        {
            return Task.CompletedTask;
        }

        try
        {
            // A drain that returns null is reported as a faulted task rather than handing WhenAll
            // a null entry.
            return drain.DrainAsync()
                ?? Task.FromException(new InvalidOperationException("hybrid_edge_runtime_drain_invalid"));
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    internal static HybridEdgeBundleRuntimeActivation Ready(
        ILocalNodeEdgeBundleAcquisition acquisition,
        IDisposable? ownedLifetime = null)
    {
        ArgumentNullException.ThrowIfNull(acquisition);
        // Ready activations carry an empty reason, and ToString derives IsReady from Acquisition
        // alone.
        return new HybridEdgeBundleRuntimeActivation(acquisition, string.Empty, ownedLifetime);
    }

    internal static HybridEdgeBundleRuntimeActivation Unavailable(string reason)
    {
        // Only these two strings are accepted; any other value, including null or empty, throws.
        if (reason is not ("edge_bundle_feature_disabled" or "edge_bundle_trust_unprovisioned"))
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The runtime unavailable reason is not allowlisted.");
        }

        return new HybridEdgeBundleRuntimeActivation(acquisition: null, reason, ownedLifetime: null);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            (Acquisition as IDisposable)?.Dispose();
        }
        finally
        {
            // Runs in a finally, so the owned lifetime is disposed even if disposing the
            // acquisition throws.
            _ownedLifetime?.Dispose();
        }
    }

    public override string ToString() => $"{nameof(HybridEdgeBundleRuntimeActivation)} " +
        $"{{ IsReady = {Acquisition is not null}, Reason = {UnavailableReason}, Runtime = [PROTECTED] }}";
}
