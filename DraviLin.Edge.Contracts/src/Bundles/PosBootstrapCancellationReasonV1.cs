namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Represents one closed cancellation reason embedded in a POS bootstrap
/// bundle.
/// </summary>
public sealed record PosBootstrapCancellationReasonV1
{
    /// <summary>
    /// Initializes a validated cancellation reason.
    /// </summary>
    /// <param name="name">The validated display name.</param>
    /// <param name="requiresNote">Whether a cashier note is mandatory.</param>
    public PosBootstrapCancellationReasonV1(string name, bool requiresNote)
    {
        // Name rules are shared with discount presets, so both lists accept exactly the same
        // display names.
        Name = PosBootstrapBusinessListText.ValidateName(name, nameof(name));
        // No note text is carried here; the flag alone tells the terminal whether to demand one.
        RequiresNote = requiresNote;
    }

    /// <summary>Gets the validated display name.</summary>
    public string Name { get; }

    /// <summary>Gets whether a cashier note is mandatory.</summary>
    public bool RequiresNote { get; }
}
