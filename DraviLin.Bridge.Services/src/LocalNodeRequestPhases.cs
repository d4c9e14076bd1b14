using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A request-scoped stopwatch without a global event collector.
/// Correction mode needs immediate, low-overhead phase data; the ambient value is isolated per
/// async request.
/// </summary>
internal sealed class LocalNodeRequestPhases
{
    private readonly object _gate = new();
    private readonly List<string> _order = [];
    private readonly Dictionary<string, (int Count, double Milliseconds)> _totals = new(StringComparer.Ordinal);
    private const int MaximumNames = 128;
    private long _lastStepAt = Stopwatch.GetTimestamp();

    private static readonly AsyncLocal<LocalNodeRequestPhases?> CurrentPhases = new();

    internal static LocalNodeRequestPhases? Current => CurrentPhases.Value;

    internal static void Begin()
    {
        // Assigning in the caller's async flow makes the instance visible to that flow and to work
        // started from it after this call, not to the caller's parent.
        CurrentPhases.Value = new LocalNodeRequestPhases();
    }

    internal static void Step(string name)
    {
        LocalNodeRequestPhases? phases = CurrentPhases.Value;
        if (phases is null)
        {
            return;
        }
        long now = Stopwatch.GetTimestamp();
        // Exchange makes each elapsed interval start where the previous step ended, so concurrent
        // steps in one request never count the same span twice.
        long previous = Interlocked.Exchange(ref phases._lastStepAt, now);
        // Each step is charged with the time since the previous step or since construction; for
        // example steps at 5 ms and 12 ms record 5 and 7.
        phases.Add(name, Stopwatch.GetElapsedTime(previous, now).TotalMilliseconds);
    }

    internal void Add(string name, double milliseconds)
    {
        lock (_gate)
        {
            if (_totals.TryGetValue(name, out (int Count, double Milliseconds) existing))
            {
                // Repeated names accumulate, so "db" stepped twice for 3 and 4 ms totals 7 ms with
                // count 2.
                _totals[name] = (existing.Count + 1, existing.Milliseconds + milliseconds);
                return;
            }
            // The fixed list and dictionary keep a stray caller's names bounded.
            // The local node creates a small request-specific set.
            if (_totals.Count >= MaximumNames)
            {
                return;
            }
            _order.Add(name);
            _totals.Add(name, (1, milliseconds));
        }
    }

    internal bool TryGet(string name, out double milliseconds)
    {
        lock (_gate)
        {
            if (_totals.TryGetValue(name, out (int Count, double Milliseconds) value))
            {
                milliseconds = value.Milliseconds;
                return true;
            }
        }
        milliseconds = 0;
        return false;
    }

    public override string ToString()
    {
        lock (_gate)
        {
            if (_order.Count == 0)
            {
                // An empty timing prints a single dash so log lines keep a value.
                return "-";
            }
            StringBuilder builder = new();
            foreach (string name in _order)
            {
                (int count, double milliseconds) = _totals[name];
                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }
                // Values are rounded to whole milliseconds with invariant culture, giving output
                // such as "parse=3 db=7/2", where "/2" is the step count.
                builder.Append(name).Append('=')
                    .Append(Math.Round(milliseconds).ToString(CultureInfo.InvariantCulture));
                if (count > 1)
                {
                    builder.Append('/').Append(count.ToString(CultureInfo.InvariantCulture));
                }
            }
            return builder.ToString();
        }
    }
}
