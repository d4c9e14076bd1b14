/*
 * Checks a typed POS "order.guest-count-set" command against its pinned bootstrap and floor bundle
 * generations, the offline permission lease and the locally stored guest count. It then runs the
 * shared guest-count kernel and returns the kernel's pre-state and result hashes as evidence. Both
 * public EvaluateAsync overloads keep only the evidence from EvaluateExactAsync, and both of those
 * end in one core routine. The transactional path does its reads through the caller's connection
 * and transaction; the other path opens its own read connection. Kernel rejections become refusal
 * exceptions carrying the kernel's code, while structural mismatches and the listed library
 * failures become InvalidDataException.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
namespace DraviLin.Bridge.Services;

/// <summary>
/// The current-order resolver is optional; without it, order state comes only from the pinned floor
/// bundle.
/// </summary>
internal sealed class HybridEdgePosOrderGuestCountKernelEvidenceEvaluatorV2 :
    IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
    IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Used only when the caller supplies no connection, to open a separate read connection for the
    /// stored guest count.
    /// </summary>
    private LocalNodeDatabaseService _database;
    private readonly HybridEdgeCurrentKitchenOrderStateResolver? _currentOrderStateResolver;
    public HybridEdgePosOrderGuestCountKernelEvidenceEvaluatorV2(LocalNodeDatabaseService database,
        HybridEdgeCurrentKitchenOrderStateResolver? currentOrderStateResolver = null)
    {
        _database = database; _currentOrderStateResolver = currentOrderStateResolver;
    }
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => (await EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)).Evidence;
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction, HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
            => (await EvaluateExactAsync(connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)).Evidence;
    /// <summary>
    /// Unlike EvaluateAsync, returns the full kernel result and the order snapshot that was
    /// evaluated, not just the evidence hashes.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderGuestCountExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command, HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
        => EvaluateExactCoreAsync(null, null, command, exactGenerations, offlineLeaseBinding, cancellationToken);
    internal ValueTask<HybridEdgePosOrderGuestCountExactEvaluationV2> EvaluateExactAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command, HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding, CancellationToken cancellationToken)
        => EvaluateExactCoreAsync(connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken);
    private async ValueTask<HybridEdgePosOrderGuestCountExactEvaluationV2> EvaluateExactCoreAsync(
        Microsoft.Data.Sqlite.SqliteConnection? connection, Microsoft.Data.Sqlite.SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command, HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command); ArgumentNullException.ThrowIfNull(exactGenerations); ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        // Connection and transaction must be both present or both absent, and the transaction must
        // belong to that exact connection; any mismatch is rejected before other work.
        if ((connection is null) != (transaction is null) || (connection is not null && !ReferenceEquals(transaction!.Connection, connection))) throw Invalid();
        // Starts empty so the finally block can zero it even when failure occurs before the
        // payload is fetched.
        var canonical = Array.Empty<byte>();
        // Cancellation and InvalidDataException pass through unchanged. The listed argument,
        // state, overflow, JSON, lookup, SQLite and mapping exceptions are wrapped as invalid
        // evidence, and anything else propagates as-is.
        try
        {
            var descriptor = HybridEdgePosCommandRegistryV2.Require("order.guest-count-set", 1, "pos-order-guest-count-kernel-v1");
            // The descriptor must be the registry's own instance (reference equality). Both the
            // pin count and the generation count must equal the descriptor's required bundle
            // count.
            if (!ReferenceEquals(command.Descriptor, descriptor) || command.AggregateType != "order"
                || command.BranchId is not null || command.BundlePins.Length != descriptor.RequiredBundleTypes.Length
                || exactGenerations.Generations.Length != descriptor.RequiredBundleTypes.Length)
                throw Invalid();
            // The lease is checked before any payload is decoded.
            RequireLease(command, offlineLeaseBinding);
            // Pin order is fixed: bootstrap at index 0, floor at index 1.
            var bootstrapGeneration = RequireGeneration(command, exactGenerations, "pos-bootstrap-v1", 0);
            var floorGeneration = RequireGeneration(command, exactGenerations, "pos-floor-v2", 1);
            canonical = command.GetCanonicalPayloadJsonUtf8();
            using var document = JsonDocument.Parse(canonical);
            // The payload's order id and expected version must equal the envelope's aggregate id
            // and expected version, so the two cannot disagree.
            if (!HybridEdgePosOrderGuestCountCommandV1.TryParse(document.RootElement, out var guestCommand) || guestCommand is null || guestCommand.OrderStableSyncId != command.AggregateId || guestCommand.ExpectedOrderVersion != command.ExpectedAggregateVersion) throw Invalid();
            var snapshot = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(bootstrapGeneration.CanonicalPayloadUtf8,
                bootstrapGeneration.Pin.PayloadSha256, command.BusinessId, command.UserScopeSha256, command.RoleVersion);
            PosOpenOrderSnapshot? order;
            try
            {
                // A null resolver, or a null result from it, leaves order null so the floor bundle
                // mapping below supplies it. An InvalidDataException from the resolver becomes the
                // "guest-count-order-changed" refusal rather than invalid evidence.
                order = _currentOrderStateResolver is null ? null : connection is null
                    ? await _currentOrderStateResolver.ResolveAsync(command, exactGenerations, cancellationToken).ConfigureAwait(false)
                    : await _currentOrderStateResolver.ResolveAsync(connection, transaction!, command, exactGenerations, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException) { throw HybridEdgePosOrderGuestCountRefusal.Create("guest-count-order-changed"); }
            order ??= PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(floorGeneration.CanonicalPayloadUtf8,
                floorGeneration.Pin.PayloadSha256, command.BusinessId, command.UserScopeSha256, command.RoleVersion,
                guestCommand.OrderStableSyncId).Order;
            int? persisted;
            if (connection is null)
            {
                // This connection is disposed right after the read, and the store is called with a
                // null transaction.
                await using var readConnection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
                persisted = await HybridEdgeOrderGuestCountLocalStoreV1.ReadAsync(readConnection, null, command.BusinessId, command.NodeId, guestCommand.OrderStableSyncId, cancellationToken).ConfigureAwait(false);
            }
            else persisted = await HybridEdgeOrderGuestCountLocalStoreV1.ReadAsync(connection, transaction, command.BusinessId, command.NodeId, guestCommand.OrderStableSyncId, cancellationToken).ConfigureAwait(false);
            // The branch is passed as null, matching the earlier requirement that the command has
            // no branch. The snapshot version is the pin-list hash from SnapshotVersion.
            var result = PosOrderGuestCountKernel.Evaluate(new PosKernelExecutionContext(command.BusinessId, null, command.NodeId, command.DeviceId,
                command.UserId, "pos-order-guest-count-kernel-v1", "pos-order-guest-count-v1", SnapshotVersion(command), command.OperationId,
                command.IdempotencyKey, command.CreatedAtUtc, snapshot.Policy, command.UserScopeSha256, command.RoleVersion),
                new PosOrderGuestCountCommand(guestCommand.OrderStableSyncId, guestCommand.ExpectedOrderVersion, guestCommand.GuestCount),
                new PosOrderGuestCountSnapshot(order, persisted));
            // A rejection code is recorded before throwing; a null code falls back to
            // "guest-count-rejected".
            if (result.Disposition != PosOrderGuestCountDisposition.Accepted) { HybridEdgeOperationRefusalCode.Record(result.RejectionCode); throw HybridEdgePosOrderGuestCountRefusal.Create(result.RejectionCode ?? "guest-count-rejected"); }
            // An accepted result must carry both hashes and the resulting order, or it is treated
            // as invalid.
            if (result.PreStateSha256 is null || result.ResultSha256 is null || result.ResultingOrder is null) throw Invalid();
            return new HybridEdgePosOrderGuestCountExactEvaluationV2(new HybridEdgeCommandKernelEvidenceV2(result.PreStateSha256, result.ResultSha256), result, order);
        }
        catch(OperationCanceledException){throw;} catch(InvalidDataException){throw;} catch(Exception exception) when(exception is ArgumentException or InvalidOperationException or OverflowException or JsonException or KeyNotFoundException or Microsoft.Data.Sqlite.SqliteException or PosBootstrapKernelSnapshotMappingException or PosFloorOpenOrderSnapshotMappingException){throw Invalid(exception);} finally{CryptographicOperations.ZeroMemory(canonical);}
    }
    /// <summary>
    /// The pin at the given index must name the expected bundle type and equal the generation's
    /// pin. The generation's envelope signature must be verified, and the payload's recomputed
    /// lowercase-hex SHA-256 must match the pinned hash.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations, string bundleType, int index)
    {
        if (command.BundlePins[index].BundleType != bundleType) throw Invalid();
        var generation = generations.Require(bundleType);
        if (!Equals(generation.Pin, command.BundlePins[index]) || !generation.IsEnvelopeSignatureVerified
            || !FixedSha(Convert.ToHexStringLower(SHA256.HashData(generation.CanonicalPayloadUtf8.Span)), generation.Pin.PayloadSha256)) throw Invalid();
        return generation;
    }
    /// <summary>
    /// Derives the exact permission list from the descriptor with no default allowed. That list
    /// must match the lease's list in order under ordinal comparison, and its hash must match too.
    /// The lease id and fencing epoch must also match the command; argument and state exceptions
    /// are wrapped as invalid.
    /// </summary>
    private static void RequireLease(HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding lease)
    {
        try
        {
            var exact = HybridEdgeRequiredUserPermissionsV2.RequireExact(command.Descriptor,
                lease.RequiredUserPermissions, allowDescriptorDefault: false);
            if (lease.LeaseId != command.PermissionLeaseId || lease.FencingEpoch != command.FencingEpoch
                || !exact.SequenceEqual(lease.RequiredUserPermissions, StringComparer.Ordinal)
                || HybridEdgeRequiredUserPermissionsV2.ComputeSha256(exact) != lease.RequiredUserPermissionsSha256) throw Invalid();
        }
        catch(Exception exception) when(exception is ArgumentException or InvalidOperationException) { throw Invalid(exception); }
    }
    /// <summary>
    /// For two pins the hashed text is "pos-bootstrap-v1:&lt;version&gt;:&lt;sha&gt;" and
    /// "pos-floor-v2:&lt;version&gt;:&lt;sha&gt;" joined by a newline. The result is a 64-character
    /// lowercase hex SHA-256, and the encoded bytes are zeroed afterward.
    /// </summary>
    private static string SnapshotVersion(HybridEdgeTypedPosCommandV2 command)
    {
        var bytes = Encoding.UTF8.GetBytes(string.Join('\n', command.BundlePins.Select(pin => $"{pin.BundleType}:{pin.SnapshotVersion}:{pin.PayloadSha256}")));
        try { return Convert.ToHexStringLower(SHA256.HashData(bytes)); } finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// Both strings must be exactly 64 characters, so malformed hashes fail without comparing.
    /// FixedTimeEquals takes the same time wherever the bytes differ.
    /// </summary>
    private static bool FixedSha(string left, string right) => left.Length == 64 && right.Length == 64
        && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(left), Encoding.ASCII.GetBytes(right));
    /// <summary>
    /// All structural failures share one message; the original exception, when present, is kept as
    /// the inner exception.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) => new("The guest count shared-kernel evidence is invalid.", inner);
}
