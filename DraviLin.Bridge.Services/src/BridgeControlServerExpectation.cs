using System.Security.Principal;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Who a client accepts as the server of a control pipe: one of <paramref name="Users"/> (or, for the
/// machine service, LocalSystem or the service's own account), in <paramref name="SessionId"/> when set.
/// </summary>
internal sealed record BridgeControlServerExpectation(
    IReadOnlyCollection<SecurityIdentifier> Users,
    int? SessionId)
{
    /// <summary>The machine service: its SIDs are resolved only when a server is checked.</summary>
    internal bool MachineService { get; init; }

    internal static BridgeControlServerExpectation WindowsService { get; } =
        new(Array.Empty<SecurityIdentifier>(), null) { MachineService = true };

    internal bool Accepts(SecurityIdentifier serverUser, int serverSessionId)
    {
        ArgumentNullException.ThrowIfNull(serverUser);
        if (SessionId is { } session && session != serverSessionId)
        {
            return false;
        }

        return Users.Contains(serverUser)
            || (MachineService
                && (serverUser.IsWellKnown(WellKnownSidType.LocalSystemSid)
                    || serverUser == BridgeWindowsServiceAccount.ServiceSid(BridgeWindowsServiceDefinition.DefaultServiceName)));
    }
}
