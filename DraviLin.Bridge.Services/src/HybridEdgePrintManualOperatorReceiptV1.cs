/*
 * Carries one manual operator receipt as fifteen values. They are the receipt, lineage and
 * execution-attempt identifiers, the queue source and job number, and the operator's user, device
 * and role version. They also include disposition and outcome strings, an authorization time, an
 * optional completion time, a reason, and a string named for SHA-256. The constructor copies each
 * argument into an init-only property without checks, and Deconstruct returns them in the same
 * order. Nothing here computes or verifies the hash string.
 */
using System;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Record equality compares all fifteen properties. Strings compare ordinally and case-sensitively.
/// DateTimeOffset values compare by instant, so 10:00+00:00 and 12:00+02:00 give equal receipts
/// when everything else matches.
/// </summary>
internal sealed record HybridEdgePrintManualOperatorReceiptV1 {
    public HybridEdgePrintManualOperatorReceiptV1(
        Guid ReceiptId,
        string QueueSource,
        long JobId,
        Guid LineageReceiptId,
        string SourceOperationId,
        Guid ExecutionAttemptId,
        Guid OperatorUserId,
        string OperatorDeviceId,
        int OperatorRoleVersion,
        string Disposition,
        string Outcome,
        DateTimeOffset AuthorizedAtUtc,
        DateTimeOffset? CompletedAtUtc,
        string Reason,
        string ReceiptSha256) {
        this.ReceiptId = ReceiptId;
        this.QueueSource = QueueSource;
        this.JobId = JobId;
        this.LineageReceiptId = LineageReceiptId;
        this.SourceOperationId = SourceOperationId;
        this.ExecutionAttemptId = ExecutionAttemptId;
        this.OperatorUserId = OperatorUserId;
        this.OperatorDeviceId = OperatorDeviceId;
        this.OperatorRoleVersion = OperatorRoleVersion;
        this.Disposition = Disposition;
        this.Outcome = Outcome;
        this.AuthorizedAtUtc = AuthorizedAtUtc;
        this.CompletedAtUtc = CompletedAtUtc;
        this.Reason = Reason;
        this.ReceiptSha256 = ReceiptSha256;
    }

    public Guid ReceiptId { get; init; }
    public string QueueSource { get; init; }
    public long JobId { get; init; }
    public Guid LineageReceiptId { get; init; }
    public string SourceOperationId { get; init; }
    public Guid ExecutionAttemptId { get; init; }
    public Guid OperatorUserId { get; init; }
    public string OperatorDeviceId { get; init; }
    public int OperatorRoleVersion { get; init; }
    public string Disposition { get; init; }
    public string Outcome { get; init; }
    public DateTimeOffset AuthorizedAtUtc { get; init; }
    /// <summary>
    /// This is the only nullable member, and null compares equal only to null. A null here
    /// alongside a set AuthorizedAtUtc still constructs, since nothing ties the two together.
    /// </summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public string Reason { get; init; }
    public string ReceiptSha256 { get; init; }

    /// <summary>
    /// Positional unpacking must name all fifteen targets in constructor order. Adding or
    /// reordering a parameter therefore changes every caller that deconstructs a receipt.
    /// </summary>
    public void Deconstruct(
        out Guid ReceiptId,
        out string QueueSource,
        out long JobId,
        out Guid LineageReceiptId,
        out string SourceOperationId,
        out Guid ExecutionAttemptId,
        out Guid OperatorUserId,
        out string OperatorDeviceId,
        out int OperatorRoleVersion,
        out string Disposition,
        out string Outcome,
        out DateTimeOffset AuthorizedAtUtc,
        out DateTimeOffset? CompletedAtUtc,
        out string Reason,
        out string ReceiptSha256) {
        ReceiptId = this.ReceiptId;
        QueueSource = this.QueueSource;
        JobId = this.JobId;
        LineageReceiptId = this.LineageReceiptId;
        SourceOperationId = this.SourceOperationId;
        ExecutionAttemptId = this.ExecutionAttemptId;
        OperatorUserId = this.OperatorUserId;
        OperatorDeviceId = this.OperatorDeviceId;
        OperatorRoleVersion = this.OperatorRoleVersion;
        Disposition = this.Disposition;
        Outcome = this.Outcome;
        AuthorizedAtUtc = this.AuthorizedAtUtc;
        CompletedAtUtc = this.CompletedAtUtc;
        Reason = this.Reason;
        ReceiptSha256 = this.ReceiptSha256;
    }
}
