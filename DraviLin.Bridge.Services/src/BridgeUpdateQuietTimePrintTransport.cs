using DraviLin.Bridge.EscPos;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Boundary decorator that lets the update gate count every local printer/spool
/// job sent through the wrapped transport.
/// </summary>
internal sealed class BridgeUpdateQuietTimePrintTransport(
    IRawPrintTransport inner,
    BridgeUpdateQuietTime quietTime) : IRawPrintTransport
{
    /// <summary>
    /// The print is counted from before the spool call until it returns or throws, because the
    /// using disposes on both paths.
    /// </summary>
    public RawPrintSpoolReceipt PrintRaw(string printerName, byte[] bytes,
        string documentName = "ESC/POS")
    {
        using var printActivity = quietTime.TrackPrint();
        return inner.PrintRaw(printerName, bytes, documentName);
    }
}
