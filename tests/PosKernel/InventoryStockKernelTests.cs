/*
 * Drives the inventory stock mutation kernel as a function of its inputs. Each test builds an
 * execution context, a command and a snapshot of the item and the user's authority, calls
 * Evaluate, and checks the disposition, resulting stock, item version and ledger intents.
 * Snapshots are records, so the retry test derives an advanced state with 'with' expressions. The
 * cases cover waste, both negative-stock policies, a no-op adjustment, missing waste permission,
 * idempotent replay and the stock range limit.
 */
using DraviLin.PosKernel;

namespace DraviLin.Tests.PosKernel;

public sealed class InventoryStockKernelTests
{
    private const string Item = "7a8b9c0d-1e2f-4a3b-8c5d-6e7f8a9b0c1d";

    private static PosKernelExecutionContext Context() => KernelTestData.Context(
        PosInventoryStockMutationKernel.EngineVersion, PosInventoryStockMutationKernel.ContractVersion,
        userScopeSha256: KernelTestData.Sha, roleVersion: 3);

    /// <summary>
    /// The item is at version 6, and the command below expects 6, so a fresh command matches the
    /// snapshot.
    /// </summary>
    private static PosInventoryStockMutationSnapshot Snapshot(decimal stock, bool canRecordWaste = true) => new(
        KernelTestData.Sha,
        new PosInventoryAuthoritySnapshot(KernelTestData.Sha, 42, null!, KernelTestData.UserId, KernelTestData.Sha, 3,
            true, canRecordWaste),
        new PosInventoryItemSnapshot(KernelTestData.Sha, 42, null!, PosInventoryItemKind.Ingredient, Item, 6,
            true, true, false, false, null!, false, false, false, stock, null!, 2.5m));

    /// <summary>
    /// The reason text depends on the action, which lets the waste test read "Spoilage" back from
    /// the waste ledger.
    /// </summary>
    private static PosInventoryStockMutationCommand Command(
        PosInventoryStockAction action,
        decimal delta,
        PosInventoryNegativeStockPolicy policy = PosInventoryNegativeStockPolicy.Reject) => new(
        Item, PosInventoryItemKind.Ingredient, 6, KernelTestData.Sha, action, delta,
        action == PosInventoryStockAction.RecordWaste ? "Spoilage" : "Sayım farkı", null!, policy);

    [Fact]
    public void WasteLowersStockAndWritesBothLedgers()
    {
        var result = PosInventoryStockMutationKernel.Evaluate(Context(),
            Command(PosInventoryStockAction.RecordWaste, 1.5m), Snapshot(4m));

        // 4 - 1.5 gives stock 2.5 and moves the version from 6 to 7, with one stock-movement
        // intent and one waste intent.
        Assert.Equal(PosInventoryStockDisposition.Accepted, result.Disposition);
        Assert.Equal(2.5m, result.StockAfter);
        Assert.Equal(7, result.ResultingItemVersion);
        Assert.Equal("stock-movement", Assert.Single(result.StockLedgerIntents).LedgerKind);
        Assert.Equal("Spoilage", Assert.Single(result.WasteLedgerIntents).Reason);
    }

    [Fact]
    public void NegativeStockIsRefusedUnderRejectAndClampedOtherwise()
    {
        var refused = PosInventoryStockMutationKernel.Evaluate(Context(),
            Command(PosInventoryStockAction.RecordWaste, 10m), Snapshot(4m));
        var clamped = PosInventoryStockMutationKernel.Evaluate(Context(),
            Command(PosInventoryStockAction.RecordWaste, 10m, PosInventoryNegativeStockPolicy.ClampToZero), Snapshot(4m));

        // Wasting 10 from 4 is refused under Reject; ClampToZero stops at 0, so the applied delta
        // is -4, not -10.
        Assert.Equal("quantity-exceeds-current-stock", refused.RejectionCode);
        Assert.Equal(0m, clamped.StockAfter);
        Assert.Equal(-4m, clamped.AppliedDelta);
    }

    [Fact]
    public void AdjustmentThatMovesNothingKeepsTheVersion_AndWasteNeedsItsPermission()
    {
        var noOp = PosInventoryStockMutationKernel.Evaluate(Context(),
            Command(PosInventoryStockAction.ManualAdjustment, -3m, PosInventoryNegativeStockPolicy.ClampToZero),
            Snapshot(0m));
        var denied = PosInventoryStockMutationKernel.Evaluate(Context(),
            Command(PosInventoryStockAction.RecordWaste, 1m), Snapshot(4m, canRecordWaste: false));

        // Removing 3 from 0 under ClampToZero moves nothing, so the operation is accepted but the
        // version stays 6 and no stock intent is written.
        Assert.Equal(PosInventoryStockDisposition.Accepted, noOp.Disposition);
        Assert.Equal(6, noOp.ResultingItemVersion);
        Assert.Empty(noOp.StockLedgerIntents);
        Assert.Equal("inventory-permission-denied", denied.RejectionCode);
    }

    [Fact]
    public void RetryAfterTheItemAdvancedReplaysTheRecordedOperation()
    {
        var command = Command(PosInventoryStockAction.RecordWaste, 1.5m);
        var first = PosInventoryStockMutationKernel.Evaluate(Context(), command, Snapshot(4m));
        var advancedHash = new string('b', 64);
        // The advanced state is what the first run left behind: stock 2.5, version 7, and a
        // recorded operation with the same id and command hash, going from 4 to 2.5 by -1.5.
        var advanced = Snapshot(2.5m) with
        {
            SnapshotHash = advancedHash,
            Item = Snapshot(2.5m).Item with { SnapshotHash = advancedHash, Version = 7 },
            ExistingOperation = new PosInventoryExistingOperationSnapshot(
                KernelTestData.OperationId, first.CommandSha256!, 4m, 2.5m, -1.5m, "stock-movement"),
        };

        var retry = PosInventoryStockMutationKernel.Evaluate(Context(), command, advanced);

        // Although the command still expects version 6, the recorded operation is found and
        // replayed as a duplicate, returning its delta with no new intents.
        Assert.Equal(PosInventoryStockDisposition.Accepted, retry.Disposition);
        Assert.True(retry.IsDuplicate);
        Assert.Equal(-1.5m, retry.AppliedDelta);
        Assert.Empty(retry.StockLedgerIntents);
    }

    [Fact]
    public void AdjustmentPastTheStockRangeIsRefused()
    {
        // Adding 2 to 999999999 goes past the stock range the kernel accepts.
        var result = PosInventoryStockMutationKernel.Evaluate(Context(),
            Command(PosInventoryStockAction.ManualAdjustment, 2m), Snapshot(999999999m));

        Assert.Equal(PosInventoryStockDisposition.Rejected, result.Disposition);
        Assert.Equal("stock-quantity-out-of-range", result.RejectionCode);
    }
}
