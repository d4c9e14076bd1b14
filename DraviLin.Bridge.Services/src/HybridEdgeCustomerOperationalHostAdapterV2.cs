/*
 * Decides which intake requests belong to the customer operational path and turns an intake result
 * into an HTTP-style response. `Matches` checks only the operation and entity type strings.
 * `CreateResponse` maps the result's acceptance flag and reason code to a status code and phrase,
 * and copies the receipt fields across. When a receipt id is present, it also builds a status path
 * for that receipt.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Flattened response handed back to the host. It carries the status code and phrase, the raw
/// reason code, and optional receipt data that is null when the intake result has none.
/// </summary>
internal sealed record HybridEdgeCustomerOperationalHostResponseV2(
    int StatusCode,
    string ReasonPhrase,
    bool Accepted,
    bool Terminal,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    string? StatusPath);

internal static class HybridEdgeCustomerOperationalHostAdapterV2
{
    /// <summary>
    /// True for seven pairings in all: three `customer.*` operations that need entity type
    /// "customer", and four `order.*` operations that need entity type "order". Comparisons are
    /// ordinal, so "Customer" or "customer.Updated" do not match, and an operation paired with the
    /// other entity type is rejected.
    /// </summary>
    internal static bool Matches(
        HybridEdgeOperationIntakeRequestV2 request)
    {
        return (string.Equals(
                    request.OperationType,
                    "customer.updated",
                    StringComparison.Ordinal)
                && string.Equals(
                    request.EntityType,
                    "customer",
                    StringComparison.Ordinal))
               || (string.Equals(
                       request.OperationType,
                       "customer.balance-adjusted",
                       StringComparison.Ordinal)
                   && string.Equals(
                       request.EntityType,
                       "customer",
                       StringComparison.Ordinal))
               || (string.Equals(
                       request.OperationType,
                       "customer.balance-transferred",
                       StringComparison.Ordinal)
                   && string.Equals(
                       request.EntityType,
                       "customer",
                       StringComparison.Ordinal))
               || ((string.Equals(
                           request.OperationType,
                           "order.customer-bound",
                           StringComparison.Ordinal)
                       || string.Equals(
                           request.OperationType,
                           "order.customer-rebound",
                           StringComparison.Ordinal)
                       || string.Equals(
                           request.OperationType,
                           "order.customer-account-transferred",
                           StringComparison.Ordinal)
                       || string.Equals(
                           request.OperationType,
                           "order.customer-account-transfer-reversed",
                           StringComparison.Ordinal))
                   && string.Equals(
                       request.EntityType,
                       "order",
                       StringComparison.Ordinal));
    }

    internal static HybridEdgeCustomerOperationalHostResponseV2 CreateResponse(
        HybridEdgeCustomerOperationalCommandIntakeResultV2 result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // An accepted result always gets 202, whatever its reason. A rejected one is looked up by
        // exact reason, and any reason starting with "order_customer_account_transfer_reversal_"
        // gives 409. For example, "journal_conflict" gives (409, "Conflict"), while any reason not
        // listed here falls through to 503. Both the signed-snapshot and no-change reasons give
        // 422.
        var statusCodeAndPhrase = result.IsAccepted
            ? (202, "Accepted")
            : result.Reason switch
            {
                "customer_operational_body_invalid" or
                    "customer_operational_operation_unsupported" => (
                        400,
                        "Bad Request"),
                "customer_operational_signed_snapshot_unavailable" => (
                    422,
                    "Unprocessable Entity"),
                "acquisition_binding_rejected"
                    or "capability_lease_rejected"
                    or "customer_balance_permission_required" => (
                        403,
                        "Forbidden"),
                "customer_operational_no_change"
                    => (422, "Unprocessable Entity"),
                "customer_operational_kernel_rejected"
                    or "customer_collection_cash_shift_required"
                    or "customer_ledger_reversal_not_reversible"
                    or "order_customer_debt_limit_exceeded"
                    or "customer_ledger_reversal_already_reversed"
                    or "journal_conflict"
                    => (409, "Conflict"),
                string reason
                    when reason.StartsWith(
                        "order_customer_account_transfer_reversal_",
                        StringComparison.Ordinal)
                    => (409, "Conflict"),
                _ => (503, "Service Unavailable")
            };
        // `Terminal` is always false here. `StatusPath` is null for a null or empty receipt id;
        // otherwise the id is percent-escaped so it stays one path segment, for example "a/b"
        // becomes "/local-node/hybrid-edge/commands/a%2Fb/status".
        return new HybridEdgeCustomerOperationalHostResponseV2(
            StatusCode: statusCodeAndPhrase.Item1,
            ReasonPhrase: statusCodeAndPhrase.Item2,
            Accepted: result.IsAccepted,
            Terminal: false,
            Reason: result.Reason,
            ReceiptId: result.ReceiptId,
            LocalSequence: result.LocalSequence,
            ResultSha256: result.ResultSha256,
            StatusPath:
                string.IsNullOrEmpty(result.ReceiptId)
                    ? null
                    : "/local-node/hybrid-edge/commands/"
                      + Uri.EscapeDataString(result.ReceiptId)
                      + "/status");
    }
}
