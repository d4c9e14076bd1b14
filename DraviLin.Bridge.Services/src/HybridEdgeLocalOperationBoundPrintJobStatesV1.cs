namespace DraviLin.Bridge.Services;

/// <summary>
/// Readings of an operation-bound print job's stored state and error code.
/// </summary>
internal static class HybridEdgeLocalOperationBoundPrintJobStatesV1
{
    internal const string Pending = "pending";
    internal const string PrintAckUncertain = "print_ack_uncertain";
    internal const string Quarantined = "quarantined";
    internal const string NotSubmittedErrorCode = "not_submitted";

    /// <summary>
    /// The printer may or may not have printed: the job was handed over but no acknowledgement
    /// came back.
    /// </summary>
    internal static bool IsPrintAckUncertain(string? state)
        => string.Equals(state, PrintAckUncertain, StringComparison.Ordinal);

    /// <summary>
    /// The job never reached a printer: still pending, or stopped with the not-submitted code.
    /// </summary>
    internal static bool IsNeverSubmitted(string? state, string? lastErrorCode)
        => string.Equals(state, Pending, StringComparison.Ordinal) ||
           (string.Equals(state, Quarantined, StringComparison.Ordinal) &&
            string.Equals(ToCurrentErrorCode(lastErrorCode), NotSubmittedErrorCode, StringComparison.Ordinal));

    /// <summary>
    /// The stored error code as shown to operators: trimmed and lower case, blank meaning none.
    /// </summary>
    internal static string? ToCurrentErrorCode(string? lastErrorCode)
        => string.IsNullOrWhiteSpace(lastErrorCode) ? null : lastErrorCode.Trim().ToLowerInvariant();
}
