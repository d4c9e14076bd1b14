/*
 * Exercises the customer-create kernel through Evaluate alone. Each test pairs a command with a
 * snapshot of contacts already on file and checks the disposition, rejection code, resulting
 * version and intents. Context and Snapshot take the fixed clock and hash from KernelTestData, so
 * results repeat from run to run.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Customers;

namespace DraviLin.Tests.PosKernel;

public sealed class CustomerKernelTests
{
    private const string CustomerId = "3b2a1c0d-9e8f-4a7b-8c6d-5e4f3a2b1c0d";

    /// <summary>
    /// Uses the kernel's own engine and contract versions; only the branch id differs between
    /// tests.
    /// </summary>
    private static PosKernelExecutionContext Context(string? branchId = null) => KernelTestData.Context(
        PosCustomerCreateKernel.EngineVersion, PosCustomerCreateKernel.ContractVersion, branchId: branchId);

    /// <summary>
    /// With no arguments the snapshot holds no existing contacts, so nothing can conflict with the
    /// new phone or email.
    /// </summary>
    private static PosCustomerCreateSnapshot Snapshot(params PosCustomerContactSnapshot[] contacts) =>
        new(KernelTestData.Sha, true, [.. contacts], new PosCustomerCreateAuthoritySnapshot(true));

    [Fact]
    public void CreatesNewCustomerAtVersionOne()
    {
        // The command carries version 0 and an empty contact list, and the accepted result comes
        // back at version 1, stamped with the context clock.
        var result = PosCustomerCreateKernel.Evaluate(Context(),
            new PosCustomerCreateCommand(CustomerId, 0, "Ayşe Yılmaz", "0532 123 45 67", "ayse@example.com", null, true),
            Snapshot());

        Assert.Equal(PosCustomerCreateDisposition.Accepted, result.Disposition);
        Assert.Equal(1, result.ResultingCustomerVersion);
        Assert.Equal("Ayşe Yılmaz", result.Contact!.Name);
        Assert.Equal(KernelTestData.Now, result.Contact.CreatedAtUtc);
        Assert.Equal("customer.created", Assert.Single(result.SideEffectIntents).Kind);
        Assert.Matches("^[0-9a-f]{64}$", result.ResultSha256);
    }

    [Fact]
    public void RefusesPhoneAlreadyOnFileInAnotherSpelling()
    {
        // The stored key is NormalizePhoneSearchKey applied to a +90, bracketed and hyphenated
        // form of the command's number; the two are expected to collide, so the create is refused.
        var existing = new PosCustomerContactSnapshot("7c6b5a4d-3e2f-4a1b-9c8d-7e6f5a4b3c2d",
            PosCustomerCreateKernel.NormalizePhoneSearchKey("+90 (532) 123-45-67"), null);

        var result = PosCustomerCreateKernel.Evaluate(Context(),
            new PosCustomerCreateCommand(CustomerId, 0, "Ali", "0532 123 45 67", null, null, true),
            Snapshot(existing));

        Assert.Equal(PosCustomerCreateDisposition.Rejected, result.Disposition);
        Assert.Equal("customer-phone-conflict", result.RejectionCode);
        Assert.Null(result.Contact);
    }

    [Fact]
    public void RefusesTextThatNormalizationWouldChange_AndDefersBranchScope()
    {
        // A name with surrounding spaces is refused rather than trimmed, and a context carrying a
        // branch id defers the decision to online evaluation.
        var padded = PosCustomerCreateKernel.Evaluate(Context(),
            new PosCustomerCreateCommand(CustomerId, 0, " Ali ", null, null, null, true), Snapshot());
        var branch = PosCustomerCreateKernel.Evaluate(Context(branchId: "branch-1"),
            new PosCustomerCreateCommand(CustomerId, 0, "Ali", null, null, null, true), Snapshot());

        Assert.Equal("invalid-customer", padded.RejectionCode);
        Assert.Equal(PosCustomerCreateDisposition.RequiresOnlineEvaluation, branch.Disposition);
    }
}
