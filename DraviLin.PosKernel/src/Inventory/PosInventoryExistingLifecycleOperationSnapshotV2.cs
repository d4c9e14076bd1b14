/*
 * Immutable record of an operation's command and result hashes, with its lifecycle version before
 * and after the action.
 */
namespace DraviLin.PosKernel.Inventory;

public sealed record PosInventoryExistingLifecycleOperationSnapshotV2(
    string OperationStableSyncId,
    string CommandSha256,
    string ResultSha256,
    long PreviousLifecycleVersion,
    long ResultingLifecycleVersion,
    PosInventoryOrderLifecycleActionV2 Action);
