namespace DraviLin.Bridge.Services;

/// <summary>
/// The trusted bundle clock cannot give a time, so nothing that needs trusted time may proceed.
/// </summary>
internal sealed class HybridEdgeBundleClockUnavailableException : Exception
{
    internal HybridEdgeBundleClockUnavailableException(string message)
        : base(message)
    {
    }

    internal HybridEdgeBundleClockUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
