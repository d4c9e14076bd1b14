namespace DraviLin.Bridge.Services;

/// <summary>
/// Terminal local key failure. It is distinct from ordinary validation and
/// SQLite failures so callers can quarantine transport authority without
/// guessing from a string.
/// </summary>
internal sealed class
    HybridEdgeOperationAdmissionSigningKeyUnavailableException : Exception
{
    private const string SafeMessage =
        "The dedicated operation-admission signing identity is unavailable.";

    internal HybridEdgeOperationAdmissionSigningKeyUnavailableException(
        string quarantineReason,
        Exception? ignoredInnerException = null,
        string? detail = null)
        : base(SafeMessage)
    {
        // An empty or whitespace reason throws ArgumentException from the constructor instead of
        // producing this exception.
        QuarantineReason = string.IsNullOrWhiteSpace(quarantineReason)
            ? throw new ArgumentException(
                "A quarantine reason is required.",
                nameof(quarantineReason))
            : quarantineReason;
        // Blank detail is stored as "unspecified" so ToString never prints an empty field.
        Detail = string.IsNullOrWhiteSpace(detail) ? "unspecified" : detail;
        // Only the inner exception's type name is kept; it is not passed to base, so
        // InnerException stays null and its message is not surfaced.
        CauseType = ignoredInnerException?.GetType().Name;
    }

    internal string QuarantineReason { get; }
    internal string Detail { get; }
    internal string? CauseType { get; }

    /// <summary>
    /// Includes reason, detail and cause type; Message stays the fixed text whatever the inputs.
    /// </summary>
    public override string ToString() =>
        $"{GetType().FullName}: {Message} " +
        $"QuarantineReason={QuarantineReason} Detail={Detail}" +
        (CauseType is null ? "" : " CauseType=" + CauseType);
}
