namespace DraviLin.Shared.Models;

/// <summary>
/// Sales of one product in a sales report. Nothing in this program reads its fields, so none are held.
/// </summary>
public class ProductSalesReport
{
}
