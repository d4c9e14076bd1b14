namespace DraviLin.Shared.DTOs;

/// <summary>
/// Customer detail as the cloud's customer read returns it. Balance is what the customer owes:
/// an order moved to the account raises it, a payment lowers it.
/// </summary>
public class CustomerDto
{
    public int Id { get; set; }
    public Guid? SyncId { get; set; }
    public int BusinessId { get; set; }
    public decimal Balance { get; set; }
    public bool IsOpenAccount { get; set; }
    public decimal MaxDebtLimit { get; set; }
    public long HybridEdgeRevision { get; set; }
}
