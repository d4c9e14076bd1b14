/*
 * Defines customer search criteria with paging and sorting, and a separate shape for aggregate
 * customer statistics. When the model is validated, the Range attributes keep Page at 1 or more
 * and PageSize between 1 and 100.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class CustomerSearchDto
{
    public string? SearchTerm { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsOpenAccount { get; set; }
    public string? Segment { get; set; }
    public decimal? MinBalance { get; set; }
    public decimal? MaxBalance { get; set; }
    public DateTime? CreatedAfter { get; set; }
    public DateTime? CreatedBefore { get; set; }
    /// <summary>
    /// By default the search sorts ascending by Name and returns page 1 with 20 rows.
    /// </summary>
    public bool SortDescending { get; set; } = false;
    
    [Range(1, int.MaxValue)]
    public int Page { get; set; } = 1;
    
    [Range(1, 100, ErrorMessage = "Sayfa boyutu 1 ile 100 arasında olmalıdır")]
    public int PageSize { get; set; } = 20;
    
    [MaxLength(50)]
    public string SortBy { get; set; } = "Name";
}

/// <summary>
/// Holds aggregate customer figures, with counts as int and money amounts as decimal.
/// </summary>
public class CustomerStatsDto
{
    public int TotalCustomers { get; set; }
    public int ActiveCustomers { get; set; }
    public int OpenAccountCustomers { get; set; }
    public decimal TotalBalance { get; set; }
    public decimal AverageBalance { get; set; }
    public int NewCustomersThisMonth { get; set; }
    public int CustomersWithOrders { get; set; }
    public decimal TotalCustomerSpending { get; set; }
}
