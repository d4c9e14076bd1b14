namespace DraviLin.Bridge.Services;

/// <summary>Where the Bridge's cloud device session stands.</summary>
public enum BridgeAuthenticationState
{
    /// <summary>No session was opened or refused yet in this run.</summary>
    Unknown,
    Authenticated,
    /// <summary>Too many pairing attempts; the next one waits until the retry time.</summary>
    Backoff,
    AuthRequired,
    RevokedDevice,
}
