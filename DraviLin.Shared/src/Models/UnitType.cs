namespace DraviLin.Shared.Models
{
    public enum UnitType
    {
        /// <summary>
        /// Numbering starts at 1, so 0 is not a named unit.
        /// </summary>
        Weight = 1,      // Weight: kilogram, gram, mg
        Volume = 2,      // Volume: liter, ml
        Piece = 3        // Piece: pallet, carton, box, piece
    }
}
