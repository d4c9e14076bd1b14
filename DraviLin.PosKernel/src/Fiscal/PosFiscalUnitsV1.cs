/*
 * Maps free-text units of measure onto a closed set of fiscal unit codes, falling back to the
 * piece code for anything unrecognised.
 */
using System;

namespace DraviLin.PosKernel.Fiscal;

/// <summary>Closed fiscal unit vocabulary.</summary>
public static class PosFiscalUnitsV1
{
    public const string Piece = "ADET";
    public const string Kilogram = "KG";
    public const string Gram = "GR";
    public const string Litre = "LT";
    public const string Portion = "PORSIYON";

    /// <returns><see cref="Piece"/> when the unit cannot be recognised.</returns>
    public static string Resolve(string? unitOfMeasure)
    {
        // Lowercases and turns dotless ı into i, so "KILO" and "kılo" both become "kilo"; null
        // input stays null and resolves to Piece.
        var normalized = unitOfMeasure?.Trim().ToLowerInvariant().Replace("ı", "i", StringComparison.Ordinal);
        return normalized switch
        {
            "kg" or "kilo" or "kilogram" => Kilogram,
            "gr" or "gram" or "g" => Gram,
            "lt" or "litre" or "liter" or "l" => Litre,
            "pors" or "porsiyon" or "prs" => Portion,
            _ => Piece,
        };
    }
}
