using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>The canonical UTF-8 JSON acknowledgement of a terminal payment command.</summary>
public sealed record HybridEdgePosPaymentCanonicalAckV1
{
    /// <summary>The single supported contract shape.</summary>
    public const int CurrentContractVersion = 1;
    /// <summary>The maximum canonical acknowledgement size.</summary>
    public const int MaximumCanonicalBytes = 16 * 1024;

    /// <summary>
    /// Internal so callers outside the assembly obtain an instance only through Parse; the
    /// constructor itself checks nothing, so a directly built value is unvalidated until passed to
    /// the validator.
    /// </summary>
    internal HybridEdgePosPaymentCanonicalAckV1(string operationId, string commandType, int commandContractVersion, string engineVersion, string commandSha256, string orderStableSyncId, int orderId, long orderVersion, string orderStatus, string currencyCode, decimal orderFinalAmount, decimal orderAmountPaid, decimal orderAmountDue, int paymentId, string paymentSourceOperationId, string paymentTypeStableSyncId, decimal paymentAmount, DateTimeOffset paymentOccurredAtUtc, bool paymentIsReversed, int? reversalId, DateTimeOffset authoritativeAtUtc, HybridEdgeCustomerFinancialMutationV1? customerFinancialMutation = null)
    {
        // Every field is assigned verbatim with no normalization, so digest and canonical bytes
        // depend on callers already supplying canonical strings and UTC offsets.
        OperationId = operationId; CommandType = commandType; CommandContractVersion = commandContractVersion; EngineVersion = engineVersion; CommandSha256 = commandSha256; OrderStableSyncId = orderStableSyncId; OrderId = orderId; OrderVersion = orderVersion; OrderStatus = orderStatus; CurrencyCode = currencyCode; OrderFinalAmount = orderFinalAmount; OrderAmountPaid = orderAmountPaid; OrderAmountDue = orderAmountDue; PaymentId = paymentId; PaymentSourceOperationId = paymentSourceOperationId; PaymentTypeStableSyncId = paymentTypeStableSyncId; PaymentAmount = paymentAmount; PaymentOccurredAtUtc = paymentOccurredAtUtc; PaymentIsReversed = paymentIsReversed; ReversalId = reversalId; AuthoritativeAtUtc = authoritativeAtUtc; CustomerFinancialMutation = customerFinancialMutation;
    }

    /// <summary>Gets the closed contract shape.</summary>
    public int ContractVersion => CurrentContractVersion;
    /// <summary>Gets the exact operation identifier.</summary>
    public string OperationId { get; }
    /// <summary>Gets the exact terminal command type.</summary>
    public string CommandType { get; }
    /// <summary>Gets the command contract version.</summary>
    public int CommandContractVersion { get; }
    /// <summary>Gets the command engine version.</summary>
    public string EngineVersion { get; }
    /// <summary>Gets the exact command digest.</summary>
    public string CommandSha256 { get; }
    /// <summary>Gets the order sync identifier.</summary>
    public string OrderStableSyncId { get; }
    /// <summary>Gets the local order identifier.</summary>
    public int OrderId { get; }
    /// <summary>Gets the authoritative order version.</summary>
    public long OrderVersion { get; }
    /// <summary>Gets the order status name.</summary>
    public string OrderStatus { get; }
    /// <summary>Gets the order currency.</summary>
    public string CurrencyCode { get; }
    /// <summary>Gets the order final amount.</summary>
    public decimal OrderFinalAmount { get; }
    /// <summary>Gets the order paid amount.</summary>
    public decimal OrderAmountPaid { get; }
    /// <summary>Gets the order due amount.</summary>
    public decimal OrderAmountDue { get; }
    /// <summary>Gets the local payment identifier.</summary>
    public int PaymentId { get; }
    /// <summary>Gets the payment source operation identifier.</summary>
    public string PaymentSourceOperationId { get; }
    /// <summary>Gets the payment type sync identifier.</summary>
    public string PaymentTypeStableSyncId { get; }
    /// <summary>Gets the payment amount.</summary>
    public decimal PaymentAmount { get; }
    /// <summary>Gets the payment UTC timestamp.</summary>
    public DateTimeOffset PaymentOccurredAtUtc { get; }
    /// <summary>Gets whether the payment is reversed.</summary>
    public bool PaymentIsReversed { get; }
    /// <summary>Gets the optional reversal identifier.</summary>
    public int? ReversalId { get; }
    /// <summary>Gets the UTC authoritative timestamp.</summary>
    public DateTimeOffset AuthoritativeAtUtc { get; }
    /// <summary>Gets the optional customer financial mutation.</summary>
    public HybridEdgeCustomerFinancialMutationV1? CustomerFinancialMutation { get; }

    /// <summary>Returns the deterministic UTF-8 JSON body.</summary>
    public byte[] GetCanonicalJsonUtf8()
        => HybridEdgePosPaymentCanonicalAckSerializerV1.Serialize(this);

    /// <summary>Computes the exact body digest.</summary>
    public string ComputeCanonicalSha256()
        => HybridEdgePosPaymentCanonicalAckSerializerV1.ComputeSha256(this);

    /// <summary>Parses canonical JSON without accepting malformed or unknown fields.</summary>
    public static HybridEdgePosPaymentCanonicalAckV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8, HybridEdgeTypedPosCommandV2 exactCommand)
        => HybridEdgePosPaymentCanonicalAckSerializerV1.Parse(canonicalJsonUtf8, exactCommand);

    /// <summary>Returns a redacted diagnostic string.</summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosPaymentCanonicalAckV1)} {{ CommandType = {CommandType}, Operation = [REDACTED], Aggregate = [REDACTED], FinancialState = [PROTECTED] }}";
}
