/*
 * Immutable record holding one complimentary-item outcome: disposition, optional rejection
 * details, input and result hashes, order versions before and after, and the optional changed line
 * and resulting order.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;
namespace DraviLin.PosKernel;
/// <summary>
/// Record equality compares SideEffectIntents by its underlying array reference, not by its
/// elements.
/// </summary>
public sealed record PosOrderItemComplimentaryResult(
    PosOrderItemComplimentaryDisposition Disposition, string? RejectionCode, string? RejectionMessage, string KernelInputSha256, string ResultSha256, string OrderStableSyncId, long PreviousOrderVersion, long ResultingOrderVersion, PosOpenOrderItemSnapshot? ChangedLine, PosOrderItemComplimentaryIntent? Intent,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents, PosOpenOrderSnapshot? ResultingOrder);
