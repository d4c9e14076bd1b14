namespace DraviLin.PosKernel;

// Does a payment method that passes value through a persisted value ledger
// also enter the physical till? The one exception is a courier collection:
// the courier has already received the customer's cash and recorded owing the
// business, so the reversal that lowers it hands back something that never
// entered the till.
public static class PosPaymentDrawerImpact
{
    /// <summary>
    /// Both flags must hold the right way: (true, false) is the only input that returns true, so a
    /// courier collection never enters the till even when its method affects the drawer.
    /// </summary>
    public static bool EntersDrawer(bool affectsCashDrawer, bool isCourierLedgerCollection = false)
        => affectsCashDrawer && !isCourierLedgerCollection;
}
