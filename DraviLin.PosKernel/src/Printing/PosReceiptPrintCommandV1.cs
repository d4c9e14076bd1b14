/*
 * Receipt print request: order stable sync ID and expected order version.
 */
namespace DraviLin.PosKernel.Printing;

public sealed record PosReceiptPrintCommandV1(string OrderStableSyncId, long ExpectedOrderVersion);
