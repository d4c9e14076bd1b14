/*
 * Logs a warning when a Hybrid Edge lane's runtime cannot evaluate a command, with the lane, step,
 * exception type and a cleaned, length-capped message, and hands the logging call to
 * HybridEdgeReadDiagnostics.TryWrite.
 */
namespace DraviLin.Bridge.Services;

internal static class HybridEdgeTableTransferRuntimeDiagnostics
{
    private const int MaxDetailLength = 240;

    internal static void Unavailable(
        string lane,
        string step,
        System.Exception? exception = null)
    {
        HybridEdgeReadDiagnostics.TryWrite(() =>
            Serilog.Log.Warning(
                "Hybrid Edge {Lane} runtime could not evaluate the command; nothing was written. Step={Step}, ExceptionType={ExceptionType}, Detail={Detail}",
                lane,
                step,
                exception?.GetType().Name ?? "-",
                Detail(exception)));
    }

    private static string Detail(System.Exception? exception)
    {
        if (exception == null)
        {
            return "-";
        }

        // Control characters become spaces and the ends are trimmed, and a null Message is treated
        // as empty.
        var detail = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
            exception.Message ?? string.Empty,
            static character => char.IsControl(character) ? ' ' : character)))
            .Trim();
        // A 300-character message keeps only its first 240 characters.
        return detail.Length <= MaxDetailLength
            ? detail
            : detail[..MaxDetailLength];
    }
}
