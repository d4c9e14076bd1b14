/*
 * Lowercase, underscore-separated outcome codes for manual operator print receipts: authorized,
 * reprinted, print_ack_uncertain and not_submitted.
 */
namespace DraviLin.Bridge.Services;

static class HybridEdgePrintManualOperatorReceiptOutcomesV1
{
    internal const string Authorized = "authorized";
    internal const string Reprinted = "reprinted";
    internal const string PrintAckUncertain = "print_ack_uncertain";
    internal const string NotSubmitted = "not_submitted";
}
