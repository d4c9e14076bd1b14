using System.Collections.Concurrent;

namespace DraviLin.Bridge.EscPos;

/// <summary>
/// What the last prints told about each printer: a queue whose prints went unconfirmed
/// SilentAfter times in a row is known silent until one prints again.
/// </summary>
internal sealed class BridgePrinterReachState
{
    internal const int SilentAfter = 2;
    internal const string SilentReasonCode = "spooler_printer_silent";

    private readonly ConcurrentDictionary<string, BridgePrinterReach> _printers =
        new(StringComparer.OrdinalIgnoreCase);

    internal static BridgePrinterReachState Shared { get; } = new();

    internal bool IsKnownSilent(string printerName)
        => _printers.TryGetValue(printerName, out var reach) && reach.Silent;

    /// <summary>
    /// Counts an unconfirmed print; once the printer is silent the answer carries the silent
    /// reason. A print an operator asked for by hand is not counted.
    /// </summary>
    internal BridgePrinterReach NoteNotConfirmed(string printerName, string? portName, string reasonCode)
    {
        ArgumentNullException.ThrowIfNull(printerName);
        if (RawPrintAttemptContext.IsManual)
        {
            return _printers.TryGetValue(printerName, out var known)
                ? known with { ReasonCode = reasonCode }
                : new BridgePrinterReach(printerName, portName, false, 0, reasonCode);
        }

        return _printers.AddOrUpdate(
            printerName,
            name => Next(name, portName, 1, reasonCode),
            (name, previous) => Next(name, portName ?? previous.PortName, previous.NotConfirmedCount + 1, reasonCode));
    }

    internal void NotePrinted(string printerName, string? portName)
    {
        ArgumentNullException.ThrowIfNull(printerName);
        _printers[printerName] = new BridgePrinterReach(printerName, portName, false, 0, null);
    }

    private static BridgePrinterReach Next(string printerName, string? portName, int count, string reasonCode)
    {
        var silent = count >= SilentAfter;
        return new BridgePrinterReach(printerName, portName, silent, count, silent ? SilentReasonCode : reasonCode);
    }
}

internal sealed record BridgePrinterReach(
    string PrinterName, string? PortName, bool Silent, int NotConfirmedCount, string? ReasonCode);
