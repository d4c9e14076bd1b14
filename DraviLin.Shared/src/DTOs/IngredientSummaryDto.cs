/*
 * Carries an ingredient's id and name together with its unit's id, name and symbol.
 */
namespace DraviLin.Shared.DTOs;

public record IngredientSummaryDto(
    int Id,
    string Name,
    string UnitName,
    string UnitSymbol,
    int UnitId);
