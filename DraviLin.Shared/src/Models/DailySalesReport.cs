namespace DraviLin.Shared.Models;

/// <summary>
/// Sales of one day in a monthly sales report. Nothing in this program reads its fields, so none are held.
/// </summary>
public class DailySalesReport
{
}
