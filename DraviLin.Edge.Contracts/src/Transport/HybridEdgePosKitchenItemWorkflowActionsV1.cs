/*
 * Kitchen item workflow actions: mark an item ready or undo that.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosKitchenItemWorkflowActionsV1
{
    public const string MarkReady = "MarkReady";
    public const string UndoReady = "UndoReady";
}
