/*
 * Defines the three accepted target-type names and two helpers that compare input against them
 * ignoring case.
 */
using System;

namespace DraviLin.Shared.Models
{
    /// <summary>
    /// <see cref="ImageLibraryItem.TargetType"/> için geçerli değerler.
    /// </summary>
    public static class ImageLibraryTargetTypes
    {
        public const string Product = "Product";
        public const string Category = "Category";
        public const string Menu = "Menu";

        public static bool IsValid(string? value) =>
            string.Equals(value, Product, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, Category, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, Menu, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Maps any casing to the matching constant, e.g. "menu" becomes "Menu"; unknown text and
        /// null come back unchanged, so call IsValid first when only known values are acceptable.
        /// </summary>
        public static string? Normalize(string? value) =>
            string.Equals(value, Product, StringComparison.OrdinalIgnoreCase) ? Product
            : string.Equals(value, Category, StringComparison.OrdinalIgnoreCase) ? Category
            : string.Equals(value, Menu, StringComparison.OrdinalIgnoreCase) ? Menu
            : value;
    }
}
