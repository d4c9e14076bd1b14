/*
 * Maps a protection scope to its singleton protector. Any value other than CurrentUser or
 * LocalMachine, such as an unnamed enum cast, throws ArgumentOutOfRangeException.
 */
namespace DraviLin.Bridge.Services;

internal static class BridgeSecretProtectors
{
    internal static IBridgeSecretProtector For(
        BridgeSecretProtectionScope scope)
    {
        return scope switch
        {
            BridgeSecretProtectionScope.CurrentUser => BridgeUserSecretProtector.Instance,
            BridgeSecretProtectionScope.LocalMachine => BridgeMachineSecretProtector.Instance,
            _ => throw new ArgumentOutOfRangeException(nameof(scope))
        };
    }
}
