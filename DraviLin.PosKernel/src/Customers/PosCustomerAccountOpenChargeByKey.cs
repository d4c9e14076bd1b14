namespace DraviLin.PosKernel.Customers;

/// <summary>
/// One receivable charge identified by a key supplied by the caller. Charges are
/// ordered by CreatedAtUtc, then TieBreak, in the chronological allocation walk.
/// </summary>
public sealed record PosCustomerAccountOpenChargeByKey(
    string Key,
    DateTime CreatedAtUtc,
    long TieBreak,
    decimal Remaining);
