/*
 * Exposes a settable integer Order position on each implementing type.
 */
namespace DraviLin.Shared.Interfaces;

public interface IOrdered
{
    int Order { get; set; }
}
