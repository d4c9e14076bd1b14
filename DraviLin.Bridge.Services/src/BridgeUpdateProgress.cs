using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Wire value for a staged, not-yet-applied update.
/// </summary>
public sealed record BridgeWaitingUpdateV1(
    string Version,
    string State,
    // Omitted from JSON when null.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? LastUpdateDowntimeSeconds = null)
{
    /// <summary>
    /// Values written to the State field.
    /// </summary>
    public const string Downloaded = "downloaded";
    public const string Installing = "installing";
}

/// <summary>
/// Result of a local "Yeniliklere Bak" apply request.
/// </summary>
public sealed record BridgeUpdateApplyNowResultV1(
    bool Accepted,
    string State,
    string Version,
    string Message)
{
    /// <summary>
    /// Values written to the State field of an apply result.
    /// </summary>
    public const string None = "none";
    public const string CloudUnreachable = "cloud-unreachable";
    public const string Failed = "failed";
}

/// <summary>
/// Session change notification received by the Bridge service.
/// </summary>
internal readonly record struct BridgeServiceSessionChange(int EventType, int SessionId);

/// <summary>
/// Exit code pair reported to the service control manager: a Win32 exit code
/// and, with Win32 code 1066 (ERROR_SERVICE_SPECIFIC_ERROR), a service-specific code.
/// </summary>
internal readonly record struct BridgeServiceExitCode(int Win32ExitCode, int ServiceSpecificExitCode)
{
    internal static BridgeServiceExitCode Success { get; } = new(0, 0);

    /// <summary>
    /// The code must be positive. A zero specific code with Win32 code 1066 would tell the service
    /// control manager there was an error while carrying no payload.
    /// </summary>
    internal static BridgeServiceExitCode ServiceSpecific(int code)
    {
        if (code <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(code));
        }

        return new BridgeServiceExitCode(1066, code);
    }

    /// <summary>
    /// Any non-zero Win32 code, including 1066, is reported as a failure, so configured service
    /// recovery actions can run.
    /// </summary>
    internal bool RequestsRecovery => Win32ExitCode != 0;

    // Main returns one integer to Windows. When a service-specific payload is
    // present, it is used as the process exit code.
    internal int ProcessExitCode => Win32ExitCode == 1066
        ? ServiceSpecificExitCode
        : Win32ExitCode;
}
