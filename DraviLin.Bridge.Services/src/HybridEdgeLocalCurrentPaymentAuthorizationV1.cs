/*
 * Decides whether a payment command reaching the bridge may skip the principal lease gate and be
 * authorized from the device's local lease alone. CanBypassPrincipalLeaseGate validates the lease,
 * parses the request body into an operational envelope and checks that the envelope's actor
 * matches the lease. It then rebuilds the envelope as an intake request and passes it to a command
 * parser chosen by command type. Each permission check first has LocalNodeRoleSnapshotIntegrity
 * verify the lease's role snapshot against its hash, business, user and role version, and only
 * then reads permissions from it.
 */
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeLocalCurrentPaymentAuthorizationV1
{
    /// <summary>
    /// Returns true only when every gate passes; an unavailable local host, a null lease, an
    /// unusable lease or a body that does not parse all yield false rather than an exception.
    /// </summary>
    internal static bool CanBypassPrincipalLeaseGate(
        ReadOnlySpan<byte> requestBody,
        LocalNodeDeviceLeaseValidationResult localLease,
        DateTimeOffset trustedNowUtc,
        bool localCurrentPaymentHostAvailable)
    {
        // The lease checks run before the body is parsed, so an unusable lease returns false
        // without any parsing work.
        if (!localCurrentPaymentHostAvailable
            || localLease is null
            || !HasUsableLocalPaymentLease(localLease, trustedNowUtc))
        {
            return false;
        }

        HybridEdgeOperationalCommandEnvelope envelope;
        // Only InvalidDataException from Parse becomes false; any other exception from Parse
        // propagates to the caller.
        try
        {
            envelope = HybridEdgeOperationalCommandEnvelope.Parse(requestBody);
        }
        catch (InvalidDataException)
        {
            return false;
        }

        // The envelope must carry one of four payment command types on an order aggregate with no
        // branch, be written in BridgeOperational mode by Bridge, and name exactly the lease's
        // business, role version, node, device and user.
        if (!IsBridgeLocalPaymentEnvelope(envelope, localLease)) return false;
        // The draft copies the envelope into the V2 intake shape the POS command parsers below
        // read, keeping the original in OperationalEnvelope; the expected version is formatted
        // with the invariant culture, so 1234 becomes "1234" whatever the host locale.
        var draft = new HybridEdgeOperationIntakeRequestV2(
            envelope.OperationId,
            envelope.Actor.BranchId,
            envelope.Actor.DeviceId,
            envelope.Actor.UserId,
            envelope.AggregateType,
            envelope.AggregateId,
            envelope.CommandType,
            envelope.ExpectedAggregateVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
            envelope.Payload,
            envelope.IdempotencyKey,
            envelope.PayloadSchemaVersion,
            envelope.CreatedAtUtc)
        {
            OperationalEnvelope = envelope
        };
        // Reversals and refunds need refund permission instead of payment permission, and fail if
        // the parser rejects the draft or the parsed command carries a CustomerFinancialMutation.
        if (envelope.CommandType == "payment.reversed")
        {
            return HybridEdgeLocalCurrentPaymentReversalAuthorizationV1.HasRefundPermission(localLease)
                   && HybridEdgePosPaymentReversalCommandParser.TryParse(draft, out var reversal)
                   && reversal is not null
                   && reversal.CustomerFinancialMutation is null;
        }
        if (envelope.CommandType == "payment.refunded")
        {
            return HybridEdgeLocalCurrentPaymentReversalAuthorizationV1.HasRefundPermission(localLease)
                   && HybridEdgePosPaymentRefundCommandParser.TryParse(draft, out var refund)
                   && refund is not null
                   && refund.CustomerFinancialMutation is null;
        }
        // Only manual-created and cash-created reach this point; the parsed payment must have no
        // value ledger claim and no customer financial mutation, and one with a courier collection
        // needs courier permission instead of payment permission.
        return HybridEdgePosPaymentCommandParserV2.TryParse(draft, out var payment)
               && payment is not null
               && payment.ValueLedgerClaim is null
               && payment.CustomerFinancialMutation is null
               && (payment.CourierCollection is null ? HasPaymentPermission(localLease) : HasCourierPermission(localLease));
    }

    /// <summary>
    /// Looks for an exact, case-sensitive CanViewDelivery string in the verified snapshot; unlike
    /// HasPaymentPermission, the isBusinessOwner and isSuperAdmin flags are not consulted, so an
    /// owner without that entry gets false.
    /// </summary>
    internal static bool HasCourierPermission(LocalNodeDeviceLeaseValidationResult lease)
        => LocalNodeRoleSnapshotIntegrity.TryValidate(
               lease.RoleSnapshotJson,
               lease.PermissionsHash,
               lease.BusinessId,
               lease.UserId,
               lease.RoleVersion,
               out var snapshot)
            && snapshot?["permissions"] is JsonArray permissions
            && permissions.Any(static value =>
                value is JsonValue typed
                && typed.TryGetValue<string>(out var permission)
                && string.Equals(permission, "CanViewDelivery", StringComparison.Ordinal));

    /// <summary>
    /// Runs the same lease checks as HasUsableLocalPaymentLease and also requires
    /// HasPaymentPermission, so a lease holding only refund permission fails here.
    /// </summary>
    internal static bool HasUsableLocalPaymentAuthority(
        LocalNodeDeviceLeaseValidationResult localLease,
        DateTimeOffset trustedNowUtc)
        => localLease is { IsValid: true, DenyReason: null }
           && localLease.BusinessId is > 0
           && !string.IsNullOrEmpty(localLease.NodeId)
           && !string.IsNullOrEmpty(localLease.DeviceId)
           && !string.IsNullOrEmpty(localLease.UserId)
           && localLease.RoleVersion is > 0
           && localLease.LeaseIssuedAtUtc is { } leaseIssuedAtUtc
           && localLease.LeaseExpiresAtUtc is { } leaseExpiresAtUtc
           && IsStrictUtc(trustedNowUtc)
           && IsStrictUtc(leaseIssuedAtUtc)
           && IsStrictUtc(leaseExpiresAtUtc)
           && leaseIssuedAtUtc <= trustedNowUtc
           && leaseExpiresAtUtc > trustedNowUtc
           && leaseIssuedAtUtc < leaseExpiresAtUtc
           && IsBoundedIdentity(localLease.NodeId!)
           && HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(localLease.DeviceId!, out var normalizedDeviceId)
           && string.Equals(localLease.DeviceId, normalizedDeviceId, StringComparison.Ordinal)
           && Guid.TryParseExact(localLease.UserId, "D", out var userId)
           && userId != Guid.Empty
           && HasPaymentPermission(localLease);

    /// <summary>
    /// A usable lease with either payment or refund permission is enough for cash reads; a null
    /// lease returns false before any other check.
    /// </summary>
    internal static bool HasUsableLocalCashReadAuthority(
        LocalNodeDeviceLeaseValidationResult lease,
        DateTimeOffset trustedNowUtc)
        => lease is not null
           && HasUsableLocalPaymentLease(lease, trustedNowUtc)
           && (HasPaymentPermission(lease) || HybridEdgeLocalCurrentPaymentReversalAuthorizationV1.HasRefundPermission(lease));

    private static bool IsBridgeLocalPaymentEnvelope(
        HybridEdgeOperationalCommandEnvelope envelope,
        LocalNodeDeviceLeaseValidationResult localLease)
        => envelope.CommandType is "payment.manual-created" or "payment.cash-created" or "payment.reversed" or "payment.refunded"
           && string.Equals(envelope.AggregateType, "order", StringComparison.Ordinal)
           && envelope.Actor.BranchId is null
           && string.Equals(envelope.Authority.Mode, "BridgeOperational", StringComparison.Ordinal)
           && string.Equals(envelope.Authority.Writer, "Bridge", StringComparison.Ordinal)
           && envelope.Actor.BusinessId == localLease.BusinessId
           && envelope.Actor.RoleVersion == localLease.RoleVersion
           && string.Equals(envelope.Actor.NodeId, localLease.NodeId, StringComparison.Ordinal)
           && string.Equals(envelope.Actor.DeviceId, localLease.DeviceId, StringComparison.Ordinal)
           && string.Equals(envelope.Actor.UserId, localLease.UserId, StringComparison.Ordinal);

    /// <summary>
    /// The lease window is half-open: with issue 10:00Z and expiry 11:00Z, a trusted time of 10:00Z
    /// passes and 11:00Z fails. All three instants need a zero offset, so 12:00+02:00 is rejected
    /// although it denotes 10:00Z. The device id must already equal its normalized form, and the
    /// user id must be a non-empty GUID in hyphenated D format (8-4-4-4-12 hex digits).
    /// </summary>
    internal static bool HasUsableLocalPaymentLease(
        LocalNodeDeviceLeaseValidationResult localLease,
        DateTimeOffset trustedNowUtc)
        => localLease is { IsValid: true, DenyReason: null }
           && localLease.BusinessId is > 0
           && !string.IsNullOrEmpty(localLease.NodeId)
           && !string.IsNullOrEmpty(localLease.DeviceId)
           && !string.IsNullOrEmpty(localLease.UserId)
           && localLease.RoleVersion is > 0
           && localLease.LeaseIssuedAtUtc is { } leaseIssuedAtUtc
           && localLease.LeaseExpiresAtUtc is { } leaseExpiresAtUtc
           && IsStrictUtc(trustedNowUtc)
           && IsStrictUtc(leaseIssuedAtUtc)
           && IsStrictUtc(leaseExpiresAtUtc)
           && leaseIssuedAtUtc <= trustedNowUtc
           && leaseExpiresAtUtc > trustedNowUtc
           && leaseIssuedAtUtc < leaseExpiresAtUtc
           && IsBoundedIdentity(localLease.NodeId!)
           && HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(localLease.DeviceId!, out var normalizedDeviceId)
           && string.Equals(localLease.DeviceId, normalizedDeviceId, StringComparison.Ordinal)
           && Guid.TryParseExact(localLease.UserId, "D", out var userId)
           && userId != Guid.Empty;

    /// <summary>
    /// A snapshot that fails verification or comes back null denies permission; otherwise a true
    /// isBusinessOwner or isSuperAdmin flag grants it outright, and failing that a string entry
    /// exactly equal to CanTakePayments must appear, compared ordinally so other casings do not
    /// match.
    /// </summary>
    internal static bool HasPaymentPermission(LocalNodeDeviceLeaseValidationResult lease)
    {
        if (!LocalNodeRoleSnapshotIntegrity.TryValidate(
                lease.RoleSnapshotJson,
                lease.PermissionsHash,
                lease.BusinessId,
                lease.UserId,
                lease.RoleVersion,
                out var snapshot)
            || snapshot is null)
        {
            return false;
        }
        if (IsTruthy(snapshot["isBusinessOwner"]) || IsTruthy(snapshot["isSuperAdmin"])) return true;
        return snapshot["permissions"] is JsonArray permissions
               && permissions.Any(static value =>
                   value is JsonValue typed
                   && typed.TryGetValue<string>(out var permission)
                   && string.Equals(permission, "CanTakePayments", StringComparison.Ordinal));
    }

    /// <summary>
    /// Rejects default(DateTimeOffset) as well as any non-zero offset.
    /// </summary>
    private static bool IsStrictUtc(DateTimeOffset value)
        => value != default && value.Offset == TimeSpan.Zero;

    /// <summary>
    /// Fails over 128 characters or on any whitespace or control character; for example "node-1 "
    /// fails both the trim comparison and the whitespace test.
    /// </summary>
    private static bool IsBoundedIdentity(string value)
        => value.Length <= 128
           && string.Equals(value, value.Trim(), StringComparison.Ordinal)
           && value.All(static character => !char.IsControl(character) && !char.IsWhiteSpace(character));

    /// <summary>
    /// Only a JSON value readable as a bool and equal to true counts; a null node, false or a value
    /// not readable as a bool gives false.
    /// </summary>
    private static bool IsTruthy(JsonNode? value)
        => value is JsonValue typed
           && typed.TryGetValue<bool>(out var boolean)
           && boolean;
}
