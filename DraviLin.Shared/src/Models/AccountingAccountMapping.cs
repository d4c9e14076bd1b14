using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

/// <summary>
/// Bir tasarım anahtarı (örn. <c>order.revenue.fiscal</c>) ile işletmenin
/// kendi hesap planındaki <see cref="AccountCode"/> arasındaki eşleme.
/// </summary>
public class AccountingAccountMapping : ITenantScopedEntity
{
    /// <summary>
    /// Key is a design key such as "order.revenue.fiscal"; each business maps it to its own
    /// AccountCode.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public int BusinessId { get; set; }

    public string AccountCode { get; set; } = string.Empty;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public Guid? UpdatedByUserId { get; set; }
}
