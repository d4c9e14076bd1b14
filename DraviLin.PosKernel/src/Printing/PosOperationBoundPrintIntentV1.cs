namespace DraviLin.PosKernel.Printing;

/// <summary>
/// Operasyona bağlı baskı isteği: kaynak operasyon, komut, iş tipi, hedef ve
/// kanonik payload.
/// </summary>
public sealed record PosOperationBoundPrintIntentV1(
    string? Capability,
    string SourceOperationId,
    string CommandType,
    string JobType,
    string Kind,
    string TargetStableId,
    string CanonicalPayloadJson);
