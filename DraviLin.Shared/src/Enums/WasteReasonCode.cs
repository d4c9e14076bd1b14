/*
 * Waste reasons numbered from 1, so the default value 0 matches none of them.
 */
namespace DraviLin.Shared.Enums;

public enum WasteReasonCode
{
    Spoilage = 1,
    Expired = 2,
    Damage = 3,
    PreparationError = 4,
    QualityIssue = 5,
    Other = 6,
}
