/*
 * Immutable records describing a cloud print job as a manual operator sees it and the outcome of a
 * manual disposition; they hold data only.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Claim and print times are nullable, unlike the creation and update times.
/// </summary>
internal sealed record HybridEdgeCloudPrintManualOperatorItem(
    long CloudJobId,
    Guid LineageReceiptId,
    string SourceOperationId,
    int BusinessId,
    string NodeId,
    string JobType,
    string Kind,
    long? PrinterId,
    string TargetPrinterName,
    int CopyCount,
    string State,
    string LastErrorCode,
    DateTimeOffset? ClaimedAtUtc,
    DateTimeOffset? PrintedAtUtc,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string PayloadSha256,
    string PrinterTargetSha256,
    bool CanReprint);

/// <summary>
/// Terminal defaults to true unless a caller passes false.
/// </summary>
internal sealed record HybridEdgePrintTerminalDispositionProof(
    long JobId,
    Guid LineageReceiptId,
    string SourceOperationId,
    string Disposition,
    bool Terminal = true);

/// <summary>
/// Job, proof and receipt are nullable, so a result may carry only eligibility and a result string.
/// </summary>
internal sealed record HybridEdgeCloudPrintManualDispositionResult(
    bool IsEligible,
    string Result,
    HybridEdgeCloudPrintManualOperatorItem? Job,
    HybridEdgePrintTerminalDispositionProof? TerminalDispositionProof,
    HybridEdgePrintManualOperatorReceiptV1? OperatorReceipt);
