/*
 * Disposable handle to a supervised main process: its identity, its restart attempt, a nullable
 * exit code, and an awaitable, cancellable wait for exit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IBridgeSupervisedMainProcess : IDisposable
    {
        BridgeMainProcessIdentity Identity { get; }
        int RestartAttempt { get; }
        int? ExitCode { get; }
        Task WaitForExitAsync(CancellationToken cancellationToken);
    }
