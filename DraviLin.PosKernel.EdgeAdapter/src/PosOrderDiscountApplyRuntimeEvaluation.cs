/*
 * Holds the outcome of evaluating a discount-apply command at runtime: the execution context, the
 * command, the order discount snapshot, the kernel's result and a pinned ledger order, all
 * nullable and set once through the constructor or init. As a record over these five fields, its
 * equality and with-copies cover all of them, while ToString is narrowed to the result's
 * disposition.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderDiscountApplyRuntimeEvaluation
{
  private readonly PosKernelExecutionContext? _context;
  private readonly PosOrderDiscountApplyCommand? _command;
  private readonly PosOrderDiscountSnapshot? _snapshot;
  private readonly PosOrderDiscountResult? _kernelResult;
  private readonly PosDiscountLedgerOrderV1? _pinnedLedgerOrder;

  public PosOrderDiscountApplyRuntimeEvaluation(
    PosKernelExecutionContext? Context,
    PosOrderDiscountApplyCommand? Command,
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
  public PosOrderDiscountApplyCommand? Command { get { return _command; } init { _command = value; } }
  public PosOrderDiscountSnapshot? Snapshot { get { return _snapshot; } init { _snapshot = value; } }
  public PosOrderDiscountResult? KernelResult { get { return _kernelResult; } init { _kernelResult = value; } }
  public PosDiscountLedgerOrderV1? PinnedLedgerOrder { get { return _pinnedLedgerOrder; } init { _pinnedLedgerOrder = value; } }

  /// <summary>
  /// Replaces the record's generated text, which would list every property; only Disposition is
  /// shown, and it prints empty when KernelResult is null.
  /// </summary>
  public override string ToString()
  {
    return $"{nameof(PosOrderDiscountApplyRuntimeEvaluation)} {{ "
      + $"Disposition = {KernelResult?.Disposition}, "
      + "Evidence = [PROTECTED] }}";
  }
}
