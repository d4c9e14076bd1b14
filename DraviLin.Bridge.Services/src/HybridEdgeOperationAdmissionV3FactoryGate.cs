/*
 * Holds at most one activated admission factory and forwards CreateAsync to it only while that
 * factory reports a dedicated provisioned signing key; otherwise it throws. Activate installs a
 * factory with Interlocked.Exchange. Each side effect created through the gate is wrapped in
 * KeyFailureObserver. If its ApplyAsync throws
 * HybridEdgeOperationAdmissionSigningKeyUnavailableException, the observer clears the gate through
 * CloseAfterKeyFailure and rethrows. The shared _active field is read with Volatile.Read and
 * written only through interlocked calls. Admission fails until Activate has run, and fails again
 * after a key failure until Activate is called once more.
 */
using Microsoft.Data.Sqlite;

using System.Threading;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Mutation-exact gate in front of the V3 admission factory. Only a factory
/// with a dedicated provisioned signing key opens the gate; otherwise
/// admission is refused.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionV3FactoryGate
    : IHybridEdgeOperationAdmissionV3SideEffectFactory
{
    /// <summary>
    /// Null until Activate runs, and null again after a key failure closes the gate; a null value
    /// makes both the property and CreateAsync treat the gate as closed.
    /// </summary>
    private IHybridEdgeOperationAdmissionV3SideEffectFactory _active;

    public bool HasDedicatedProvisionedSigningKey =>
        Volatile.Read(ref _active)?.HasDedicatedProvisionedSigningKey ?? false;

    internal void Activate(
        HybridEdgeOperationAdmissionV3SideEffectFactory verifiedFactory)
    {
        ArgumentNullException.ThrowIfNull(verifiedFactory);
        if (!verifiedFactory.HasDedicatedProvisionedSigningKey)
        {
            throw new InvalidOperationException(
                "An unprovisioned operation-admission factory cannot open the runtime gate.");
        }

        Interlocked.Exchange(
            ref _active,
            verifiedFactory);
    }

    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect>
        CreateAsync(
            HybridEdgeCommandJournalV2AppendRequest request,
            CancellationToken cancellationToken)
    {
        // Read once into a local so the check and the forwarded call use the same factory, even if
        // Activate or a close replaces _active meanwhile.
        var active = Volatile.Read(ref _active);
        if (active?.HasDedicatedProvisionedSigningKey != true)
        {
            throw new InvalidOperationException(
                "Hybrid Edge V3 admission is disabled until a dedicated key has a server-verified active receipt.");
        }

        var sideEffect = await active
            .CreateAsync(request, cancellationToken)
            .ConfigureAwait(false);

        // The observer keeps the exact factory that produced this side effect, so a later key
        // failure can clear only that factory.
        return new KeyFailureObserver(this, active, sideEffect);
    }

    /// <summary>
    /// CompareExchange clears _active only while it still holds the failed factory; if Activate has
    /// already installed a different factory, that one stays open.
    /// </summary>
    private void CloseAfterKeyFailure(
        IHybridEdgeOperationAdmissionV3SideEffectFactory failed) =>
        Interlocked.CompareExchange(
            ref _active,
            null,
            failed);

    private sealed class KeyFailureObserver
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly HybridEdgeOperationAdmissionV3FactoryGate _gate;
        private readonly IHybridEdgeOperationAdmissionV3SideEffectFactory _factory;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect
            _admission;

        public KeyFailureObserver(
            HybridEdgeOperationAdmissionV3FactoryGate gate,
            IHybridEdgeOperationAdmissionV3SideEffectFactory factory,
            IHybridEdgeCommandJournalV2TransactionalSideEffect admission)
        {
            _gate = gate;
            _factory = factory;
            _admission = admission;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            try
            {
                await _admission
                    .ApplyAsync(connection, transaction, context, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
            {
                // The gate closes before the rethrow, so the caller still sees the original key
                // exception.
                _gate.CloseAfterKeyFailure(_factory);
                throw;
            }
        }
    }
}
