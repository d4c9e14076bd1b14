namespace DraviLin.PosKernel.Orders.Tables;

/// <summary>
/// Facts about an unclosed bill needed to decide whether it may yield a table
/// to a newly assigned start.
/// </summary>
public sealed record PosTableBillYieldCandidate(
    string Status,
    decimal AmountDue,
    bool HasActiveCustomerAccountCharge,
    bool OccupiesTable);

/// <summary>
/// Pure release rule for the assign-a-table command. A Paid bill, whose
/// AmountDue is within the settled tolerance, with no active customer-account
/// charge may stop occupying its table. A bill carrying a customer-account
/// charge stays guarded. The caller supplies every occupying bill.
/// </summary>
public static class PosTableBillYieldRule
{
    /// <summary>
    /// Amounts due of 0.009 or less count as settled; 0.01 does not.
    /// </summary>
    public const decimal SettledTolerance = 0.009m;

    public static bool CanYield(PosTableBillYieldCandidate bill)
    {
        ArgumentNullException.ThrowIfNull(bill);

        // A bill that no longer occupies the table never yields, and the status match is
        // case-sensitive.
        return bill.OccupiesTable
            && string.Equals(bill.Status, "Paid", StringComparison.Ordinal)
            && bill.AmountDue <= SettledTolerance
            && !bill.HasActiveCustomerAccountCharge;
    }

    public static bool AdmitsNewBill(
        IReadOnlyCollection<PosTableBillYieldCandidate> occupyingBills)
    {
        ArgumentNullException.ThrowIfNull(occupyingBills);

        // Only an empty table or a single yieldable bill admits a new bill; two or more occupying
        // bills always block, even if each could yield.
        return occupyingBills.Count == 0
            || (occupyingBills.Count == 1 && CanYield(occupyingBills.First()));
    }
}
