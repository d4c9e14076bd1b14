/*
 * Pairs an attempt count with the start time of its rate-limit window.
 */
namespace DraviLin.Bridge.Services;

internal sealed record PairingRateLimitEntry(int Count, DateTimeOffset WindowStartedAtUtc);
