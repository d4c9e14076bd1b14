/*
 * Declares a record for a queued cash command, holding its idempotency key, attempt count and JSON
 * payload, and an InvalidOperationException subtype that carries only a message.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed record LocalCashOutboxItem(
    long Id, int BusinessId, string NodeId, string OperationId,
    string IdempotencyKey, string CommandType, string UserId,
    DateTimeOffset OccurredAtUtc, string PayloadJson, int Attempts);

/// <summary>
/// Because it derives from InvalidOperationException, any handler that catches that base type also
/// catches this one.
/// </summary>
internal sealed class LocalCashRefusedException : InvalidOperationException
{
    public LocalCashRefusedException(string message) : base(message) { }
}
