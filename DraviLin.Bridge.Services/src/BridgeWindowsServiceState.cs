namespace DraviLin.Bridge.Services;

/// <summary>
/// A Windows service's state as the service control manager reports it; NotInstalled (the default)
/// when no such service exists.
/// </summary>
internal enum BridgeWindowsServiceState
{
    NotInstalled,
    Stopped,
    StartPending,
    StopPending,
    Running,
    ContinuePending,
    PausePending,
    Paused,
}
