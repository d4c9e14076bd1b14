/*
 * Immutable records for operation-bound printing: a pin naming a settings bundle by type,
 * generation, snapshot version and payload hash, a policy of module and auto-print switches with a
 * receipt copy count, and a printer route.
 */
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOperationBoundPrintAuthorityBundlePinV1(
    string BundleType,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256
);

internal sealed record HybridEdgeOperationBoundPrintPolicyV1(
    bool PrinterModuleEnabled,
    bool KitchenModuleEnabled,
    bool AutoPrintKitchenOrders,
    bool PrintOrderModifications,
    bool PrintVoidedItems,
    bool AutoPrintReceipts,
    int ReceiptCopies
);

/// <summary>
/// Template is nullable, so a route can carry no template JSON.
/// </summary>
internal sealed record HybridEdgeOperationBoundPrinterRouteV1(
    string RouteKey,
    long PrinterId,
    string TargetPrinterName,
    string JobType,
    int PaperWidth,
    bool IsDefault,
    bool IsActive,
    Guid DeviceId,
    JsonElement? Template
);
