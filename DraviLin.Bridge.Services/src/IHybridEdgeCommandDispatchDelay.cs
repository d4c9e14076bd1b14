/*
 * Waits for a given delay, cancellable, for command dispatch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeCommandDispatchDelay
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
