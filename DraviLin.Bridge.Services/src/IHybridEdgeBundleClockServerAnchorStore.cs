/*
 * Persists a server-anchored UTC time and returns a DateTimeOffset result asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBundleClockServerAnchorStore
{
    ValueTask<DateTimeOffset> PersistServerAnchoredUtcAsync(DateTimeOffset utc, CancellationToken cancellationToken);
}
