using System.Buffers;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

// Raised when a command time is outside its exact bundle window, so the
// command-processing loop can tell this case apart from a malformed prior
// apply or a corrupt journal row and surface it.
internal sealed class HybridEdgeArtifactTemporalException : Exception
{
    // Machine-matchable discriminator.
    internal const string Reason = "exact_artifact_temporal_invalid";

    /// <summary>
    /// Private so instances come only from Create, which decides the retry time.
    /// </summary>
    private HybridEdgeArtifactTemporalException(
        string bundleType,
        DateTimeOffset createdAtUtc,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset staleUntilUtc,
        DateTimeOffset? retryNotBeforeUtc) : base("The command time is outside its exact bundle window.")
    {
        BundleType = bundleType;
        CreatedAtUtc = createdAtUtc;
        IssuedAtUtc = issuedAtUtc;
        StaleUntilUtc = staleUntilUtc;
        RetryNotBeforeUtc = retryNotBeforeUtc;
    }

    internal string BundleType { get; }

    internal DateTimeOffset CreatedAtUtc { get; }

    internal DateTimeOffset IssuedAtUtc { get; }

    internal DateTimeOffset StaleUntilUtc { get; }

    // Set only for a command created before its bundle was issued.
    internal DateTimeOffset? RetryNotBeforeUtc { get; }

    // A command created before its bundle was issued gets a retry time just
    // after the latest issue time among the pinned generations and the
    // failing one; any other breach gets no retry time.
    internal static InvalidDataException Create(
        DateTimeOffset createdAtUtc,
        HybridEdgeCommandJournalV2ExactGeneration failing,
        IEnumerable<HybridEdgeCommandJournalV2ExactGeneration> pinned)
    {
        ArgumentNullException.ThrowIfNull(failing);
        ArgumentNullException.ThrowIfNull(pinned);

        // A command dated before the bundle's issue counts as future; one dated after the stale
        // limit gets no retry time, since waiting cannot fix it.
        var future = createdAtUtc < failing.IssuedAtUtc;
        var exception = new HybridEdgeArtifactTemporalException(
            failing.Pin.BundleType,
            createdAtUtc,
            failing.IssuedAtUtc,
            failing.StaleUntilUtc,
            future
                ? pinned.Append(failing).Max(generation => generation.IssuedAtUtc).AddMilliseconds(1)
                : null);
        // Wrapped in InvalidDataException so callers catching that type still see it; Find
        // recovers the detail from the inner chain.
        return new InvalidDataException(exception.Message, exception);
    }

    // Walks the inner-exception chain.
    internal static HybridEdgeArtifactTemporalException Find(Exception exception)
    {
        // Searches the whole chain because the temporal exception may be nested under further
        // wrappers; returns null when none is present.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is HybridEdgeArtifactTemporalException temporal)
            {
                return temporal;
            }
        }

        return null;
    }

    // Logs the rejection and records the retry time for the current operation.
    internal void Report(ILogger logger, string commandType)
    {
        // A null logger still records the retry hint below.
        if (logger is not null)
        {
            logger.LogWarning(
                "Hybrid Edge command time is outside its exact bundle window; nothing was written. CommandType={CommandType}, BundleType={BundleType}, CreatedAtUtc={CreatedAtUtc}, IssuedAtUtc={IssuedAtUtc}, StaleUntilUtc={StaleUntilUtc}, RetryNotBeforeUtc={RetryNotBeforeUtc}",
                commandType,
                BundleType,
                Format(CreatedAtUtc),
                Format(IssuedAtUtc),
                Format(StaleUntilUtc),
                RetryNotBeforeUtc.HasValue ? Format(RetryNotBeforeUtc.Value) : "none");
        }

        // Records even when RetryNotBeforeUtc is null; Record ignores null, so an expired-window
        // breach leaves the hint unchanged.
        HybridEdgeOperationRetryHint.Record(RetryNotBeforeUtc);
    }

    // UTC with millisecond precision, invariant culture.
    internal static string Format(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}
