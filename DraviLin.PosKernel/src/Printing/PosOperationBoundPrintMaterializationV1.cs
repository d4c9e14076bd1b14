using System;

namespace DraviLin.PosKernel.Printing;

/// <summary>
/// Operasyona bağlı baskı işinin materyalize edilmiş hali: lineage receipt,
/// hedef yazıcı/rota, kopya sırası ve kanonik payload ile hash'i.
/// </summary>
public sealed record PosOperationBoundPrintMaterializationV1(
    Guid LineageReceiptId,
    string JobType,
    string Kind,
    string TargetStableId,
    long PrinterId,
    string? RouteKey,
    string? TargetPrinterName,
    int CopyOrdinal,
    string CanonicalPayloadJson,
    string CanonicalPayloadSha256);
