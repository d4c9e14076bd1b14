using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace DraviLin.Bridge.Services;

internal static partial class BridgeWindowsTimeResync
{
    /// <summary>
    /// Where the pass meets Windows: service control, the configuration and the
    /// console process. Implemented by <see cref="WindowsHost"/> below.
    /// </summary>
    internal interface IResyncHost
    {
        /// <summary>
        /// The state of the Bridge service itself.
        /// </summary>
        BridgeWindowsServiceState QueryBridgeState();

        /// <summary>
        /// Simple trust of the readable configuration, or <c>null</c> when it
        /// cannot be read.
        /// </summary>
        bool? ReadConfiguredSimpleTrust();

        /// <summary>
        /// The last clock note, or <c>null</c> when there is none or it cannot
        /// be read.
        /// </summary>
        ClockSyncState? ReadState();

        BridgeWindowsServiceState QueryTimeServiceState();

        BridgeWindowsServiceState StartTimeService(TimeSpan timeout);

        ResyncRun RunResync(TimeSpan timeout);

        void Wait(TimeSpan delay);

        /// <summary>
        /// The budget ran out while the pass was still in flight. Stops the
        /// running subprocess and refuses any further step, so a late run
        /// cannot go on after the pass has answered.
        /// </summary>
        void Abandon();
    }

    /// <summary>
    /// The host on a real Windows machine: service control, the stored
    /// configuration and a hidden <c>w32tm</c> process.
    /// </summary>
    private sealed class WindowsHost : IResyncHost
    {
        private readonly object _gate = new();
        private Process? _current;
        private bool _abandoned;

        public BridgeWindowsServiceState QueryBridgeState()
            => BridgeWindowsServiceControl.QueryState("DraviLinBridge");

        public bool? ReadConfiguredSimpleTrust()
        {
            try
            {
                Configuration? configuration = ConfigurationService.TryReadStoredConfiguration(
                    BridgeRuntimeEnvironment.ResolveDataDirectoryFromEnvironment());
                return configuration != null ? HybridEdgeSimpleTrustPolicy.IsActiveFor(configuration) : null;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return null;
            }
        }

        public ClockSyncState? ReadState() => TryReadState(null);

        public BridgeWindowsServiceState QueryTimeServiceState()
            => BridgeWindowsServiceControl.QueryState(WindowsTimeServiceName);

        public BridgeWindowsServiceState StartTimeService(TimeSpan timeout)
        {
            lock (_gate)
            {
                // A late start after the budget is refused by throwing, so the worker ends as
                // faulted and that fault is consumed by the continuation.
                if (_abandoned)
                {
                    throw new TimeoutException("The time resync budget is over.");
                }
            }

            return BridgeWindowsServiceControl.StartAndWaitAsync(WindowsTimeServiceName, timeout, CancellationToken.None).GetAwaiter().GetResult();
        }

        public ResyncRun RunResync(TimeSpan timeout)
        {
            StringBuilder output = new();
            using Process process = new() { StartInfo = CreateResyncStartInfo() };
            process.OutputDataReceived += (_, line) => Append(output, line.Data);
            process.ErrorDataReceived += (_, line) => Append(output, line.Data);

            lock (_gate)
            {
                // Checking the flag and starting under the same lock as Abandon means a process is
                // either never started or is visible to Abandon as _current.
                if (_abandoned || !process.Start())
                {
                    return new ResyncRun(false, -1, string.Empty);
                }

                _current = process;
            }

            try
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(timeout))
                {
                    TryKill(process);
                    // The short wait after a kill lets the process and its output pipes settle
                    // before the partial output is read.
                    process.WaitForExit(1000);
                    return new ResyncRun(false, -1, Read(output));
                }

                // Lets the redirected output finish before it is read.
                process.WaitForExit();
                return new ResyncRun(true, process.ExitCode, Read(output));
            }
            finally
            {
                lock (_gate)
                {
                    // Clearing _current after the run keeps Abandon from killing a process that
                    // has already been disposed.
                    _current = null;
                }
            }
        }

        public void Wait(TimeSpan delay) => Thread.Sleep(delay);

        public void Abandon()
        {
            lock (_gate)
            {
                _abandoned = true;
                Process? current = _current;
                if (current != null)
                {
                    // Killing under the lock guarantees RunResync cannot clear or dispose _current
                    // in the middle of the kill.
                    TryKill(current);
                }
            }
        }

        private static void TryKill(Process process)
        {
            try
            {
                // The whole tree is killed so no child of w32tm outlives the budget.
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                // The process already ended or cannot be stopped.
            }
        }

        private static string Read(StringBuilder output)
        {
            lock (output)
            {
                return output.ToString().Trim();
            }
        }
    }
}
