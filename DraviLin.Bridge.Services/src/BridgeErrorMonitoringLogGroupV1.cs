namespace DraviLin.Bridge.Services;

/// <summary>One redacted and non-secret aggregate group of a Bridge's own logs.</summary>
/// <param name="Level">The log level name this group aggregates.</param>
/// <param name="Category">The logger category name.</param>
/// <param name="Template">The message template only, never a rendered arguments message.</param>
/// <param name="ExceptionType">The exception type name only, never a message or a stack.</param>
/// <param name="TopFrame">The innermost frame of the group.</param>
/// <param name="Count">How many entries this group holds.</param>
/// <param name="FirstAtUtc">The first triggering timestamp.</param>
/// <param name="LastAtUtc">The last triggering timestamp.</param>
/// <param name="Sample">A redacted sample message only.</param>
/// <param name="Values">Optional named values of the group.</param>
internal sealed record BridgeErrorMonitoringLogGroupV1(string Level, string Category, string Template,
    string ExceptionType, string TopFrame, long Count, DateTimeOffset FirstAtUtc,
    DateTimeOffset LastAtUtc, string Sample,
    IReadOnlyDictionary<string, string>? Values = null);
