using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Starts the Bridge's scheduled update task from inside the Bridge service. The task installs the
/// release outside the service, because the update stops and restarts the service it updates.
/// </summary>
internal static class BridgeServiceUpdateApplier
{
    /// <summary>Starts the update task: it finds a release, downloads it, and asks the service to
    /// stop before installing it.</summary>
    internal static bool TryStartUpdate(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // An update run clears any pending repair request first, so the task installs a release
        // instead of taking the repair-only path.
        ClearRepairRequest(BridgeMachineInstallLayout.Default.DataRoot);
        return StartTask(logger);
    }

    /// <summary>Starts the task for a firewall repair alone: it provisions the firewall rule of the
    /// machine and installs nothing. The request file tells the task that this run is a repair.</summary>
    internal static bool TryStartRepair(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // The request is written before the task starts, because the task reads it at the top of
        // its run.
        if (!WriteRepairRequest(BridgeMachineInstallLayout.Default.DataRoot, DateTimeOffset.UtcNow))
        {
            logger.LogInformation("The firewall repair request could not be written; the repair waits.");
            return false;
        }

        return StartTask(logger);
    }

    /// <summary>A repair request is good for this long. Its content is the time it was written.</summary>
    internal static readonly TimeSpan RepairRequestValidity = TimeSpan.FromMinutes(15);

    internal const string RepairRequestFileName = "lan-firewall-repair.request";

    internal static bool WriteRepairRequest(string dataRoot, DateTimeOffset nowUtc)
    {
        try
        {
            // The content is the write time in round-trip form, which TakeRepairRequest parses
            // back with RoundtripKind.
            return BridgeDataFolderFile.TryReplace(
                dataRoot,
                RepairRequestFileName,
                nowUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A request that cannot be written is reported as false, and the caller then never
            // starts the task.
            return false;
        }
    }

    internal static void ClearRepairRequest(string dataRoot)
    {
        try
        {
            // Deleting a file that is not there throws nothing, so clearing twice is harmless.
            File.Delete(Path.Combine(dataRoot, RepairRequestFileName));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    /// <summary>Takes the repair request: true when a valid one existed. Every request is removed
    /// by this read, whatever it held, so no stale one survives into a second run.</summary>
    internal static bool TakeRepairRequest(string dataRoot, DateTimeOffset nowUtc)
    {
        var path = Path.Combine(dataRoot, RepairRequestFileName);
        try
        {
            var information = new FileInfo(path);
            if (!information.Exists)
            {
                return false;
            }

            // A reparse point is never read, and neither is a file of 256 bytes or more; such a
            // file still counts as taken and is removed.
            var usable = (information.Attributes & FileAttributes.ReparsePoint) == 0
                         && information.Length < 256;
            var content = usable ? File.ReadAllText(path) : string.Empty;
            // The file is removed before the content is judged, so a bad or stale request cannot
            // be taken on a later run.
            ClearRepairRequest(dataRoot);
            // The time may be at most one minute ahead of now, and at most RepairRequestValidity
            // old. For example, a request written at 10:00 is valid until 10:15.
            return usable
                   && DateTimeOffset.TryParse(
                           content.Trim(),
                           System.Globalization.CultureInfo.InvariantCulture,
                           System.Globalization.DateTimeStyles.RoundtripKind,
                           out var requestedAtUtc)
                   && requestedAtUtc <= nowUtc.AddMinutes(1)
                   && nowUtc - requestedAtUtc <= RepairRequestValidity;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The file is also removed after a read failure, so one that cannot be read does not
            // block later runs.
            ClearRepairRequest(dataRoot);
            return false;
        }
    }

    /// <summary>Starts the Bridge's own update task once. Never fails the running service: an
    /// update that does not start this time is still wanted the next time.</summary>
    private static bool StartTask(ILogger logger)
    {
        try
        {
            // A null type without an exception means Task Scheduler has no COM registration on
            // this machine.
            var taskType = Type.GetTypeFromProgID("Schedule.Service", throwOnError: false);
            if (taskType is null)
            {
                logger.LogWarning("The Task Scheduler is not available; the Bridge service cannot update itself.");
                return false;
            }

            dynamic service = Activator.CreateInstance(taskType)!;
            service.Connect();
            dynamic folder = service.GetFolder("\\");
            dynamic task = folder.GetTask(TaskName);
            // Run(null) starts the task with no parameters; this call does not wait for the task
            // to finish.
            task.Run(null);
            logger.LogInformation("The Bridge service started its update task.");
            return true;
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException
                                              or UnauthorizedAccessException
                                              or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                              or FileNotFoundException)
        {
            logger.LogWarning(exception, "The Bridge service could not start its update task.");
            return false;
        }
    }

    internal const string TaskName = "DraviLin Bridge Update";

    /// <summary>The feed the Bridge's releases are read from.</summary>
    internal const string FeedUrl = "https://api.pos-vendor.example/api/BridgeInstaller/Releases";
}
