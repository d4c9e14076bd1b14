namespace DraviLin.Bridge.Services;

/// <summary>
/// Activates the V3 operation admission of the stored device session: null when it is active,
/// otherwise the reason code it stays disabled for.
/// </summary>
public interface IHybridEdgeOperationAdmissionBootstrapperV3
{
    Task<string?> EnsureActivatedOrGetDisabledReasonAsync(CancellationToken cancellationToken);

    /// <summary>The same, for the session in <paramref name="expected"/> only.</summary>
    Task<string?> EnsureActivatedOrGetDisabledReasonAsync(Configuration expected, CancellationToken cancellationToken);
}
