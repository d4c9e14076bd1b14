namespace DraviLin.Bridge.Services;

/// <summary>The other end answered a request with a failure.</summary>
internal sealed class BridgeControlRequestException : Exception
{
    internal BridgeControlRequestException(string type, BridgeControlError error)
        : base($"The Bridge control request {type} failed: {error.Code}: {error.Message}")
    {
        Error = error;
    }

    internal BridgeControlError Error { get; }
}
