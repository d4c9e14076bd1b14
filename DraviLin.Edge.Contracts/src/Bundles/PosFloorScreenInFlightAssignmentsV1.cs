/*
 * Immutable, self-validating records carry a floor screen's courier data: one active delivery, one
 * collected payment, and a bounded payment history. Each constructor passes every field through
 * shared guard helpers and throws on out-of-range, inconsistent or non-canonical input. So an
 * instance, whether built in code or read from JSON, already holds normalized values. The delivery
 * and payment records reject unknown JSON members. The history record only checks the order of its
 * payments and never re-sorts them.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorScreenCourierActiveDeliveryV1 : IEquatable<PosFloorScreenCourierActiveDeliveryV1>
{
    /// <summary>
    /// Upper bound handed to ValidateNonNegative for each of the three money fields, so every
    /// amount must lie between zero and this cap.
    /// </summary>
    private static readonly decimal MaximumMoney = 999_999_999.99m;

    [JsonConstructor]
    public PosFloorScreenCourierActiveDeliveryV1(
        int orderId, string syncId, string orderSyncId, string orderNumber,
        string? customerName, string? customerPhone, string? address,
        string? addressLine1, string? addressLine2, string? district, string? city,
        decimal amount, decimal amountPaid, decimal amountDue,
        bool isPrePaid, bool isPaid, string? deliveryStatus,
        DateTimeOffset? estimatedDeliveryTime, string? deliveryNotes, DateTimeOffset assignedAt)
    {
        if (orderId <= 0) throw new ArgumentOutOfRangeException(nameof(orderId));
        OrderId = orderId;
        SyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(syncId, nameof(syncId));
        OrderSyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(orderSyncId, nameof(orderSyncId));
        // Compared after both ids pass through the normalizer, so they must end up identical by
        // ordinal comparison. Both absent passes. "abc" with "abc" passes. null with "abc" throws.
        if (!string.Equals(SyncId, OrderSyncId, StringComparison.Ordinal))
            throw new ArgumentException("Courier delivery stable identities must agree.", nameof(orderSyncId));
        OrderNumber = PosFloorScreenDeliveryReadContractV1.RequiredText(orderNumber, 200, nameof(orderNumber));
        CustomerName = PosFloorScreenDeliveryReadContractV1.OptionalText(customerName, 200, nameof(customerName));
        CustomerPhone = PosFloorScreenDeliveryReadContractV1.OptionalText(customerPhone, 64, nameof(customerPhone));
        Address = PosFloorScreenDeliveryReadContractV1.OptionalText(address, 512, nameof(address));
        AddressLine1 = PosFloorScreenDeliveryReadContractV1.OptionalText(addressLine1, 255, nameof(addressLine1));
        AddressLine2 = PosFloorScreenDeliveryReadContractV1.OptionalText(addressLine2, 255, nameof(addressLine2));
        District = PosFloorScreenDeliveryReadContractV1.OptionalText(district, 100, nameof(district));
        City = PosFloorScreenDeliveryReadContractV1.OptionalText(city, 100, nameof(city));
        Amount = PosBundleContractGuardV1.ValidateNonNegative(amount, MaximumMoney, nameof(amount));
        AmountPaid = PosBundleContractGuardV1.ValidateNonNegative(amountPaid, MaximumMoney, nameof(amountPaid));
        AmountDue = PosBundleContractGuardV1.ValidateNonNegative(amountDue, MaximumMoney, nameof(amountDue));
        // Neither part may exceed the total, and the two parts, rounded to two places, must add up
        // to it. Amount 50.00 with paid 20.00 and due 30.00 passes. Paid 20.00 with due 25.00
        // throws.
        if (AmountPaid > Amount || AmountDue > Amount || Math.Round(AmountPaid + AmountDue, 2) != Math.Round(Amount, 2))
            throw new ArgumentException("Courier delivery monetary totals are inconsistent.", nameof(amount));
        IsPrePaid = isPrePaid;
        // IsPaid is derived from AmountDue rather than trusted: due 0.01 requires true, and due
        // 0.02 requires false. IsPrePaid has no such cross-check.
        if (isPaid != (AmountDue <= 0.01m)) throw new ArgumentException("Courier delivery payment presentation is not canonical.", nameof(isPaid));
        IsPaid = isPaid;
        DeliveryStatus = PosFloorScreenDeliveryReadContractV1.OptionalText(deliveryStatus, 50, nameof(deliveryStatus));
        EstimatedDeliveryTime = PosFloorScreenDeliveryReadContractV1.OptionalUtc(estimatedDeliveryTime, nameof(estimatedDeliveryTime));
        DeliveryNotes = PosFloorScreenDeliveryReadContractV1.OptionalText(deliveryNotes, 1000, nameof(deliveryNotes));
        // Unlike the optional estimate, the assignment time is mandatory. Both times go through
        // the UTC helpers before being stored.
        AssignedAt = PosFloorScreenDeliveryReadContractV1.RequiredUtc(assignedAt, nameof(assignedAt));
    }
    public int OrderId { get; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? SyncId { get; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? OrderSyncId { get; }
    public string OrderNumber { get; }
    public string? CustomerName { get; }
    public string? CustomerPhone { get; }
    public string? Address { get; }
    public string? AddressLine1 { get; }
    public string? AddressLine2 { get; }
    public string? District { get; }
    public string? City { get; }
    public decimal Amount { get; }
    public decimal AmountPaid { get; }
    public decimal AmountDue { get; }
    public bool IsPrePaid { get; }
    public bool IsPaid { get; }
    public string? DeliveryStatus { get; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public DateTimeOffset? EstimatedDeliveryTime { get; }
    public string? DeliveryNotes { get; }
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))] public DateTimeOffset AssignedAt { get; }
    /// <summary>
    /// Ordering key that uses the estimated delivery time when present and otherwise the assignment
    /// time. It is kept out of the JSON payload and is visible only inside this assembly.
    /// </summary>
    [JsonIgnore] internal DateTimeOffset SortAt => EstimatedDeliveryTime ?? AssignedAt;
}

public sealed record PosFloorScreenCourierPaymentHistoryV1 : IEquatable<PosFloorScreenCourierPaymentHistoryV1>
{
    public const int MaximumPaymentCount = 100;
    public PosFloorScreenCourierPaymentHistoryV1(IEnumerable<PosFloorScreenCourierPaymentV1> payments)
    {
        // Enumerates the input once into an immutable array capped at MaximumPaymentCount. The
        // checks below run on this copy.
        ImmutableArray<PosFloorScreenCourierPaymentV1> materialized = PosBundleContractGuardV1.MaterializeBounded(payments, MaximumPaymentCount, nameof(payments));
        // HashSet.Add returns false for an id it already holds, so Any stops at the first repeated
        // id.
        var ids = new HashSet<int>(); if (materialized.Any(item => !ids.Add(item.Id))) throw new ArgumentException("Courier-payment history contains a duplicate id.", nameof(payments));
        // Canonical order is newest CollectedAt first, with ties broken by the higher Id. Two
        // payments at the same instant with ids 3 and 7 must arrive as 7 then 3.
        var canonical = materialized.OrderByDescending(item => item.CollectedAt).ThenByDescending(item => item.Id).ToImmutableArray();
        // The input is compared against the sorted copy rather than replaced by it. Out-of-order
        // data is therefore rejected, not repaired.
        if (!materialized.SequenceEqual(canonical)) throw new ArgumentException("Courier-payment history must use canonical newest-first order.", nameof(payments));
        // Stores the validated input exactly as received, which the check above shows is already
        // in canonical order.
        Payments = materialized;
    }
    [property: JsonInclude] public ImmutableArray<PosFloorScreenCourierPaymentV1> Payments { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorScreenCourierPaymentV1 : IEquatable<PosFloorScreenCourierPaymentV1>
{
    private static readonly decimal MaximumMoney = 999_999_999.99m;
    [JsonConstructor]
    public PosFloorScreenCourierPaymentV1(int id, int orderId, string orderNumber, string? customerName,
        decimal amount, string paymentMethod, string? notes, DateTimeOffset collectedAt)
    {
        // Both identifiers must be positive. A single exception without a parameter name covers
        // either failure.
        if (id <= 0 || orderId <= 0) throw new ArgumentException("Courier-payment history data is invalid.");
        Id = id; OrderId = orderId;
        OrderNumber = PosFloorScreenDeliveryReadContractV1.RequiredText(orderNumber, 200, nameof(orderNumber));
        CustomerName = PosFloorScreenDeliveryReadContractV1.OptionalText(customerName, 200, nameof(customerName));
        Amount = PosBundleContractGuardV1.ValidateNonNegative(amount, MaximumMoney, nameof(amount));
        PaymentMethod = PosFloorScreenDeliveryReadContractV1.RequiredText(paymentMethod, 50, nameof(paymentMethod));
        Notes = PosFloorScreenDeliveryReadContractV1.OptionalText(notes, 500, nameof(notes));
        // The collection time is required and normalized through the UTC helper. It is the key the
        // history record orders by.
        CollectedAt = PosFloorScreenDeliveryReadContractV1.RequiredUtc(collectedAt, nameof(collectedAt));
    }
    public int Id { get; }
    public int OrderId { get; }
    public string OrderNumber { get; }
    public string? CustomerName { get; }
    public decimal Amount { get; }
    public string PaymentMethod { get; }
    public string? Notes { get; }
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))] public DateTimeOffset CollectedAt { get; }
}
