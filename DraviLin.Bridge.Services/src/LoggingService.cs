using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DraviLin.Bridge.Utils;
using Microsoft.Extensions.Logging;
using Serilog;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bridge logging service with rolling logs and sensitive data masking
/// Caps log file size and log file count to prevent disk full
/// Security: KVKK compliance - masks sensitive data before logging
/// </summary>
public class LoggingService : IDisposable
{
    private Serilog.Core.Logger _logger;
    private string _logPath;
    // Log rotation and cleanup configuration
    private const int MaxLogFileSizeMB = 5;
    /// <summary>
    /// Applies to Serilog's retention and to the startup cleanup alike.
    /// </summary>
    private const int MaxLogFiles = 7;
    private const int MaxLogRetentionDays = 14;
    private bool _disposed = false;
    private bool _initialized;
    private bool _eventLogAvailable = true;

    public LoggingService(ConfigurationService configService)
    {
        // This logger writes nowhere, so anything logged before Initialize is dropped.
        _logPath = configService.GetLogsPath();

        // Initialize logger (non-static)
        _logger = new LoggerConfiguration()
            .CreateLogger();  // Placeholder, will be replaced in Initialize
    }

    public void Initialize()
    {
        // Repeated calls are ignored once setup has finished.
        if (_initialized)
            return;

        try
        {
            Directory.CreateDirectory(_logPath);
        }
        catch (Exception)
        {
            // Fallback to temp directory if ProgramData not accessible
            _logPath = Path.Combine(Path.GetTempPath(), "DraviLin", "Bridge", "logs");
            Directory.CreateDirectory(_logPath);
        }

        // Cleanup runs before the file sink opens, so the active file is not in use while it is
        // being deleted.
        CleanupOldLogs();

        // Configure Serilog file logging with masked sensitive data
        // retainedFileCountLimit (max 7 files) and fileSizeLimitBytes (5 MB) prevent disk full
        var newLogger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(_logPath, "bridge-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: MaxLogFileSizeMB * 1024 * 1024,
                shared: true,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: MaxLogFiles,
                retainedFileTimeLimit: TimeSpan.FromDays(MaxLogRetentionDays))
            .CreateLogger();

        // Replace the placeholder logger
        _logger.Dispose();
        _logger = newLogger;

        // Also set static logger for convenience
        Log.Logger = newLogger;

        // Event Log availability check
        try
        {
            // Creating a source usually needs administrator rights, so a failure here turns event
            // log writes off for the lifetime of this instance.
            if (!EventLog.SourceExists("DraviLin Bridge"))
            {
                EventLog.CreateEventSource("DraviLin Bridge", "Application");
            }
        }
        catch
        {
            _eventLogAvailable = false;
        }

        _initialized = true;
    }

    public void LogInfo(string message, bool maskSensitive = true)
    {
        var maskedMessage = maskSensitive ? SecurityHelper.MaskSensitiveData(message) : message;
        // The message goes in as the template, so any braces left after masking are parsed as
        // template properties.
        _logger.Information(maskedMessage);
    }

    public void LogWarning(string message, bool maskSensitive = true)
    {
        var maskedMessage = maskSensitive ? SecurityHelper.MaskSensitiveData(message) : message;
        _logger.Warning(maskedMessage);

        // Also write to Windows Event Log
        TryWriteToEventLog(maskedMessage, EventLogEntryType.Warning);
    }

    public void LogError(string message, Exception? ex = null, bool maskSensitive = true)
    {
        var maskedMessage = maskSensitive ? SecurityHelper.MaskSensitiveData(message) : message;

        if (ex != null)
        {
            _logger.Error(ex, maskedMessage);
            // Mask exception details too
            var exMessage = maskSensitive ? SecurityHelper.MaskSensitiveData(ex.Message) : ex.Message;
            TryWriteToEventLog($"{maskedMessage}: {exMessage}", EventLogEntryType.Error);
        }
        else
        {
            _logger.Error(maskedMessage);
            TryWriteToEventLog(maskedMessage, EventLogEntryType.Error);
        }
    }

    public void LogDebug(string message, bool maskSensitive = true)
    {
        var maskedMessage = maskSensitive ? SecurityHelper.MaskSensitiveData(message) : message;
        // The file logger's minimum level is Information, so debug messages are dropped.
        _logger.Debug(maskedMessage);
    }

