namespace DraviLin.Bridge.Services;

/// <summary>
/// Why roster read preparation refused a scope and bundle, and when (Stopwatch milliseconds), so
/// the refusal can be answered again without rebuilding the read.
/// </summary>
internal sealed record HybridEdgeRosterReadRefusal(string Reason, long RefusedAtMs);
