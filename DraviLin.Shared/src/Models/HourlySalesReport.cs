namespace DraviLin.Shared.Models;

/// <summary>
/// Sales of one hour in a sales report. Nothing in this program reads its fields, so none are held.
/// </summary>
public class HourlySalesReport
{
}
