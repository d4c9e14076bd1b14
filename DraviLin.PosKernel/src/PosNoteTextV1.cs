/*
 * Checks optional note text. Null passes as null; text over 500 characters or containing control
 * characters fails; whitespace-only text becomes null; other text is trimmed.
 */
using System;
using System.Linq;

namespace DraviLin.PosKernel;

public static class PosNoteTextV1
{
    public const int MaximumLength = 500;

    public static bool TryNormalize(string? value, out string? normalized)
    {
        normalized = null;
        if (value == null)
        {
            return true;
        }

        if (value.Length > MaximumLength || value.Any(char.IsControl))
        {
            return false;
        }

        normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return true;
    }

    public static bool IsCanonical(string? value)
    {
        // True only when normalization succeeds and changes nothing, so " a" fails while "a" and
        // null pass.
        return TryNormalize(value, out var normalized) && string.Equals(value, normalized, StringComparison.Ordinal);
    }
}
