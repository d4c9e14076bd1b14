/*
 * Encodes a kernel refusal as an InvalidDataException whose Data dictionary holds the refusal code
 * and whether online evaluation is needed. TryRead recovers both values and tells refusals apart
 * from other invalid-data failures.
 */
namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderItemComplimentaryRefusal
{
    const string CodeKey = "complimentaryRefusalCode";
    const string RequiresOnlineKey = "complimentaryRequiresOnline";

    internal static InvalidDataException Create(string code, bool requiresOnline)
    {
        var exception = new InvalidDataException(
            "The ikram was refused by the shared kernel.");
        exception.Data[CodeKey] = code;
        exception.Data[RequiresOnlineKey] = requiresOnline;
        return exception;
    }

    internal static bool TryRead(
        InvalidDataException exception,
        out string code,
        out bool requiresOnline)
    {
        // A missing or non-string code becomes empty, and the method then returns false.
        code = exception.Data[CodeKey] as string ?? string.Empty;
        // The flag is true only when a boxed true is stored; a missing entry or any other value
        // reads as false.
        requiresOnline = exception.Data[RequiresOnlineKey] is true;
        return code.Length > 0;
    }
}
