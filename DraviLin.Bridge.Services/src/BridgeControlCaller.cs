using System.Security.Principal;

namespace DraviLin.Bridge.Services;

/// <summary>Who is on the other end of a control connection: account, Windows session and elevation.</summary>
internal sealed record BridgeControlCaller(
    SecurityIdentifier User,
    int SessionId,
    bool IsAdministrator);
