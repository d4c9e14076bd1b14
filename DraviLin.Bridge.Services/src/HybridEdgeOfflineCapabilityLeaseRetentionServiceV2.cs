/*
 * Saves a renewed capability lease as active, but only while the current async flow holds the
 * retention gate exclusively for the identity's key. Before each save it reads the identity's
 * unresolved lease ids and passes them to the store. The cash path saves the lease first, runs an
 * optional injector hook, then saves the register fence with the same id list. The quantity path
 * checks its command type, takes the gate itself when the flow doesn't already hold it, and then
 * delegates to the plain path. Cancellation and retention-unavailable errors pass through
 * unchanged, and any other failure is wrapped in the retention-unavailable exception.
 */
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal interface IHybridEdgeOfflineCapabilityLeaseRetentionServiceV2
{
	Task SaveRenewedAsActiveAsync(
		HybridEdgeOfflineCapabilityLeaseStateV2 lease,
		HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
		CancellationToken cancellationToken);

	Task SaveRenewedCashAsActiveAsync(
		HybridEdgeOfflineCapabilityLeaseStateV2 lease,
		HybridEdgeOfflineCashRegisterFenceStateV2 cashRegisterFence,
		HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
		CancellationToken cancellationToken);

	/// <summary>
	/// The default forwards to the plain save, which requires the caller to already hold the gate.
	/// The class below supplies its own version that can take the gate itself.
	/// </summary>
	Task SaveRenewedQuantityAsActiveAsync(
		HybridEdgeOfflineCapabilityLeaseStateV2 lease,
		HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
		CancellationToken cancellationToken)
		=> SaveRenewedAsActiveAsync(lease, identity, cancellationToken);
}

