/*
 * Lifecycle contract for the bridge service runtime: start, stop with a reason, and a Completion
 * task that yields the exit code. It also has hooks for session changes and for power events
 * passed as plain int codes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IBridgeServiceRuntime
    {
        Task StartAsync(CancellationToken cancellationToken);
        Task<BridgeServiceExitCode> Completion { get; }
        Task StopAsync(BridgeServiceStopReason reason, CancellationToken cancellationToken);
        void OnSessionChanged(BridgeServiceSessionChange change);
        void OnPowerEvent(int powerEvent);
    }
