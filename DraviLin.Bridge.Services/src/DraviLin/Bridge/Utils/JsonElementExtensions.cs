/*
 * Reads typed values from a JSON object's named properties without throwing on a missing property
 * or a mismatched kind. Each extension looks the name up with TryGetProperty, picks a conversion
 * by ValueKind, and otherwise returns a default, null or a default enumerator. The receiver must
 * itself be a JSON object, since TryGetProperty throws on other kinds. The numeric readers accept
 * both numbers and numeric text parsed with the current culture. Only GetSafeInt rounds fractional
 * values, through two private helpers.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Utils
{
    /// <summary>
    /// Güvenli JSON değer çıkarma extension metodları
    /// </summary>
    public static class JsonElementExtensions
    {
        /// <summary>
        /// Güvenli integer çıkarma - String veya Number kabul eder
        /// </summary>
        public static int GetSafeInt(this JsonElement element, string propertyName, int defaultValue = 0)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement prop))
                return defaultValue;

            // Text tries an exact integer first, then a decimal: "2.5" rounds to 3 and "-2.5" to
            // -3, while "3000000000" is out of int range and returns defaultValue.
            return prop.ValueKind switch
            {
                JsonValueKind.String when int.TryParse(prop.GetString(), out int strValue) => strValue,
                JsonValueKind.String when decimal.TryParse(prop.GetString(), out decimal decimalStrValue) => CoerceDecimalToInt(decimalStrValue, defaultValue),
                JsonValueKind.Number => TryCoerceNumberToInt(prop, out var numValue) ? numValue : defaultValue,
                _ => defaultValue
            };
        }

        /// <summary>
        /// An integral JSON number in int range is taken as it is; a fraction such as 7.5 fails
        /// TryGetInt32 and is rounded to 8.
        /// </summary>
        private static bool TryCoerceNumberToInt(JsonElement prop, out int value)
        {
            if (prop.TryGetInt32(out value))
                return true;

            if (prop.TryGetDecimal(out var decimalValue))
            {
                value = CoerceDecimalToInt(decimalValue, 0);
                return true;
            }

            return false;
        }

        private static int CoerceDecimalToInt(decimal value, int defaultValue)
        {
            // Checked before the cast because converting an out-of-range decimal to int throws
            // OverflowException.
            if (value > int.MaxValue || value < int.MinValue)
                return defaultValue;

            // AwayFromZero rounds halves outward instead of to the even neighbour, which is
            // Math.Round's default, so 2.5 gives 3, not 2.
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Güvenli long çıkarma - String veya Number kabul eder
        /// </summary>
        public static long GetSafeLong(this JsonElement element, string propertyName, long defaultValue = 0)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement prop))
                return defaultValue;

            // There is no decimal fallback here: "3.5" as text or 3.5 as a number gives
            // defaultValue.
            return prop.ValueKind switch
            {
                JsonValueKind.String when long.TryParse(prop.GetString(), out long value) => value,
                JsonValueKind.Number => prop.TryGetInt64(out long numValue) ? numValue : defaultValue,
                _ => defaultValue
            };
        }

        /// <summary>
        /// Güvenli decimal çıkarma - String veya Number kabul eder
        /// </summary>
        public static decimal GetSafeDecimal(this JsonElement element, string propertyName, decimal defaultValue = 0)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement prop))
                return defaultValue;

            return prop.ValueKind switch
            {
                JsonValueKind.String when decimal.TryParse(prop.GetString(), out decimal value) => value,
                JsonValueKind.Number => prop.TryGetDecimal(out decimal numValue) ? numValue : defaultValue,
                _ => defaultValue
            };
        }

        /// <summary>
        /// Güvenli boolean çıkarma
        /// </summary>
        public static bool GetSafeBool(this JsonElement element, string propertyName, bool defaultValue = false)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement prop))
                return defaultValue;

            // Unparsable text gives false rather than defaultValue. A number is true only as a
            // nonzero Int32, so 1.5 gives false. Null, objects and arrays give defaultValue.
            return prop.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => bool.TryParse(prop.GetString(), out bool value) && value,
                JsonValueKind.Number => prop.TryGetInt32(out int numValue) && numValue != 0,
                _ => defaultValue
            };
        }

        /// <summary>
        /// Güvenli string çıkarma
        /// </summary>
        public static string GetSafeString(this JsonElement element, string propertyName, string defaultValue = "")
        {
            if (!element.TryGetProperty(propertyName, out JsonElement prop))
                return defaultValue;

            // Other kinds use JsonElement.ToString, so 42 comes back as "42", true as "True", and
            // objects or arrays as raw JSON text.
            var propString = prop.ValueKind switch
            {
                JsonValueKind.String => prop.GetString() ?? defaultValue,
                JsonValueKind.Null => defaultValue,
                _ => prop.ToString() ?? defaultValue
            };
            
            return propString;
        }

        /// <summary>
        /// Güvenli DateTime çıkarma
        /// </summary>
        public static DateTime GetSafeDateTime(this JsonElement element, string propertyName, DateTime defaultValue = default)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement prop))
                return defaultValue;

            // Only string values are parsed; a numeric timestamp or unparsable text yields
            // defaultValue, which is DateTime.MinValue unless the caller passes one.
            return prop.ValueKind == JsonValueKind.String && DateTime.TryParse(prop.GetString(), out DateTime value) ? value : defaultValue;
        }

        /// <summary>
        /// Nullable DateTime çıkarma
        /// </summary>
        public static DateTime? GetSafeNullableDateTime(this JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement prop))
                return null;

            // Anything but a parsable date string returns null, including empty text, JSON null
            // and numbers.
            return prop.ValueKind switch
            {
                JsonValueKind.String when DateTime.TryParse(prop.GetString(), out DateTime value) => value,
                JsonValueKind.String when string.IsNullOrEmpty(prop.GetString()) => null,
                JsonValueKind.Null => null,
                _ => null
            };
        }

        /// <summary>
        /// Güvenli array çıkarma
        /// </summary>
        public static JsonElement.ArrayEnumerator GetSafeArray(this JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement prop))
                return default;

            // A property that is present but not an array also returns the default enumerator,
            // which avoids the exception EnumerateArray throws on other kinds.
            return prop.ValueKind == JsonValueKind.Array ? prop.EnumerateArray() : default;
        }

        /// <summary>
        /// Property'nin varlığını ve null olmadığını kontrol et
        /// </summary>
        public static bool HasProperty(this JsonElement element, string propertyName)
        {
            // An empty string, false or 0 still counts as present; only absence or JSON null gives
            // false.
            return element.TryGetProperty(propertyName, out JsonElement prop) && 
                   prop.ValueKind != JsonValueKind.Null && 
                   prop.ValueKind != JsonValueKind.Undefined;
        }

        /// <summary>
        /// Güvenli object çıkarma
        /// </summary>
        public static JsonElement? GetSafeObject(this JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out JsonElement prop))
                return null;

            // Arrays and scalars give null too, so a non-null result is an object that further
            // GetSafe calls can read.
            return prop.ValueKind == JsonValueKind.Object ? prop : null;
        }
    }
}
