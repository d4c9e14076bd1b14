/*
 * Declares gift card operation kinds and ledger outcomes, which add Conflict (3) to accept, reject
 * and online deferral.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosGiftCardOperationKind
{
    Create = 0,
    Load = 1,
    Redeem = 2,
    Refund = 3,
    Deactivate = 4,
}

public enum PosGiftCardLedgerDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
    Conflict = 3,
}
