namespace DraviLin.Bridge.Services;

/// <summary>
/// Validation outcomes for a local custom operation that is rejected.
/// </summary>
public enum LocalNodeOperationValidationFailure
{
    OperationRequestInvalid,
    OperationRetired,
    CashShiftRequired,
    OrderCustomerBindingOrderIdentityInvalid,
    OrderCustomerBindingRequiredFieldsMissing,
    OrderCustomerBindingCustomerIdInvalid,
    OrderCustomerBindingCustomerSyncIdInvalid,
    OrderCustomerBindingPetRecordIdInvalid,
    OrderCustomerBindingPetRecordSyncIdInvalid,
    OrderCustomerBindingCustomerNameInvalid,
    OrderCustomerBindingCustomerNameTooLong,
    OrderCustomerBindingCustomerPhoneInvalid,
    OrderCustomerBindingCustomerPhoneTooLong,
    /// <summary>
    /// A pet record can only be bound to an order that also names a customer.
    /// </summary>
    OrderCustomerBindingPetRequiresCustomer,
    OrderCustomerBindingEnvelopeIdentityMismatch,
    OrderCustomerBindingOrderSnapshotMissing,
    OrderCustomerBindingCustomerSnapshotMissingOrInactive,
    OrderCustomerBindingPetSnapshotMissingOrInactive,
}

/// <summary>
/// Outcomes of claiming a receipt print. Started is the only value where the caller may go ahead
/// and print; the others mean the print already happened, its acknowledgement is unknown, the claim
/// clashes, or the claim store could not be reached.
/// </summary>
internal enum PrintLineageClaimDisposition
{
    Started,
    AlreadyPrinted,
    PrintAckUncertain,
    Conflict,
    StoreUnavailable,
}

/// <summary>
/// Lifecycle of the SignalR connection.
/// </summary>
public enum SignalRConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Subscribing,
    Ready,
    PollingOnly,
    Error,
    /// <summary>Not started yet.</summary>
    Idle,
    /// <summary>Lost and trying again.</summary>
    Reconnecting,
    /// <summary>Waiting out a server rate limit before the next attempt.</summary>
    Throttled,
    /// <summary>Still connected but the heartbeat stopped answering.</summary>
    HeartbeatLost,
}

/// <summary>
/// Fault points for the realtime replay.
/// </summary>
internal enum LocalNodeRealtimeReplayFaultStage
{
    /// <summary>
    /// Faults injected after the batch query and after the final publication check.
    /// </summary>
    AfterBatchQuery,
    AfterFinalPublicationValidation,
}
