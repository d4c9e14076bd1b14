/*
 * Submits a byte payload to a named Windows printer as one RAW spooler document through the ANSI
 * winspool API. The calls run open printer, start document (which yields the job id), start page,
 * write, end page, end document, close. Failures before the write throw NotSubmitted. Failures
 * from the write onward throw AckUncertain because bytes may already be in the job. A finally
 * block ends whatever page or document is still open and always closes the handle.
 */
using System.Runtime.InteropServices;

namespace DraviLin.Bridge.EscPos;

public static class RawPrinterHelper
{
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA",
               SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true,
               CallingConvention = CallingConvention.StdCall)]
    private static extern bool OpenPrinter(string src, out nint hPrinter, nint pd);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter",
               SetLastError = true, ExactSpelling = true,
               CallingConvention = CallingConvention.StdCall)]
    private static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA",
               SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true,
               CallingConvention = CallingConvention.StdCall)]
    private static extern int StartDocPrinter(nint hPrinter, int level,
                                              [In] DOCINFOA di);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter",
               SetLastError = true, ExactSpelling = true,
               CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndDocPrinter(nint hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter",
               SetLastError = true, ExactSpelling = true,
               CallingConvention = CallingConvention.StdCall)]
    private static extern bool StartPagePrinter(nint hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter",
               SetLastError = true, ExactSpelling = true,
               CallingConvention = CallingConvention.StdCall)]
    private static extern bool EndPagePrinter(nint hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter",
               SetLastError = true, ExactSpelling = true,
               CallingConvention = CallingConvention.StdCall)]
    private static extern bool WritePrinter(nint hPrinter, nint pBytes,
                                            int dwCount, out int dwWritten);

    /// <summary>
    /// Sequential layout in field order mirrors the native DOC_INFO_1 structure; a null output file
    /// means no redirection, and the RAW data type passes bytes to the printer unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)] public string? pDocName;
        [MarshalAs(UnmanagedType.LPStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPStr)] public string? pDataType;
    }

    public static RawPrintSpoolReceipt PrintRaw(string printerName, byte[] bytes, string documentName = "ESC/POS")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentName);
        // Blank names raise argument exceptions, but an empty payload is reported as a transport
        // NotSubmitted failure with its own reason code.
        if (bytes.Length == 0)
            throw new RawPrintNotSubmittedException("empty_print_payload");

        // The name is Unicode-normalized before being marshalled as an ANSI string.
        if (!OpenPrinter(printerName.Normalize(), out var printer, nint.Zero))
            throw new RawPrintNotSubmittedException(
                "open_printer_failed", Marshal.GetLastWin32Error());

        var documentStarted = false;
        var pageStarted = false;
        try
        {
            var docInfo = new DOCINFOA
            {
                pDocName = documentName,
                pDataType = "RAW",
            };
            // StartDocPrinter returns the spooler job id, or 0 on failure; each started flag is
            // set only after its call succeeds, so the finally block ends only what was actually
            // begun.
            var jobId = StartDocPrinter(printer, 1, docInfo);
            if (jobId <= 0)
                throw new RawPrintNotSubmittedException(
                    "start_document_failed", Marshal.GetLastWin32Error());
            documentStarted = true;

            if (!StartPagePrinter(printer))
                throw new RawPrintNotSubmittedException(
                    "start_page_failed", Marshal.GetLastWin32Error());
            pageStarted = true;

            // WritePrinter takes a pointer, so the payload is copied into unmanaged memory that is
            // freed whether or not the write succeeds.
            var unmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, unmanagedBytes, bytes.Length);
                // A short write is also uncertain: for example 100 of 256 bytes written gives
                // partial_spool_write, while 0 written gives spool_write_ack_missing.
                if (!WritePrinter(
                            printer, unmanagedBytes, bytes.Length, out var bytesWritten)
                    || bytesWritten != bytes.Length)
                {
                    // At least one requested byte may have entered the
                    // document already. Therefore this must never become a
                    // definitive NotSubmitted success/failure.
                    throw new RawPrintAckUncertainException(
                        bytesWritten > 0 ? "partial_spool_write"
                                         : "spool_write_ack_missing",
                        Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(unmanagedBytes);
            }

            if (!EndPagePrinter(printer))
                throw new RawPrintAckUncertainException(
                    "end_page_ack_missing", Marshal.GetLastWin32Error());
            // Clearing each flag right after its successful end call keeps the finally block from
            // ending the page or document a second time.
            pageStarted = false;
            if (!EndDocPrinter(printer))
                throw new RawPrintAckUncertainException(
                    "end_document_ack_missing", Marshal.GetLastWin32Error());
            documentStarted = false;

            // A positive job id is spool evidence, not rendered device evidence.
            return new RawPrintSpoolReceipt(
                jobId, bytes.Length, "winspool_document_committed");
        }
        // Best-effort unwinding only; the original classified exception wins.
        finally
        {
            // Cleanup results are discarded, and ClosePrinter runs on every path, including after
            // a successful commit.
            if (pageStarted) TryClose(() => _ = EndPagePrinter(printer));
            if (documentStarted) TryClose(() => _ = EndDocPrinter(printer));
            ClosePrinter(printer);
        }
    }

    private static void TryClose(Action close)
    {
        // Any exception from the cleanup action is dropped so it cannot replace the exception
        // already propagating from the try block.
        try { close(); } catch { /* preserve the original failure */ }
    }
}
