/*
 * Holds a one-way started flag that threads can set and read without locks.
 */
using System.Runtime.CompilerServices;

namespace DraviLin.Bridge.Services;

internal sealed class BridgeIdentityBoundRuntimeState
{
    private volatile bool _started;

    internal bool Started => _started;
    internal void MarkStarted() => _started = true;
}
