using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DraviLin.Bridge.Utils;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A warning or error the Bridge logs is grouped for Hata Takibi: one group per
/// distinct place and shape, how often it fired, and the first masked occurrence.
/// </summary>
internal sealed class BridgeErrorMonitoringCollector
{
    // Expected messages that would only add noise to the report.
    private static readonly string[] NoiseMessages =
    [
        "Hybrid Edge V3 operation admission remains disabled",
    ];
    /// <summary>
    /// Upper bound on groups held between reports. Further new shapes only raise DroppedCount.
    /// </summary>
    internal const int MaximumGroups = 200;
    /// <summary>
    /// Upper bound per Drain. The remaining groups stay for the next report.
    /// </summary>
    internal const int MaximumGroupsPerReport = 50;

    // Log lines with this event id carry the properties of a refused money operation.
    internal static readonly EventId MoneyRefusalEvent = new(5410, "MoneyRefusal");
    // Log lines with this event id report a command the cloud rejected for good.
    internal static readonly EventId TerminalRejectionEvent = new(5411, "TerminalRejection");
    private const string OwnCategory = "DraviLin.Bridge.Services.BridgeErrorMonitoring";

    // Properties of a money refusal line and the keys they travel under.
    private static readonly (string Property, string Value)[] MoneyRefusalValues =
    [
        ("OrderSyncId", "orderSyncId"),
        ("CommandType", "command"),
        ("Disposition", "disposition"),
        ("Reason", "reason"),
        ("RejectionCode", "rejectionCode"),
        ("KnownNotCommitted", "knownNotCommitted"),
        ("Amount", "amount"),
    ];

    // Diagnostic warnings whose structured properties travel with their group; an
    // unlisted message carries none.
    private static readonly string[] DiagnosticTemplates =
    [
        "Capability activation verification failed",
        "Hybrid edge cloud bundle fetch failed closed",
        "Hybrid edge forced cloud bundle refresh failed closed",
        "Hybrid edge cloud bundle refresh is failing",
        "Branch authority renewal did not complete",
        "bridge_update_failed",
        "Ticket layout fell back to the legacy renderer.",
        "A kitchen ticket printed menu lines without their menu.",
        "The operational read left out the local state of one order or stock source it could not merge",
        "Roster read preparation left a staff member without a usable copy.",
        "Cloud refused a Bridge step for good; the Bridge undid it.",
        "An automatic receipt printed on a fallback receipt printer.",
        "Hybrid Edge local print preparation unavailable.",
        "Kitchen change ticket was not built; the change is saved unprinted.",
        "Kitchen change ticket print authority unavailable; the change is saved unprinted.",
        "Cloud refused a local cash operation as final.",
        "A local cash operation was given up after Cloud kept not applying it.",
        "Command accepted without its local stock overlay; Cloud consumes the stock.",
        "Cloud-behind mark released before the Bridge held Cloud's copy. Stage={Stage}, Kind={Kind}, Reason={Reason}, Subject={Subject}",
        "Cloud order head above Cloud's own copy. Stage={Stage}, Kind={Kind}, Reason={Reason}, Subject={Subject}",
        "A history repair stopped after {Reads} reads: Cloud's copy of the order stays incomplete for the Bridge. The Bridge keeps what Cloud sent and reads the order again when Cloud changes it. Order={OrderSyncId}, Reason={Reason}, Missing={Kind}, Disposition={Stage}, Applied={Applied}, Replayed={Replayed}, Older={Older}, Deferred={Deferred}, Conflicts={Conflicts}, InvalidStates={InvalidStates}",
        "Order history page did not match the requested order. Stage={Stage:l}, Kind={Kind:l}, Requested={Requested:l}, Rows={Rows}, HasMore={HasMore}, FirstRow={FirstRow:l}, Mapped={Mapped:l}",
        "Cloud's copy of an order failed the Bridge's state check; the Bridge keeps its own copy. Stage={Stage}, Kind={Kind}, Reason={Reason}, Order={OrderSyncId}, Version={Version}",
    ];

    private static readonly (string Property, string Value)[] DiagnosticValues =
    [
        ("Stage", "stage"),
        ("Kind", "kind"),
        ("Reason", "reason"),
        ("Subject", "subject"),
    ];

