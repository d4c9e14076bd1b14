/*
 * Count states numbered from 1, so the default value 0 names no member.
 */
namespace DraviLin.Shared.Enums;

public enum InventoryCountStatus
{
    Draft = 1,
    Completed = 2,
    Cancelled = 3
}
