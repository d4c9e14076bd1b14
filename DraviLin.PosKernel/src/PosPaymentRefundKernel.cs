/*
 * Decides whether a cash-only partial refund may be applied locally by checking a refund command
 * against a snapshot of order, payment and cash-drawer state. Evaluate runs its checks in a fixed
 * order: format validation first, then collection mode, then field-by-field agreement between
 * command and snapshot, then remaining capacity. Only after all of these pass does it build the
 * accepted result. Digests are lowercase hex SHA-256 over the System.Text.Json bytes of the hashed
 * object, so renaming or reordering hashed properties changes every digest.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.PosKernel;

/// <summary>
/// Cash shift state as seen by the snapshot; HasExactCashBinding compares it field by field with
/// the command's CashRegisterClaim, and it must be open and in TRY.
/// </summary>
public sealed record PosPaymentRefundCashStateSnapshot(
    string RegisterStableSyncId,
    string CashShiftStableSyncId,
    long RegisterEpoch,
    long CashShiftVersion,
    decimal ExpectedClosingAmount,
    string CurrencyCode,
    bool IsOpen);

/// <summary>
/// CommandSha256 is null only when structural validation fails. ResultSha256, a non-zero amount and
/// version, and the cash intent are set only on acceptance.
/// </summary>
public sealed record PosPaymentRefundResult(
    PosPaymentRefundDisposition Disposition,
    string ReasonCode,
    string? CommandSha256,
    string? ResultSha256,
    decimal RefundAmount,
    long ResultingOrderVersion,
    PosCashMovementIntent? CashMovementIntent)
{
    public bool IsAccepted => Disposition == PosPaymentRefundDisposition.Accepted;
}

/// <summary>
/// Deterministic authority for cloud-bound cash-only partial payment refunds.
/// It never supports provider refunds or EFT/POS reversals in v1.
/// </summary>
public static class PosPaymentRefundKernel
{
    public const string RequiredEngineVersion = "pos-payment-refund-kernel-v1";

    private const string ReceiptPrefix = "hecv2_";
    /// <summary>
    /// Six prefix characters plus 32 lowercase hex characters.
    /// </summary>
    private const int ReceiptIdLength = 38;
    private const string CurrencyCode = "TRY";
    /// <summary>
    /// Upper bound for every amount checked by IsMoney.
    /// </summary>
    private const decimal MaximumAmount = 9_999_999.99m;

    public static PosPaymentRefundResult Evaluate(
        PosPaymentRefundCommand command,
        PosPaymentRefundSnapshot snapshot)
    {
        // The command may be null here, so this rejection carries no digest.
        if (!HasValidStructure(command, snapshot))
            return Reject("payment_refund_input_invalid");

        // Computed before the mode check so that every later non-accepted result still identifies
        // the command it judged.
        var candidateDigest = ComputeSha256(command);
        // Only manually recorded external collections are decided locally; any other defined mode
        // is deferred to the cloud.
        if (snapshot.CollectionMode != PosPaymentCollectionMode.ManualExternalRecord)
            return NonAccepted(
                PosPaymentRefundDisposition.RequiresCloud,
                "payment_refund_provider_authority_required",
                candidateDigest);
        if (!HasExactBinding(command, snapshot))
            return NonAccepted(
                PosPaymentRefundDisposition.Rejected,
                "payment_refund_snapshot_drift",
                candidateDigest);
        // Example: captured 100.00 and returned 30.00 leave 70.00, so a request of 70.01 is
        // rejected here while 70.00 is accepted.
        if (command.RequestedAmount > snapshot.RemainingReturnCapacity)
            return NonAccepted(
                PosPaymentRefundDisposition.Rejected,
                "payment_refund_amount_exceeds_remaining",
                candidateDigest);

        // Cannot overflow, since structural validation already keeps OrderVersion below
        // long.MaxValue.
        var resultingOrderVersion = checked(snapshot.OrderVersion + 1);
        var cashMovementIntent = CreateCashMovementIntent(command, snapshot);
        var resultDigest = ComputeSha256(new
        {
            CommandSha256 = candidateDigest,
            Status = "Accepted",
            command.RequestedAmount,
            ResultingOrderVersion = resultingOrderVersion,
            CashMovementIntent = cashMovementIntent
        });
        return new PosPaymentRefundResult(
            PosPaymentRefundDisposition.Accepted,
            "payment_refund_accepted",
            candidateDigest,
            resultDigest,
            command.RequestedAmount,
            resultingOrderVersion,
            cashMovementIntent);
    }

    /// <summary>
    /// Checks format and ranges only, without comparing command to snapshot. A fully refunded
    /// payment has RemainingReturnCapacity zero and therefore fails here as invalid input rather
    /// than as exceeding the remaining amount. OccurredAtUtc must carry a zero offset.
    /// </summary>
    private static bool HasValidStructure(
        PosPaymentRefundCommand? command,
        PosPaymentRefundSnapshot? snapshot)
    {
        return command is not null
            && snapshot is not null
            && IsCanonicalGuid(command.OperationId)
            && IsIdentity(command.IdempotencyKey, 128)
            && IsCanonicalGuid(command.OrderStableSyncId)
            && command.ExpectedOrderVersion is > 0 and < long.MaxValue
            && IsCanonicalGuid(command.PaymentSourceOperationId)
            && command.ExpectedPaymentRevision is > 0 and <= uint.MaxValue
            && IsCanonicalGuid(command.PaymentTypeStableSyncId)
            && IsMoney(command.RequestedAmount, allowZero: false)
            && command.CurrencyCode == CurrencyCode
            && IsReason(command.Reason)
            && IsOperationalReceiptId(command.OriginalPaymentReceiptId)
            && IsSha256(command.OriginalPaymentResultSha256)
            && IsSha256(command.AuthorizationProofSha256)
            && command.OccurredAtUtc != default
            && command.OccurredAtUtc.Offset == TimeSpan.Zero
            && snapshot.OrderVersion is > 0 and < long.MaxValue
            && snapshot.PaymentRevision is > 0 and <= uint.MaxValue
            && Enum.IsDefined(snapshot.CollectionMode)
            && IsMoney(snapshot.CapturedAmount, allowZero: false)
            && IsMoney(snapshot.AlreadyReturnedAmount, allowZero: true)
            && IsMoney(snapshot.RemainingReturnCapacity, allowZero: false)
            && IsMoney(snapshot.ChangeAmount, allowZero: true)
            && HasValidCashShape(command, snapshot);
    }

    /// <summary>
    /// Besides identity matches, it recomputes capacity. For example, captured 100.00 and already
    /// returned 25.50 require RemainingReturnCapacity to be exactly 74.50, or the snapshot counts
    /// as drifted.
    /// </summary>
    private static bool HasExactBinding(
        PosPaymentRefundCommand command,
        PosPaymentRefundSnapshot snapshot)
    {
        return command.OrderStableSyncId == snapshot.OrderStableSyncId
            && command.ExpectedOrderVersion == snapshot.OrderVersion
            && command.PaymentSourceOperationId == snapshot.PaymentSourceOperationId
            && command.ExpectedPaymentRevision == snapshot.PaymentRevision
            && command.PaymentTypeStableSyncId == snapshot.PaymentTypeStableSyncId
            && command.CurrencyCode == snapshot.CurrencyCode
            && command.OriginalPaymentReceiptId == snapshot.OriginalPaymentReceiptId
            && command.OriginalPaymentResultSha256 == snapshot.OriginalPaymentResultSha256
            && command.AuthorizationProofSha256 == snapshot.AuthorizationProofSha256
            && snapshot.AlreadyReturnedAmount <= snapshot.CapturedAmount
            && snapshot.RemainingReturnCapacity ==
                RoundMoney(snapshot.CapturedAmount - snapshot.AlreadyReturnedAmount)
            && HasExactCashBinding(command, snapshot);
    }

    /// <summary>
    /// When the drawer is unaffected, both the claim and the cash state must be absent; otherwise
    /// both must be present, well formed, in TRY and with an open shift.
    /// </summary>
    private static bool HasValidCashShape(
        PosPaymentRefundCommand command,
        PosPaymentRefundSnapshot snapshot)
    {
        if (!snapshot.AffectsCashDrawer)
            return command.CashRegisterClaim is null && snapshot.CashState is null;

        var claim = command.CashRegisterClaim;
        var cash = snapshot.CashState;
        return claim is not null
            && cash is not null
            && IsCanonicalGuid(claim.RegisterStableSyncId)
            && IsCanonicalGuid(claim.CashShiftStableSyncId)
            && claim.RegisterEpoch is > 0 and < long.MaxValue
            && claim.CashShiftVersion is > 0 and < long.MaxValue
            && IsMoney(claim.ExpectedClosingAmount, allowZero: true)
            && IsCanonicalGuid(cash.RegisterStableSyncId)
            && IsCanonicalGuid(cash.CashShiftStableSyncId)
            && cash.RegisterEpoch is > 0 and < long.MaxValue
            && cash.CashShiftVersion is > 0 and < long.MaxValue
            && IsMoney(cash.ExpectedClosingAmount, allowZero: true)
            && cash.CurrencyCode == CurrencyCode
            && cash.IsOpen;
    }

    /// <summary>
    /// Relies on HasValidCashShape having run first, which makes the null-forgiving dereferences
    /// below sound. It also requires the drawer to hold at least the refund amount.
    /// </summary>
    private static bool HasExactCashBinding(
        PosPaymentRefundCommand command,
        PosPaymentRefundSnapshot snapshot)
    {
        if (!snapshot.AffectsCashDrawer)
            return true;

        var claim = command.CashRegisterClaim!;
        var cash = snapshot.CashState!;
        return claim.RegisterStableSyncId == cash.RegisterStableSyncId
            && claim.CashShiftStableSyncId == cash.CashShiftStableSyncId
            && claim.RegisterEpoch == cash.RegisterEpoch
            && claim.CashShiftVersion == cash.CashShiftVersion
            && claim.ExpectedClosingAmount == cash.ExpectedClosingAmount
            && cash.CurrencyCode == command.CurrencyCode
            && cash.ExpectedClosingAmount >= command.RequestedAmount;
    }

    /// <summary>
    /// Describes an outflow that advances the shift version by one and lowers the expected closing
    /// amount. For example, 500.00 at version 7 with a 120.25 refund gives 379.75 at version 8.
    /// </summary>
    private static PosCashMovementIntent? CreateCashMovementIntent(
        PosPaymentRefundCommand command,
        PosPaymentRefundSnapshot snapshot)
    {
        if (!snapshot.AffectsCashDrawer)
            return null;

        var cash = snapshot.CashState!;
        return new PosCashMovementIntent(
            command.PaymentSourceOperationId,
            command.OrderStableSyncId,
            cash.RegisterStableSyncId,
            cash.CashShiftStableSyncId,
            cash.RegisterEpoch,
            cash.CashShiftVersion,
            checked(cash.CashShiftVersion + 1),
            cash.ExpectedClosingAmount,
            RoundMoney(cash.ExpectedClosingAmount - command.RequestedAmount),
            command.RequestedAmount,
            command.CurrencyCode,
            "Outflow",
            command.OccurredAtUtc);
    }

    /// <summary>
    /// Used only for structurally invalid input, where no command digest can be computed.
    /// </summary>
    private static PosPaymentRefundResult Reject(string reasonCode) => new(
        PosPaymentRefundDisposition.Rejected,
        reasonCode,
        null,
        null,
        0m,
        0,
        null);

    /// <summary>
    /// Used for RequiresCloud and for rejections after validation, keeping the command digest but
    /// zeroing the amount and version.
    /// </summary>
    private static PosPaymentRefundResult NonAccepted(
        PosPaymentRefundDisposition disposition,
        string reasonCode,
        string commandSha256) => new(
        disposition,
        reasonCode,
        commandSha256,
        null,
        0m,
        0,
        null);

    /// <summary>
    /// Serializes with default JsonSerializer options, hashes the bytes and clears the byte buffer
    /// afterwards, even if hashing throws.
    /// </summary>
    private static string ComputeSha256<T>(T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Accepts only the hyphenated lowercase form that Guid.ToString("D") emits. Uppercase or
    /// braced input, null and the empty GUID all fail.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out var guid)
        && guid != Guid.Empty
        && value == guid.ToString("D");

    /// <summary>
    /// A receipt id is either a canonical GUID or the prefix followed by exactly 32 lowercase hex
    /// digits.
    /// </summary>
    private static bool IsOperationalReceiptId(string? value)
    {
        if (IsCanonicalGuid(value))
            return true;

        return value is not null
            && value.Length == ReceiptIdLength
            && value.StartsWith(ReceiptPrefix, StringComparison.Ordinal)
            && value[ReceiptPrefix.Length..]
                .All(static character => character is
                    (>= '0' and <= '9')
                    or (>= 'a' and <= 'f'));
    }

    /// <summary>
    /// Between 1 and maximumLength characters, drawn from ASCII letters, digits and the characters
    /// . _ : - ~.
    /// </summary>
    private static bool IsIdentity(string? value, int maximumLength) =>
        value is { Length: > 0 }
        && value.Length <= maximumLength
        && value.All(static character =>
            char.IsAsciiLetterOrDigit(character)
            || character is '.' or '_' or ':' or '-' or '~');

    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase digests fail.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 }
        && value.All(static character =>
            character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// Rejects more than two decimal places: 10.005 rounds to 10.01 and fails, while 10.50 passes.
    /// Negative values always fail.
    /// </summary>
    private static bool IsMoney(decimal value, bool allowZero) =>
        value <= MaximumAmount
        && value == RoundMoney(value)
        && (allowZero ? value >= 0m : value > 0m);

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Between 1 and 500 characters, with no leading or trailing whitespace and no control
    /// characters.
    /// </summary>
    private static bool IsReason(string? value) =>
        value is { Length: > 0 and <= 500 }
        && value == value.Trim()
        && !value.Any(char.IsControl);
}