    // Warnings matched by prefix, each with exactly the properties its own log line
    // carries.
    private static readonly (string Template, (string Property, string Value)[] Values)[] OwnDiagnosticValues =
    [
        (
            "A local operation is left out of the operational read",
            [
                ("BundleType", "bundle"),
                ("CommandType", "command"),
                ("TransportState", "transport"),
                ("Reason", "reason"),
                ("AggregateTypes", "aggregates"),
            ]),
        (
            "More local operations are left out of one operational read than Hata Takibi lists one by one",
            [
                ("BundleType", "bundle"),
                ("NotListed", "notListed"),
            ]),
        (
            "The floor read left out this Bridge's records of table moves or merges Cloud has already taken",
            [
                ("Failure", "failure"),
                ("LeftOutRecords", "leftOut"),
            ]),
        (
            "A stock write was evaluated on the stock read's view without the local operations that read leaves out",
            [
                ("Lane", "lane"),
                ("BundleType", "bundle"),
                ("LeftOut", "leftOut"),
                ("Pending", "pending"),
                ("Reasons", "reasons"),
                ("CloudOwnsAcknowledged", "cloudOwnsAcknowledged"),
                ("ExactBase", "exactBase"),
            ]),
    ];

    /// <summary>
    /// Guards _groups and _moneyRefusalWaiting. Every read and write of either happens under it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Group> _groups = new(StringComparer.Ordinal);
    private readonly TimeProvider _timeProvider;
    private long _dropped;

    // Set while a money refusal waits to be drained, so it need not wait for the
    // regular report.
    private bool _moneyRefusalWaiting;

    internal BridgeErrorMonitoringCollector(TimeProvider? timeProvider = null)
        => _timeProvider = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// Incremented inside the lock but read without it, so Interlocked keeps the 64-bit read whole.
    /// </summary>
    internal long DroppedCount => Interlocked.Read(ref _dropped);

    /// <summary>A money refusal is waiting to be drained.</summary>
    internal bool HasMoneyRefusal
    {
        get
        {
            lock (_gate)
            {
                return _moneyRefusalWaiting;
            }
        }
    }

