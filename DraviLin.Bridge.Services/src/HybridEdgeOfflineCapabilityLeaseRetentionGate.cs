/*
 * Grants per-key async reservations, exclusive or shared, and records the active one in an
 * AsyncLocal so that code further down the same async flow can check whether it holds the key
 * exclusively. Each key maps to a GateEntry with two semaphores: Admission lets one arrival at a
 * time decide how to enter, and Semaphore is held by one exclusive owner or by the whole group of
 * shared owners. A caller reserves, then Activate publishes ownership to the flow, and the caller
 * disposes the activation before disposing the reservation. A reference count keeps an entry
 * mapped while anyone reserves or holds it, and the last release removes it and disposes its
 * semaphores.
 */
using System.Threading;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeOfflineCapabilityLeaseRetentionGate : IHybridEdgeOfflineCapabilityLeaseRetentionGate
{
	private readonly object _entriesSync = new();

	/// <summary>
	/// An entry stays here only while ReferenceCount is above zero; every read or change of the map
	/// or of an entry's counters happens under _entriesSync.
	/// </summary>
	private readonly Dictionary<HybridEdgeOfflineCapabilityLeaseRetentionGateKey, GateEntry> _entries = new();

	/// <summary>
	/// The value is set in synchronous methods, so it stays visible to the caller and to the awaits
	/// that follow in that flow. The field belongs to this instance, so another gate's ownership
	/// never shows up here.
	/// </summary>
	private readonly AsyncLocal<Ownership?> _ambientOwnership = new();

	/// <summary>
	/// Counts the keys that still have a reservation in progress or held.
	/// </summary>
	internal int TrackedKeyCount
	{
		get
		{
			lock (_entriesSync)
			{
				return _entries.Count;
			}
		}
	}

	public ValueTask<IHybridEdgeOfflineCapabilityLeaseRetentionReservation> ReserveAsync(
		HybridEdgeOfflineCapabilityLeaseRetentionGateKey key,
		CancellationToken cancellationToken)
	{
		return ReserveCore(key, shared: false, cancellationToken);
	}

	public ValueTask<IHybridEdgeOfflineCapabilityLeaseRetentionReservation> ReserveSharedAsync(
		HybridEdgeOfflineCapabilityLeaseRetentionGateKey key,
		CancellationToken cancellationToken)
	{
		return ReserveCore(key, shared: true, cancellationToken);
	}

	private ValueTask<IHybridEdgeOfflineCapabilityLeaseRetentionReservation> ReserveCore(
		HybridEdgeOfflineCapabilityLeaseRetentionGateKey key,
		bool shared,
		CancellationToken cancellationToken)
	{
		key = ValidateKey(key);
		cancellationToken.ThrowIfCancellationRequested();
		// A flow that already has an active reservation on this gate is refused a new one for any
		// key, shared or not.
		if (_ambientOwnership.Value is not null)
		{
			throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
		}

		GateEntry entry;
		lock (_entriesSync)
		{
			if (!_entries.TryGetValue(key, out entry!))
			{
				entry = new GateEntry();
				_entries.Add(key, entry);
			}

			// The count goes up before any wait, so a concurrent final release can't remove and
			// dispose the entry while this caller is waiting on its semaphores.
			entry.ReferenceCount++;
		}

		return new ValueTask<IHybridEdgeOfflineCapabilityLeaseRetentionReservation>(
			WaitForReservationAsync(key, entry, shared, cancellationToken));
	}

	public bool IsHeld(HybridEdgeOfflineCapabilityLeaseRetentionGateKey key)
	{
		key = ValidateKey(key);
		return IsHeldByCurrentFlow(key);
	}

	private async Task<IHybridEdgeOfflineCapabilityLeaseRetentionReservation> WaitForReservationAsync(
		HybridEdgeOfflineCapabilityLeaseRetentionGateKey key,
		GateEntry entry,
		bool shared,
		CancellationToken cancellationToken)
	{
		try
		{
			// Holding Admission means a shared caller that is stuck waiting on Semaphore behind an
			// exclusive owner also stops later shared callers from joining the existing group.
			await entry.Admission.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				if (shared)
				{
					lock (_entriesSync)
					{
						// A shared group is already running, so this caller joins it without
						// touching Semaphore.
						if (entry.SharedOwners > 0)
						{
							entry.SharedOwners++;
							return new Reservation(this, key, entry, shared: true);
						}
					}
				}

				await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
				if (shared)
				{
					lock (_entriesSync)
					{
						entry.SharedOwners++;
					}
				}

				return new Reservation(this, key, entry, shared);
			}
			finally
			{
				// Admission is given back on every path, including cancellation during the
				// Semaphore wait.
				entry.Admission.Release();
			}
		}
		catch
		{
			// A failed or cancelled wait undoes the count taken in ReserveCore. Semaphore was not
			// acquired in that case, so only the reference is dropped.
			ReleaseReference(key, entry);
			throw;
		}
	}

	private IDisposable Activate(Reservation reservation)
	{
		if (_ambientOwnership.Value is not null)
		{
			throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
		}

		var ownership = new Ownership(this, reservation.Key, reservation.ReservationId, reservation.Shared);
		_ambientOwnership.Value = ownership;
		// The previous ownership is always null because the check above has already refused any
		// existing ambient ownership.
		return new Activation(this, ownership, previous: null, reservation);
	}

	private void Deactivate(Ownership ownership, Ownership? previous, Reservation reservation)
	{
		// This fails when disposal runs on a flow that doesn't see this ownership, for example an
		// unrelated task.
		if (!ReferenceEquals(_ambientOwnership.Value, ownership))
		{
			throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
		}

		_ambientOwnership.Value = previous;
		reservation.MarkInactive();
	}

	private bool IsHeldByCurrentFlow(HybridEdgeOfflineCapabilityLeaseRetentionGateKey key)
	{
		// A shared ownership never counts as held, so callers that need an exclusive hold reject
		// shared holders.
		return _ambientOwnership.Value is { } ownership
			&& ReferenceEquals(ownership.Gate, this)
			&& ownership.Key == key
			&& !ownership.Shared;
	}

	private void Release(
		HybridEdgeOfflineCapabilityLeaseRetentionGateKey key,
		GateEntry entry,
		bool shared)
	{
		lock (_entriesSync)
		{
			// With two shared owners, the first release drops the count to 1 and keeps Semaphore.
			// The second drops it to 0 and releases Semaphore.
			if (shared && --entry.SharedOwners != 0)
			{
				// Another shared owner remains; keep the exclusive semaphore.
			}
			else
			{
				entry.Semaphore.Release();
			}
		}

		ReleaseReference(key, entry);
	}

	private void ReleaseReference(
		HybridEdgeOfflineCapabilityLeaseRetentionGateKey key,
		GateEntry entry)
	{
		var removeEntry = false;
		lock (_entriesSync)
		{
			entry.ReferenceCount--;
			if (entry.ReferenceCount < 0)
			{
				throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
			}

			if (entry.ReferenceCount == 0 &&
				_entries.TryGetValue(key, out var current) &&
				ReferenceEquals(current, entry))
			{
				_entries.Remove(key);
				removeEntry = true;
			}
		}

		// The semaphores are disposed outside the lock. The entry is already out of the map, so no
		// new reservation can reach it.
		if (removeEntry)
		{
			entry.Semaphore.Dispose();
			entry.Admission.Dispose();
		}
	}

	private static HybridEdgeOfflineCapabilityLeaseRetentionGateKey ValidateKey(
		HybridEdgeOfflineCapabilityLeaseRetentionGateKey key)
	{
		// Rebuilds the key through Create from its three parts, so the same construction runs on
		// every public entry point.
		return HybridEdgeOfflineCapabilityLeaseRetentionGateKey.Create(
			key.BusinessId,
			key.NodeId,
			key.LocalDeviceId);
	}

	private sealed record Ownership(
		HybridEdgeOfflineCapabilityLeaseRetentionGate Gate,
		HybridEdgeOfflineCapabilityLeaseRetentionGateKey Key,
		Guid ReservationId,
		bool Shared);

	private sealed class Reservation : IHybridEdgeOfflineCapabilityLeaseRetentionReservation
	{
		private readonly HybridEdgeOfflineCapabilityLeaseRetentionGate _gate;
		private readonly GateEntry _entry;
		private int _active;
		private int _disposed;

		internal Guid ReservationId { get; } = Guid.NewGuid();

		internal Reservation(
			HybridEdgeOfflineCapabilityLeaseRetentionGate gate,
			HybridEdgeOfflineCapabilityLeaseRetentionGateKey key,
			GateEntry entry,
			bool shared)
		{
			_gate = gate ?? throw new ArgumentNullException(nameof(gate));
			Key = key;
			Shared = shared;
			_entry = entry ?? throw new ArgumentNullException(nameof(entry));
		}

		internal bool Shared { get; }

		public HybridEdgeOfflineCapabilityLeaseRetentionGateKey Key { get; }

		public IDisposable Activate()
		{
			ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
			// One reservation can be active on only one flow at a time. The flag returns to 0 if
			// the gate refuses the activation.
			if (Interlocked.CompareExchange(ref _active, 1, 0) != 0)
			{
				throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
			}

			try
			{
				return _gate.Activate(this);
			}
			catch
			{
				Volatile.Write(ref _active, 0);
				throw;
			}
		}

		internal void MarkInactive()
		{
			if (Interlocked.Exchange(ref _active, 0) != 1)
			{
				throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
			}
		}

		public ValueTask DisposeAsync()
		{
			// Dispose the Activation first. Disposing the reservation while it is still active
			// throws.
			if (Volatile.Read(ref _active) != 0)
			{
				throw new HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
			}

			// Only the first disposal releases; later calls do nothing.
			if (Interlocked.Exchange(ref _disposed, 1) == 0)
			{
				_gate.Release(Key, _entry, Shared);
			}

			return ValueTask.CompletedTask;
		}
	}

	private sealed class Activation : IDisposable
	{
		private readonly HybridEdgeOfflineCapabilityLeaseRetentionGate _gate;
		private readonly Ownership _ownership;
		private readonly Ownership? _previous;
		private readonly Reservation _reservation;
		private int _disposed;

		public Activation(
			HybridEdgeOfflineCapabilityLeaseRetentionGate gate,
			Ownership ownership,
			Ownership? previous,
			Reservation reservation)
		{
			_gate = gate;
			_ownership = ownership;
			_previous = previous;
			_reservation = reservation;
		}

		public void Dispose()
		{
			if (Interlocked.Exchange(ref _disposed, 1) == 0)
			{
				try
				{
					_gate.Deactivate(_ownership, _previous, _reservation);
				}
				catch
				{
					// Restores the flag so a failed deactivation can be retried on the owning flow.
					Volatile.Write(ref _disposed, 0);
					throw;
				}
			}
		}
	}

	private sealed class GateEntry
	{
		/// <summary>
		/// Held by one exclusive owner, or once by the whole shared group, with the last shared
		/// owner releasing it.
		/// </summary>
		internal SemaphoreSlim Semaphore { get; } = new(1, 1);

		internal SemaphoreSlim Admission { get; } = new(1, 1);

		internal int SharedOwners { get; set; }

		/// <summary>
		/// Counts reservations in progress plus reservations held, and decides when the entry is
		/// removed.
		/// </summary>
		internal int ReferenceCount { get; set; }
	}
}
