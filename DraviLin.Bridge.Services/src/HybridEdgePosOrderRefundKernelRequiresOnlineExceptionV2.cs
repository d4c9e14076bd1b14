/*
 * Refund kernel cannot prove the command locally; intake answers RequiresOnline.
 */
namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderRefundKernelRequiresOnlineExceptionV2(
    string message)
    : Exception(message);