    /// <summary>
    /// Creates Serilog ILoggerFactory for use with Microsoft.Extensions.Logging dependency injection.
    /// </summary>
    public ILoggerFactory CreateLoggerFactory()
    {
        return Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
        {
            // dispose is false because this service owns the logger and releases it in Dispose.
            builder.AddSerilog(_logger, dispose: false);
            builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug);
        });
    }

    /// <summary>
    /// Get the latest log entries (for UI display)
    /// </summary>
    public string GetLatestLogs(int lines = 100)
    {
        try
        {
            var targetLines = Math.Max(1, lines);
            // The newest file is picked by last write time, and the name breaks ties.
            var currentLogFile = Directory.GetFiles(_logPath, "bridge-*.log*")
                .OrderByDescending(f => File.GetLastWriteTime(f))
                .ThenByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (currentLogFile.Length == 0)
                return "No logs available";

            // Read from the end instead of loading the whole file
            using var fs = new FileStream(currentLogFile[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // Read backwards from the end to find the last N lines
            var fileLength = fs.Length;
            var lineCount = 0;
            var buffer = new byte[4096];

            // Skip backwards to approximate where the last N lines start
            var position = 0L;
            var seekPosition = fileLength;
            // Reads 4 KB chunks backwards from the end and counts line breaks until the start of
            // the last N lines is found.
            while (seekPosition > 0 && lineCount <= targetLines)
            {
                var bytesToRead = (int)Math.Min(buffer.Length, seekPosition);
                seekPosition -= bytesToRead;
                fs.Position = seekPosition;
                fs.ReadExactly(buffer.AsSpan(0, bytesToRead));

                for (var i = bytesToRead - 1; i >= 0; i--)
                {
                    // A line feed that is the final byte of the file ends the last line, so it is
                    // not counted as a line boundary.
                    if (buffer[i] == '\n' && seekPosition + i != fileLength - 1)
                    {
                        lineCount++;
                        if (lineCount == targetLines)
                        {
                            // If fewer than N line breaks are found, position stays 0 and the
                            // whole file is read.
                            position = seekPosition + i + 1;
                            break;
                        }
                    }
                }

                if (lineCount == targetLines)
                    break;
            }

            // Read the last N lines in order without loading the full file into memory.
            fs.Position = position;
            using var reader = new StreamReader(fs);
            var tail = new Queue<string>(targetLines);
            string? logLine;
            while ((logLine = reader.ReadLine()) != null)
            {
                // The queue keeps only the last N lines, even if the backward scan started too
                // early.
                if (tail.Count >= targetLines)
                    tail.Dequeue();
                tail.Enqueue(logLine);
            }

            // On an empty file this returns an empty string, not the no-logs text.
            return string.Join(Environment.NewLine, tail);
        }
        catch (Exception ex)
        {
            return $"Error reading logs: {ex.Message}";
        }
    }

    public void OpenLogFolder()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = _logPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Goes only to the file log and never to the event log.
            _logger.Warning(ex, "Failed to open log folder");
        }
    }

    private void TryWriteToEventLog(string message, EventLogEntryType type)
    {
        if (!_eventLogAvailable)
            return;

        try
        {
            EventLog.WriteEntry("DraviLin Bridge", message, type);
        }
        catch (Exception ex)
        {
            // After a single failed write, no more attempts are made, so a temporary fault stops
            // event log output until restart.
            _eventLogAvailable = false;
            // This warning goes through _logger and not LogWarning, so it cannot recurse back into
            // the event log.
            _logger.Warning(ex, "Event Log write failed, disabling Event Log integration");
        }
    }

    /// <summary>
    /// Delete old log files
    /// Count-based cleanup prevents disk full from many log files
    /// </summary>
    private void CleanupOldLogs()
    {
        try
        {
            if (!Directory.Exists(_logPath))
                return;

            var cutoffDate = DateTime.UtcNow.AddDays(-MaxLogRetentionDays);
            var logFiles = Directory.GetFiles(_logPath, "bridge-*.log*");

            // Delete old files by date
            foreach (var file in logFiles)
            {
                var fileInfo = new FileInfo(file);
                // Uses the file's last write time, not the date in its name.
                if (fileInfo.LastWriteTimeUtc < cutoffDate)
                {
                    fileInfo.Delete();
                }
            }

            // Enforce max log files count
            var remainingFiles = Directory.GetFiles(_logPath, "bridge-*.log*")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToArray();

            if (remainingFiles.Length > MaxLogFiles)
            {
                // Only the 7 most recently written files are kept.
                foreach (var file in remainingFiles.Skip(MaxLogFiles))
                {
                    file.Delete();
                }
            }
        }
        catch
        {
            // Silent fail for cleanup
        }
    }

    public void Dispose()
    {
        // Only the first call disposes the logger; later calls do nothing.
        if (_disposed)
            return;
        _disposed = true;

        try
        {
            _logger.Dispose();
        }
        catch
        {
            // Best-effort disposal during pipe/service teardown.
        }
    }
}
