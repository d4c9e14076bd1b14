/*
 * Carries a kernel refusal code in an InvalidDataException's Data dictionary, so callers can tell
 * refusals apart from other data errors.
 */
namespace DraviLin.Bridge.Services;

/// <summary>Typed internal guest-count refusal without public bridge error-message changes.</summary>
internal static class HybridEdgePosOrderGuestCountRefusal
{
    private const string CodeKey = "guestCountRefusalCode";

    internal static InvalidDataException Create(string code) =>
        new("The guest count was refused by the shared kernel.") { Data = { [CodeKey] = code } };

    internal static bool TryRead(InvalidDataException exception, out string code)
    {
        // A missing or non-string entry becomes an empty code, which counts as no refusal.
        code = exception.Data[CodeKey] as string ?? string.Empty;
        return code.Length > 0;
    }
}
