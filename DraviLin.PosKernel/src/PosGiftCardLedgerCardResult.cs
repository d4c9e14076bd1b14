/*
 * Carries one gift card's ledger state and turns it into a kernel card snapshot under a hash the
 * caller supplies.
 */
using System;

namespace DraviLin.PosKernel;

public sealed record PosGiftCardLedgerCardResult(
    string CardStableSyncId,
    int BusinessId,
    string CurrencyCode,
    string Code,
    decimal InitialBalance,
    decimal CurrentBalance,
    bool IsActive,
    DateTimeOffset? ExpiryAtUtc,
    long LedgerVersion)
{
    /// <summary>
    /// Puts the given hash first and copies every other field except LedgerVersion, so the
    /// resulting snapshot carries no ledger version.
    /// </summary>
    public PosGiftCardSnapshot ToSnapshot(string snapshotSha256)
        => new(
            snapshotSha256,
            CardStableSyncId,
            BusinessId,
            CurrencyCode,
            Code,
            InitialBalance,
            CurrentBalance,
            IsActive,
            ExpiryAtUtc);
}
