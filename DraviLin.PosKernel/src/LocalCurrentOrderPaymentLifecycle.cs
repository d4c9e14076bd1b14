/*
 * Lists payment lifecycle states, with Unknown as the default zero value.
 */
namespace DraviLin.PosKernel;

public enum LocalCurrentOrderPaymentLifecycle
{
    Unknown,
    Tendered,
    Captured,
    Settled,
    Reversed,
    Recorded,
    Completed,
}
