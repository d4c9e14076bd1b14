/*
 * Shared fixtures for the kernel tests: fixed user, operation, clock and hash values, plus a
 * context builder that each kernel test calls with its own engine and contract versions.
 */
using DraviLin.PosKernel;

namespace DraviLin.Tests.PosKernel;

internal static class KernelTestData
{
    public const string UserId = "5d1c3a2b-7e4f-4a6b-9c8d-0e1f2a3b4c5d";
    public const string OperationId = "0f9e8d7c-6b5a-4c3d-8e2f-1a0b9c8d7e6f";
    public static readonly DateTimeOffset Now = new(2025, 3, 14, 12, 0, 0, TimeSpan.Zero);
    public static readonly string Sha = new('a', 64);

    /// <summary>
    /// Every context uses business 42, node-1, till-01, a policy with all flags on and TRY as
    /// currency.
    /// </summary>
    public static PosKernelExecutionContext Context(
        string engineVersion,
        string contractVersion,
        string snapshotVersion = "snapshot-v1",
        string? branchId = null,
        string? userScopeSha256 = null,
        long roleVersion = 0) =>
        new(42, branchId, "node-1", "till-01", UserId, engineVersion, contractVersion, snapshotVersion,
            OperationId, "idem-1", Now,
            new PosKernelBusinessPolicy(true, true, true, true, true, true, "TRY"),
            userScopeSha256, roleVersion);
}
