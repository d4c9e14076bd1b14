/*
 * Keeps one refusal code per async flow. Begin opens a holder, and Record stores a code only if it
 * is a lowercase, hyphen-separated token of at most 80 characters. Read returns the last code
 * stored, or null. AppliesTo separately decides which reason strings count as kernel refusals.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Preserves only bounded kernel refusal codes for the current operation.
/// </summary>
internal static class HybridEdgeOperationRefusalCode
{
    private const int MaximumLength = 80;
    private const string LocalPaymentKernelRefusalReason = "invalid-local-current-input";
    private const string OrderStateKernelRefusalReason = "edge_pos_order_state_unavailable";
    private const string TableMoveKernelRefusalReason = "edge_pos_table_move_journal_unavailable";
    private static readonly AsyncLocal<Holder?> Current = new();

    internal static IDisposable Begin()
    {
        Holder? previous = Current.Value;
        Current.Value = new Holder();
        return new Scope(previous);
    }

    internal static void Record(string kernelRejectionCode)
    {
        Holder? current = Current.Value;
        // A later valid code overwrites an earlier one, and an invalid code leaves the stored code
        // unchanged.
        if (current is not null && IsCode(kernelRejectionCode))
        {
            current.Code = kernelRejectionCode;
        }
    }

    /// <summary>
    /// Null when no scope is open or when nothing valid was recorded in it.
    /// </summary>
    internal static string? Read() => Current.Value?.Code;

    /// <summary>
    /// Accepts only exact Edge.Pos dispatcher/runtime refusal codes, never
    /// arbitrary bridge or command-specific failure text.
    /// </summary>
    internal static bool AppliesTo(string reason)
        => reason is not null
           && ((reason.StartsWith("edge_pos_", StringComparison.Ordinal)
                && (reason.EndsWith("_kernel_rejected", StringComparison.Ordinal)
                    || reason.EndsWith("_requires_online", StringComparison.Ordinal)
                    || reason == OrderStateKernelRefusalReason
                    || reason == TableMoveKernelRefusalReason))
               || reason == LocalPaymentKernelRefusalReason);

    private static bool IsCode(string? value)
    {
        // Rejects values that are null, empty or longer than 80 characters, and values with a
        // hyphen at either edge, such as "-late" or "late-".
        if (value is null || value.Length > MaximumLength || value.Length == 0
            || value[0] == '-' || value[^1] == '-')
        {
            return false;
        }

        bool previousHyphen = false;
        foreach (char character in value)
        {
            bool hyphen = character == '-';
            // Only a–z and 0–9 are allowed, with single hyphens between them. "pos--x" fails at
            // its second hyphen and "Pos" fails on the capital letter.
            if (!hyphen && (character < 'a' || character > 'z') &&
                (character < '0' || character > '9')
                || hyphen && previousHyphen)
            {
                return false;
            }

            previousHyphen = hyphen;
        }

        return true;
    }

    private sealed class Holder
    {
        internal string? Code;
    }

    private sealed class Scope(Holder? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
