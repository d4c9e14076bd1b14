/*
 * Holds the dispatch worker's polling, backoff, jitter and batch limits as a record with a default
 * set, and Validate throws on the first rule it finds broken. It checks each value's own range
 * first, then the cross-field rules: maximum backoff may not be below initial backoff, and the
 * claim lifetime must exceed the request timeout by more than thirty seconds.
 */
using System;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bounds command dispatch polling, batching, claim leases, and failure bakoff.
/// </summary>
internal sealed record HybridEdgeCommandDispatchWorkerOptions(
    TimeSpan IdlePollInterval,
    TimeSpan SuccessfulDrainInterval,
    TimeSpan InitialFailureBackoff,
    TimeSpan MaximumFailureBackoff,
    double JitterRatio,
    int MaximumBatchSize,
    TimeSpan BatchRequestTimeout,
    TimeSpan BatchClaimLifetime)
{
    /// <summary>
    /// These defaults pass Validate: a 90 second claim lifetime exceeds the 45 second request
    /// timeout plus 30 seconds, which is 75 seconds.
    /// </summary>
    internal static HybridEdgeCommandDispatchWorkerOptions Default { get; } = new(
        IdlePollInterval: TimeSpan.FromSeconds(5),
        SuccessfulDrainInterval: TimeSpan.FromMilliseconds(25),
        InitialFailureBackoff: TimeSpan.FromSeconds(1),
        MaximumFailureBackoff: TimeSpan.FromSeconds(10),
        JitterRatio: 0.20,
        MaximumBatchSize: 32,
        BatchRequestTimeout: TimeSpan.FromSeconds(45),
        BatchClaimLifetime: TimeSpan.FromSeconds(90));

    internal void Validate()
    {
        ValidateInterval(IdlePollInterval, nameof(IdlePollInterval));
        ValidateInterval(SuccessfulDrainInterval, nameof(SuccessfulDrainInterval));
        ValidateInterval(InitialFailureBackoff, nameof(InitialFailureBackoff));
        ValidateInterval(MaximumFailureBackoff, nameof(MaximumFailureBackoff));
        if (MaximumFailureBackoff < InitialFailureBackoff)
        {
            throw new ArgumentException(
                "Maximum failure backoff cannot be shorter than the initial failure backoff.");
        }

        // The IsFinite test is needed because NaN fails both comparisons in the pattern and would
        // otherwise be accepted.
        if (!double.IsFinite(JitterRatio) || JitterRatio is < 0.0 or > 0.5)
        {
            throw new ArgumentOutOfRangeException(nameof(JitterRatio));
        }

        if (MaximumBatchSize is < 1 or > 32)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumBatchSize));
        }

        ValidateBatchInterval(BatchRequestTimeout, nameof(BatchRequestTimeout));
        ValidateBatchInterval(BatchClaimLifetime, nameof(BatchClaimLifetime));
        // Because the comparison is <=, a 45 second timeout needs a lifetime above 75 seconds, so
        // exactly 75 seconds is rejected.
        if (BatchClaimLifetime <= BatchRequestTimeout.Add(TimeSpan.FromSeconds(30)))
        {
            throw new ArgumentException(
                "The batch claim lifetime must exceed the batch request timeout by at least thirty seconds.",
                nameof(BatchClaimLifetime));
        }
    }

    private static void ValidateInterval(TimeSpan value, string parameterName)
    {
        // Zero and negative values are rejected, while exactly five minutes is accepted.
        if (value <= TimeSpan.Zero || value > TimeSpan.FromMinutes(5))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    private static void ValidateBatchInterval(TimeSpan value, string parameterName)
    {
        if (value <= TimeSpan.Zero || value > TimeSpan.FromMinutes(10))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
