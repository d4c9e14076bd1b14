using System.IO.Pipes;
using System.Security.Principal;

namespace DraviLin.Bridge.Services;

/// <summary>Service-side creation settings and descriptive identity for the control pipe.</summary>
internal sealed record BridgeControlPipeServerOptions(
    string PipeName,
    PipeSecurity Security,
    string ServiceVersion,
    int ListenerCount = 2,
    Func<NamedPipeServerStream, BridgeControlCaller>? ResolveCaller = null);
