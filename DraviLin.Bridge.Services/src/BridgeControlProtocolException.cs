namespace DraviLin.Bridge.Services;

/// <summary>A control exchange that broke the protocol; Code is the stable error code sent back.</summary>
internal sealed class BridgeControlProtocolException : Exception
{
    internal BridgeControlProtocolException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    internal string Code { get; }
}
