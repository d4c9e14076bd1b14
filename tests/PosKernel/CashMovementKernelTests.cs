/*
 * PosCashMovementKernel.Evaluate is run over a snapshot whose register, lease and shift all name
 * the same ids as the command. The snapshot hash is computed last, so any change made afterwards
 * breaks the pin.
 */
using DraviLin.PosKernel;

namespace DraviLin.Tests.PosKernel;

public sealed class CashMovementKernelTests
{
    private const string Register = "4d5e6f7a-8b9c-4d0e-9f2a-3b4c5d6e7f8a";
    private const string Shift = "5e6f7a8b-9c0d-4e1f-8a3b-4c5d6e7f8a9b";
    private const string Lease = "6f7a8b9c-0d1e-4f2a-8b4c-5d6e7f8a9b0c";

    private static PosKernelExecutionContext Context() => KernelTestData.Context(
        PosCashMovementKernel.EngineVersion, PosCashMovementKernel.ContractVersion,
        PosCashMovementKernel.SnapshotVersion, userScopeSha256: KernelTestData.Sha, roleVersion: 3);

    /// <summary>
    /// The default expected version 4 equals the version in the shift state of Snapshot; other
    /// values test the version check.
    /// </summary>
    private static PosCashMovementCommand Command(string type, decimal amount, long expectedVersion = 4) => new(
        Shift, expectedVersion, Register, 2, amount, type, "Nakit", "Kasa", true, "TRY", Lease, 5);

    private static PosCashMovementSnapshot Snapshot(bool untrustedHistory = false)
    {
        var now = KernelTestData.Now;
        var snapshot = new PosCashMovementSnapshot(string.Empty,
            new PosCashShiftRegisterSnapshot(Register, 42, null!, "node-1", "till-01", KernelTestData.UserId,
                "TRY", true, 2, now.AddHours(-1), now.AddHours(1)),
            new PosCashShiftAuthorizationLeaseSnapshot(KernelTestData.Sha, Lease, 42, null!, "node-1", "till-01",
                KernelTestData.UserId, PosCashMovementKernel.RequiredPermission, PosCashMovementKernel.RequiredCapability,
                PosCashMovementKernel.RequiredCommandType, PosCashMovementKernel.EngineVersion, false, 5, 1,
                now.AddHours(-1), now.AddHours(-1), now.AddHours(1)),
            new PosCashShiftStateSnapshot(Shift, Register, 4, KernelTestData.UserId, "TRY", true, 100m, 100m, 0m,
                now.AddHours(-2), null),
            false, untrustedHistory);
        // The pin is taken over the finished snapshot and stored with a "with" copy, so a later
        // edit such as HasMultipleActiveShifts no longer matches it.
        return snapshot with { SnapshotSha256 = PosCashMovementKernel.ComputeNormalizedSnapshotSha256(snapshot) };
    }

    [Fact]
    public void CashOutLowersTheExpectedDrawerAndBumpsTheShift()
    {
        // The drawer expects 100m; a CashOut of 30.50 leaves 100 − 30.50 = 69.50, and the shift
        // version rises from 4 to 5.
        var result = PosCashMovementKernel.Evaluate(Context(), Command("CashOut", 30.50m), Snapshot());

        Assert.Equal(PosCashMovementDisposition.Accepted, result.Disposition);
        var movement = Assert.Single(result.CashMovementIntents);
        Assert.Equal(69.50m, movement.ResultingExpectedClosingAmount);
        Assert.Equal(5, result.ResultingVersion);
        Assert.Single(result.EventIntents);
    }

    [Fact]
    public void RefusesStaleVersionAndEditedSnapshot_DefersUntrustedHistory()
    {
        // Expected version 3 against the shift's version 4 is rejected as a version mismatch.
        var stale = PosCashMovementKernel.Evaluate(Context(), Command("CashIn", 10m, expectedVersion: 3), Snapshot());
        var edited = PosCashMovementKernel.Evaluate(Context(), Command("CashIn", 10m),
            Snapshot() with { HasMultipleActiveShifts = true });
        // Untrusted history neither accepts nor rejects the movement: the result is
        // RequiresOnline, with no cash movement intents.
        var untrusted = PosCashMovementKernel.Evaluate(Context(), Command("CashIn", 10m), Snapshot(untrustedHistory: true));

        Assert.Equal("cash-shift-version-mismatch", stale.RejectionCode);
        Assert.Equal("invalid-snapshot-pin", edited.RejectionCode);
        Assert.Equal(PosCashMovementDisposition.RequiresOnline, untrusted.Disposition);
        Assert.Empty(untrusted.CashMovementIntents);
    }
}