internal sealed class HybridEdgeOfflineCapabilityLeaseRetentionServiceV2
	: IHybridEdgeOfflineCapabilityLeaseRetentionServiceV2
{
	private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _stateStore;
	private readonly HybridEdgeOfflineCashRegisterFenceStateStoreV2 _cashFenceStore;
	private readonly IHybridEdgeOfflineCapabilityLeaseUnresolvedCommandReaderV2 _unresolvedLeaseReader;
	private readonly IHybridEdgeOfflineCapabilityLeaseRetentionGate _gate;
	private readonly IHybridEdgeOfflineCashActivationFaultInjectorV2? _cashActivationFaultInjector;
	private readonly Microsoft.Extensions.Logging.ILogger<
		HybridEdgeOfflineCapabilityLeaseRetentionServiceV2>? _logger;

	internal HybridEdgeOfflineCapabilityLeaseRetentionServiceV2(
		HybridEdgeOfflineCapabilityLeaseStateStoreV2 stateStore,
		HybridEdgeOfflineCashRegisterFenceStateStoreV2 cashFenceStore,
		IHybridEdgeOfflineCapabilityLeaseUnresolvedCommandReaderV2 unresolvedLeaseReader,
		IHybridEdgeOfflineCapabilityLeaseRetentionGate gate,
		IHybridEdgeOfflineCashActivationFaultInjectorV2? cashActivationFaultInjector = null,
		Microsoft.Extensions.Logging.ILogger<
			HybridEdgeOfflineCapabilityLeaseRetentionServiceV2>? logger = null)
	{
		_stateStore = stateStore
			?? throw new ArgumentNullException(nameof(stateStore));
		_cashFenceStore = cashFenceStore
			?? throw new ArgumentNullException(nameof(cashFenceStore));
		_unresolvedLeaseReader = unresolvedLeaseReader
			?? throw new ArgumentNullException(nameof(unresolvedLeaseReader));
		_gate = gate
			?? throw new ArgumentNullException(nameof(gate));
		_cashActivationFaultInjector = cashActivationFaultInjector;
		_logger = logger;
	}

	public async Task SaveRenewedQuantityAsActiveAsync(
		HybridEdgeOfflineCapabilityLeaseStateV2 lease,
		HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ArgumentNullException.ThrowIfNull(lease);
		ArgumentNullException.ThrowIfNull(identity);
		// The identity, the lease and the contract match must all agree on this command type,
		// otherwise the call is refused before any gate work.
		if (!string.Equals(
				identity.CommandType,
				"order.item-quantity-updated",
				StringComparison.Ordinal)
			|| !string.Equals(
				lease.CommandType,
				"order.item-quantity-updated",
				StringComparison.Ordinal)
			|| !HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
				lease,
				identity))
		{
			throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
		}

		var retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(
			identity);
		// When the flow already holds this key exclusively, the existing hold is reused; a new
		// ReserveAsync would throw because ownership is already set. A shared hold, or a hold on
		// another key, falls through and is refused by ReserveAsync.
		if (_gate.IsHeld(retentionKey))
		{
			await SaveRenewedAsActiveAsync(
				lease,
				identity,
				cancellationToken).ConfigureAwait(false);
			return;
		}

		var reservation = await _gate.ReserveAsync(
			retentionKey,
			cancellationToken).ConfigureAwait(false);
		try
		{
			// The activation is disposed before the reservation, as the reservation requires. If
			// Activate throws, the finally still releases the reservation.
			using (reservation.Activate())
			{
				await SaveRenewedAsActiveAsync(
					lease,
					identity,
					cancellationToken).ConfigureAwait(false);
			}
		}
		finally
		{
			await reservation.DisposeAsync();
		}
	}

	public async Task SaveRenewedAsActiveAsync(
		HybridEdgeOfflineCapabilityLeaseStateV2 lease,
		HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ArgumentNullException.ThrowIfNull(lease);
		ArgumentNullException.ThrowIfNull(identity);

		var retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(
			identity);
		// A flow with only a shared reservation, or with none, is refused here and a warning is
		// logged.
		if (!_gate.IsHeld(retentionKey))
		{
			_logger?.LogWarning(
				"Hybrid Edge capability lease retention rejected at {Stage}.",
				"retention_gate_not_held");
			throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
		}

		try
		{
			// Reading the unresolved ids while the gate is held keeps the list and the save within
			// the same exclusive hold on the key.
			var unresolvedLeaseIds = await _unresolvedLeaseReader
				.ListUnresolvedOfflineCapabilityLeaseIdsAsync(
					identity,
					cancellationToken)
				.ConfigureAwait(false);
			await _stateStore.SaveRenewedAsActiveWithRetentionAsync(
				lease,
				identity,
				unresolvedLeaseIds,
				cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
		{
			throw;
		}
		catch (Exception exception)
		{
			// SafeStage is logged only for the lease-state exception type, with "unspecified"
			// otherwise. An exception with no inner exception logs "none" and HResult 0.
			_logger?.LogWarning(
				exception,
				"Hybrid Edge capability lease retention failed at {Stage} with {FailureType}; SafeFailureStage={SafeFailureStage}; InnerFailureType={InnerFailureType}; InnerErrorCode={InnerErrorCode}; ArgumentParameter={ArgumentParameter}.",
				"lease_state_persistence",
				exception.GetType().Name,
				(exception as HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2)?.SafeStage
					?? "unspecified",
				exception.InnerException?.GetType().Name ?? "none",
				exception.InnerException?.HResult ?? 0,
				ClassifyArgumentParameter(exception));
			throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException(
				exception);
		}
	}

	public async Task SaveRenewedCashAsActiveAsync(
		HybridEdgeOfflineCapabilityLeaseStateV2 lease,
		HybridEdgeOfflineCashRegisterFenceStateV2 cashRegisterFence,
		HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ArgumentNullException.ThrowIfNull(lease);
		ArgumentNullException.ThrowIfNull(cashRegisterFence);
		ArgumentNullException.ThrowIfNull(identity);

		var retentionKey = HybridEdgeOfflineCapabilityLeaseRetentionGateKey.From(
			identity);
		if (!_gate.IsHeld(retentionKey))
		{
			throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
		}

		try
		{
			var unresolvedLeaseIds = await _unresolvedLeaseReader
				.ListUnresolvedOfflineCapabilityLeaseIdsAsync(
					identity,
					cancellationToken)
				.ConfigureAwait(false);
			await _stateStore.SaveRenewedAsActiveWithRetentionAsync(
				lease,
				identity,
				unresolvedLeaseIds,
				cancellationToken).ConfigureAwait(false);
			// This hook runs after the lease store call has finished and before the fence is
			// saved. A failure in it reaches the wrapping catch with the fence not yet saved.
			if (_cashActivationFaultInjector is not null)
			{
				await _cashActivationFaultInjector.AfterLeasePersistedAsync(
					lease,
					identity,
					cancellationToken).ConfigureAwait(false);
			}

			await _cashFenceStore.SaveRenewedAsActiveWithRetentionAsync(
				cashRegisterFence,
				lease,
				identity,
				unresolvedLeaseIds,
				cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
		{
			throw;
		}
		catch (Exception exception)
		{
			// Unlike the plain path, this path wraps failures without logging them.
			throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException(
				exception);
		}
	}

	private static string ClassifyArgumentParameter(Exception exception)
	{
		// Reduces the parameter name to a fixed set of labels. For example, an ArgumentException
		// with ParamName "stateSet" logs "state_set", one with a null or unknown name logs
		// "unspecified", and any other exception type logs "not_applicable".
		return (exception as ArgumentException)?.ParamName switch
		{
			null when exception is not ArgumentException => "not_applicable",
			"identity" => "identity",
			"lease" => "lease",
			"state" => "state",
			"stateSet" => "state_set",
			_ => "unspecified"
		};
	}
}
