using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal readonly record struct HybridEdgeOperationalReadCoalescingScope(
	int BusinessId,
	string NodeId,
	string UserId,
	int RoleVersion,
	string BundleType,
	string GenerationId,
	string PayloadSha256,
	string OrderStableSyncId);

internal sealed class HybridEdgeOperationalReadCoalescer : IDisposable
{
	/// <summary>
	/// Once 64 distinct keys are in progress, further new keys compose directly and are never
	/// registered.
	/// </summary>
	private const int MaximumFlights = 64;
	private readonly Func<CancellationToken, Task<SqliteConnection>> _openConnection;
	private readonly SemaphoreSlim _versionGate = new(1, 1);
	private readonly object _flightsGate = new();
	private readonly Dictionary<FlightKey, Task<HybridEdgeOperationalReadResult>> _flights = [];
	private SqliteConnection? _versionConnection;
	private bool _disposed;

	public HybridEdgeOperationalReadCoalescer(Func<CancellationToken, Task<SqliteConnection>> openConnection)
	{
		_openConnection = openConnection;
	}

	internal async Task<HybridEdgeOperationalReadResult> RunAsync(
		HybridEdgeOperationalReadCoalescingScope scope,
		Func<CancellationToken, Task<HybridEdgeOperationalReadResult>> compose,
		CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var databaseVersion = await ReadVersionAsync(cancellationToken).ConfigureAwait(false);
		if (databaseVersion is not { } version)
		{
			return await compose(cancellationToken).ConfigureAwait(false);
		}

		// Because the token is part of the key, only callers passing an equal token share a
		// flight.
		var key = new FlightKey(scope, version, cancellationToken);
		TaskCompletionSource<HybridEdgeOperationalReadResult>? started = null;
		Task<HybridEdgeOperationalReadResult>? flight;
		lock (_flightsGate)
		{
			if (!_flights.TryGetValue(key, out flight)
				&& _flights.Count < MaximumFlights)
			{
				started = new TaskCompletionSource<HybridEdgeOperationalReadResult>(
					TaskCreationOptions.RunContinuationsAsynchronously);
				flight = started.Task;
				_flights.Add(key, flight);
			}
		}

		// Reached only when the key was absent and the dictionary was already at the cap.
		if (flight is null)
		{
			return await compose(cancellationToken).ConfigureAwait(false);
		}

		if (started is not null)
		{
			// Not awaited here. The starter awaits flight below like any joiner, so every caller
			// sees the same result, fault or cancellation.
			_ = CompleteAsync(key, started, compose, cancellationToken);
		}

		try
		{
			LocalNodeRequestPhases.Current?.Add(
				started is null ? "n.coalesce-joined" : "n.coalesce-composed", 1);
		}
		catch
		{
		}

		return await flight.ConfigureAwait(false);
	}

	private async Task CompleteAsync(
		FlightKey key,
		TaskCompletionSource<HybridEdgeOperationalReadResult> completion,
		Func<CancellationToken, Task<HybridEdgeOperationalReadResult>> compose,
		CancellationToken cancellationToken)
	{
		try
		{
			var result = await compose(cancellationToken).ConfigureAwait(false);
			// The entry is removed before the task completes, so no later caller joins a task that
			// has already finished.
			RemoveFlight(key, completion);
			completion.TrySetResult(result);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Only cancellation from this flight's own token becomes a canceled task. Any other
			// OperationCanceledException falls through and is stored as a fault.
			RemoveFlight(key, completion);
			completion.TrySetCanceled(cancellationToken);
		}
		catch (Exception ex)
		{
			RemoveFlight(key, completion);
			completion.TrySetException(ex);
		}
	}

	private async Task<long?> ReadVersionAsync(CancellationToken cancellationToken)
	{
		await _versionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			_versionConnection ??= await _openConnection(cancellationToken).ConfigureAwait(false);
			using var command = _versionConnection.CreateCommand();
			// SQLite changes data_version when another connection commits, so an equal value means
			// no such change since the earlier read.
			command.CommandText = "PRAGMA data_version;";
			var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
			return Convert.ToInt64(value);
		}
		catch (SqliteException)
		{
			return null;
		}
		finally
		{
			_versionGate.Release();
		}
	}

	internal void ResetAfterDrain()
	{
		lock (_flightsGate)
		{
			if (_flights.Count != 0)
			{
				throw new InvalidOperationException("Operational reads have not drained.");
			}

			_versionConnection?.Dispose();
			_versionConnection = null;
		}
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		// Throws while flights remain, leaving the instance undisposed.
		ResetAfterDrain();
		_disposed = true;
		_versionGate.Dispose();
	}

	private void RemoveFlight(
		FlightKey key,
		TaskCompletionSource<HybridEdgeOperationalReadResult> completion)
	{
		lock (_flightsGate)
		{
			if (_flights.TryGetValue(key, out var active)
				&& ReferenceEquals(active, completion.Task))
			{
				_flights.Remove(key);
			}
		}
	}

	private readonly record struct FlightKey(
		HybridEdgeOperationalReadCoalescingScope Scope,
		long DatabaseVersion,
		CancellationToken Lifetime);
}
