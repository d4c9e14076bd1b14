/*
 * Sends raw ESC/POS payloads to a destination and reports how far delivery can be proven. The
 * spooler transport submits through RawPrinterHelper, has an outcome follower watch the resulting
 * job, and records the result in a shared per-printer reach state. Its failures are split into
 * NotSubmitted, where the bytes are believed not to have reached a controller, and AckUncertain,
 * where they may have. The file transport instead commits each payload with a JSON manifest into a
 * directory, and the factory picks a transport from the environment name and a sink-directory
 * setting.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.EscPos;

/// <summary>
/// SpoolJobId is null when no spooler job exists, as with the file transport; AcknowledgementCode
/// names the path that committed the bytes.
/// </summary>
public readonly record struct RawPrintSpoolReceipt(
    int? SpoolJobId, int AcceptedByteCount, string AcknowledgementCode);

// NotSubmitted means the named transport does NOT believe these bytes
// reached a controller. AckUncertain means bytes may have entered a sink.
public abstract class RawPrintTransportException(
    string reasonCode,
    int nativeErrorCode,
    string message)
    : IOException(message)
{
    /// <summary>
    /// Short machine-readable code such as "open_printer_failed"; NativeErrorCode holds the
    /// captured Win32 last error, or 0 when none was passed.
    /// </summary>
    public string ReasonCode { get; } = reasonCode;
    public int NativeErrorCode { get; } = nativeErrorCode;
}

public sealed class RawPrintNotSubmittedException(
    string reasonCode, int nativeErrorCode = 0)
    : RawPrintTransportException(
        reasonCode,
        nativeErrorCode,
        "The print payload was not submitted to the spooler.");

public sealed class RawPrintAckUncertainException(
    string reasonCode, int nativeErrorCode = 0)
    : RawPrintTransportException(
        reasonCode,
        nativeErrorCode,
        "The print payload may have reached the spooler, but acknowledgement is uncertain.");

public sealed class WinSpoolRawPrintTransport : IRawPrintTransport
{
    /// <summary>
    /// Ordinal, case-sensitive match: only a document named exactly TEST skips the pre-submit
    /// checks, outcome following and reach-state updates.
    /// </summary>
    private const string DiagnosticDocumentName = "TEST";

    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(15);

    private readonly Func<string, byte[], string, RawPrintSpoolReceipt> _submit;
    private readonly IWinSpoolQueueProbe _probe;
    private readonly WinSpoolPrintOutcomeFollower _follower;
    private readonly BridgePrinterReachState _reach;
    private readonly System.Threading.Timer? _sweep;

    public WinSpoolRawPrintTransport()
        : this(logger: null)
    {
    }

    /// <summary>
    /// Production wiring: the native winspool submitter, a native queue probe, the process-wide
    /// shared reach state, and a running sweep timer.
    /// </summary>
    public WinSpoolRawPrintTransport(ILogger? logger)
        : this(RawPrinterHelper.PrintRaw, new NativeWinSpoolQueueProbe(),
            BridgePrinterReachState.Shared, logger, true)
    {
    }

    internal WinSpoolRawPrintTransport(
        Func<string, byte[], string, RawPrintSpoolReceipt> submit,
        IWinSpoolQueueProbe probe,
        BridgePrinterReachState reach,
        ILogger? logger,
        bool startSweep,
        WinSpoolPrintOutcomeFollower? follower = null)
    {
        _submit = submit ?? throw new ArgumentNullException(nameof(submit));
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _reach = reach ?? throw new ArgumentNullException(nameof(reach));
        // Without an injected follower, one is built over the same probe; with startSweep false,
        // no timer exists.
        _follower = follower ?? new WinSpoolPrintOutcomeFollower(probe, logger);
        if (startSweep)
        {
            _sweep = new System.Threading.Timer(_ => SweepQuietly(), null,
                SweepInterval, SweepInterval);
        }
    }

    public RawPrintSpoolReceipt PrintRaw(
        string printerName, byte[] bytes, string documentName = "ESC/POS")
    {
        var diagnostic =
            string.Equals(documentName, DiagnosticDocumentName, StringComparison.Ordinal);
        if (!diagnostic)
        {
            _follower.BeforeSubmit(printerName, documentName);
            // Health-identified silent POS queues fail immediately when the
            // spooler itself still reports them as not printing.
            if (!RawPrintAttemptContext.IsCloudJob &&
                _reach.IsKnownSilent(printerName) &&
                !_follower.ShowsPrinting(printerName))
            {
                throw new RawPrintNotSubmittedException(
                    "spooler_printer_not_printing");
            }
        }

        var receipt = _submit(printerName, bytes, documentName);
        // Without a positive job id there is nothing to follow, so the receipt is returned and the
        // reach state is left untouched; diagnostic prints also stop here. Example: SpoolJobId 42
        // on a normal document goes on to Follow with job 42.
        if (receipt.SpoolJobId is not { } jobId || jobId <= 0 || diagnostic)
            return receipt;

        try
        {
            _follower.Follow(printerName, jobId, documentName);
        }
        catch (RawPrintAckUncertainException uncertain)
        {
            // If the reach state's reason equals the follower's, the original exception is
            // rethrown; otherwise a new AckUncertain carries the reach-state code, falling back to
            // the original code when that is null.
            var reach = _reach.NoteNotConfirmed(
                printerName, ReadPortName(printerName), uncertain.ReasonCode);
            throw string.Equals(reach.ReasonCode, uncertain.ReasonCode,
                StringComparison.Ordinal)
                ? uncertain
                : new RawPrintAckUncertainException(reach.ReasonCode ?? uncertain.ReasonCode);
        }
        catch (RawPrintNotSubmittedException notSubmitted)
        {
            _reach.NoteNotConfirmed(
                printerName, ReadPortName(printerName), notSubmitted.ReasonCode);
            throw;
        }

        // Reached only when Follow returned without throwing, so the printer is marked printed
        // only after its job was followed.
        _reach.NotePrinted(printerName, null);
        return receipt;
    }

    internal WinSpoolPrintOutcomeFollower Follower => _follower;

    internal void SweepQuietly()
    {
        // Runs as a timer callback, where an escaping exception would be unhandled on a
        // thread-pool thread, so everything except OutOfMemoryException is swallowed.
        try { _follower.SweepStale(); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Returns null on any probe failure except OutOfMemoryException, so recording a failed print
    /// cannot fail on the port lookup and the classified print exception is still the one thrown.
    /// </summary>
    private string? ReadPortName(string printerName)
    {
        // Best-effort port attribution.
        try
        {
            return _probe.ReadPrinter(printerName).PortName;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }
}

// Writes the payload and a manifest into a sink directory instead of a printer.
public class AtomicFileRawPrintTransport : IRawPrintTransport
{
    private readonly string _sinkDirectory;

    public AtomicFileRawPrintTransport(string sinkDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sinkDirectory);
        _sinkDirectory = Path.GetFullPath(sinkDirectory);
    }

    public RawPrintSpoolReceipt PrintRaw(
        string printerName, byte[] bytes, string documentName = "ESC/POS")
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(documentName);
        Directory.CreateDirectory(_sinkDirectory);

        var sequenceAt = DateTimeOffset.UtcNow;
        // UTC timestamp with seven fractional-second digits plus a dashless GUID, so names sort by
        // time and stay unique within the same tick.
        var stem = $"escpos-{sequenceAt:yyyyMMddTHHmmssfffffffZ}-{Guid.NewGuid():N}";
        var printPath = Path.Combine(_sinkDirectory, stem + ".bin");
        var manifestPath = Path.Combine(_sinkDirectory, stem + ".manifest.json");
        // Stores the payload's relative file name, byte count and lowercase hex SHA-256, and a
        // SHA-256 of the UTF-8 document name rather than the name itself.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                version = 1,
                printPath = stem + ".bin",
                acceptedBytes = bytes.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                documentDigest = Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(documentName))).ToLowerInvariant(),
                sequencedAtUtc = sequenceAt
            });

        PublishPair(printPath, bytes, manifestPath, manifest);
        return new RawPrintSpoolReceipt(null, bytes.Length, "atomic_file_committed");
    }

    /// <summary>
    /// Overridable rename step; File.Move throws if the destination already exists, which the
    /// unique stem avoids.
    /// </summary>
    protected virtual void MoveFile(string sourcePath, string destinationPath)
        => File.Move(sourcePath, destinationPath);

    private void PublishPair(
        string payloadPath, ReadOnlySpan<byte> payload,
        string manifestPath, ReadOnlySpan<byte> manifest)
    {
        // Both files are fully written under unique temporary names, then renamed manifest first
        // and payload second. If the payload move fails, the already published manifest is deleted
        // on a best-effort basis.
        var temporaryPayloadPath = CreateTemporaryPath(payloadPath);
        var temporaryManifestPath = CreateTemporaryPath(manifestPath);
        var publishedManifest = false;
        try
        {
            WriteTemporaryFile(temporaryPayloadPath, payload);
            WriteTemporaryFile(temporaryManifestPath, manifest);
            MoveFile(temporaryManifestPath, manifestPath);
            publishedManifest = true;
            MoveFile(temporaryPayloadPath, payloadPath);
        }
        catch
        {
            // A failed pair is not dispatchable: if the payload is absent,
            // the committed manifest must disappear too.
            if (publishedManifest) TryDelete(manifestPath);
            throw;
        }
        finally
        {
            // After successful moves the temporary files are gone, so these deletes only clear
            // leftovers from a failed write or move.
            TryDelete(temporaryPayloadPath);
            TryDelete(temporaryManifestPath);
        }
    }

    private static string CreateTemporaryPath(string destinationPath)
        => destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

    private static void WriteTemporaryFile(string temporaryPath, ReadOnlySpan<byte> content)
    {
        // CreateNew refuses to overwrite, and WriteThrough with Flush(true) pushes the bytes to
        // disk before the file is renamed.
        using var stream = new FileStream(
            temporaryPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            options: FileOptions.WriteThrough);
        stream.Write(content);
        stream.Flush(true);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        // The original validation/write/move failure remains the caller's
        // correctness signal; cleanup is intentionally best effort.
        catch
        {
        }
    }
}

public static class RawPrintTransportFactory
{
    public static IRawPrintTransport CreateFromEnvironment(ILogger? logger = null) =>
        Create(
            BridgeRuntimeEnvironment.GetEnvironmentName(),
            Environment.GetEnvironmentVariable("RENBEVEX_BRIDGE_PRINT_SINK_DIR"),
            logger);

    public static IRawPrintTransport Create(
        string? environmentName, string? sinkDirectory, ILogger? logger = null)
    {
        var normalizedName = environmentName?.Trim();
        // Trimmed and case-insensitive, so " e2e " selects the file sink, with a validated
        // directory and no fallback to the spooler.
        if (string.Equals(normalizedName, "E2E", StringComparison.OrdinalIgnoreCase))
        {
            return new AtomicFileRawPrintTransport(
                BridgeRuntimeEnvironment.ValidateE2EPrintSinkDirectory(sinkDirectory));
        }

        // Development may redirect to a sink directory when one is configured.
        if (string.Equals(normalizedName, "Development", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(sinkDirectory))
        {
            return new AtomicFileRawPrintTransport(sinkDirectory);
        }

        // Any other case, including a null name or Development without a sink directory, prints
        // through the Windows spooler.
        return new WinSpoolRawPrintTransport(logger);
    }
}
