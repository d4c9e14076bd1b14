using Microsoft.Extensions.Logging;
using DraviLin.Bridge.Utils;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The whole intake: any logger that produces a warning or error reaches the
/// collector, so adding a log line elsewhere is all it takes to monitor it.
/// </summary>
internal sealed class BridgeErrorMonitoringLoggerProvider : ILoggerProvider
{
    private readonly BridgeErrorMonitoringCollector _collector;

    public BridgeErrorMonitoringLoggerProvider(BridgeErrorMonitoringCollector collector)
        => _collector = collector;

    public ILogger CreateLogger(string categoryName) => new Logger(_collector, categoryName);

    public void Dispose()
    {
    }

    private sealed class Logger(BridgeErrorMonitoringCollector collector, string category)
        : ILogger
    {
        /// <summary>
        /// Scopes are not tracked, so scope data never reaches the collector.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// This matches the collector's own level filter, which lets the logging framework skip
        /// calls early.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => logLevel is LogLevel.Warning or LogLevel.Error or LogLevel.Critical;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            try
            {
                // The template is the stable identity; falling back to the formatted
                // message covers a state without an original format.
                var properties = state as IReadOnlyList<KeyValuePair<string, object?>>;
                // Message templates in Microsoft.Extensions.Logging carry their format under
                // "{OriginalFormat}". Grouping by it keeps lines that differ only in argument
                // values in one group.
                var template = properties?.FirstOrDefault(property => property.Key == "{OriginalFormat}").Value as string;
                collector.Record(
                    logLevel,
                    category,
                    template ?? SecurityHelper.MaskSensitiveData(formatter(state, exception)),
                    exception,
                    eventId.Id == BridgeErrorMonitoringCollector.MoneyRefusalEvent.Id
                        ? BridgeErrorMonitoringCollector.MoneyRefusalValuesOf(properties)
                        : BridgeErrorMonitoringCollector.DiagnosticValuesOf(template, properties));
            }
            catch
            {
                // Monitoring never breaks logging or the call that produced the line.
            }
        }
    }
}
