/*
 * Decides which control requests a connected caller may send. AccessOf ranks the caller: an
 * account on the trusted list first, then an administrator, then everyone else. Required ranks
 * each request type, and Allows and Capabilities both compare the two ranks.
 */
using System.Security.Principal;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Which requests a control caller may make. The pipe's own security decides who may connect;
/// this decides what they may ask: trusted (handover) users everything, administrators management,
/// everyone else the tray's everyday operations.
/// </summary>
internal sealed class BridgeControlAuthorizationPolicy
{
    private readonly IReadOnlyCollection<SecurityIdentifier> _trustedUsers;

    internal BridgeControlAuthorizationPolicy(IReadOnlyCollection<SecurityIdentifier> trustedUsers)
    {
        _trustedUsers = trustedUsers ?? throw new ArgumentNullException(nameof(trustedUsers));
    }

    internal BridgeControlAccess AccessOf(BridgeControlCaller caller)
    {
        ArgumentNullException.ThrowIfNull(caller);
        // The trusted list is checked first, so a trusted account that is also an administrator
        // gets Handover rather than Manage.
        if (_trustedUsers.Contains(caller.User))
        {
            return BridgeControlAccess.Handover;
        }

        return caller.IsAdministrator ? BridgeControlAccess.Manage : BridgeControlAccess.Operate;
    }

    /// <summary>
    /// Compares the two levels by their enum values, so a caller passes when its level is at or
    /// above the one the type requires.
    /// </summary>
    internal bool Allows(BridgeControlCaller caller, string type) => AccessOf(caller) >= Required(type);

    /// <summary>The request types this caller may send, offered to it as capabilities.</summary>
    internal IReadOnlyList<string> Capabilities(BridgeControlCaller caller)
    {
        var access = AccessOf(caller);
        // Capabilities keep the order of RequestTypes. Hello is not in that list, so it is never
        // offered as a capability, although it requires only Read.
        return RequestTypes.Where(type => access >= Required(type)).ToArray();
    }

    /// <summary>
    /// Any type not named here, known or unknown, requires Operate; PrintersTest,
    /// ConnectionReconnect, UpdatesCheck, PairingPair, SupportExportCreate, ServiceRestart and
    /// WarningsDismiss all take this default.
    /// </summary>
    internal static BridgeControlAccess Required(string type) => type switch
    {
        BridgeControlMessageTypes.Hello
            or BridgeControlMessageTypes.StatusGet
            or BridgeControlMessageTypes.PrintersList
            or BridgeControlMessageTypes.LogsTail
            or BridgeControlMessageTypes.SupportExportRead
            or BridgeControlMessageTypes.SwitchStatus => BridgeControlAccess.Read,
        BridgeControlMessageTypes.PairingUnpair
            or BridgeControlMessageTypes.UpdatesApply
            or BridgeControlMessageTypes.ServiceStop
            or BridgeControlMessageTypes.UpdatesHandoff => BridgeControlAccess.Manage,
        BridgeControlMessageTypes.HandoverPrepare
            or BridgeControlMessageTypes.HandoverCommit
            or BridgeControlMessageTypes.SwitchRun => BridgeControlAccess.Handover,
        _ => BridgeControlAccess.Operate,
    };

    /// <summary>
    /// Only the offered capabilities are filtered from this list; Allows checks any type string
    /// against Required, whether or not it appears here.
    /// </summary>
    private static readonly string[] RequestTypes =
    [
        BridgeControlMessageTypes.StatusGet,
        BridgeControlMessageTypes.PrintersList,
        BridgeControlMessageTypes.LogsTail,
        BridgeControlMessageTypes.PrintersTest,
        BridgeControlMessageTypes.ConnectionReconnect,
        BridgeControlMessageTypes.UpdatesCheck,
        BridgeControlMessageTypes.PairingPair,
        BridgeControlMessageTypes.SupportExportCreate,
        BridgeControlMessageTypes.SupportExportRead,
        BridgeControlMessageTypes.ServiceRestart,
        BridgeControlMessageTypes.PairingUnpair,
        BridgeControlMessageTypes.UpdatesApply,
        BridgeControlMessageTypes.ServiceStop,
        BridgeControlMessageTypes.UpdatesHandoff,
        BridgeControlMessageTypes.HandoverPrepare,
        BridgeControlMessageTypes.HandoverCommit,
        BridgeControlMessageTypes.WarningsDismiss,
        BridgeControlMessageTypes.SwitchStatus,
        BridgeControlMessageTypes.SwitchRun,
    ];
}
