/*
 * Decides whether a customer balance adjustment may be applied, using a signed customer snapshot,
 * and does so without side effects. Evaluate runs checks in a fixed order and stops at the first
 * failure. The early checks cover input shape, exact versions, and the validity of the context and
 * snapshot. The later checks cover module state, branch scope, authority, canonical command
 * fields, revision match, and balance limits. Results carry SHA-256 digests of the command, the
 * pre-state and the result. An accepted result also carries one side-effect intent for the caller
 * to act on.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Customers;

/// <summary>
/// Non-accepted results carry zero versions and null balances and amounts. Their hashes are null
/// when rejection happened before hashing.
/// </summary>
public sealed record PosCustomerBalanceAdjustmentResult(
    PosCustomerBalanceAdjustmentDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string? CommandSha256,
    string? PreStateSha256,
    string? ResultSha256,
    long PreviousCustomerVersion,
    long ResultingCustomerVersion,
    decimal? PreviousBalance,
    decimal? ResultingBalance,
    decimal? LedgerAmount,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents);

public static class PosCustomerBalanceAdjustmentKernel
{
    /// <summary>
    /// The context must name these two version strings exactly, by ordinal comparison, or Evaluate
    /// rejects with kernel-version-mismatch.
    /// </summary>
    public const string EngineVersion = "pos-customer-balance-adjustment-kernel-v1";
    public const string ContractVersion = "pos-customer-balance-adjustment-v1";
    public const string Credit = "Credit";
    public const string Debit = "Debit";
    public const string ManualAdjustment = "ManualAdjustment";

    public static PosCustomerBalanceAdjustmentResult Evaluate(
        PosKernelExecutionContext context,
        PosCustomerBalanceAdjustmentCommand command,
        PosCustomerBalanceAdjustmentSnapshot snapshot)
    {
        // Failures up to the snapshot check return with null command and state hashes, so their
        // ResultSha256 is also null.
        if (!HasStructuralInput(context, command, snapshot))
            return NonAccepted(PosCustomerBalanceAdjustmentDisposition.Rejected, null, null,
                "invalid-kernel-input", "Customer balance kernel input is invalid.");
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal) ||
            !string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return Reject(null, null, "kernel-version-mismatch", "Customer balance kernel version is not exact.");
        if (!HasValidContext(context) || !HasValidSnapshot(snapshot))
            return Reject(null, null, "invalid-snapshot", "Signed customer balance snapshot is invalid.");
        // Reversal fields join the hashed shape only when a reversal is present. Property order in
        // these anonymous objects feeds the serialized JSON, so reordering changes every digest.
        var commandHash = Hash(command.Reversal is null
            ? new
            {
                command.CustomerStableSyncId,
                command.ExpectedCustomerVersion,
                command.AdjustmentType,
                command.Amount,
                command.Description,
                command.PaymentMethod,
                command.Reference
            }
            : new
            {
                command.CustomerStableSyncId,
                command.ExpectedCustomerVersion,
                command.AdjustmentType,
                command.Amount,
                command.Description,
                command.PaymentMethod,
                command.Reference,
                LedgerTransactionId = command.Reversal.LedgerTransactionId,
                SourceOperationId = command.Reversal.SourceOperationId
            });
        var stateHash = Hash(new { Context = context, Snapshot = snapshot });
        if (!context.Policy.PosModuleEnabled || !snapshot.CustomerManagementEnabled)
            return Reject(commandHash, stateHash, "customer-module-disabled",
                "Customer management is disabled.");
        // Any non-null branch is not rejected outright. It is returned as
        // RequiresOnlineEvaluation, still with both hashes.
        if (context.BranchId is not null)
            return NonAccepted(PosCustomerBalanceAdjustmentDisposition.RequiresOnlineEvaluation,
                commandHash, stateHash, "branch-customer-balance-unsupported",
                "Branch-scoped customer balance movements require online evaluation.");
        if (!snapshot.Authority.CanViewCustomerAccounts)
            return Reject(commandHash, stateHash, "permission-denied",
                "Principal cannot adjust customer accounts.");
        // Normalization does not repair input. Any command whose text is not already trimmed,
        // NFC-normalized and within length fails here.
        if (!TryNormalizeCommand(command, out var normalized))
            return Reject(commandHash, stateHash, "invalid-customer-balance-adjustment",
                "Customer balance adjustment fields are invalid.");
        // The command must target the snapshot's customer and expect its exact revision, so an
        // adjustment built against stale state is rejected.
        if (!string.Equals(normalized.CustomerStableSyncId, snapshot.CustomerStableSyncId, StringComparison.Ordinal) ||
            normalized.ExpectedCustomerVersion != snapshot.CustomerRevision)
            return Reject(commandHash, stateHash, "customer-version-mismatch",
                "Customer balance revision does not match signed state.");
        // A debit of 60 against a balance of 50 is rejected, while a debit of 50 is allowed and
        // brings the balance to zero.
        if (normalized.AdjustmentType == Debit && normalized.Amount > snapshot.CurrentBalance)
            return Reject(commandHash, stateHash, "customer-collection-exceeds-debt",
                "A collection cannot exceed the customer's debt.");
        // Debits and every reversal subtract the amount; Credit and plain ManualAdjustment add it.
        // For example, a ManualAdjustment reversal of 25 on a balance of 100 gives a delta of -25
        // and a result of 75.
        var delta = normalized.AdjustmentType == Debit || normalized.Reversal is not null
            ? -normalized.Amount : normalized.Amount;
        decimal resultingBalance;
        try
        {
            // Decimal addition throws OverflowException outside decimal's own range. The narrower
            // money range is checked separately afterwards.
            resultingBalance = snapshot.CurrentBalance + delta;
        }
        catch (OverflowException)
        {
            return Reject(commandHash, stateHash, "customer-balance-overflow",
                "Customer balance would exceed the supported range.");
        }
        if (!IsMoney(resultingBalance))
            return Reject(commandHash, stateHash, "customer-balance-range-invalid",
                "Customer balance would exceed the supported range.");
        // A negative result is allowed only when the snapshot marks an open account. For example,
        // reversing 30 from a balance of 10 gives -20, which is rejected otherwise.
        if (resultingBalance < 0m && !snapshot.IsOpenAccount)
            return Reject(commandHash, stateHash, "customer-balance-negative-normal-account",
                "A non-account customer balance cannot become negative.");

        var intents = ImmutableArray.Create(new PosSideEffectIntent(
            "customer.balance-adjusted", normalized.CustomerStableSyncId));
        // HasValidSnapshot bounds the revision below long.MaxValue, and it must equal the expected
        // version at this point, so the increment stays in range.
        var resultingVersion = checked(normalized.ExpectedCustomerVersion + 1);
        var resultHash = Hash(new
        {
            CommandSha256 = commandHash,
            PreStateSha256 = stateHash,
            Disposition = PosCustomerBalanceAdjustmentDisposition.Accepted.ToString(),
            normalized.ExpectedCustomerVersion,
            ResultingCustomerVersion = resultingVersion,
            PreviousBalance = snapshot.CurrentBalance,
            ResultingBalance = resultingBalance,
            LedgerAmount = delta,
            SideEffectIntents = intents
        });
        return new PosCustomerBalanceAdjustmentResult(
            PosCustomerBalanceAdjustmentDisposition.Accepted, null, null, commandHash,
            stateHash, resultHash, normalized.ExpectedCustomerVersion, resultingVersion,
            snapshot.CurrentBalance, resultingBalance, delta, intents);
    }

    private static bool HasStructuralInput(
        PosKernelExecutionContext? context,
        PosCustomerBalanceAdjustmentCommand? command,
        PosCustomerBalanceAdjustmentSnapshot? snapshot) =>
        context is not null && command is not null && snapshot?.Authority is not null;

    /// <summary>
    /// BranchId may be absent but never empty. CreatedAtUtc must be a non-default value with zero
    /// offset.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context) =>
        context.BusinessId > 0 &&
        context.BranchId is null or { Length: > 0 and <= 256 } &&
        context.NodeId is { Length: > 0 and <= 128 } &&
        PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(context.DeviceId) &&
        IsCanonicalGuid(context.UserId) && IsCanonicalGuid(context.OperationId) && context.IdempotencyKey is
        { Length: > 0 and <= 128 } && context.CreatedAtUtc != default &&
        context.CreatedAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// The latest transaction id and its ticks must be present or absent together. A non-zero
    /// transaction count requires a positive latest id.
    /// </summary>
    private static bool HasValidSnapshot(PosCustomerBalanceAdjustmentSnapshot snapshot) =>
        IsSha(snapshot.SnapshotHash) &&
        (snapshot.CustomerId is null or > 0) &&
        IsCanonicalGuid(snapshot.CustomerStableSyncId) &&
        snapshot.CustomerRevision is > 0 and < long.MaxValue &&
        IsMoney(snapshot.CurrentBalance) &&
        snapshot.AccountLedgerIncluded &&
        snapshot.AccountTransactionCount >= 0 &&
        (snapshot.LatestAccountTransactionId is null or > 0) &&
        (snapshot.LatestAccountTransactionId is not null) == (snapshot.LatestAccountTransactionUtcTicks is not null) &&
        (snapshot.AccountTransactionCount == 0 || snapshot.LatestAccountTransactionId is > 0) &&
        snapshot.LatestAccountTransactionUtcTicks is null or > 0;

    private static bool TryNormalizeCommand(
        PosCustomerBalanceAdjustmentCommand command,
        out PosCustomerBalanceAdjustmentCommand normalized)
    {
        // The out value is assigned first because the method can return false before normalization
        // runs.
        normalized = command;
        if (!IsCanonicalGuid(command.CustomerStableSyncId) ||
            command.ExpectedCustomerVersion is <= 0 or long.MaxValue ||
            command.AdjustmentType is not (Credit or Debit or ManualAdjustment) ||
            !IsPositiveMoney(command.Amount) ||
            !TryText(command.Description, 200, true, out var description) ||
            !TryText(command.PaymentMethod, 50, false, out var paymentMethod) ||
            !TryText(command.Reference, 100, false, out var reference) ||
            (command.Reversal is { } reversal &&
             (command.AdjustmentType != ManualAdjustment || command.PaymentMethod is not null ||
              !IsReversalTarget(reversal))))
            return false;
        // Record equality compares every member. Success therefore means the command was already
        // in canonical form and normalization changed nothing.
        normalized = command with { Description = description, PaymentMethod = paymentMethod, Reference = reference };
        return command == normalized;
    }

    private static bool TryText(string? value, int maximumLength, bool required, out string? normalized)
    {
        // Trims, then applies NFC. For example, " Paid " becomes "Paid", which differs from the
        // input and so fails the final comparison.
        normalized = value?.Trim().Normalize(NormalizationForm.FormC);
        if (string.IsNullOrEmpty(normalized))
        {
            // An empty or whitespace-only result passes only for an optional field whose input was
            // null. An empty string is therefore rejected even when the field is optional.
            normalized = null;
            return !required && value is null;
        }
        return normalized.Length <= maximumLength && !normalized.Any(char.IsControl) &&
            string.Equals(value, normalized, StringComparison.Ordinal);
    }

    /// <summary>
    /// At least one target must be given. A ledger id must fall in 1 to int.MaxValue, and a source
    /// operation id must be a canonical GUID.
    /// </summary>
    private static bool IsReversalTarget(PosCustomerBalanceReversal reversal) =>
        (reversal.LedgerTransactionId is not null || reversal.SourceOperationId is not null) &&
        reversal.LedgerTransactionId is null or > 0 and <= int.MaxValue &&
        (reversal.SourceOperationId is null || IsCanonicalGuid(reversal.SourceOperationId));
    /// <summary>
    /// Amounts must be above zero, at most 999999999.99, and have no more than two decimal places.
    /// So 12.50m passes and 1.005m fails.
    /// </summary>
    private static bool IsPositiveMoney(decimal value) =>
        value > 0m && value <= 999999999.99m && Scale(value) <= 2;
    private static bool IsMoney(decimal value) =>
        value is >= -999999999.99m and <= 999999999.99m && Scale(value) <= 2;
    /// <summary>
    /// Bits 16 to 23 of the fourth decimal.GetBits element hold the scale, meaning the count of
    /// digits after the point.
    /// </summary>
    private static int Scale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0xff;

    private static PosCustomerBalanceAdjustmentResult Reject(
        string? commandHash, string? preStateHash, string code, string message) =>
        NonAccepted(PosCustomerBalanceAdjustmentDisposition.Rejected, commandHash, preStateHash, code, message);

    /// <summary>
    /// The result hash is computed only when both input hashes exist. It uses fixed zero versions
    /// and balances and an empty intent list.
    /// </summary>
    private static PosCustomerBalanceAdjustmentResult NonAccepted(
        PosCustomerBalanceAdjustmentDisposition disposition,
        string? commandHash,
        string? preStateHash,
        string? code,
        string? message)
    {
        var intents = ImmutableArray<PosSideEffectIntent>.Empty;
        var resultHash = commandHash is null || preStateHash is null ? null :
            Hash(new
            {
                CommandSha256 = commandHash,
                PreStateSha256 = preStateHash,
                Disposition = disposition.ToString(),
                RejectionCode = code,
                ResultingCustomerVersion = 0L,
                ResultingBalance = 0L,
                SideEffectIntents = intents
            });
        return new PosCustomerBalanceAdjustmentResult(disposition, code, message, commandHash,
            preStateHash, resultHash, 0L, 0L, null, null, null, intents);
    }

    /// <summary>
    /// The object is serialized to JSON with default System.Text.Json settings, then passed to
    /// DeterministicPayloadV1, whose Sha256Hex becomes the digest.
    /// </summary>
    private static string Hash(object value) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;
    /// <summary>
    /// Only the hyphenated lowercase "D" form of a non-empty GUID round-trips unchanged. Uppercase
    /// or braced forms are rejected.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var guid) &&
        guid != Guid.Empty && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    /// <summary>
    /// Exactly 64 lowercase hexadecimal characters; uppercase digits fail.
    /// </summary>
    private static bool IsSha(string? value) => value is { Length: 64 } &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
