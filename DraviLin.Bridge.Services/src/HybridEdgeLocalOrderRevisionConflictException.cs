/*
 * Exception for a local order that has moved past the revision a caller expected, with Find
 * digging it out of wrapped exceptions and Reason giving a fixed code for the conflict.
 */
namespace DraviLin.Bridge.Services;

/// <summary>The local order advanced past the expected revision.</summary>
internal sealed class HybridEdgeLocalOrderRevisionConflictException(long expected, long actual)
    : InvalidOperationException($"The local order advanced from revision {expected} to {actual}.")
{
    internal const string Reason = "order-version-conflict";

    internal static HybridEdgeLocalOrderRevisionConflictException? Find(Exception? exception)
    {
        // Walks at most 16 levels, following a single-child AggregateException into its one inner
        // exception, otherwise InnerException.
        for (var depth = 0; exception is not null && depth < 16; depth++)
        {
            if (exception is HybridEdgeLocalOrderRevisionConflictException conflict) return conflict;
            if (exception is AggregateException { InnerExceptions.Count: 1 } aggregate) exception = aggregate.InnerExceptions[0];
            else exception = exception.InnerException;
        }
        return null;
    }
}
