namespace DraviLin.Bridge.Services;

internal static partial class BridgeWindowsTimeResync
{
    /// <summary>
    /// The machine's last clock trust measurement, read by the pass to tell
    /// whether the PC clock is inside Cloud's strict-mode tolerance.
    /// </summary>
    internal sealed record ClockSyncState(bool SimpleTrust, long? RawOffsetMs, DateTimeOffset MeasuredAtUtc);

    /// <summary>
    /// What the pass answered when the Bridge service started, stored after the
    /// pass and read back by the service's heartbeat.
    /// </summary>
    internal sealed record ClockSyncResult(string Outcome, DateTimeOffset AtUtc, string Detail);

    /// <summary>The outcomes the pass records in <see cref="ResultFileName"/>.</summary>
    internal static class Outcomes
    {
        /// <summary>
        /// These strings are persisted and read back by the heartbeat, so changing a value breaks
        /// reading older result files.
        /// </summary>
        internal const string Resynced = "resynced";
        internal const string Failed = "failed";
        internal const string TimedOut = "timeout";
        internal const string TimeServiceMissing = "time_service_missing";
        internal const string TimeServiceNotStarted = "time_service_not_started";
        internal const string SkippedBridgeRunning = "skipped_bridge_running";
        internal const string SkippedStrictMode = "skipped_strict_mode";
        internal const string Error = "error";
        internal const string DryRun = "dry_run";
    }
}
