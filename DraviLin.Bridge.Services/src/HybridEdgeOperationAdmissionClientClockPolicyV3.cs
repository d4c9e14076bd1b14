/*
 * Checks that a client timestamp falls inside a UTC validity window, and lets the window open up
 * to 30 seconds after the client's clock.
 */
namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOperationAdmissionClientClockPolicyV3
{
    private static readonly TimeSpan MaximumServerClockSkew =
        TimeSpan.FromSeconds(30);

    internal static bool IsCurrent(
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        DateTimeOffset clientNowUtc)
    {
        DateTimeOffset empty = default;
        if (notBeforeUtc == empty || expiresAtUtc == empty || clientNowUtc == empty
            || notBeforeUtc.Offset != TimeSpan.Zero
            || expiresAtUtc.Offset != TimeSpan.Zero
            || clientNowUtc.Offset != TimeSpan.Zero
            || notBeforeUtc >= expiresAtUtc
            || clientNowUtc >= expiresAtUtc)
        {
            return false;
        }

        // Expiry is exclusive. For example, a not-before 20 s ahead of client now passes, and one
        // 31 s ahead fails.
        return notBeforeUtc <= clientNowUtc
            || notBeforeUtc - clientNowUtc <= MaximumServerClockSkew;
    }
}
