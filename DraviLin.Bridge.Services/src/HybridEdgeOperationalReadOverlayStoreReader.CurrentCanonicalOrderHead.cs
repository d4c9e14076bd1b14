/*
 * Finds the current verified canonical head for one order by re-checking each retained
 * canonical-inclusion authority proof stored for it, inside the caller's SQLite transaction.
 * Authorities outside the exact scope are skipped, but a proof whose signature, manifest, payload
 * hash, operations or mapped order fails its checks aborts the whole read with an exception. Every
 * accepted head must carry the same canonical order ID. The highest order version wins, and heads
 * of equal version are merged. Decoded JSON buffers are zeroed after each authority, and the
 * retained authorities are disposed in a finally block.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Returns null when no verifier is configured, when a given canonical order ID is zero or
    /// negative, or when no in-scope authority holds a head for that ID.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task<VerifiedCanonicalOrderHeadBase?> ReadCurrentVerifiedCanonicalOrderHeadAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        int? canonicalOrderId,
        CurrentFloorScope scope,
        CancellationToken cancellationToken)
    {
        // `&&` binds tighter than `||`, so a null canonical order ID does not return here and is
        // still looked up.
        if (_bundleVerifier is null || canonicalOrderId.HasValue && canonicalOrderId.Value <= 0) return null;
        // Passing the caller's connection and transaction makes this read part of that
        // transaction.
        var authorities = await _store
            .ReadRetainedCanonicalInclusionAuthorityProofsInTransactionAsync(
                connection, transaction, businessId, nodeId, orderStableSyncId, cancellationToken)
            .ConfigureAwait(false);
        // Stays null until an authority yields a head for the requested canonical order ID.
        VerifiedCanonicalOrderHeadBase? best = null;
        try
        {
            foreach (var authority in authorities)
            {
                // Cancellation is checked before each authority is verified, and the outer finally
                // still disposes all of them.
                cancellationToken.ThrowIfCancellationRequested();
                var context = authority.Context;
                const string ExpectedAcknowledgementType =
                    "pos-aggregate-overlay-canonical-inclusion-v1";
                // A scope mismatch is not an error; that authority just takes no part in the
                // result.
                if (!HasExactCanonicalHeadAuthorityScope(
                        context,
                        businessId,
                        nodeId,
                        scope))
                {
                    continue;
                }

                // Starting both buffers as empty arrays lets the inner finally zero them even if
                // copying or decoding throws.
                var headJson = Array.Empty<byte>();
                var packageJson = Array.Empty<byte>();
                try
                {
                    headJson = authority.CopyCanonicalResponseUtf8();
                    // Verification runs at the stored verification time instead of the current
                    // clock, and the result must report that same time below.
                    var verifiedAtUtc = ParseStoredUtc(context.VerifiedAtUtc);
                    var verification = _bundleVerifier.VerifyAt(
                        HybridEdgeBundleResponseBody.TakeOwnership(headJson, headJson.Length),
                        new HybridEdgeBundleVerificationContext(
                            ExpectedAcknowledgementType,
                            businessId,
                            null,
                            scope.UserScopeSha256,
                            scope.RoleVersion,
                            HybridEdgeAggregateOverlayCanonicalInclusionProcessorV1.MaximumFreshLifetime,
                            HybridEdgeAggregateOverlayCanonicalInclusionProcessorV1.MaximumStaleLifetime),
                        verifiedAtUtc);
                    // A retained proof that no longer verifies is treated as a corrupt overlay and
                    // throws, instead of being skipped like an out-of-scope one.
                    if (!verification.IsValid ||
                        verification.Envelope is not { } envelope ||
                        verification.ETag is not { } authoritativeHeadEtag ||
                        verification.VerifiedAtUtc != verifiedAtUtc ||
                        !HasExactCanonicalHeadManifest(
                            context,
                            envelope.Manifest,
                            authoritativeHeadEtag,
                            headJson))
                    {
                        throw InvalidCurrentLocalOverlay();
                    }
                    // The decoded payload is kept in `packageJson` so the inner finally can zero
                    // it.
                    packageJson = envelope.DecodeCanonicalPayloadUtf8();
                    var cloudBridgeDeviceId = ReadCanonicalInclusionCloudBridgeDeviceId(
                        packageJson);
                    // The payload is validated against this business, node, device, user,
                    // user-scope hash and role version, plus the cloud bridge device ID read from
                    // the payload itself.
                    var package = PosAggregateOverlayCanonicalInclusionPayloadValidatorV1
                        .ParseAndValidate(
                            packageJson,
                            businessId,
                            null,
                            nodeId,
                            scope.DeviceId,
                            cloudBridgeDeviceId,
                            scope.UserId,
                            scope.UserScopeSha256,
                            scope.RoleVersion);
                    // The payload's recomputed canonical hash must equal the hash stored with the
                    // authority.
                    if (!FixedSha(
                            package.ComputeCanonicalSha256(),
                            context.PayloadSha256))
                    {
                        throw InvalidCurrentLocalOverlay();
                    }
                    var operationVersions = package.Operations
                        .Where(operation => string.Equals(
                            operation.PrimaryAggregateId,
                            orderStableSyncId,
                            StringComparison.Ordinal))
                        .Select(operation => operation.ResultingPrimaryAggregateVersion)
                        .ToArray();
                    if (operationVersions.Length == 0) throw InvalidCurrentLocalOverlay();

                    // A null head list counts as empty. `Take(2)` is enough to tell none, exactly
                    // one, or a duplicate apart.
                    var exactHeads = (package.CanonicalOrderHeads ?? ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>.Empty)
                        .Where(candidate => candidate.CanonicalOrderId == canonicalOrderId)
                        .Take(2)
                        .ToArray();
                    // A valid package without a head for this ID is skipped, not treated as an
                    // error.
                    if (exactHeads.Length == 0) continue;
                    // Only the exact canonical order ID resolved for this order
                    // can become current overlay authority; more than one
                    // matching head is invalid.
                    if (exactHeads.Length != 1) throw InvalidCurrentLocalOverlay();
                    var head = exactHeads[0];
                    PosOpenOrderSnapshot snapshot;
                    try
                    {
                        // A mapping failure is rethrown as `InvalidDataException`, keeping the
                        // original exception as its inner exception.
                        snapshot = PosFloorOpenOrderSnapshotMapper.MapTrustedOrder(
                            head.Order, context.PayloadSha256);
                    }
                    catch (PosFloorOpenOrderSnapshotMappingException exception)
                    {
                        throw new InvalidDataException(
                            "The retained canonical order head is invalid.", exception);
                    }
                    // The mapped snapshot must name the same order and keep the head's version.
                    if (!string.Equals(snapshot.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal) ||
                        snapshot.Version != head.Order.Version)
                    {
                        throw InvalidCurrentLocalOverlay();
                    }
                    // A customer financial base is built only when the head carries customer
                    // contacts.
                    var customerFinancialBase = head.CustomerContacts is null
                        ? null
                        : HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
                            .CreateVerifiedSignedOrderCustomerFinancialBase(snapshot, head.Order, head.CustomerContacts);
                    // Courier collection holds only for a "Delivery" order with a positive amount
                    // due: 12.50 due gives true, 0 gives false. Refund history is recorded as
                    // unsupported payment history.
                    var state = new HybridEdgeCurrentOrderStateV1(
                        snapshot,
                        null,
                        HasCustomerOrOpenAccountLedgerHistory: false,
                        IsCourierCollection: string.Equals(snapshot.OrderType, "Delivery", StringComparison.Ordinal) &&
                            snapshot.AmountDue > 0m,
                        HasUnsupportedPaymentHistory: snapshot.HasRefundHistory,
                        false,
                        false,
                        CanonicalNotes: head.Order.Notes,
                        HasCanonicalNotes: true,
                        CustomerFinancialBase: customerFinancialBase,
                        ItemReturns: HybridEdgeCurrentOrderItemReturnsV1
                            .TryCreateVerifiedFloor(snapshot, head.Order),
                        false,
                        false,
                        null,
                        null,
                        null,
                        head.Order.DeliverySnapshotSha256,
                        head.Order.Version,
                        default,
                        null,
                        null);
                    var candidate = new VerifiedCanonicalOrderHeadBase(
                        state,
                        head.CanonicalOrderId,
                        head.ComputeCanonicalSha256(),
                        PosPaymentCreateKernel.ComputeNormalizedOrderSha256(snapshot),
                        package.CapturedAtUtc,
                        CreateCanonicalTerminalMetadata(head));
                    // Two authorities naming different canonical order IDs for the same order make
                    // the overlay invalid.
                    if (best is not null && best.CanonicalOrderId != candidate.CanonicalOrderId) throw InvalidCurrentLocalOverlay();
                    // For example, if best is version 4, a version 5 candidate replaces it, while
                    // a version 3 candidate is dropped.
                    if (best is null || candidate.State.Order.Version > best.State.Order.Version) best = candidate;
                    else if (candidate.State.Order.Version == best.State.Order.Version)
                    {
                        // Heads of the same version are merged into one
                        // single-version head.
                        var mergedState = MergeEquivalentCanonicalHeadStates(candidate, best);
                        // Same-version heads with different hashes conflict only when they also
                        // share a capture time; different capture times let them merge.
                        if (!FixedSha(candidate.CanonicalHeadSha256, best.CanonicalHeadSha256) &&
                             candidate.CapturedAtUtc == best.CapturedAtUtc)
                        {
                            throw InvalidCurrentLocalOverlay();
                        }
                        // The later-captured head keeps its identity and metadata, with the merged
                        // state. On an equal capture time the existing best is kept.
                        best = (candidate.CapturedAtUtc > best.CapturedAtUtc ? candidate : best) with { State = mergedState };
                    }
                }
                finally
                {
                    // Runs after every authority, including `continue` and thrown paths, so
                    // decoded JSON does not outlive its iteration.
                    CryptographicOperations.ZeroMemory(headJson);
                    CryptographicOperations.ZeroMemory(packageJson);
                }
            }
        }
        finally
        {
            // Disposes every retained authority even when verification threw partway through the
            // loop.
            foreach (var authority in authorities)
            {
                authority.Dispose();
            }
        }
        // Null when no in-scope authority held a head for the requested canonical order ID.
        return best;
    }
}
