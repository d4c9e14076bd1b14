/*
 * Reads a printer queue's state and its list of jobs from the Windows spooler, and turns them into
 * snapshot records. Both reads go through WithPrinter, which opens a handle by name, runs the
 * read, and closes the handle even when the read throws. Each read uses two native calls. The
 * first call passes an empty buffer to learn the size it needs. The code then allocates unmanaged
 * memory of that size and calls again to fill it. It copies the values and strings it needs into
 * managed records before the buffer is freed in a finally block.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DraviLin.Bridge.EscPos;

/// <summary>
/// Reads the Windows spooler through winspool.drv: GetPrinter level 2 for the queue and EnumJobs
/// level 1 for its jobs.
/// </summary>
internal sealed class NativeWinSpoolQueueProbe : IWinSpoolQueueProbe
{
    /// <summary>
    /// Passed as the job count to EnumJobs starting at job index 0, so at most the first 256 jobs
    /// in the queue are listed.
    /// </summary>
    private const int MaximumJobs = 256;

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool OpenPrinter(string printerName, out nint printer, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool ClosePrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool GetPrinter(nint printer, int level, nint buffer, int size, out int needed);

    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool EnumJobs(nint printer, int firstJob, int count, int level, nint buffer, int size,
        out int needed, out int returned);

    /// <summary>
    /// Fields follow the native PRINTER_INFO_2 order, so PtrToStructure reads each one at its
    /// native offset; only Status, Attributes and PortName are used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public nint ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location, DevMode,
            SepFile, PrintProcessor, Datatype, Parameters, SecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
    }

    /// <summary>
    /// Fields follow the native JOB_INFO_1 order, with the submission time laid out as the eight
    /// SYSTEMTIME words at the end; reordering any field shifts every later one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JobInfo1
    {
        public uint JobId;
        public nint PrinterName, MachineName, UserName, Document, Datatype, StatusText;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    public WinSpoolPrinterSnapshot ReadPrinter(string printerName)
        => WithPrinter(printerName, printer =>
        {
            // The size query is expected to fail for lack of room, so its return value is ignored.
            // Only a needed size of zero or less counts as an error, reported with the last Win32
            // error.
            GetPrinter(printer, 2, nint.Zero, 0, out var needed);
            if (needed <= 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinter(printer, 2, buffer, needed, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
                var info = Marshal.PtrToStructure<PrinterInfo2>(buffer);
                return new WinSpoolPrinterSnapshot(info.Status, info.Attributes, Marshal.PtrToStringUni(info.PortName));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        });

    public IReadOnlyList<WinSpoolJobSnapshot> ReadJobs(string printerName)
        => WithPrinter(printerName, printer =>
        {
            // A needed size of zero or less returns an empty list straight away, without reading
            // any error code.
            EnumJobs(printer, 0, MaximumJobs, 1, nint.Zero, 0, out var needed, out _);
            if (needed <= 0) return (IReadOnlyList<WinSpoolJobSnapshot>)Array.Empty<WinSpoolJobSnapshot>();
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!EnumJobs(printer, 0, MaximumJobs, 1, buffer, needed, out _, out var returned))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Records lie back to back in the buffer, so record i starts at buffer + i * size;
                // for example, the third record starts at 2 * size.
                var size = Marshal.SizeOf<JobInfo1>();
                var jobs = new List<WinSpoolJobSnapshot>(returned);
                for (var index = 0; index < returned; index++)
                {
                    var job = Marshal.PtrToStructure<JobInfo1>(buffer + index * size);
                    // A year of zero means the job has no submission time. Otherwise the spooler's
                    // time is taken as UTC, with offset zero.
                    DateTimeOffset? submitted = job.Year == 0
                        ? null
                        : new DateTimeOffset(job.Year, job.Month, job.Day, job.Hour, job.Minute, job.Second,
                            job.Milliseconds, TimeSpan.Zero);
                    jobs.Add(new WinSpoolJobSnapshot((int)job.JobId, job.Status,
                        Marshal.PtrToStringUni(job.Document), submitted, Marshal.PtrToStringUni(job.UserName)));
                }
                return jobs;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        });

    private static T WithPrinter<T>(string printerName, Func<nint, T> read)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        // The name is normalized before opening, and the zero defaults pointer asks for the
        // spooler's default access.
        if (!OpenPrinter(printerName.Normalize(), out var printer, nint.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            return read(printer);
        }
        finally
        {
            // Runs only after read has copied everything it needs out of the native memory; the
            // result of ClosePrinter is not checked.
            ClosePrinter(printer);
        }
    }
}
