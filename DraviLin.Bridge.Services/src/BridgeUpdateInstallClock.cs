/*
 * Keeps update timing facts in one JSON file in the data folder: the first sighting of each
 * release version, the last automatic install and the last noted unsent work. Every member works
 * under one lock, loads the state into a cache on first use and, after a change, writes the whole
 * record back. Once a load completes the file is not read again, so later edits to it from outside
 * are not seen. The canary flag is not part of that record and is read from a marker file's
 * existence on each access.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// What the update decisions remember across restarts, in the Bridge's data folder: when each
/// release was first seen, the last automatic install, the unsent work last noted, and whether
/// this install is a canary (a "canary" file in the data folder).
/// </summary>
internal sealed class BridgeUpdateInstallClock
{
    internal const string FileName = "update-install-clock.json";
    internal const string CanaryMarkerFileName = "canary";

    private readonly string _dataPath;
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes loading, mutation and saving, so two callers noting the same new version cannot
    /// both record a first sighting.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Cached state; null until the first Load completes, then reused by every later call.
    /// </summary>
    private State? _state;

    internal BridgeUpdateInstallClock(string dataPath, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataPath);
        _dataPath = dataPath;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    internal sealed record AutomaticInstall(string Version, DateTimeOffset At);

    private sealed record State(
        Dictionary<string, DateTimeOffset> Seen,
        AutomaticInstall? LastAutomaticInstall,
        BridgeUpdateUnsentWork? LastSeenUnsent);

    /// <summary>
    /// Checked against the disk on every read, so adding or removing the marker takes effect
    /// without a restart.
    /// </summary>
    internal bool IsCanary => File.Exists(Path.Combine(_dataPath, CanaryMarkerFileName));

    internal AutomaticInstall? LastAutomaticInstall
    {
        get
        {
            lock (_gate)
            {
                return Load().LastAutomaticInstall;
            }
        }
    }

    internal BridgeUpdateUnsentWork? LastSeenUnsent
    {
        get
        {
            lock (_gate)
            {
                return Load().LastSeenUnsent;
            }
        }
    }

    /// <summary>The first time <paramref name="version"/> was seen, recording <paramref name="now"/> when it is new.</summary>
    internal DateTimeOffset NoteSeen(string version, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        lock (_gate)
        {
            var state = Load();
            // The dictionary ignores case, so a version spelled "1.2.0-Beta" finds one first
            // recorded as "1.2.0-beta".
            if (state.Seen.TryGetValue(version, out var seenAt))
            {
                return seenAt;
            }

            // Mutates the cached dictionary in place; the cache already holds the new time even if
            // the save below fails.
            state.Seen[version] = now;
            Save(state);
            return now;
        }
    }

    internal void NoteUnsent(BridgeUpdateUnsentWork unsent)
    {
        ArgumentNullException.ThrowIfNull(unsent);
        lock (_gate)
        {
            // The with expression copies the record, but the copy shares the same Seen dictionary;
            // the new record becomes the cache before it is saved.
            Save(_state = Load() with { LastSeenUnsent = unsent });
        }
    }

    internal void NoteAutomaticInstall(string version, DateTimeOffset at)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        lock (_gate)
        {
            Save(_state = Load() with { LastAutomaticInstall = new AutomaticInstall(version, at) });
        }
    }

    private State Load()
    {
        if (_state is not null)
        {
            return _state;
        }

        try
        {
            var path = Path.Combine(_dataPath, FileName);
            if (File.Exists(path) && JsonSerializer.Deserialize<State>(File.ReadAllText(path)) is { } read)
            {
                // The deserialized dictionary uses the default case-sensitive comparer, so it is
                // rebuilt case-insensitive; a missing Seen becomes empty.
                return _state = read with { Seen = new Dictionary<string, DateTimeOffset>(read.Seen ?? new(), StringComparer.OrdinalIgnoreCase) };
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only read, access and parse failures are absorbed; any other exception leaves the
            // cache null, so the next call tries the file again.
            _logger.LogWarning(exception, "The Bridge update install clock could not be read; it starts again.");
        }

        // A missing file, a file that parses to null, or a failed read all start from empty state,
        // which is cached like a loaded one.
        return _state = new State(new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase), null, null);
    }

    private void Save(State state)
    {
        Directory.CreateDirectory(_dataPath);
        // A failed save is only logged and never throws, so the in-memory state stays ahead of the
        // file until a later save succeeds.
        if (!BridgeDataFolderFile.TryReplace(_dataPath, FileName, JsonSerializer.Serialize(state)))
        {
            _logger.LogWarning("The Bridge update install clock could not be saved.");
        }
    }
}
