/*
 * Disposable handle to a supervisor child process: its id, its exit state, kill, and a timed wait
 * for exit.
 */
using System;

namespace DraviLin.Bridge.Services;

interface IHybridEdgeBranchAuthoritySupervisorChildProcess : IDisposable
{
    int ProcessId { get; }
    bool HasExited { get; }
    void Kill();
    bool WaitForExit(TimeSpan timeout);
}
