using System.Runtime.InteropServices;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds an EXECUTION_STATE system-required request for the life of the programme.
/// </summary>
/// <remarks>
/// An in-process SetThreadExecutionState(..., ES_CONTINUOUS) request expires with its thread rather
/// than with the process, so a dedicated thread holds it until Dispose. Keep the idle system awake
/// while it is held.
/// </remarks>
internal sealed class BridgeKeepAwake : IDisposable
{
    private readonly Func<uint, uint> _setThreadExecutionState;
    private readonly ManualResetEventSlim _release = new();
    private readonly Thread _holder;
    private int _disposed;

    internal BridgeKeepAwake(Func<uint, uint>? setThreadExecutionState = null)
    {
        _setThreadExecutionState = setThreadExecutionState ?? SetThreadExecutionState;
        _holder = new Thread(Hold)
        {
            IsBackground = true,
            Name = "DraviLin Bridge keep-awake",
        };
        _holder.Start();
    }

    internal const uint ContinuousFlag = 2147483648u;

    internal const uint SystemRequiredFlag = 1u;

    public void Dispose()
    {
        // Only the first Dispose releases and joins; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _release.Set();
        // Bounded wait: if the holder thread is stuck, Dispose gives up after five seconds instead
        // of hanging shutdown.
        _holder.Join(ReleaseTimeout);
    }

    private void Hold()
    {
        // Set and cleared on the same thread, because the request belongs to the thread that made
        // it.
        _setThreadExecutionState(ContinuousFlag | SystemRequiredFlag);
        _release.Wait();
        // Continuous alone clears the system-required request before the thread exits.
        _setThreadExecutionState(ContinuousFlag);
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    private static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(5);
}
