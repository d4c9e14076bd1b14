/*
 * Exposes a nullable Guid SyncId, so implementing types may leave it unset.
 */
namespace DraviLin.Shared.Interfaces;

public interface ILocalFirstSyncEntity
{
    Guid? SyncId { get; set; }
}
