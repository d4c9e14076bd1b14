/*
 * Builds and verifies tamper-evident receipts for manual reprint operations. Create joins every
 * field in a fixed order with newline separators, hashes the text with SHA-256, and stores the
 * lowercase hex digest on the receipt. CreateAuthorized validates the binding and opens a receipt
 * with a fresh id, disposition "reprint" and outcome "authorized". Complete moves an authorized
 * receipt to one terminal outcome and keeps its other fields. IsAuthentic rebuilds the digest from
 * a receipt's own fields and compares it in fixed time.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePrintManualOperatorReceiptFactoryV1
{
    private const char Separator = (char)10;
    /// <summary>
    /// Any edited field changes the rebuilt digest, so a modified receipt reports false.
    /// </summary>
    internal static bool IsAuthentic(HybridEdgePrintManualOperatorReceiptV1 receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        try
        {
            var reconstructed = Create(
                receipt.ReceiptId, receipt.QueueSource, receipt.JobId, receipt.LineageReceiptId,
                receipt.SourceOperationId, receipt.ExecutionAttemptId,
                new HybridEdgePrintManualOperatorIdentityV1(
                    receipt.OperatorUserId, receipt.OperatorDeviceId,
                    receipt.OperatorRoleVersion),
                receipt.Disposition, receipt.Outcome, receipt.AuthorizedAtUtc,
                receipt.CompletedAtUtc, receipt.Reason);
            // FromHexString accepts either letter case. Digests of different lengths compare as
            // false rather than throwing.
            return CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(receipt.ReceiptSha256),
                Convert.FromHexString(reconstructed.ReceiptSha256));
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException
            or InvalidOperationException)
        {
            // Malformed stored hex, or exceptions raised while rebuilding, become false here
            // instead of propagating.
            return false;
        }
    }

    internal static HybridEdgePrintManualOperatorReceiptV1 CreateAuthorized(
        string queueSource, long jobId, Guid lineageReceiptId, string sourceOperationId,
        Guid executionAttemptId, HybridEdgePrintManualOperatorIdentityV1 operatorIdentity,
        DateTimeOffset authorizedAtUtc, string? reason)
    {
        // Validation runs before a receipt id is generated, so rejected input never produces a
        // receipt.
        ValidateBinding(queueSource, jobId, lineageReceiptId, sourceOperationId, executionAttemptId,
            operatorIdentity, authorizedAtUtc, reason);
        // Each call generates a new Guid, so two authorizations for the same job get different
        // receipt ids and digests.
        return Create(Guid.NewGuid(), queueSource, jobId, lineageReceiptId, sourceOperationId,
            executionAttemptId, operatorIdentity, "reprint", "authorized", authorizedAtUtc, null,
            reason);
    }

    internal static HybridEdgePrintManualOperatorReceiptV1 Complete(
        HybridEdgePrintManualOperatorReceiptV1 authorized, string outcome,
        DateTimeOffset completedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(authorized);
        // Only an "authorized" receipt can move forward. Completing a receipt that was already
        // completed throws, because its outcome is no longer "authorized".
        if (authorized.Outcome != "authorized" || outcome is not
            ("reprinted" or "print_ack_uncertain" or "not_submitted"))
        {
            throw new InvalidOperationException("The manual print operator receipt transition is invalid.");
        }
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(completedAtUtc, nameof(completedAtUtc));
        // A completion time equal to the authorization time is allowed; only an earlier one is
        // rejected.
        if (completedAtUtc < authorized.AuthorizedAtUtc)
            throw new ArgumentOutOfRangeException(nameof(completedAtUtc));
        // The receipt id and every authorization field are copied unchanged, so only the outcome
        // and the completion time alter the digest.
        return Create(authorized.ReceiptId, authorized.QueueSource, authorized.JobId,
            authorized.LineageReceiptId, authorized.SourceOperationId, authorized.ExecutionAttemptId,
            new HybridEdgePrintManualOperatorIdentityV1(
                authorized.OperatorUserId, authorized.OperatorDeviceId,
                authorized.OperatorRoleVersion),
            authorized.Disposition, outcome, authorized.AuthorizedAtUtc, completedAtUtc,
            authorized.Reason);
    }

    private static HybridEdgePrintManualOperatorReceiptV1 Create(Guid receiptId,
        string queueSource, long jobId, Guid lineageReceiptId, string sourceOperationId,
        Guid executionAttemptId, HybridEdgePrintManualOperatorIdentityV1 operatorIdentity,
        string disposition, string outcome, DateTimeOffset authorizedAtUtc,
        DateTimeOffset? completedAtUtc, string? reason)
    {
        // Changing the leading tag or the field order would make IsAuthentic reject every receipt
        // created earlier. Invariant culture and the "D" and "O" formats keep this text the same
        // on every locale.
        var canonical = string.Join(Separator,
            "print-manual-operator-receipt-v2", receiptId.ToString("D"), queueSource,
            jobId.ToString(CultureInfo.InvariantCulture), lineageReceiptId.ToString("D"),
            sourceOperationId, executionAttemptId.ToString("D"),
            operatorIdentity.UserId.ToString("D"), operatorIdentity.DeviceId,
            operatorIdentity.RoleVersion.ToString(CultureInfo.InvariantCulture), disposition, outcome,
            authorizedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            EncodeNullableText(completedAtUtc?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)),
            EncodeNullableText(reason));
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        return new(receiptId, queueSource, jobId, lineageReceiptId, sourceOperationId,
            executionAttemptId, operatorIdentity.UserId, operatorIdentity.DeviceId,
            operatorIdentity.RoleVersion, disposition, outcome, authorizedAtUtc, completedAtUtc,
            reason, digest);
    }

    /// <summary>
    /// Keeps null distinct from the literal text: null encodes as "null", while "null" encodes as
    /// "value:4:null". The prefix counts UTF-8 bytes, so "é" encodes as "value:2:é".
    /// </summary>
    private static string EncodeNullableText(string? value) => value is null
        ? "null"
        : "value:" + Encoding.UTF8.GetByteCount(value).ToString(CultureInfo.InvariantCulture)
          + ':' + value;

    private static void ValidateBinding(string queueSource, long jobId,
        Guid lineageReceiptId, string sourceOperationId, Guid executionAttemptId,
        HybridEdgePrintManualOperatorIdentityV1 operatorIdentity, DateTimeOffset authorizedAtUtc,
        string? reason)
    {
        // queueSource must be exactly "local" or "cloud". The ids must be non-empty, and the
        // numeric values must be positive.
        if (queueSource is not ("local" or "cloud") || jobId <= 0
            || lineageReceiptId == Guid.Empty || executionAttemptId == Guid.Empty
            || operatorIdentity.UserId == Guid.Empty
            || operatorIdentity.RoleVersion <= 0)
        {
            throw new ArgumentException("The manual print operator receipt binding is invalid.");
        }
        // The source operation id is held to a limit of 240 and the device id to 128.
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireIdentity(sourceOperationId, 240, nameof(sourceOperationId));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireIdentity(operatorIdentity.DeviceId, 128, nameof(operatorIdentity));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(authorizedAtUtc, nameof(authorizedAtUtc));
        // A null reason is accepted. Otherwise the reason is at most 240 characters with no
        // control characters, so it cannot contain the newline separator.
        if (reason is { Length: > 240 } || reason?.Any(char.IsControl) == true)
            throw new ArgumentException("The manual print operator reason is invalid.", nameof(reason));
    }
}
