/*
 * Observes a verified UTC time and returns a DateTimeOffset result asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBundleClockVerifiedTimeObserver
{
    ValueTask<DateTimeOffset> ObserveVerifiedUtcAsync(DateTimeOffset verifiedUtc, CancellationToken cancellationToken);
}
