/*
 * String values for hybrid edge operational authority: whether the bridge or the cloud is
 * operational, which read model that authority was read from, and snake_case disposition codes
 * that name the next step for a command, from accepted through retrying, refreshing or
 * reauthenticating to correcting the request or going read-only.
 */
namespace DraviLin.Edge.Contracts.Commands;

public static class HybridEdgeOperationalAuthorityModesV1
{
    public const string BridgeOperational = "BridgeOperational";
    public const string CloudDirect = "CloudDirect";
}

public static class HybridEdgeOperationalAuthoritySourcesV1
{
    public const string Bridge = "bridge-authority-read-model";
    public const string Cloud = "cloud-authority-read-model";
}

public static class HybridEdgeOperationalDispositionCodes
{
    public const string Accepted = "accepted";
    public const string RetryBridge = "retry_bridge";
    public const string OutcomeUnknown = "outcome_unknown";
    public const string WaitForWriter = "wait_for_writer";
    public const string RefreshAuthority = "refresh_authority";
    public const string Reauthenticate = "reauthenticate";
    public const string RepairConflict = "repair_conflict";
    public const string CorrectRequest = "correct_request";
    public const string ReadOnly = "read_only";
}
