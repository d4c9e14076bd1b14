/*
 * Data for posting a reviewed purchase document. The request pairs that document and its SHA-256
 * review hash with a receipt time and per-line base quantities, and the result reports ids,
 * revision, replay flag, status and issues.
 */
namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentReceiveLine(
    Guid LineId,
    decimal BaseQuantity);

public sealed record PurchaseDocumentPostRequest(
    PurchaseDocumentPreviewRequest Document,
    string ReviewSha256,
    DateTimeOffset ReceivedAt,
    IReadOnlyList<PurchaseDocumentReceiveLine> Lines);

public sealed record PurchaseDocumentPostResult(
    bool Success,
    Guid DocumentId,
    Guid? PostingId,
    long Revision,
    bool IsReplay,
    string Status,
    IReadOnlyList<PurchaseDocumentIssue> Issues);
