/*
 * Decide reads the saved record, chooses whether to defer, and writes back a new record. It
 * returns null to defer, or a reason string otherwise. An instance is a three-state gate. Open
 * moves it from Closed to Open, TryAcceptHandoff moves it from Open to HandedOff exactly once, and
 * WaitForHandoffAsync waits and then closes the gate if no handoff came. A handoff is accepted
 * only after Open has run.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Decides at service start whether an already staged install is put off,
/// and holds the one-time handoff gate with its 60 s wait budget. The last
/// start time and the last tried release live in one file inside the
/// service data directory, so a quick restart or a release tried recently
/// is not deferred again.
/// </summary>
internal sealed class BridgeServiceBootUpdate
{
    internal const string FileName = "service-boot-update.json";

    internal static readonly TimeSpan HandoffWait = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan RestartLoopWindow = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan RetryAfterTriedRelease = TimeSpan.FromMinutes(30);

    private const int ClosedState = 0;
    private const int OpenState = 1;
    private const int HandedOffState = 2;

    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly TaskCompletionSource _handedOff =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private int _state;

    internal static string? Decide(
        string dataDirectory,
        string? stagedVersion,
        DateTimeOffset nowUtc)
    {
        var path = Path.Combine(dataDirectory, FileName);
        var record = Read(path);
        // Deferral needs three things: a staged release, no start within the last 5 minutes, and
        // that release not tried in the last 30 minutes. Example: staged "2.1" tried at 10:00,
        // last start 10:00, now 10:20. The start test passes because 20 ≥ 5, but the retry test
        // fails because 20 < 30, so there is no deferral.
        var defer = stagedVersion is not null
            && (record?.LastStartUtc is not { } lastStart
                || nowUtc - lastStart >= RestartLoopWindow)
            && (record?.TriedVersion != stagedVersion
                || record.TriedAtUtc is not { } triedAt
                || nowUtc - triedAt >= RetryAfterTriedRelease);
        // The start time is always refreshed. Only a deferral marks the staged release as tried
        // now; otherwise the earlier tried fields are carried over.
        var next = defer
            ? new Record(nowUtc, stagedVersion, nowUtc)
            : new Record(
                nowUtc,
                record?.TriedVersion,
                record?.TriedAtUtc);
        // A failed write returns a reason instead of null, even when every test above said to
        // defer.
        if (!TryWrite(path, next))
        {
            return stagedVersion is null
                ? "no_staged_release"
                : "start_record_unavailable";
        }

        if (defer)
        {
            return null;
        }

        // The restart reason takes precedence. In the 10:20 example the last start is 20 minutes
        // old, so the result is "release_tried_at_a_recent_start".
        return stagedVersion is null
            ? "no_staged_release"
            : record?.LastStartUtc is { } recentStart
                && nowUtc - recentStart < RestartLoopWindow
                ? "started_again_within_five_minutes"
                : "release_tried_at_a_recent_start";
    }

    internal void Open()
    {
        // Only Closed moves to Open, so calling this after a handoff leaves HandedOff in place.
        Interlocked.CompareExchange(ref _state, OpenState, ClosedState);
    }

    internal bool TryAcceptHandoff()
    {
        // Only the first call after Open succeeds. Calls made before Open, or after a handoff or
        // close, return false.
        if (Interlocked.CompareExchange(
                ref _state,
                HandedOffState,
                OpenState) != OpenState)
        {
            return false;
        }

        _handedOff.TrySetResult();
        return true;
    }

    internal async Task<bool> WaitForHandoffAsync(
        TimeSpan wait,
        CancellationToken cancellationToken)
    {
        try
        {
            // Timeout and cancellation are swallowed, because the outcome is read from the state
            // below rather than from the wait.
            await _handedOff.Task.WaitAsync(wait, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        catch (OperationCanceledException)
        {
        }

        // If the gate is still Open, it is closed so that later handoffs are refused. If a handoff
        // landed after the timeout but before this exchange, the state is HandedOff and the method
        // still returns true.
        return Interlocked.CompareExchange(
                ref _state,
                ClosedState,
                OpenState) == HandedOffState;
    }

    private static Record? Read(string path)
    {
        try
        {
            // A missing, unreadable or malformed file, or a file holding JSON null, yields null,
            // which Decide treats as no earlier start and no tried release.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Record>(
                    File.ReadAllText(path),
                    JsonOptions)
                : null;
        }
        catch (Exception ex)
            when (ex is IOException
                or UnauthorizedAccessException
                or JsonException)
        {
            return null;
        }
    }

    private static bool TryWrite(string path, Record record)
    {
        try
        {
            var directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            // The record is written to a side file and then moved over the target. A reader
            // therefore sees either the whole old record or the whole new one.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(record, JsonOptions));
            File.Move(temporaryPath, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
            when (ex is IOException
                or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal sealed record Record(
        DateTimeOffset? LastStartUtc,
        string? TriedVersion,
        DateTimeOffset? TriedAtUtc);
}
