/*
 * Declares five IOException subclasses, so a handler catching IOException also catches each of
 * them. Each one adds at most one value: a status code, an order sync id, or a mismatch kind.
 */
using System.IO;
namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeHistorySourceTimeoutException : IOException
{
    /// <summary>
    /// The message is fixed, and this type carries no further detail.
    /// </summary>
    public HybridEdgeHistorySourceTimeoutException() : base("The history source request timed out.") { }
}

internal sealed class HybridEdgeHistorySourceStatusException : IOException
{
    internal int Status { get; }
}

internal sealed class HybridEdgeLocalWorkDeferredException : IOException
{
    internal string OrderStableSyncId { get; }
}

internal sealed class HybridEdgeHistoryOrderMismatchException : IOException
{
    /// <summary>
    /// Kind is stored apart from the message text, so both must be supplied.
    /// </summary>
    public HybridEdgeHistoryOrderMismatchException(string kind, string message) : base(message)
    {
        Kind = kind;
    }

    internal string Kind { get; }
}

internal sealed class HybridEdgeHistoryUnknownOrderException : IOException
{
    internal string OrderStableSyncId { get; }
}
