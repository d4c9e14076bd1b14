namespace DraviLin.Bridge.EscPos;

/// <summary>Reads a print queue's state and its live jobs from the spooler.</summary>
internal interface IWinSpoolQueueProbe
{
    WinSpoolPrinterSnapshot ReadPrinter(string printerName);

    IReadOnlyList<WinSpoolJobSnapshot> ReadJobs(string printerName);
}
