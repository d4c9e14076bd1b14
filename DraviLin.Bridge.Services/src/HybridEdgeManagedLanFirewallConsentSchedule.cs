/*
 * Throttles a visible firewall permission prompt to one per day, persisting the last prompt time
 * in a state file. TryBeginPrompt runs under a lock, lazily reads the stored time once, and then
 * either refuses or records the current time in memory and on disk. Read failures and unparseable
 * text count as no earlier prompt, while write failures leave only the in-memory throttle.
 */
namespace DraviLin.Bridge.Services;

using System.Globalization;

/// <summary>
/// Limits a visible Windows Firewall permission prompt to one exposure per day.
/// </summary>
internal sealed class HybridEdgeManagedLanFirewallConsentSchedule
{
    internal const string StateFileName = "managed-lan-firewall-consent.v1.txt";
    internal static readonly TimeSpan ConsentInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// Resolved again on every read and write; a null path turns persistence off.
    /// </summary>
    private readonly Func<string?> _resolveStatePath;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private DateTimeOffset? _lastPromptUtc;
    private bool _loaded;

    public HybridEdgeManagedLanFirewallConsentSchedule(
        Func<string?> resolveStatePath,
        TimeProvider? timeProvider = null)
    {
        _resolveStatePath = resolveStatePath;
        _time = timeProvider ?? TimeProvider.System;
    }

    internal bool TryBeginPrompt()
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow().ToUniversalTime();
            if (!_loaded)
            {
                _loaded = true;
                _lastPromptUtc ??= ReadLastPrompt();
            }

            // A stored time later than now, as after a clock moved back, does not block. Example:
            // last at 10:00, now 09:00 next day gives 23 hours, so it refuses.
            if (_lastPromptUtc is { } last &&
                last <= now &&
                now - last < ConsentInterval)
            {
                return false;
            }

            // Memory is updated before the write, so the throttle still holds for this instance if
            // the write fails.
            _lastPromptUtc = now;
            WriteLastPrompt(now);
            return true;
        }
    }

    private DateTimeOffset? ReadLastPrompt()
    {
        try
        {
            var path = _resolveStatePath();
            if (path is null || !File.Exists(path)) return null;
            var text = File.ReadAllText(path).Trim();
            // Parses the round-trip "O" text that WriteLastPrompt produces.
            return DateTimeOffset.TryParseExact(
                text,
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed)
                ? parsed.ToUniversalTime()
                : null;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    private void WriteLastPrompt(DateTimeOffset promptUtc)
    {
        try
        {
            var path = _resolveStatePath();
            if (path is not null)
            {
                File.WriteAllText(path, promptUtc.ToString("O", CultureInfo.InvariantCulture));
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // A one-day prompt throttle must not take the bridge down when Windows denies
            // writes to the state file.
        }
    }
}
