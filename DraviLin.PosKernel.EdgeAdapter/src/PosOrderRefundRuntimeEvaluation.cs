/*
 * Bundles a refund's context, command, snapshot and kernel result; LocalCurrentBase is optional
 * and stays null unless supplied.
 */
namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderRefundRuntimeEvaluation(
    PosOrderRefundOperationalContext Context,
    PosOrderRefundOperationalCommand Command,
    PosOrderRefundOperationalSnapshot Snapshot,
    PosOrderRefundOperationalResult KernelResult,
    PosOrderRefundRuntimeCurrentState? LocalCurrentBase = null);
