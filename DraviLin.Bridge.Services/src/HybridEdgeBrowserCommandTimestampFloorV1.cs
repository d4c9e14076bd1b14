/*
 * Rounds a UTC timestamp up to the next whole millisecond, leaves exact milliseconds unchanged and
 * rejects any non-UTC offset.
 */
using System;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeBrowserCommandTimestampFloorV1
{
    internal static DateTimeOffset CeilingToMillisecond(DateTimeOffset trustedUtc)
    {
        if (trustedUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "The trusted timestamp must use the UTC offset.",
                nameof(trustedUtc));
        }
        // With 10,000 ticks per millisecond, a remainder of 12 adds 9,988 ticks.
        var remainder = trustedUtc.Ticks % TimeSpan.TicksPerMillisecond;
        return remainder == 0
            ? trustedUtc
            : trustedUtc.AddTicks(TimeSpan.TicksPerMillisecond - remainder);
    }
}
