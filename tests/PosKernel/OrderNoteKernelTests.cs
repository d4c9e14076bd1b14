/*
 * Tests the order-note kernel against a snapshot of a version 7 order that already has a note. The
 * tests cover one accepted change and each way a change is refused or deferred.
 */
using DraviLin.PosKernel;

namespace DraviLin.Tests.PosKernel;

public sealed class OrderNoteKernelTests
{
    private const string Order = "8b9c0d1e-2f3a-4b4c-9d6e-7f8a9b0c1d2e";

    private static PosKernelExecutionContext Context(string? branchId = null) => KernelTestData.Context(
        PosOrderNoteKernel.EngineVersion, PosOrderNoteKernel.ContractVersion, branchId: branchId);

    /// <summary>
    /// Defaults to a Pending order at version 7 with an existing note, which the audit intent
    /// reports as the previous value.
    /// </summary>
    private static PosOrderNoteSnapshot Snapshot(string status = "Pending", string? notes = "Acısız") =>
        new(KernelTestData.Sha, Order, 7, status, notes, new PosOrderNoteAuthoritySnapshot(true));

    [Fact]
    public void ChangesTheNoteAndTellsKitchenAndDelivery()
    {
        // Unlike customer names, the note is trimmed and then accepted, moving the order from
        // version 7 to 8.
        var result = PosOrderNoteKernel.Evaluate(Context(),
            new PosOrderNoteCommand(Order, 7, "  Az pişmiş  "), Snapshot());

        Assert.Equal(PosOrderNoteDisposition.Accepted, result.Disposition);
        Assert.Equal(8, result.ResultingOrderVersion);
        Assert.Equal("Az pişmiş", result.Notes);
        Assert.Equal(3, result.SideEffectIntents.Length);
        Assert.Equal("Acısız", Assert.Single(result.AuditIntents).PreviousNotes);
    }

    [Fact]
    public void RefusesStaleLockedAndUnchangedNotes_DefersUnknownState()
    {
        // Version 6 against a version 7 snapshot is stale, a paid status locks the order, a note
        // equal to the current one once trimmed is a no-op, and an unrecognised status is deferred
        // with the version left at 7.
        var stale = PosOrderNoteKernel.Evaluate(Context(), new PosOrderNoteCommand(Order, 6, "Yeni"), Snapshot());
        var locked = PosOrderNoteKernel.Evaluate(Context(), new PosOrderNoteCommand(Order, 7, "Yeni"), Snapshot("paid"));
        var same = PosOrderNoteKernel.Evaluate(Context(), new PosOrderNoteCommand(Order, 7, " Acısız "), Snapshot());
        var unknown = PosOrderNoteKernel.Evaluate(Context(), new PosOrderNoteCommand(Order, 7, "Yeni"), Snapshot("OnHold"));

        Assert.Equal("stale-order-version", stale.RejectionCode);
        Assert.Equal("order-not-editable", locked.RejectionCode);
        Assert.Equal("no-op", same.RejectionCode);
        Assert.Equal(PosOrderNoteDisposition.RequiresOnlineEvaluation, unknown.Disposition);
        Assert.Equal(7, unknown.ResultingOrderVersion);
    }
}
