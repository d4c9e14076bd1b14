/*
 * Reports a switch run's state string and message, with optional blocker details, and defines the
 * allowed state strings.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlSwitchStatus(
    string State,
    string Message,
    string? BlockingItem = null,
    int? BlockingCount = null);

internal static class BridgeControlSwitchStates
{
    internal const string Idle = "idle";
    internal const string Checking = "checking";
    internal const string Blocked = "blocked";
    internal const string Quiescing = "quiescing";
    internal const string Packaging = "packaging";
    internal const string Installing = "installing";
    internal const string Committing = "committing";
    internal const string Done = "done";
    internal const string Failed = "failed";

    /// <summary>
    /// True only for blocked, done and failed; every other state, including idle, returns false.
    /// </summary>
    internal static bool IsFinal(string state) =>
        state is Blocked or Done or Failed;
}
