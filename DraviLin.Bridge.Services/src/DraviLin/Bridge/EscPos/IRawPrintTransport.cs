namespace DraviLin.Bridge.EscPos;

/// <summary>
/// Sends finished ESC/POS bytes to a named printer and reports what the sink accepted.
/// </summary>
public interface IRawPrintTransport
{
    RawPrintSpoolReceipt PrintRaw(string printerName, byte[] bytes, string documentName = "ESC/POS");
}
