/*
 * Treats as fatal the runtime faults no tray should keep running after: memory or stack
 * exhaustion, access violations, native exceptions, and broken or invalid code images.
 */
using System.Runtime.InteropServices;

namespace DraviLin.Bridge.Services;

/// <summary>Which faults a tray may never live through.</summary>
internal static class BridgeTrayFaults
{
    internal static bool IsFatal(Exception exception) =>
        exception is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException
            or SEHException
            or AppDomainUnloadedException
            or BadImageFormatException
            or InvalidProgramException;
}
