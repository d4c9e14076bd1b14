/*
 * Declares the action names accepted for operational state changes on an order, plus the command
 * record that carries one and a per-item result record.
 */
namespace DraviLin.PosKernel;

public static class PosOrderOperationalStateActions
{
    public const string SetStatus = "SetStatus";
    public const string Complete = "Complete";
    public const string FinalizeOperations = "FinalizeOperations";
    public const string SetItemStatus = "SetItemStatus";
    public const string ConfirmChange = "ConfirmChange";

    /// <summary>
    /// The comparison is exact and case-sensitive, so "complete" is not supported.
    /// </summary>
    public static bool IsSupported(string value) => value is SetStatus or Complete or FinalizeOperations
        or SetItemStatus or ConfirmChange;
}

public sealed record PosOrderOperationalStateCommand(string Action, string OrderStableSyncId, long ExpectedOrderVersion,
    string? TargetStatus, string? OrderItemStableSyncId, long? ExpectedOrderItemVersion);

/// <summary>
/// Holds the before and after values of one item's status, preparation status and version.
/// </summary>
public sealed record PosOrderOperationalStateItemResult(string OrderItemStableSyncId, string PreviousStatus,
    string ResultingStatus, string PreviousPreparationStatus, string ResultingPreparationStatus,
    bool ResultingPreparationWorkflowBypassed, long PreviousVersion, long ResultingVersion);
