namespace DraviLin.Bridge.Services;

/// <summary>
/// Wires a dedicated (V3-provisioned) authoritative signing key into the command-intake
/// journal's atomic admission write. When the dedicated-key provider is absent — factory
/// rollout off but the tenant still running on the shared V1 signing key — this component
/// stamps nothing and the intake path behaves exactly as before.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionV3Runtime
{
    private readonly IHybridEdgeOperationAdmissionV3SideEffectFactory _factory;
    private readonly HybridEdgeSimpleTrustPolicy _simpleTrust;

    internal HybridEdgeOperationAdmissionV3Runtime(
        IHybridEdgeOperationAdmissionV3SideEffectFactory factory,
        HybridEdgeSimpleTrustPolicy simpleTrust = null)
    {
        _factory = factory;
        _simpleTrust = simpleTrust;
    }

    internal bool IsEnabled => _factory?.HasDedicatedProvisionedSigningKey ?? false;

    /// <summary>
    /// Creates the V3 side effect for one request directly. Throws when V3 admission is disabled.
    /// </summary>
    internal ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
        HybridEdgeCommandJournalV2AppendRequest request,
        CancellationToken cancellationToken)
    {
        // This skips the simple-trust and dedicated-key checks in AttachAsync. Only a null factory
        // stops it.
        return (_factory ?? throw new InvalidOperationException("Hybrid Edge V3 operation admission is disabled."))
            .CreateAsync(request, cancellationToken);
    }

    /// <summary>
    /// Attaches the v3 authoritative side effect to one already-deterministic intake request. A
    /// signing-backend failure therefore rolls back that command's own journal row and creates no
    /// half-admitted work.
    /// </summary>
    internal async ValueTask<HybridEdgeCommandJournalV2AppendRequest> AttachAsync(
        HybridEdgeCommandJournalV2AppendRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Without a factory, or in simple-trust posture before a dedicated key is provisioned,
        // there is no V3 side effect to write, so intake proceeds unchanged.
        if (_factory is null || !IsEnabled && _simpleTrust?.IsActive == true)
        {
            return request;
        }

        // A null result is turned into an exception, so the command fails rather than being
        // admitted without the V3 side effect.
        var sideEffect = await _factory.CreateAsync(request, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The dedicated V3 admission factory returned no side effect.");
        // The V3 side effect runs first and any side effect already on the request runs after it.
        // Both share one transaction, so a throw from either rolls back the whole command row.
        var combined = request.TransactionalSideEffect is null
            ? sideEffect
            : new CompositeSideEffect(sideEffect, request.TransactionalSideEffect);
        // The with expression returns a copy, and the caller's request keeps its old side effect.
        return request with { TransactionalSideEffect = combined };
    }

    /// <summary>
    /// With no factory, AttachAsync returns requests unchanged, CreateAsync throws, and IsEnabled
    /// is false.
    /// </summary>
    internal static HybridEdgeOperationAdmissionV3Runtime Disabled { get; } = new(null);

    private sealed class CompositeSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect _first;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect _second;

        public CompositeSideEffect(
            IHybridEdgeCommandJournalV2TransactionalSideEffect first,
            IHybridEdgeCommandJournalV2TransactionalSideEffect second)
        {
            _first = first;
            _second = second;
        }

        public async ValueTask ApplyAsync(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            // The order is fixed: _first completes before _second starts, and an exception in
            // _first means _second never runs.
            await _first.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
            await _second.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
        }
    }
}
