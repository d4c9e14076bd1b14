/*
 * Keeps the one status record that is reported to the Windows service control manager and moves it
 * through start pending (2), running (4), stop pending (3) and stopped (1). Each transition method
 * changes the record under the lock and returns the resulting record. The record only moves
 * forward, and a call that does not fit the current state returns the record unchanged.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Tracks the status reported to the service control manager. Reads can race
/// with the service-control thread that writes transitions, so every field
/// move is protected by the same lock.
/// </summary>
internal sealed class BridgeWindowsServiceStatusTracker
{
    private readonly object _gate = new();
    private BridgeWindowsServiceNative.ServiceStatus _status = new() { ServiceType = 0x10, CurrentState = 2 };

    // Stop, shutdown, power-event, session-change and pre-shutdown controls
    // for an own-process service.
    internal const int ControlsAcceptedWhileRunning = 0x0000_0001 | 0x0000_0004 |
        0x0000_0040 | 0x0000_0080 | 0x0000_0100;

    internal BridgeWindowsServiceNative.ServiceStatus Current
    {
        get
        {
            lock (_gate)
            {
                return _status;
            }
        }
    }

    internal BridgeWindowsServiceNative.ServiceStatus StartPending(TimeSpan waitHint)
    {
        lock (_gate)
        {
            if (_status.CurrentState == 2)
            {
                // Each call made while still starting raises the checkpoint by one, so the manager
                // sees progress. After Running, this call changes nothing.
                _status.CheckPoint++;
                _status.WaitHint = ToMilliseconds(waitHint);
            }

            return _status;
        }
    }

    internal BridgeWindowsServiceNative.ServiceStatus Running()
    {
        lock (_gate)
        {
            if (_status.CurrentState == 2)
            {
                // Running is reached only from start pending. Checkpoint and wait hint are cleared
                // because they only mean something in pending states.
                _status.CurrentState = 4;
                _status.ControlsAccepted = ControlsAcceptedWhileRunning;
                _status.CheckPoint = 0;
                _status.WaitHint = 0;
            }

            return _status;
        }
    }

    internal BridgeWindowsServiceNative.ServiceStatus StopPending(TimeSpan waitHint)
    {
        lock (_gate)
        {
            // Once stopped, a late stop request must not bring back the stop-pending state.
            if (_status.CurrentState == 1)
            {
                return _status;
            }

            // Entering stop pending resets the checkpoint and accepts no more controls. Repeated
            // calls keep counting, so three calls give checkpoints 1, 2 and 3.
            if (_status.CurrentState != 3)
            {
                _status.CurrentState = 3;
                _status.ControlsAccepted = 0;
                _status.CheckPoint = 0;
            }

            _status.CheckPoint++;
            _status.WaitHint = ToMilliseconds(waitHint);
            return _status;
        }
    }

    internal BridgeWindowsServiceNative.ServiceStatus Stopped(BridgeServiceExitCode exitCode)
    {
        lock (_gate)
        {
            // Exit codes are written once, and a second Stopped call keeps the first codes.
            if (_status.CurrentState != 1)
            {
                _status.CurrentState = 1;
                _status.ControlsAccepted = 0;
                _status.CheckPoint = 0;
                _status.WaitHint = 0;
                _status.Win32ExitCode = exitCode.Win32ExitCode;
                _status.ServiceSpecificExitCode = exitCode.ServiceSpecificExitCode;
            }

            return _status;
        }
    }

    private static int ToMilliseconds(TimeSpan value)
    {
        // Negative hints become 0, and spans above int.MaxValue milliseconds are capped instead of
        // overflowing the cast.
        return (int)Math.Clamp(value.TotalMilliseconds, 0, int.MaxValue);
    }
}
