/*
 * Same shape as the apply evaluation, but for a reverse command: it keeps the context, reverse
 * command, snapshot, kernel result and pinned ledger order as nullable fields set once through the
 * constructor or init. Record equality and with-copies span all five, and ToString is narrowed to
 * the disposition.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderDiscountReverseRuntimeEvaluation
{
  private readonly PosKernelExecutionContext? _context;
  private readonly PosOrderDiscountReverseCommand? _command;
  private readonly PosOrderDiscountSnapshot? _snapshot;
  private readonly PosOrderDiscountResult? _kernelResult;
  private readonly PosDiscountLedgerOrderV1? _pinnedLedgerOrder;

  public PosOrderDiscountReverseRuntimeEvaluation(
    PosKernelExecutionContext? Context,
    PosOrderDiscountReverseCommand? Command,
    PosOrderDiscountSnapshot? Snapshot,
    PosOrderDiscountResult? KernelResult,
    PosDiscountLedgerOrderV1? PinnedLedgerOrder)
  {
    _context = Context;
    _command = Command;
    _snapshot = Snapshot;
    _kernelResult = KernelResult;
    _pinnedLedgerOrder = PinnedLedgerOrder;
  }
  public PosKernelExecutionContext? Context { get { return _context; } init { _context = value; } }
  public PosOrderDiscountReverseCommand? Command { get { return _command; } init { _command = value; } }
  public PosOrderDiscountSnapshot? Snapshot { get { return _snapshot; } init { _snapshot = value; } }
  public PosOrderDiscountResult? KernelResult { get { return _kernelResult; } init { _kernelResult = value; } }
  public PosDiscountLedgerOrderV1? PinnedLedgerOrder { get { return _pinnedLedgerOrder; } init { _pinnedLedgerOrder = value; } }

  /// <summary>
  /// Only the kernel result's disposition is printed, empty when KernelResult is null, so the
  /// context, command, snapshot and ledger order never reach a log through this method.
  /// </summary>
  public override string ToString()
  {
    return $"{nameof(PosOrderDiscountReverseRuntimeEvaluation)} {{ "
      + $"Disposition = {KernelResult?.Disposition}, "
      + "Evidence = [PROTECTED] }}";
  }
}
