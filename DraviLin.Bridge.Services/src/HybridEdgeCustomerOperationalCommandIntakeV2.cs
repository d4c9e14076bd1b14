/*
 * Defines the outcome record for customer operational command intake, and gathers the signed Edge
 * bundles that a command descriptor requires into pins plus an exact generation set. For each
 * required bundle type, the acquisition loop fetches a bundle and picks its verified envelope, or
 * under narrow conditions a locally rebuilt floor envelope. It then insists that the generation
 * id, ETag, scope and canonical body all match that envelope, and for targeted order reads it
 * checks the floor payload's view of the one order. Each failed check in the loop throws
 * InvalidOperationException, which AcquireOrNullAsync turns into null. The returned artifacts hold
 * the generation set and dispose it with themselves.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of one intake attempt. Accepted fills the receipt id, local sequence and result hash,
/// while Rejected sets all three to null. AfterResponse stays null through both factories and is
/// set only through the constructor or a with-expression.
/// </summary>
internal sealed record HybridEdgeCustomerOperationalCommandIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    Action? AfterResponse = null)
{
    /// <summary>
    /// Reason codes for the Reason field. Accepted always uses the first, while Rejected takes any
    /// string, including codes not listed here.
    /// </summary>
    internal const string AcceptedReason = "customer_operational_accepted";
    internal const string BodyInvalidReason = "customer_operational_body_invalid";
    internal const string DisabledReason = "customer_operational_offline_writes_disabled";
    internal const string UnsupportedReason = "customer_operational_operation_unsupported";
    internal const string SnapshotUnavailableReason = "customer_operational_signed_snapshot_unavailable";
    internal const string RejectedReason = "customer_operational_kernel_rejected";
    internal const string AccountChargeLockedReason = "order_customer_account_binding_immutable";
    internal const string NoChangeReason = "customer_operational_no_change";
    internal const string BalancePermissionReason = "customer_balance_permission_required";
    internal const string DeliveryCourierStageReason = "order_customer_binding_delivery_with_courier";
    internal const string DebtLimitExceededReason = "order_customer_debt_limit_exceeded";
    /// <summary>
    /// Ends in an underscore, so it is a prefix to be joined with a further code rather than a
    /// complete reason.
    /// </summary>
    internal const string TransferReversalReasonPrefix = "order_customer_account_transfer_reversal_";
    internal const string LedgerReversalAlreadyReversedReason = "customer_ledger_reversal_already_reversed";
    internal const string LedgerReversalNotReversibleReason = "customer_ledger_reversal_not_reversible";

    internal static HybridEdgeCustomerOperationalCommandIntakeResultV2 Accepted(
        string receiptId, long localSequence, string resultSha256) => new(
            true,
            AcceptedReason,
            receiptId,
            localSequence,
            resultSha256);

    internal static HybridEdgeCustomerOperationalCommandIntakeResultV2 Rejected(string reason) =>
        new(false, reason, null, null, null);
}

/// <summary>
/// Pairs one pin per acquired bundle with the generation set built from the same bundles. Disposing
/// it disposes the generation set, so whoever holds the artifacts controls that lifetime.
/// </summary>
internal sealed class HybridEdgeCustomerOperationalArtifactsV1(
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> pins,
    HybridEdgeCommandJournalV2ExactGenerationSet generations)
    : IDisposable
{
    /// <summary>
    /// A default or empty array throws. With no required bundle types, this ArgumentException
    /// escapes AcquireOrNullAsync, which only catches InvalidOperationException.
    /// </summary>
    internal ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> Pins { get; } = !pins.IsDefaultOrEmpty
        ? pins
        : throw new ArgumentException("Signed bundle pins are required.", nameof(pins));
    internal HybridEdgeCommandJournalV2ExactGenerationSet Generations { get; } = generations
        ?? throw new ArgumentNullException(nameof(generations));

    public void Dispose() => Generations.Dispose();
}

internal sealed class HybridEdgeCustomerOperationalArtifactAcquisitionV1(ILocalNodeEdgeBundleAcquisition acquisition)
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition = acquisition
        ?? throw new ArgumentNullException(nameof(acquisition));

    /// <summary>
    /// The artifacts, or null when a signed bundle the command needs is not held locally (the
    /// acquisition below throws then), so the caller can send the command the online way.
    /// </summary>
    internal async Task<HybridEdgeCustomerOperationalArtifactsV1?> AcquireOrNullAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        string nodeId,
        CancellationToken cancellationToken)
    {
        try
        {
            // This path passes no targeted floor order and leaves the protected fallback off, so
            // each required bundle must come with a verified envelope.
            return await AcquireAsync(request, descriptor, nodeId, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    internal async Task<HybridEdgeCustomerOperationalArtifactsV1> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        string nodeId,
        CancellationToken cancellationToken,
        HybridEdgePosFloorV3TargetedOrderReadRequest? targetedFloorOrder = null,
        bool allowProtectedLocalOrderCreateFallback = false)
    {
        // A targeted read switches on the same-order checks below and rules out the stale floor
        // fallback.
        var targetedRead = targetedFloorOrder is not null;
        // Capacity 2 is only a starting size; the builder grows if the descriptor lists more
        // bundle types.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(2);
        List<HybridEdgeCommandJournalV2ExactGeneration> generations = [];
        foreach (var bundleType in descriptor.RequiredBundleTypes)
        {
            var scopedRequest = request;
            var acquired = await _acquisition.AcquireAsync(bundleType, scopedRequest, cancellationToken).ConfigureAwait(false);
            // For a targeted read, every non-floor bundle is classified against the pos-floor-v3
            // type. Only Absent lets the loop continue, so both Invalid and Exact throw.
            if (targetedRead && !string.Equals(bundleType, "pos-floor-v3", StringComparison.Ordinal)
                && ClassifyExactSignedTargetedFloorOrder(
                    acquired,
                    "pos-floor-v3",
                    scopedRequest,
                    targetedFloorOrder!,
                    requireTargetedRead: false) != TargetedFloorOrderDisposition.Absent)
            {
                throw new InvalidOperationException("The signed auxiliary bundle is already bound to the requested order.");
            }
            EdgeBundleEnvelopeV1 envelope;
            if (acquired.IsAvailable &&
                acquired.VerifiedEnvelope is { } verifiedEnvelope)
            {
                envelope = verifiedEnvelope;
            }
            else if (allowProtectedLocalOrderCreateFallback
                && string.Equals(bundleType, "pos-floor-v3", StringComparison.Ordinal)
                && !targetedRead
                && acquired.RefreshnessState == HybridEdgeLocalCacheRefreshnessState.StaleRetained
                && HybridEdgePosFloorV3ProductionProviderV1.TryCreateFloor(
                    scopedRequest,
                    destructiveCustomerCatalogWithoutServerSourceRead: false,
                    out _,
                    out _,
                    out var floorEnvelope,
                    out _,
                    out _))
            {
                // Reached only for the pos-floor-v3 bundle on a non-targeted call, with the
                // fallback allowed, a StaleRetained cache and a successful local floor build. The
                // exact check below also demands IsAvailable, so this envelope survives only when
                // the acquisition reported available without a verified envelope.
                envelope = floorEnvelope!;
            }
            else
            {
                throw new InvalidOperationException("The signed Edge bundle was not available for the OPEN command.");
            }
            // The fallback envelope goes through the same exact-match check as a verified one. The
            // response body must still equal the envelope's canonical projection, and a
            // snapshot version and payload hash must be present.
            if (!IsExactSignedAcquisition(acquired, envelope, bundleType, scopedRequest, out var generationId)
                || envelope.Manifest.SnapshotVersion is null
                || envelope.PayloadSha256 is null)
            {
                throw new InvalidOperationException("The signed Edge bundle did not match the exact node manifest and body.");
            }
            // The floor bundle of a targeted read must classify as Exact: a matching targeted-read
            // marker, one matching order at a version no newer than expected, and one contact.
            if (targetedRead && string.Equals(bundleType, "pos-floor-v3", StringComparison.Ordinal)
                && ClassifyExactSignedTargetedFloorOrder(
                    acquired,
                    bundleType,
                    scopedRequest,
                    targetedFloorOrder!,
                    requireTargetedRead: true) != TargetedFloorOrderDisposition.Exact)
            {
                throw new InvalidOperationException("The signed parent Floor did not satisfy V3 same-order admission.");
            }
            // The business id is narrowed with checked, so a value above int.MaxValue throws
            // OverflowException, which AcquireOrNullAsync does not catch. The node id comes from
            // the caller and the device id from the request, not from the manifest.
            var pin = new HybridEdgeCommandDispatchBundlePinV2(
                envelope.Manifest.BundleType,
                checked((int)envelope.Manifest.BusinessId),
                envelope.Manifest.BranchId,
                envelope.Manifest.UserScopeSha256!,
                envelope.Manifest.RoleVersion,
                nodeId,
                request.LocalDeviceId,
                generationId,
                envelope.Manifest.SnapshotVersion,
                envelope.PayloadSha256);
            pins.Add(pin);
            // The decoded payload is wiped in finally whether or not the generation constructor
            // throws, so these plaintext bytes do not outlive the iteration in this buffer.
            var payload = envelope.DecodeCanonicalPayloadUtf8();
            try
            {
                generations.Add(
                    new HybridEdgeCommandJournalV2ExactGeneration(
                        pin,
                        payload,
                        envelope.Manifest.IssuedAtUtc,
                        envelope.Manifest.FreshUntilUtc,
                        envelope.Manifest.StaleUntilUtc,
                        isEnvelopeSignatureVerified: true));
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
            }
        }
        // Pins and generations are added in the same iteration, so both keep the order of
        // RequiredBundleTypes and line up index by index.
        return new HybridEdgeCustomerOperationalArtifactsV1(pins.ToImmutable(), new([.. generations]));
    }

    /// <summary>
    /// Invalid means the bundle or its order view fails a check. Absent means no open order, no
    /// targeted order and no contact names the order. Exact means exactly one consistent entry and
    /// one contact.
    /// </summary>
    private enum TargetedFloorOrderDisposition { Invalid, Absent, Exact }

    private static bool IsExactSignedAcquisition(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1? envelope,
        string expectedType,
        HybridEdgeBundleAcquisitionRequest request,
        out string generationId)
    {
        // Requires a 64-character lowercase hex generation id, an ETag equal to that same text
        // with a double quote on each side, and a manifest scoped to the request. It then compares
        // the received canonical body with the envelope's own canonical response JSON in fixed
        // time. generationId stays empty on every false return.
        generationId = string.Empty;
        if (!acquired.IsAvailable || envelope is null ||
            acquired.GenerationId is not { Length: 64 } expectedGeneration ||
            !IsLowerSha(expectedGeneration) ||
            acquired.ETag is not { } eTag ||
            !string.Equals(eTag, $"\"{expectedGeneration}\"", StringComparison.Ordinal) ||
            !MatchesScope(envelope.Manifest, expectedType, request))
        {
            return false;
        }
        byte[]? projected = null;
        try
        {
            projected = envelope.GetCanonicalResponseJsonUtf8();
            // FixedTimeEquals returns false on any length difference, so a body that is only a
            // prefix of the projection still fails.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span,
                projected))
            {
                return false;
            }
            generationId = expectedGeneration;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
            NotSupportedException or System.Text.Json.JsonException)
        {
            // Projection failures of the listed types count as a mismatch; other exception types
            // propagate.
            return false;
        }
        finally
        {
            if (projected is not null)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(projected);
            }
        }
    }

    /// <summary>
    /// Works only on the acquisition's verified envelope, never on a fallback one. Beyond the exact
    /// acquisition checks, the decoded payload must already equal its canonicalized form byte for
    /// byte. Its SHA-256 must also equal the envelope's payload hash before the order view is
    /// examined.
    /// </summary>
    private static TargetedFloorOrderDisposition ClassifyExactSignedTargetedFloorOrder(
        HybridEdgeBundleAcquisitionResult acquired,
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePosFloorV3TargetedOrderReadRequest targetedOrder,
        bool requireTargetedRead)
    {
        var envelope = acquired.VerifiedEnvelope;
        if (!IsExactSignedAcquisition(acquired, envelope, bundleType, request, out _) || envelope is null)
        {
            return TargetedFloorOrderDisposition.Invalid;
        }
        // Starts as an empty array so the finally block can wipe it safely even when decoding
        // throws.
        var decoded = Array.Empty<byte>();
        try
        {
            decoded = envelope.DecodeCanonicalPayloadUtf8();
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(decoded);
            try
            {
                if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(decoded, canonical) ||
                    !FixedSha(decoded, envelope.PayloadSha256))
                {
                    return TargetedFloorOrderDisposition.Invalid;
                }
                return ClassifyTargetedFloorOrder(
                    decoded,
                    targetedOrder,
                    request,
                    requireTargetedRead);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or
            InvalidOperationException or NotSupportedException or OverflowException or
            System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
        {
            return TargetedFloorOrderDisposition.Invalid;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(decoded);
        }
    }

    /// <summary>
    /// The payload must validate for the request's business, scope and role, and must carry order
    /// details and customer contacts. The order may appear at most once across the open orders and
    /// the targeted slot. An entry needs exactly one contact and a version from 1 up to the
    /// expected version. With expected version 7, wire version 7 passes, while 8 or 0 gives
    /// Invalid.
    /// </summary>
    private static TargetedFloorOrderDisposition ClassifyTargetedFloorOrder(
        ReadOnlyMemory<byte> canonicalPayloadUtf8,
        HybridEdgePosFloorV3TargetedOrderReadRequest targetedOrder,
        HybridEdgeBundleAcquisitionRequest request,
        bool requireTargetedRead)
    {
        try
        {
            var enforcement = PosFloorPayloadV3Validator.ParseAndValidate(
                canonicalPayloadUtf8,
                checked((int)request.BusinessId),
                request.UserScopeSha256,
                request.RoleVersion);
            if (enforcement.OrderDetails.Data is not { } details ||
                enforcement.CustomerContacts.Data is not { } contacts)
            {
                return TargetedFloorOrderDisposition.Invalid;
            }
            var targetedRead = details.TargetedOrderRead is { } read &&
                string.Equals(read.OrderStableSyncId, targetedOrder.OrderStableSyncId, StringComparison.Ordinal) &&
                read.ExpectedOrderVersion == targetedOrder.ExpectedOrderVersion;
            if (requireTargetedRead && !targetedRead)
            {
                return TargetedFloorOrderDisposition.Invalid;
            }
            // Take(2) is enough to tell none, one and duplicate apart without scanning every open
            // order.
            var matchingOpenOrders = details.OpenOrders
                .Where(candidate => candidate is not null &&
                    string.Equals(candidate.SyncId, targetedOrder.OrderStableSyncId, StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            var matchingTargetedOrder = details.TargetedOrder is { } targeted &&
                string.Equals(targeted.SyncId, targetedOrder.OrderStableSyncId, StringComparison.Ordinal)
                    ? targeted
                    : null;
            var targetedContactCount = contacts.Items.Count(contact =>
                string.Equals(contact.OrderSyncId, targetedOrder.OrderStableSyncId, StringComparison.Ordinal));
            if (matchingOpenOrders.Length > 1
                || (matchingOpenOrders.Length != 0 && matchingTargetedOrder is not null))
            {
                return TargetedFloorOrderDisposition.Invalid;
            }
            // Contacts for the order without any order entry make the payload inconsistent, so
            // only a total absence counts as Absent.
            if (matchingOpenOrders.Length == 0 && matchingTargetedOrder is null)
            {
                return targetedContactCount == 0
                    ? TargetedFloorOrderDisposition.Absent
                    : TargetedFloorOrderDisposition.Invalid;
            }
            // An order in the targeted slot is accepted only if the targeted-read marker matched,
            // even when requireTargetedRead is false.
            if (matchingTargetedOrder is not null && !targetedRead)
            {
                return TargetedFloorOrderDisposition.Invalid;
            }
            var targetedOrderWire = matchingOpenOrders.Length == 1
                ? matchingOpenOrders[0]
                : matchingTargetedOrder!;
            // A null charge flag or null settlement source ids fails, while false or an empty list
            // passes.
            if (targetedOrderWire is null
                || targetedOrderWire.Version <= 0
                || targetedOrderWire.Version > targetedOrder.ExpectedOrderVersion
                || targetedOrderWire.HasActiveCustomerAccountCharge is null
                || targetedOrderWire.CustomerAccountSettlementPaymentSourceOperationIds is null
                || targetedContactCount != 1)
            {
                return TargetedFloorOrderDisposition.Invalid;
            }
            return TargetedFloorOrderDisposition.Exact;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Validation failures of these types become Invalid, which the acquisition loop turns
            // into a thrown InvalidOperationException.
            return TargetedFloorOrderDisposition.Invalid;
        }
    }

    private static bool MatchesScope(
        EdgeBundleManifestV1 manifest,
        string expectedType,
        HybridEdgeBundleAcquisitionRequest request)
    {
        // Both branch ids must be null, so a branch-scoped manifest or request never matches.
        // Every string comparison here is ordinal.
        return string.Equals(manifest.BundleType, expectedType, StringComparison.Ordinal)
            && manifest.BusinessId == request.BusinessId
            && manifest.BranchId is null
            && request.BranchId is null
            && manifest.RoleVersion == request.RoleVersion
            && string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal);
    }

    private static bool FixedSha(ReadOnlySpan<byte> payload, string? expected)
    {
        // Needs a 64-character expected hash. Convert.FromHexString accepts either letter case
        // here, unlike IsLowerSha.
        return expected is { Length: 64 } && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Security.Cryptography.SHA256.HashData(payload), Convert.FromHexString(expected));
    }

    /// <summary>
    /// Uppercase hex fails, so a generation id of the right length written in capitals is rejected.
    /// </summary>
    private static bool IsLowerSha(string value) => value.Length == 64 && value.All(character => character is
        >= '0' and <= '9' or >= 'a' and <= 'f');
}
