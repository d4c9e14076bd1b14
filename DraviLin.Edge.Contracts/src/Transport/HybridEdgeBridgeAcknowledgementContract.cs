/*
 * Wire values for bridge acknowledgements: the JSON property that lists cloud capabilities, one
 * capability name, and enums for dispatch and status inquiry outcomes, rejection reasons and
 * conflict resolution.
 */
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgeCloudCapabilitiesV1
{
    public const string WireProperty = "cloudCapabilities";
    public const string InventoryStockDeltaRebaseV1 = "inventory-stock-delta-rebase-v1";
}

public enum HybridEdgeCommandDispatchResponseDispositionV2
{
    Applied = 1,
    Replayed = 2,
    PermanentlyRejected = 3,
    Deferred = 4,
    Conflict = 5,
    NotObserved = 6
}

/// <summary>
/// Shares outcome names with the dispatch enum but not their numbers and has no Conflict member:
/// Deferred is 5 here and 4 there, and NotObserved is 4 here and 6 there, so never convert between
/// the two by numeric value.
/// </summary>
public enum HybridEdgeCommandStatusInquiryDispositionV2
{
    Applied = 1,
    Replayed = 2,
    PermanentlyRejected = 3,
    NotObserved = 4,
    Deferred = 5
}

public enum HybridEdgeCommandDispatchRejectionCode
{
    PermissionRevoked = 1,
    ModuleDisabled = 2,
    OperationalPolicy = 3,
    OrderTypeDisabled = 4,
    ValidationFailed = 5,
    CustomerPolicy = 6
}

public enum HybridEdgeConflictResolutionKindV1
{
    AutomaticallyTerminalize = 1,
    OwnerTask = 2
}
