/*
 * Builds an in-memory zip for support use that holds a manifest and a diagnostics JSON document.
 * The public entry point reads the configuration and opens the archive. It then writes the
 * manifest, which lists what is included and excluded, and then the diagnostics. Diagnostics cover
 * the service mode, which database and WAL/SHM files exist, the identity database's size and a
 * capped count of log files. The finished bytes, a timestamped file name and the entry names are
 * returned together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed record LocalNodeSupportExportResult(
    string FileName,
    string ContentType,
    byte[] Content,
    IReadOnlyList<string> Entries);

public sealed class LocalNodeSupportExportService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly ConfigurationService _configurationService;
    private readonly ILogger<LocalNodeSupportExportService> _logger;
    private readonly HybridEdgeManagedLanGatewayStatusProvider? _managedLanGatewayStatus;

    public LocalNodeSupportExportService(
        ConfigurationService configurationService,
        ILogger<LocalNodeSupportExportService> logger,
        HybridEdgeManagedLanGatewayStatusProvider? managedLanGatewayStatus = null)
    {
        _configurationService = configurationService;
        _logger = logger;
        _managedLanGatewayStatus = managedLanGatewayStatus;
    }

    public async Task<LocalNodeSupportExportResult> CreateExportAsync(CancellationToken cancellationToken = default)
    {
        var config = _configurationService.GetConfiguration();
        // EnsureDefaults is called before any LocalNode setting is read for the diagnostics.
        config.LocalNode.EnsureDefaults();
        var generatedAtUtc = DateTimeOffset.UtcNow;
        var entries = new List<string>();

        await using var memoryStream = new MemoryStream();
        // The archive must be disposed before ToArray so the zip's central directory is written.
        // leaveOpen keeps the memory stream usable afterwards.
        using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            await AddManifestAsync(archive, generatedAtUtc, cancellationToken).ConfigureAwait(false);
            // The entry list is kept in step by hand with the names passed to AddTextEntryAsync.
            entries.Add("manifest.json");
            await AddDiagnosticsAsync(archive, config, generatedAtUtc, cancellationToken).ConfigureAwait(false);
            entries.Add("diagnostics.json");
        }

        var fileName = CreateFileName(generatedAtUtc);
        _logger.LogInformation("Local Node support export created with {EntryCount} entries.", entries.Count);
        return new LocalNodeSupportExportResult(
            fileName,
            "application/zip",
            memoryStream.ToArray(),
            entries);
    }

    private async Task AddManifestAsync(ZipArchive archive, DateTimeOffset generatedAtUtc, CancellationToken cancellationToken)
    {
        var manifest = new
        {
            GeneratedAtUtc = generatedAtUtc,
            BridgeVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
            DiagnosticsFormat = "redacted-diagnostics-v2",
            IncludedDiagnostics = new[]
            {
                "non-identifying runtime and file-presence diagnostics",
            },
            ExcludedData = new[]
            {
                "SQLite database, WAL and SHM contents",
                "Bridge log contents",
                "config.dat",
                "business and user identifiers",
                "personal data",
                "tokens, API URLs and authorization headers",
            },
        };

        await AddTextEntryAsync(
                archive,
                "manifest.json",
                JsonSerializer.Serialize(manifest, JsonOptions),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task AddDiagnosticsAsync(ZipArchive archive, Configuration config, DateTimeOffset generatedAtUtc, CancellationToken cancellationToken)
    {
        var nodeDatabasePath = _configurationService.GetLocalNodeDatabasePath();
        var identityDatabasePath = _configurationService.GetLocalNodeIdentityDatabasePath();
        var logsPath = _configurationService.GetLogsPath();
        var logsPathPresent = Directory.Exists(logsPath);
        var logFileCount = logsPathPresent
            ? Directory.EnumerateFiles(logsPath, "bridge-*.log*").Take(101).Count()
            : 0;
        var managedLanDecision = _managedLanGatewayStatus?.GetDecision();
        // True only when a status provider exists, it returns a decision, and that decision
        // enables LAN access. A missing provider reports the loopback modes.
        var managedLanEnabled = managedLanDecision?.LanAccessEnabled == true;

        var diagnostics = new
        {
            GeneratedAtUtc = generatedAtUtc,
            Service = new
            {
                LocalNodeEnabled = config.LocalNode.Enabled,
                ExternalAccessMode = managedLanEnabled
                    ? "managed-lan-private-or-domain"
                    : "legacy-loopback-only",
                Port = config.LocalNode.Port,
                ListenerMode = managedLanEnabled
                    ? "managed-lan-https"
                    : "legacy-loopback-http",
                ManagedLanState = managedLanDecision?.State.ToString()
                    ?? HybridEdgeManagedLanGatewayState.LoopbackFallback.ToString(),
            },
            Files = new
            {
                NodeDatabasePresent = File.Exists(nodeDatabasePath),
                NodeDatabaseWalPresent = File.Exists(nodeDatabasePath + "-wal"),
                NodeDatabaseShmPresent = File.Exists(nodeDatabasePath + "-shm"),
                IdentityDatabase = new
                {
                    Present = File.Exists(identityDatabasePath),
                    Length = ReadRegularFileLength(identityDatabasePath),
                },
            },
            Logs = new
            {
                PathPresent = logFileCount > 0,
                FileCount = Math.Min(logFileCount, 100),
                TruncatedAtFileLimit = logFileCount > 100,
            },
        };

        await AddTextEntryAsync(
                archive,
                "diagnostics.json",
                JsonSerializer.Serialize(diagnostics, JsonOptions),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <remarks>
    /// Returns the length of a regular file, or null when the path is missing,
    /// a directory, a reparse point or cannot be read.
    /// </remarks>
    private static long? ReadRegularFileLength(string path)
    {
        try
        {
            // File.Exists is false for directories too. The attribute check below still catches
            // reparse points.
            if (!File.Exists(path)) return null;
            var attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.Directory)
                || attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }
            return new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    private static async Task AddTextEntryAsync(ZipArchive archive, string entryName, string content, CancellationToken cancellationToken)
    {
        // Each call adds a new entry. Calling it twice with the same name would put two entries
        // with that name in the archive.
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        await using var entryStream = entry.Open();
        // UTF-8 is written without a byte order mark. The writer is disposed before the entry
        // stream, so buffered text is flushed into the entry.
        await using var writer = new StreamWriter(entryStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        await writer.WriteAsync(content.AsMemory(), cancellationToken).ConfigureAwait(false);
    }

    private static string CreateFileName(DateTimeOffset generatedAtUtc)
    {
        // The name carries the UTC generation time to the second, so two exports created within
        // the same second get the same name.
        return $"renbevex-support-{generatedAtUtc:yyyyMMdd-HHmmss}.zip";
    }
}
