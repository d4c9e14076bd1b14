/*
 * Event data for an authentication state change: the new state, a message, an error code and an
 * optional UTC retry time, each settable only at initialization.
 */
using System;

namespace DraviLin.Bridge.Services;

public sealed class AuthenticationStateChangedEventArgs : EventArgs
{
    public BridgeAuthenticationState State { get; init; }
    public string Message { get; init; }
    public string ErrorCode { get; init; }
    public DateTimeOffset? RetryAtUtc { get; init; }
}
