/*
 * Exposes a settable integer BusinessId that ties an entity to a business.
 */
namespace DraviLin.Shared.Interfaces;

public interface ITenantScopedEntity
{
    int BusinessId { get; set; }
}
