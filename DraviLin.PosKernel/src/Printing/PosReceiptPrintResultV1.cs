/*
 * Immutable record holding a receipt print outcome: disposition, rejection code and message, input
 * and result hashes, canonical receipt JSON, order sync id, resulting aggregate version and
 * side-effect intents.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Printing;

public sealed record PosReceiptPrintResultV1(PosReceiptPrintDispositionV1 Disposition,string RejectionCode,string RejectionMessage,string KernelInputSha256,string DeterministicResultSha256,string CanonicalReceiptPayloadJson,string OrderStableSyncId,long ResultingAggregateVersion,ImmutableArray<PosSideEffectIntent>SideEffectIntents)
{
    /// <summary>
    /// True only when Disposition equals Accepted; every other disposition reads as false.
    /// </summary>
    public bool IsAccepted=>Disposition==PosReceiptPrintDispositionV1.Accepted;
}
