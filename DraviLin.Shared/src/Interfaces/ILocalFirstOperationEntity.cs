namespace DraviLin.Shared.Interfaces;

/// <summary>
/// Marks a local-first tenant entity that carries the device-generated
/// idempotency key (SourceOperationId).
/// </summary>
public interface ILocalFirstOperationEntity
{
    /// <summary>
    /// Devices generate this key, so a retried operation should carry the same value as its first
    /// attempt.
    /// </summary>
    string SourceOperationId { get; set; }
}
