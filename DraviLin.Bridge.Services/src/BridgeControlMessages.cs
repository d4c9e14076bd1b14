namespace DraviLin.Bridge.Services;

/// <summary>
/// Every client we can hold a named-pipe connection from. Distinct values (not just a
/// free-form string) force any new consumer of this channel to make an explicit decision
/// instead of silently inheriting one shared behavior.
/// </summary>
internal static class BridgeControlClientRoles
{
    /// <summary>
    /// Role strings are compared as exact wire text, so renaming one breaks every client that
    /// already announces it.
    /// </summary>
    internal const string Tray = "tray";
    internal const string Switch = "switch";
    internal const string Diagnostics = "diagnostics";
    internal const string Manage = "manage";
    internal const string UpdateTask = "update";
}

/// <summary>
/// Wire strings for the top-level frame kinds.
/// </summary>
internal static class BridgeControlKinds
{
    /// <summary>
    /// Frame kinds travel as lowercase wire strings; changing a value splits old and new peers on
    /// the same pipe.
    /// </summary>
    internal const string Request = "request";
    internal const string Response = "response";
    internal const string Event = "event";
}

/// <summary>
/// Every message type name known on the control channel.
/// </summary>
internal static class BridgeControlMessageTypes
{
    /// <summary>First exchange on every connection: every client announces what it is.</summary>
    internal const string Hello = "hello";

    /// <summary>Read-only snapshot of what this service believes about itself right now.</summary>
    internal const string StatusGet = "status.get";

    /// <summary>
    /// Message type names are dotted, lowercase wire strings, and clients send them verbatim, so
    /// they must stay stable.
    /// </summary>
    internal const string PrintersList = "printers.list";
    internal const string LogsTail = "logs.tail";
    internal const string PrintersTest = "printers.test";

    /// <summary>Ask the machine-level service to reconnect its own cloud link and resync.</summary>
    internal const string ConnectionReconnect = "connection.reconnect";
    internal const string UpdatesCheck = "updates.check";
    internal const string PairingPair = "pairing.pair";
    internal const string SupportExportCreate = "support.export.create";
    internal const string SupportExportRead = "support.export.read";
    internal const string ServiceRestart = "service.restart";

    // ----- Service-channel messages -----

    /// <summary>Remove cloud trust.</summary>
    internal const string PairingUnpair = "pairing.unpair";
    internal const string UpdatesApply = "updates.apply";
    internal const string ServiceStop = "service.stop";
    internal const string UpdatesHandoff = "updates.handoff";

    // ----- Two-stage handover -----

    /// <summary>Stage 1 of the handover.</summary>
    internal const string HandoverPrepare = "handover.prepare";

    /// <summary>Stage 2 of the handover.</summary>
    internal const string HandoverCommit = "handover.commit";

    internal const string WarningsDismiss = "warnings.dismiss";

    internal const string SwitchStatus = "switch.status";
    internal const string SwitchRun = "switch.run";

    // ----- Event frames -----

    /// <summary>A complete status snapshot.</summary>
    internal const string StatusChanged = "status.changed";

    internal const string PrintJobChanged = "printjob.changed";
    internal const string Notification = "notification";
    internal const string UpdateChanged = "update.changed";
}

/// <summary>
/// Stable, machine-readable rejection reasons, not free-form strings a client could end up
/// having to parse or pattern-match against a displayed sentence.
/// </summary>
internal static class BridgeControlErrorCodes
{
    /// <summary>
    /// Codes are matched by value on the client, so new reasons should be added rather than
    /// existing strings reworded.
    /// </summary>
    internal const string UnsupportedProtocol = "unsupported_protocol";
    internal const string BadRequest = "bad_request";
    internal const string HelloRequired = "hello_required";
    internal const string UnknownType = "unknown_type";
    internal const string Forbidden = "forbidden";
    internal const string Unavailable = "unavailable";
    internal const string Busy = "busy";
    internal const string InternalError = "internal_error";
}

/// <summary>
/// The client's own advisory view of its connection to Edge. Deliberately a small
/// vocabulary, not a raw exception or HTTP detail leaking onto a local IPC channel.
/// </summary>
internal static class BridgeControlCloudConnections
{
    /// <summary>
    /// Only these three values are sent for the cloud link, whatever the underlying failure was.
    /// </summary>
    internal const string Connected = "connected";
    internal const string Connecting = "connecting";
    internal const string Offline = "offline";
}

/// <summary>
/// How far along starting this machine's own runtime is, not a boolean — a brand-new
/// install that still needs pairing is a different situation than one whose cloud
/// connection simply dropped, even though both are "not fully running".
/// </summary>
internal static class BridgeControlServiceStates
{
    /// <summary>
    /// PairingRequired and Degraded are kept apart because a new install and a dropped link need
    /// different client handling.
    /// </summary>
    internal const string Starting = "starting";
    internal const string Running = "running";
    internal const string PairingRequired = "pairing_required";
    internal const string Degraded = "degraded";
    internal const string HandoverPending = "handover_pending";
    internal const string RecoveryOnly = "recovery_only";
    internal const string Stopping = "stopping";
}

/// <summary>
/// Stable warning codes — a client localizes/sanitizes the display text itself rather than
/// this boundary's own wording ever becoming that text blindly.
/// </summary>
internal static class BridgeControlWarningCodes
{
    /// <summary>
    /// Warning codes are sent as identifiers; the client owns the display text, so a code must keep
    /// its meaning once shipped.
    /// </summary>
    internal const string PrinterNotVisibleToService = "printer_not_visible_to_service";

    internal const string FontNotInstalledForAllUsers = "font_not_installed_for_all_users";

    internal const string WifiProfilePerUser = "wifi_profile_per_user";

    internal const string FirewallRuleMissing = "firewall_rule_missing";

    internal const string ConfigurationUnreadablePreserved = "configuration_unreadable_preserved";

    /// <summary>The handover has started but is not yet known to have completed.</summary>
    internal const string HandoverIncomplete = "handover_incomplete";

    internal const string ServiceDefaultPrinterMissing = "service_default_printer_missing";

    /// <summary>Handover records were left in place for the user to review.</summary>
    internal const string HandoverRecordsLeftForReview = "handover_records_left_for_review";
}
