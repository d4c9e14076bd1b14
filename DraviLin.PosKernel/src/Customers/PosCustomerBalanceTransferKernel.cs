/*
 * Validates a transfer between two distinct customers and evaluates it as a debit on the source
 * snapshot followed by a credit on the target snapshot, both through the adjustment kernel. Each
 * leg gets a copy of the caller's context, re-pointed at the adjustment kernel's versions and that
 * leg's own snapshot hash. A leg that is not accepted with 64-character hashes turns the whole
 * transfer into a rejection. When both legs pass, the two leg pre-state hashes are combined into a
 * transfer pre-state hash, and that hash, the command fields and both legs' before and after
 * values are hashed into the result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Customers;

// Transfer between two customers; both legs use the adjustment kernel.
public sealed record PosCustomerBalanceTransferCommand(
    string SourceCustomerStableSyncId,
    long SourceExpectedCustomerVersion,
    string TargetCustomerStableSyncId,
    long TargetExpectedCustomerVersion,
    decimal Amount,
    string? Description,
    string? Reference);

public sealed record PosCustomerBalanceTransferResult(
    PosCustomerBalanceTransferDisposition Disposition,
    string? RejectionCode,
    string? PreStateSha256,
    string? ResultSha256,
    long SourceResultingCustomerVersion,
    decimal? SourceResultingBalance,
    long TargetResultingCustomerVersion,
    decimal? TargetResultingBalance);

public static class PosCustomerBalanceTransferKernel
{
    /// <summary>
    /// The incoming context must carry exactly this engine version and the contract version below,
    /// compared ordinally, or Evaluate rejects.
    /// </summary>
    public const string EngineVersion = "pos-customer-balance-transfer-kernel-v1";
    public const string ContractVersion = "pos-customer-balance-transfer-v1";

    public static PosCustomerBalanceTransferResult Evaluate(
        PosKernelExecutionContext context,
        PosCustomerBalanceTransferCommand command,
        PosCustomerBalanceAdjustmentSnapshot source,
        PosCustomerBalanceAdjustmentSnapshot target)
    {
        // Every failure here, whether a null, a version mismatch or the same stable sync id on
        // both sides, yields the same generic code. A self-transfer would otherwise debit and
        // credit one customer against the same snapshot as two independent legs.
        if (context is null || command is null || source is null || target is null
            || !string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal)
            || !string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal)
            || string.Equals(command.SourceCustomerStableSyncId, command.TargetCustomerStableSyncId, StringComparison.Ordinal))
            return Reject("invalid-customer-balance-transfer");

        // Each leg pre-state is bound to that customer's own snapshot; the transfer pre-state
        // hashes both leg pre-state hashes, and the result hashes the amount and both legs.
        var debitContext = context with
        {
            EngineVersion = "pos-customer-balance-adjustment-kernel-v1",
            ContractVersion = "pos-customer-balance-adjustment-v1",
            SnapshotVersion = source.SnapshotHash,
        };
        var creditContext = context with
        {
            EngineVersion = "pos-customer-balance-adjustment-kernel-v1",
            ContractVersion = "pos-customer-balance-adjustment-v1",
            SnapshotVersion = target.SnapshotHash,
        };
        // The debit leg runs first. If it is rejected, the credit leg is never evaluated.
        var debit = PosCustomerBalanceAdjustmentKernel.Evaluate(
            debitContext,
            new PosCustomerBalanceAdjustmentCommand(
                command.SourceCustomerStableSyncId,
                command.SourceExpectedCustomerVersion,
                "Debit",
                command.Amount,
                command.Description,
                null,
                command.Reference,
                null),
            source);
        // Acceptance alone is not enough: the resulting balance must be present and both hashes
        // must be exactly 64 characters, the length of hex SHA-256. The kernel's own rejection
        // code wins, and the leg-specific code is only a fallback.
        if (debit is not { Disposition: PosCustomerBalanceAdjustmentDisposition.Accepted, ResultingBalance: not null, PreStateSha256.Length: 64, ResultSha256.Length: 64 })
            return Reject(debit.RejectionCode ?? "source-customer-balance-transfer-rejected");

        // The credit leg is evaluated only after the debit leg has passed. A credit rejection
        // still rejects the whole transfer, and the accepted debit result is simply not returned.
        var credit = PosCustomerBalanceAdjustmentKernel.Evaluate(
            creditContext,
            new PosCustomerBalanceAdjustmentCommand(
                command.TargetCustomerStableSyncId,
                command.TargetExpectedCustomerVersion,
                "Credit",
                command.Amount,
                command.Description,
                null,
                command.Reference,
                null),
            target);
        if (credit is not { Disposition: PosCustomerBalanceAdjustmentDisposition.Accepted, ResultingBalance: not null, PreStateSha256.Length: 64, ResultSha256.Length: 64 })
            return Reject(credit.RejectionCode ?? "target-customer-balance-transfer-rejected");

        // The pre-state hash nests both leg pre-state hashes under fixed Source and Target names,
        // so which customer is which is part of the hash.
        var pre = Hash(new { Source = debit.PreStateSha256, Target = credit.PreStateSha256 });
        // The result hash covers the amount, description, reference, the combined pre-state hash,
        // and each leg's previous and resulting version and balance.
        var result = Hash(new
        {
            command.Amount,
            command.Description,
            command.Reference,
            Pre = pre,
            Source = new { debit.PreviousCustomerVersion, debit.ResultingCustomerVersion, debit.PreviousBalance, debit.ResultingBalance },
            Target = new { credit.PreviousCustomerVersion, credit.ResultingCustomerVersion, credit.PreviousBalance, credit.ResultingBalance },
        });
        return new PosCustomerBalanceTransferResult(
            PosCustomerBalanceTransferDisposition.Accepted,
            null,
            pre,
            result,
            debit.ResultingCustomerVersion,
            debit.ResultingBalance,
            credit.ResultingCustomerVersion,
            credit.ResultingBalance);
    }

    /// <summary>
    /// A rejection returns zero versions and null hashes and balances, so callers must check
    /// Disposition before reading them.
    /// </summary>
    private static PosCustomerBalanceTransferResult Reject(string reason) =>
        new(PosCustomerBalanceTransferDisposition.Rejected, reason, null, null, 0, null, 0, null);

    /// <summary>
    /// Serializes with default JsonSerializer options and takes the SHA-256 hex from
    /// DeterministicPayloadV1.
    /// </summary>
    private static string Hash(object value) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;
}
