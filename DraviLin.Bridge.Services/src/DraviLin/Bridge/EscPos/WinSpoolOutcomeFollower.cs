namespace DraviLin.Bridge.EscPos;

/// <summary>
/// Live-queue snapshot of one spool job.
/// </summary>
internal readonly record struct WinSpoolJobSnapshot(
    int JobId, uint Status, string? Document, DateTimeOffset? SubmittedUtc,
    string? UserName = null);

/// <summary>
/// Status and Attributes hold raw spooler bit flags exactly as read from the queue.
/// </summary>
internal readonly record struct WinSpoolPrinterSnapshot(
    uint Status, uint Attributes, string? PortName);
