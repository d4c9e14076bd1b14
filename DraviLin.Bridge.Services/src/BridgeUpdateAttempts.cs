/*
 * Persists per-version update attempt counters in a JSON file under the data directory and decides
 * when the next update start may run. Callers record a start with NoteStarted, ask IsDue before
 * starting again, reset the back-off with ClearStarted, count failed results with NoteFailedRun
 * and claim the one-time report with TryMarkFailureReported. Each of these takes _gate, loads the
 * file once into a cached dictionary, and rewrites the whole file after each change it makes.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

// Keeps, per version and on disk, the Bridge's update attempts: when the next start is due, how many runs have
// failed, and whether the failure has been reported.
internal sealed class BridgeUpdateAttempts
{
    internal BridgeUpdateAttempts(string dataDirectory, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        _path = Path.Combine(dataDirectory, FileName);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    internal const string FileName = "update-attempts.json";

    internal const int FailedRunsBeforeReport = 3;

    /// <summary>
    /// Back-off after the Nth start is RetryDelays[min(N, 4) - 1]: after the first start the wait
    /// is 5 minutes, after the second 15, and after the fourth and every later one an hour.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
    ];

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // At most this many versions keep their counts; the others are dropped.
    private const int MaximumVersions = 8;

    private readonly string _path;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private Dictionary<string, Attempt>? _attempts;

    internal bool IsDue(string version, DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            // A version never started, reset by ClearStarted, or whose last start lies after
            // nowUtc, as when the clock moved back, is due at once.
            if (!LoadLocked().TryGetValue(version, out var attempt) || attempt.Starts == 0
                || attempt.LastStartedUtc is not { } lastStarted || nowUtc < lastStarted)
            {
                return true;
            }

            // Example: Starts = 6 clamps to 4, so the index is 3 and the wait is one hour; Starts
            // = 1 gives index 0 and 5 minutes.
            return nowUtc - lastStarted >= RetryDelays[Math.Min(attempt.Starts, RetryDelays.Length) - 1];
        }
    }

    internal void NoteStarted(string version, DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            var attempt = Current(version);
            Update(version, attempt with { Starts = attempt.Starts + 1, LastStartedUtc = nowUtc });
        }
    }

    internal void ClearStarted(string version)
    {
        lock (_gate)
        {
            if (!LoadLocked().TryGetValue(version, out var attempt) || attempt.Starts == 0)
            {
                return;
            }

            Update(version, attempt with { Starts = 0, LastStartedUtc = null });
        }
    }

    // Each result is counted once, recognised by its time.
    internal int? NoteFailedRun(string version, DateTimeOffset resultAtUtc)
    {
        lock (_gate)
        {
            var attempt = Current(version);
            // Only the last counted time is kept, so a repeat of the most recent result returns
            // null without changing the count.
            if (attempt.LastCountedResultUtc == resultAtUtc)
            {
                return null;
            }

            attempt = attempt with { FailedRuns = attempt.FailedRuns + 1, LastCountedResultUtc = resultAtUtc };
            Update(version, attempt);
            return attempt.FailedRuns;
        }
    }

    internal bool TryMarkFailureReported(string version)
    {
        lock (_gate)
        {
            var attempt = Current(version);
            // Returns true once per version while its record lasts, so a failure is reported at
            // most once.
            if (attempt.FailureReported)
            {
                return false;
            }

            Update(version, attempt with { FailureReported = true });
            return true;
        }
    }

    private Attempt Current(string version)
        => LoadLocked().TryGetValue(version, out var attempt) ? attempt : new Attempt(0, null, 0, null, false);

    private void Update(string version, Attempt attempt)
    {
        var attempts = LoadLocked();
        attempts[version] = attempt;
        // The just-updated version is exempt; when the map exceeds eight entries, the surplus is
        // taken from the start of the dictionary's enumeration order, so nine entries drop one.
        // ToArray copies the keys first, since removing while enumerating would throw.
        foreach (var obsolete in attempts.Keys.Where(key => !string.Equals(key, version, StringComparison.Ordinal))
                     .Take(Math.Max(0, attempts.Count - MaximumVersions)).ToArray())
        {
            attempts.Remove(obsolete);
        }

        // Writing to a side file and moving it over the target keeps a half-written file from
        // replacing the last good one.
        var temporary = _path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temporary, JsonSerializer.Serialize(attempts, JsonOptions));
            File.Move(temporary, _path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The in-memory change stands even though the write failed; the next successful Update
            // writes it along with later changes.
            _logger.LogWarning(exception, "The Bridge could not note its update attempt");
        }
    }

    // Once loaded, the counts in memory stay authoritative even if a later write fails; an unreadable file starts
    // the count again.
    private Dictionary<string, Attempt> LoadLocked()
    {
        if (_attempts is not null)
        {
            return _attempts;
        }

        Dictionary<string, Attempt>? loaded = null;
        try
        {
            if (File.Exists(_path))
            {
                // A file holding JSON null deserializes to null and, like a missing or unreadable
                // file, yields an empty ordinal map.
                loaded = JsonSerializer.Deserialize<Dictionary<string, Attempt>>(File.ReadAllText(_path), JsonOptions);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogInformation(exception, "The Bridge could not read its update attempts; it starts counting again");
        }

        return _attempts = loaded ?? new Dictionary<string, Attempt>(StringComparer.Ordinal);
    }

    private sealed record Attempt(
        int Starts,
        DateTimeOffset? LastStartedUtc,
        int FailedRuns,
        DateTimeOffset? LastCountedResultUtc,
        bool FailureReported);
}
