/*
 * Carries an order-note command's host response: status, flags, reason, receipt fields and status
 * path.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderNoteHostResponseV2(
    int StatusCode,
    string ReasonPhrase,
    bool Accepted,
    bool Terminal,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    string StatusPath);
