/*
 * Exposes a settable IsDeleted flag on each implementing type.
 */
namespace DraviLin.Shared.Interfaces;

public interface ISoftDeletable
{
    bool IsDeleted { get; set; }
}
