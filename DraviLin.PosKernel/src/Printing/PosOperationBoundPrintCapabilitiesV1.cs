/*
 * Holds the operation-bound print dispatch capability string and receipt print outcomes.
 */
namespace DraviLin.PosKernel.Printing;

public static class PosOperationBoundPrintCapabilitiesV1
{
    public const string PhysicalDispatch = "printer.dispatch.operation-bound-v1";
}

public enum PosReceiptPrintDispositionV1
{
    Accepted = 0,
    Rejected = 1
}
