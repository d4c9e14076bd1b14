/*
 * Holds the outcome of reading a current-order payment policy, tagged by a read kind. Three
 * factories build the Missing, Stale and Available cases. Only Available sets Current; the other
 * two set it to null through null-forgiving, even though the property is declared non-nullable.
 * Callers should test IsAvailable before touching Current.
 */
namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderPaymentPolicyReadResult
{
    public LocalCurrentOrderPaymentPolicyReadResult(
        LocalCurrentOrderPolicyReadKind Kind,
        int BusinessId,
        string NodeId,
        string PaymentTypeStableSyncId,
        LocalCurrentOrderPaymentPolicyFact Current,
        long? ObservedRevision,
        string Reason)
    {
        this.Kind = Kind;
        this.BusinessId = BusinessId;
        this.NodeId = NodeId;
        this.PaymentTypeStableSyncId = PaymentTypeStableSyncId;
        this.Current = Current;
        this.ObservedRevision = ObservedRevision;
        this.Reason = Reason;
    }

    public LocalCurrentOrderPolicyReadKind Kind { get; init; }

    public int BusinessId { get; init; }

    public string NodeId { get; init; }

    public string PaymentTypeStableSyncId { get; init; }

    public LocalCurrentOrderPaymentPolicyFact Current { get; init; }

    public long? ObservedRevision { get; init; }

    public string Reason { get; init; }

    /// <summary>
    /// Check this before reading Current, because the Missing and Stale factories leave Current
    /// null.
    /// </summary>
    internal bool IsAvailable => Kind == LocalCurrentOrderPolicyReadKind.Available;

    internal bool IsMissing => Kind == LocalCurrentOrderPolicyReadKind.Missing;

    internal bool IsStale => Kind == LocalCurrentOrderPolicyReadKind.Stale;

    internal static LocalCurrentOrderPaymentPolicyReadResult Missing(
        int businessId,
        string nodeId,
        string paymentTypeStableSyncId,
        string? reason = null)
    {
        // Both Current and ObservedRevision are null here. Reason is null when the caller omits
        // it, even though the property type is a non-nullable string.
        return new LocalCurrentOrderPaymentPolicyReadResult(
            LocalCurrentOrderPolicyReadKind.Missing,
            businessId,
            nodeId,
            paymentTypeStableSyncId,
            Current: null!,
            ObservedRevision: null,
            Reason: reason);
    }

    internal static LocalCurrentOrderPaymentPolicyReadResult Stale(
        int businessId,
        string nodeId,
        string paymentTypeStableSyncId,
        long? observedRevision,
        string reason)
    {
        // The observed revision is kept as given and may itself be null, so a stale result does
        // not always report which revision was seen.
        return new LocalCurrentOrderPaymentPolicyReadResult(
            LocalCurrentOrderPolicyReadKind.Stale,
            businessId,
            nodeId,
            paymentTypeStableSyncId,
            Current: null!,
            ObservedRevision: observedRevision,
            Reason: reason);
    }

    internal static LocalCurrentOrderPaymentPolicyReadResult Available(
        LocalCurrentOrderPaymentPolicyFact current)
    {
        // Identity fields and ObservedRevision are copied from the fact itself (ObservedRevision
        // from LogicalCanonicalRevision), so they always agree with Current. A null argument
        // throws NullReferenceException here.
        return new LocalCurrentOrderPaymentPolicyReadResult(
            LocalCurrentOrderPolicyReadKind.Available,
            current.BusinessId,
            current.NodeId,
            current.PaymentTypeStableSyncId,
            current,
            current.LogicalCanonicalRevision,
            Reason: null);
    }
}
