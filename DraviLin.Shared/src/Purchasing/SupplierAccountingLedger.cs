/*
 * Works out what is owed to a supplier and how overdue it is. Age nets ledger lines per document,
 * offsets credit balances against the earliest-due debts and sorts what remains into not-due and
 * overdue buckets.
 */
namespace DraviLin.Shared.Purchasing;

public sealed record SupplierPayableAging(
    decimal Balance,
    decimal NotDue,
    decimal Days1To30,
    decimal Days31To60,
    decimal Days61To90,
    decimal Over90,
    decimal Credit,
    DateOnly? OldestOverdueDueDate,
    DateOnly? NextDueDate)
{
    public decimal Overdue => Days1To30 + Days31To60 + Days61To90 + Over90;
}

public static class SupplierPayableRules
{
    /// <summary>
    /// Only posted, partially posted or corrected documents count, and a delivery note already
    /// covered by an invoice counts as 0. The total is rounded half away from zero and floored at
    /// 0, so 10.005 gives 10.01 and -5 gives 0.
    /// </summary>
    public static decimal DocumentPayable(string status, string documentType, decimal grossTotal, bool invoicedByAnInvoice) =>
        (status is "Posted" or "PartiallyPosted" or "Corrected")
            && !(documentType == "DeliveryNote" && invoicedByAnInvoice)
                ? Math.Max(0m, decimal.Round(grossTotal, 2, MidpointRounding.AwayFromZero))
                : 0m;

    /// <summary>
    /// Null terms make the document due on its own date, and terms are capped at 365 days, so 400
    /// gives 365.
    /// </summary>
    public static DateOnly DueDate(DateOnly documentDate, int? paymentTermDays) =>
        documentDate.AddDays(Math.Clamp(paymentTermDays ?? 0, 0, 365));

    public static SupplierPayableAging Age(IEnumerable<SupplierPayableLine> lines, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var documents = lines
            .GroupBy(line => line.PurchaseDocumentId ?? line.ReversesEntryId ?? line.Id)
            .Select(group => (
                Balance: group.Sum(line => line.Amount),
                DueDate: group.Where(line => line.Amount > 0m).Select(line => line.DueDate ?? line.EntryDate).DefaultIfEmpty(group.Min(line => line.DueDate ?? line.EntryDate)).Min(),
                Date: group.Min(line => line.EntryDate)))
            .ToArray();
        var balance = documents.Sum(group => group.Balance);
        var credit = documents.Where(group => group.Balance < 0m).Sum(group => group.Balance);
        var notDue = 0m;
        var days1To30 = 0m;
        var days31To60 = 0m;
        var days61To90 = 0m;
        var over90 = 0m;
        DateOnly? oldest = null;
        DateOnly? nextDue = null;
        foreach (var group in documents
                     .Where(group => group.Balance > 0m)
                     .OrderBy(group => group.DueDate)
                     .ThenBy(group => group.Date))
        {
            var available = group.Balance;
            // Credit pays the earliest-due debts first: with 50 of credit and balances of 30 then
            // 40, the first is cleared and 20 of the second is aged.
            var applied = Math.Min(available, -credit);
            available -= applied;
            credit += applied;
            if (available <= 0m) continue;
            var overdue = today.DayNumber - group.DueDate.DayNumber;
            // Due today, zero days past due, still counts as not due.
            if (overdue <= 0)
            {
                notDue += available;
                nextDue ??= group.DueDate;
            }
            else
            {
                oldest ??= group.DueDate;
                if (overdue <= 30) days1To30 += available;
                else if (overdue <= 60) days31To60 += available;
                else if (overdue <= 90) days61To90 += available;
                else over90 += available;
            }
        }
        // Credit is reported as the positive amount left unapplied.
        return new(Round(balance), Round(notDue), Round(days1To30), Round(days31To60), Round(days61To90), Round(over90), Round(-credit), oldest, nextDue);
    }

    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