    /// <summary>Warnings and errors only. Category, template and exception type are
    /// code constants; the message goes through the Bridge's own masking first.</summary>
    internal void Record(
        LogLevel level,
        string category,
        string template,
        Exception? exception,
        IReadOnlyDictionary<string, string>? values = null)
    {
        // Trace, Debug and Information sort below Warning, but None sorts above Critical and has
        // to be excluded by name. Lines from this monitoring's own category are skipped, or a
        // warning about monitoring would be recorded by the monitoring that raised it.
        if (level < LogLevel.Warning || level == LogLevel.None || category.StartsWith(OwnCategory, StringComparison.Ordinal)
            || NoiseMessages.Any(noise => template.Contains(noise, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Any other level that reaches this point is Warning.
        var levelName = level switch
        {
            LogLevel.Error => "error",
            LogLevel.Critical => "critical",
            _ => "warning",
        };
        var exceptionType = exception?.GetType().FullName;
        var topFrame = TopFrame(exception?.StackTrace);
        // The key depends only on its inputs, so it is built outside the lock to keep the lock
        // short.
        var key = GroupKey(category, template, exceptionType, topFrame, values);
        var now = _timeProvider.GetUtcNow();

        lock (_gate)
        {
            // The flag is raised before the cap check, so it stays set even when the line is
            // dropped below. Drain recomputes it from what is actually held.
            _moneyRefusalWaiting |= IsMoneyRefusal(values);
            if (_groups.TryGetValue(key, out var existing))
            {
                existing.Count += 1;
                existing.LastAtUtc = now;
                // The latest line's values win. A line without values keeps the earlier ones.
                existing.Values = values ?? existing.Values;
                // Ordinal order happens to match severity: "critical" < "error" < "warning".
                // Taking the smaller name therefore only ever raises the level. A group seen as
                // "warning" and then "error" reports "error".
                if (string.CompareOrdinal(levelName, existing.Level) < 0)
                {
                    existing.Level = levelName;
                }

                return;
            }

            // New shapes beyond the cap are counted, not stored. Existing groups still count their
            // repeats, so memory stays bounded at 200 groups.
            if (_groups.Count >= MaximumGroups)
            {
                Interlocked.Increment(ref _dropped);
                return;
            }

            _groups[key] = new Group(
                levelName,
                category,
                Bound(template, 1024),
                exceptionType,
                topFrame,
                now)
            {
                Sample = exception is null ? null : Bound(SecurityHelper.MaskSensitiveData(exception.Message), 300),
                Values = values,
            };
        }
    }

    /// <summary>Reads the properties of a money refusal line, masked and bounded, and
    /// marks which kind of money operation was refused.</summary>
    internal static IReadOnlyDictionary<string, string>? MoneyRefusalValuesOf(IReadOnlyList<KeyValuePair<string, object?>>? properties)
    {
        if (properties is null)
        {
            return null;
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (property, value) in MoneyRefusalValues)
        {
            // A missing property yields a default pair with a null Value and is skipped like a
            // blank one.
            var raw = properties.FirstOrDefault(entry => entry.Key == property).Value?.ToString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                values[value] = Bound(SecurityHelper.MaskSensitiveData(raw.Trim()), 120);
            }
        }

        // The kind is taken from the command, not from the cloud's reason text.
        var command = values.GetValueOrDefault("command") ?? string.Empty;
        // "refund" is tested first, and "revers" matches both "reverse" and "reversal". Any other
        // command, including none, counts as "payment". The "money" key is therefore always
        // present, and IsMoneyRefusal is true for every result of this method.
        values["money"] = command.Contains("refund", StringComparison.OrdinalIgnoreCase)
            ? "refund"
            : command.Contains("revers", StringComparison.OrdinalIgnoreCase) ? "reversal" : "payment";
        return values;
    }

    /// <summary>The structured properties of a recognised diagnostic warning, or null
    /// for every other line. Only the properties such a line is known to carry travel,
    /// and every one is masked like the exception text.</summary>
    internal static IReadOnlyDictionary<string, string>? DiagnosticValuesOf(string template, IReadOnlyList<KeyValuePair<string, object?>>? properties)
    {
        if (properties is null || template is null)
        {
            return null;
        }

        // Prefix-specific lists are tried first. When nothing matches, FirstOrDefault returns a
        // default tuple whose Values is null, which lets the general list apply.
        var own = OwnDiagnosticValues.FirstOrDefault(own => template.StartsWith(own.Template, StringComparison.Ordinal)).Values;
        // The templates match by prefix, so placeholders after a known beginning do not stop a
        // match.
        if (own is null && DiagnosticTemplates.Any(known => template.StartsWith(known, StringComparison.Ordinal)))
        {
            own = DiagnosticValues;
        }

        if (own is null)
        {
            return null;
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (property, value) in own)
        {
            var raw = properties.FirstOrDefault(entry => entry.Key == property).Value?.ToString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                values[value] = Bound(SecurityHelper.MaskSensitiveData(raw.Trim()), 120);
            }
        }

        // Null rather than empty, so a recognised line that carried none of its properties groups
        // and reports like an unlisted one.
        return values.Count == 0 ? null : values;
    }


    /// <summary>
    /// Removes at most 50 groups per call and returns them as reports. Hand them back through
    /// Restore if the upload fails.
    /// </summary>
    internal IReadOnlyList<BridgeErrorMonitoringLogGroupV1> Drain()
    {
        lock (_gate)
        {
            // Most recent first: groups beyond the cap wait for the next report rather
            // than being lost.
            var drained = _groups
                .OrderByDescending(entry => entry.Value.LastAtUtc)
                .Take(MaximumGroupsPerReport)
                .ToArray();
            foreach (var entry in drained)
            {
                _groups.Remove(entry.Key);
            }

            // Recomputed rather than cleared: groups left behind by the cap may still
            // carry a refusal.
            _moneyRefusalWaiting = _groups.Values.Any(group => IsMoneyRefusal(group.Values));
            // Reports are built inside the lock because Group fields are changed under it.
            return drained.Select(entry => entry.Value.ToReport()).ToArray();
        }
    }

    /// <summary>Puts back a batch whose upload failed. Groups that arrived meanwhile
    /// merge by key; beyond the group limit the rest is counted as dropped.</summary>
    internal void Restore(IReadOnlyList<BridgeErrorMonitoringLogGroupV1> groups)
    {
        lock (_gate)
        {
            // Raised for every restored refusal, even one dropped below by the cap. Drain corrects
            // the flag later.
            _moneyRefusalWaiting |= groups.Any(report => IsMoneyRefusal(report.Values));
            foreach (var report in groups)
            {
                // The key is rebuilt from the report's fields, so a restored group merges with a
                // newer one of the same shape.
                var key = GroupKey(report.Category, report.Template, report.ExceptionType, report.TopFrame, report.Values);
                if (_groups.TryGetValue(key, out var existing))
                {
                    // On merge, counts add up and the earlier first time is kept. Level, last
                    // time, sample and values stay those of the newer group already held.
                    existing.Count += report.Count;
                    existing.FirstAtUtc = report.FirstAtUtc < existing.FirstAtUtc
                        ? report.FirstAtUtc
                        : existing.FirstAtUtc;
                    continue;
                }

                // Restored groups obey the same 200-group cap as fresh ones.
                if (_groups.Count >= MaximumGroups)
                {
                    Interlocked.Increment(ref _dropped);
                    continue;
                }

                _groups[key] = new Group(
                    report.Level,
                    report.Category,
                    report.Template,
                    report.ExceptionType,
                    report.TopFrame,
                    report.FirstAtUtc)
                {
                    Count = report.Count,
                    LastAtUtc = report.LastAtUtc,
                    Sample = report.Sample,
                    Values = report.Values,
                };
            }
        }
    }

    private static bool IsMoneyRefusal(IReadOnlyDictionary<string, string>? values)
        => values is not null && values.ContainsKey("money");

    private static string GroupKey(
        string category,
        string template,
        string? exceptionType,
        string? topFrame,
        IReadOnlyDictionary<string, string>? values)
        => string.Join(
            '\n',
            category,
            template,
            exceptionType,
            topFrame,
            // A money refusal groups by order and command only; other lines also group
            // by their diagnostic values.
            values?.GetValueOrDefault("orderSyncId"),
            values?.GetValueOrDefault("command"),
            IsMoneyRefusal(values) ? null : values?.GetValueOrDefault("stage"),
            IsMoneyRefusal(values) ? null : values?.GetValueOrDefault("kind"),
            IsMoneyRefusal(values) ? null : values?.GetValueOrDefault("reason"),
            IsMoneyRefusal(values) ? null : values?.GetValueOrDefault("subject"),
            IsMoneyRefusal(values) ? null : values?.GetValueOrDefault("transport"),
            IsMoneyRefusal(values) ? null : values?.GetValueOrDefault("bundle"));

    // The method of the first stack frame, without its arguments.
    internal static string? TopFrame(string? stackTrace)
    {
        // A .NET stack line looks like "   at Ns.Type.Method(String a) in File.cs:line 12" and
        // yields "Ns.Type.Method". Lines not starting with "at " are skipped.
        foreach (var line in (stackTrace ?? string.Empty).Split('\n'))
        {
            var frame = line.Trim();
            if (!frame.StartsWith("at ", StringComparison.Ordinal))
            {
                continue;
            }

            var method = frame[3..];
            var argumentStart = method.IndexOf('(', StringComparison.Ordinal);
            // The guard argumentStart > 0 keeps a frame that begins with '(' whole instead of
            // cutting it to nothing.
            return Bound((argumentStart > 0 ? method[..argumentStart] : method).Trim(), 300);
        }

        return null;
    }

    /// <summary>
    /// Length counts UTF-16 units, so a cut may split a surrogate pair.
    /// </summary>
    private static string Bound(string value, int length)
        => value.Length <= length ? value : value[..length];

    /// <summary>
    /// A group starts with Count 1 and with its last time equal to its first. Restore overwrites
    /// both.
    /// </summary>
    private sealed class Group(
        string level,
        string category,
        string template,
        string? exceptionType,
        string? topFrame,
        DateTimeOffset firstAtUtc)
    {
        public string Level { get; set; } = level;
        public long Count { get; set; } = 1;
        public DateTimeOffset FirstAtUtc { get; set; } = firstAtUtc;
        public DateTimeOffset LastAtUtc { get; set; } = firstAtUtc;
        public string? Sample { get; set; }
        public IReadOnlyDictionary<string, string>? Values { get; set; }

        public BridgeErrorMonitoringLogGroupV1 ToReport() => new(
            Level,
            category,
            template,
            exceptionType,
            topFrame,
            Count,
            FirstAtUtc,
            LastAtUtc,
            Sample,
            Values);
    }
}
