using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>How a run of the update task ended, persisted in the data directory so the
/// tray can report it afterwards.</summary>
internal sealed record BridgeUpdateTaskResult(
    string Outcome,
    string? Version,
    string? Reason,
    DateTimeOffset AtUtc)
{
    /// <summary>
    /// Both TryWrite and TryRead use this name inside the data directory.
    /// </summary>
    internal const string FileName = "update-task-result.json";

    /// <summary>The run could not complete; Reason carries what the updater said.</summary>
    internal const string Failed = "failed";

    /// <summary>The update was handed to the package manager.</summary>
    internal const string Installing = "installing";

    /// <summary>An install was refused because the Bridge was busy.</summary>
    internal const string Busy = "busy";

    /// <summary>Nothing newer than the running version is offered on the channel.</summary>
    internal const string NothingNewer = "nothing_newer";

    /// <summary>The release a run had staged is gone from the channel.</summary>
    internal const string Withdrawn = "withdrawn";

    /// <summary>
    /// The release a run had staged was replaced by a newer one on the channel.
    /// </summary>
    internal const string Superseded = "superseded";

    internal static void TryWrite(string dataDirectory, BridgeUpdateTaskResult result, ILogger logger)
    {
        var path = Path.Combine(dataDirectory, FileName);
        // Writes to a side file and then renames it over the record, so a reader never sees a
        // half-written record.
        var temporaryPath = path + ".tmp";
        try
        {
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(result, JsonOptions));
            // A leftover .tmp from a failed run is overwritten on the next write.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Logged at Information only; a lost record must not fail the update run.
            logger.LogInformation(exception, "The Bridge update task could not write how its run ended.");
        }
    }

    /// <summary>Null when there is no record or it could not be read.</summary>
    internal static BridgeUpdateTaskResult? TryRead(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, FileName);
        try
        {
            // Web defaults mean camelCase names and case-insensitive reads, matching the writer's
            // options.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<BridgeUpdateTaskResult>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt or locked record reads as no record.
            return null;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
