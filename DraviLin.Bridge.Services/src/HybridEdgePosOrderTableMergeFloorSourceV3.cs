/*
 * Fetches the pos-floor-v3 bundle and checks that the response matches both the verified envelope
 * and the requested scope. It then maps the canonical payload into a merge snapshot, adds customer
 * and discount profile facts for both orders, and returns evidence. When a check fails, it records
 * a diagnostic and returns null. When a mapping step throws one of the IsFailClosed exception
 * types, it does the same. CreateVerifiedCurrentFloorSnapshot rebuilds the snapshot from pinned
 * exact generations for a journalled command, and throws instead of returning null. Decoded
 * payload buffers are cleared in finally blocks.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderTableMergeFloorSourceV3
    : IHybridEdgePosOrderTableMergeFloorSourceV3
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    /// <summary>
    /// Optional: when null, AcquireAsync maps the snapshot with the static floor mapper; when set,
    /// it reads the merge through this object, and the evidence records which path was used.
    /// </summary>
    private readonly HybridEdgeCurrentTableTransferState _currentState;
    /// <summary>
    /// Optional callback: given the business id, node id, order id and order version, it supplies a
    /// local customer reference for an order whose signed data leaves the customer unknown.
    /// </summary>
    private readonly Func<
        int,
        string,
        string,
        long,
        CancellationToken,
        Task<HybridEdgeLocalOperationalOrderCustomerFinancialV1>> _currentCustomer;

    public HybridEdgePosOrderTableMergeFloorSourceV3(
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeCurrentTableTransferState currentState = null,
        Func<
            int,
            string,
            string,
            long,
            CancellationToken,
            Task<HybridEdgeLocalOperationalOrderCustomerFinancialV1>> currentCustomer = null)
    {
        _currentState = currentState;
        _currentCustomer = currentCustomer;
        // Only the acquisition dependency is required; both other dependencies may stay null.
        _acquisition = acquisition
            ?? throw new ArgumentNullException(nameof(acquisition));
    }

    public async Task<HybridEdgePosOrderTableMergeFloorEvidenceV3> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        PosOrderMergeCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(command);
        cancellationToken.ThrowIfCancellationRequested();

        var acquired = await _acquisition
            .AcquireCachedOrHydrateSiblingManifestAsync(
                "pos-floor-v3",
                request,
                cancellationToken)
            .ConfigureAwait(false);
        // Checked again after the await so a cancellation during acquisition stops the method
        // before any mapping work.
        cancellationToken.ThrowIfCancellationRequested();
        // The ETag must be the generation id wrapped in double quotes. For example, generation
        // "ab…" needs the ETag "\"ab…\"". The diagnostic reason tells a missing cache or envelope
        // apart from every other mismatch.
        if (!acquired.IsAvailable
            || acquired.VerifiedEnvelope is not { } envelope
            || acquired.Source is not { } source
            || acquired.Freshness is not { } freshness
            || acquired.ETag is not { } eTag
            || acquired.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !string.Equals(eTag, "\"" + generationId + "\"", StringComparison.Ordinal)
            || !ResponseMatchesVerifiedEnvelope(acquired, envelope)
            || !MatchesRequestedScope(envelope.Manifest, request))
        {
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(
                "table-merge",
                !acquired.IsAvailable || acquired.VerifiedEnvelope is null
                    ? "floor-cache-unavailable"
                    : "floor-envelope-mismatch");
            return null;
        }

        // Left null until decoding succeeds, so the finally block only clears a buffer that
        // exists.
        byte[] canonicalPayload = null;
        try
        {
            canonicalPayload = envelope.DecodeCanonicalPayloadUtf8();
            // The checked cast cannot overflow here because MatchesRequestedScope has already
            // limited BusinessId to int range.
            var snapshot = _currentState is null
                ? PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForTableMerge(
                    canonicalPayload,
                    envelope.PayloadSha256,
                    checked((int)request.BusinessId),
                    request.UserScopeSha256,
                    request.RoleVersion,
                    command.SourceOrderStableSyncId,
                    command.TargetOrderStableSyncId,
                    command.SourceTableStableSyncId,
                    command.TargetTableStableSyncId)
                : await _currentState.ReadMergeAsync(
                    request,
                    canonicalPayload,
                    envelope.PayloadSha256,
                    command,
                    cancellationToken).ConfigureAwait(false);
            // Runs after the snapshot exists because profile facts are looked up using each mapped
            // order's id and version.
            snapshot = await WithProfileFactsAsync(
                request,
                canonicalPayload,
                snapshot,
                cancellationToken).ConfigureAwait(false);
            // The final argument is the Any flag of the QR access facts read for the source and
            // target tables.
            return new HybridEdgePosOrderTableMergeFloorEvidenceV3(
                snapshot,
                source,
                freshness,
                eTag,
                generationId,
                envelope.Manifest.SnapshotVersion,
                envelope.PayloadSha256,
                acquired.PrincipalLeaseRotation,
                _currentState is not null,
                HybridEdgePosOrderTableQrAccessFactsV3.Read(
                    canonicalPayload,
                    request,
                    command.SourceTableStableSyncId,
                    command.TargetTableStableSyncId).Any);
        }
        catch (Exception exception) when (IsFailClosed(exception))
        {
            // Covers mapping, profile-fact and QR-fact failures of the IsFailClosed types; other
            // exception types propagate.
            HybridEdgeTableTransferRuntimeDiagnostics.Unavailable(
                "table-merge",
                "floor-map-failed",
                exception);
            return null;
        }
        finally
        {
            if (canonicalPayload is not null)
            {
                CryptographicOperations.ZeroMemory(canonicalPayload);
            }
        }
    }

    /// <summary>
    /// Both the bootstrap and floor generations must have verified envelope signatures. The
    /// command's type, aggregate, aggregate version and expected floor digest must all agree with
    /// its parsed payload and the pinned floor. If any check fails, the method throws
    /// InvalidDataException.
    /// </summary>
    internal static PosOrderMergeSnapshot CreateVerifiedCurrentFloorSnapshot(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        var bootstrap = exactGenerations.Require("pos-bootstrap-v1");
        var floor = exactGenerations.Require("pos-floor-v3");
        if (!bootstrap.IsEnvelopeSignatureVerified
            || !floor.IsEnvelopeSignatureVerified)
        {
            throw new InvalidDataException(
                "The exact table-merge floor generation is not verified.");
        }

        // Starts as an empty array so the finally block can clear it safely even when reading the
        // payload throws.
        var payload = Array.Empty<byte>();
        try
        {
            payload = command.GetCanonicalPayloadJsonUtf8();
            var parsed = PosOrderMergeCommandPayloadParser.Parse(payload);
            // The floor fence compares the command's expected floor digest with the payload digest
            // pinned for the exact floor generation.
            if (command.CommandType != "order.table-merge-requested"
                || !string.Equals(
                    command.AggregateType,
                    "order",
                    StringComparison.Ordinal)
                || !string.Equals(
                    command.AggregateId,
                    parsed.SourceOrderStableSyncId,
                    StringComparison.Ordinal)
                || command.ExpectedAggregateVersion
                    != parsed.ExpectedSourceOrderVersion
                || !string.Equals(
                    parsed.ExpectedFloorSha256,
                    floor.Pin.PayloadSha256,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The exact table-merge floor is outside its command fence.");
            }

            // These calls keep the merge floor on the same verified Edge
            // generation and tenant/user/role tuple accepted at the edge.
            PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrap.CanonicalPayloadUtf8,
                bootstrap.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            // Mapped with the parsed ids and the command's own business, user-scope and role
            // values, not with any values from an acquisition request.
            return PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForTableMerge(
                floor.CanonicalPayloadUtf8,
                floor.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion,
                parsed.SourceOrderStableSyncId,
                parsed.TargetOrderStableSyncId,
                parsed.SourceTableStableSyncId,
                parsed.TargetTableStableSyncId);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Limiting BusinessId to 1 through int.MaxValue keeps the later checked casts to int from
    /// overflowing. Branch ids must be null on both sides.
    /// </summary>
    private static bool MatchesRequestedScope(
        EdgeBundleManifestV1 manifest,
        HybridEdgeBundleAcquisitionRequest request)
        => string.Equals(
                manifest.BundleType,
                "pos-floor-v3",
                StringComparison.Ordinal)
            && request.BusinessId is > 0 and <= int.MaxValue
            && manifest.BusinessId == request.BusinessId
            && request.BranchId is null
            && manifest.BranchId is null
            && string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal)
            && manifest.RoleVersion == request.RoleVersion;

    /// <summary>
    /// Compares the received body with the envelope's canonical response bytes in fixed time;
    /// bodies of different lengths return false. A failure while building the expected bytes also
    /// returns false.
    /// </summary>
    private static bool ResponseMatchesVerifiedEnvelope(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope)
    {
        byte[] expected = null;
        try
        {
            expected = envelope.GetCanonicalResponseJsonUtf8();
            return CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span,
                expected);
        }
        catch (Exception exception) when (IsFailClosed(exception))
        {
            return false;
        }
        finally
        {
            if (expected is not null)
            {
                CryptographicOperations.ZeroMemory(expected);
            }
        }
    }

    /// <summary>
    /// Re-parses the validated floor payload to reach the signed order details and customer
    /// contacts. It reads the source order first and then the target, and returns a copy with only
    /// ProfileFacts replaced.
    /// </summary>
    private async Task<PosOrderMergeSnapshot> WithProfileFactsAsync(
        HybridEdgeBundleAcquisitionRequest request,
        byte[] canonicalPayload,
        PosOrderMergeSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var payload = PosFloorPayloadV3Validator.ParseAndValidate(
            canonicalPayload,
            checked((int)request.BusinessId),
            request.UserScopeSha256,
            request.RoleVersion);
        var source = await ReadProfileFactsAsync(
            request,
            payload,
            snapshot.SourceOrder.Order,
            cancellationToken).ConfigureAwait(false);
        var target = await ReadProfileFactsAsync(
            request,
            payload,
            snapshot.TargetOrder.Order,
            cancellationToken).ConfigureAwait(false);
        return snapshot with
        {
            SourceOrder = snapshot.SourceOrder with { ProfileFacts = source },
            TargetOrder = snapshot.TargetOrder with { ProfileFacts = target },
        };
    }

    private async Task<PosOrderMergeProfileFacts> ReadProfileFactsAsync(
        HybridEdgeBundleAcquisitionRequest request,
        PosFloorPayloadV3 payload,
        PosOpenOrderSnapshot order,
        CancellationToken cancellationToken)
    {
        // Fast path: when the signed order resolves the customer, either as one reference or as
        // anonymous, known is true and the callback below is skipped.
        var signed = ReadSignedOrder(payload, order);
        var (known, customer) = ReadSignedCustomer(payload, signed);
        // A newer authenticated bounded local mutation is the only supported
        // source for an unsigned customer reference.  Otherwise a signed
        // snapshot with no reference is an authoritative anonymous order.
        if (!known && request.NodeId is { } nodeId && _currentCustomer is not null)
        {
            try
            {
                var current = await _currentCustomer(
                    checked((int)request.BusinessId),
                    nodeId,
                    order.OrderStableSyncId,
                    order.Version,
                    cancellationToken).ConfigureAwait(false);
                // A null result leaves the customer unknown, with no reference.
                if (current is not null)
                {
                    customer = current.CustomerStableSyncId;
                    known = true;
                }
            }
            catch (Exception exception)
                when (IsFailClosed(exception) || exception is InvalidDataException)
            {
                // A callback failure of these types leaves the customer unknown instead of failing
                // the whole merge read.
                known = false;
                customer = null;
            }
        }

        if (customer is not null)
        {
            // A valid non-empty GUID in any accepted format is rewritten in lowercase "D" form;
            // anything else makes the customer unknown.
            if (Guid.TryParse(customer, out var parsed) && parsed != Guid.Empty)
            {
                customer = parsed.ToString("D");
            }
            else
            {
                known = false;
                customer = null;
            }
        }

        // With a signed order row, only an active manual discount counts. Without one, any
        // discount counts unless the order has campaign history.
        var hasDiscountHistory = (signed is not null
                ? signed.ActiveManualDiscountAmount > 0
                : order.DiscountAmount > 0 && !order.HasCampaignHistory);
        return new PosOrderMergeProfileFacts(
            known,
            known ? customer : null,
            hasDiscountHistory ? 1 : 0);
    }

    /// <summary>
    /// SingleOrDefault throws if two signed rows share the sync id; AcquireAsync catches that as a
    /// fail-closed InvalidOperationException. A version mismatch also returns null, so stale signed
    /// data is ignored.
    /// </summary>
    private static PosFloorOpenOrderV2 ReadSignedOrder(
        PosFloorPayloadV3 payload,
        PosOpenOrderSnapshot order)
    {
        var signed = payload.OrderDetails.Data?.OpenOrders.SingleOrDefault(row =>
            string.Equals(row.SyncId, order.OrderStableSyncId, StringComparison.Ordinal));
        return signed is null || signed.Version != order.Version ? null : signed;
    }

    private static (bool Known, string Reference) ReadSignedCustomer(
        PosFloorPayloadV3 payload,
        PosFloorOpenOrderV2 signed)
    {
        // No signed order, or an unavailable or empty contacts section, means the customer cannot
        // be determined from signed data.
        if (signed is null
            || payload.CustomerContacts.State
                != PosBundleSectionStateV1.Available
            || payload.CustomerContacts.Data is null)
        {
            return (false, null);
        }

        // Take(2) is enough to tell one match from several; zero contacts make the order
        // anonymous, and more than one contact leaves the customer unknown.
        var references = payload.CustomerContacts.Data.Items
            .Where(contact => string.Equals(
                contact.OrderSyncId,
                signed.SyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        return references.Length switch
        {
            0 => (true, null),
            1 => (true, references[0].CustomerSyncId),
            _ => (false, null),
        };
    }

    /// <summary>
    /// Lists the exception types that callers here turn into a null or false result; every other
    /// type propagates.
    /// </summary>
    private static bool IsFailClosed(Exception exception)
        => exception is PosFloorOpenOrderSnapshotMappingException
            or ArgumentException
            or InvalidOperationException
            or System.Text.Json.JsonException
            or NotSupportedException
            or OverflowException
            or CryptographicException;

    /// <summary>
    /// Same rule as the command parser's digest check: exactly 64 characters, digits and lowercase
    /// a–f only.
    /// </summary>
    private static bool IsLowercaseSha256(string value)
        => value is { Length: 64 }
            && value.All(
                character => (character is >= '0' and <= '9')
                    || character is >= 'a' and <= 'f');
}
