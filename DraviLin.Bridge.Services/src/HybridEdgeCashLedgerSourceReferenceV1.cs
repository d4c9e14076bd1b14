namespace DraviLin.Bridge.Services;

/// <summary>
/// The financial source for a current cash-shift movement. A cash sale
/// records its exact payment identity; a cash order-refund is referenced
/// by its refund operation id with an "order-refund:" prefix instead.
/// </summary>
internal static class HybridEdgeCashLedgerSourceReferenceV1
{
    private const string OrderRefundPrefix = "order-refund:";

    internal static string OrderRefund(string operationId)
    {
        // Only a canonical, lowercase, hyphenated, non-empty GUID is accepted, so each operation
        // maps to exactly one reference string.
        if (!IsGuid(operationId))
            throw new ArgumentException(
                "The cash refund operation identity is invalid.",
                nameof(operationId));
        return OrderRefundPrefix + operationId;
    }

    /// <summary>
    /// This is exact ordinal equality, so letter case, whitespace or a different GUID formatting in
    /// the reference fails the match.
    /// </summary>
    internal static bool IsOrderRefund(
        string? reference, string? operationId) =>
        IsGuid(operationId) &&
        reference == OrderRefundPrefix + operationId;

    /// <summary>
    /// A bare GUID reference is accepted on its own. A refund reference is accepted only when it
    /// matches the operationId that was passed in.
    /// </summary>
    internal static bool IsValid(string? reference, string? operationId) =>
        IsGuid(reference) || IsOrderRefund(reference, operationId);

    /// <summary>
    /// Parsing then comparing against the formatted value again rejects uppercase letters and
    /// surrounding whitespace.
    /// </summary>
    private static bool IsGuid(string? value) =>
        Guid.TryParseExact(value, "D", out Guid parsed) &&
        parsed != Guid.Empty && value == parsed.ToString("D");
}
