/*
 * Payment-creation lease calls pass through a command-type filter to an offline capability lease
 * service, and rejections are logged. Separately, the payment-value ledger sidecar tables in a
 * live SQLite database are checked against a reference schema that the ledger stores build in
 * memory. A bootstrap snapshot result type admits only allowlisted failure reasons, and it accepts
 * a snapshot as available only when its entity tag is the quoted lowercase SHA-256 generation id.
 * The three parts share no state, and their methods can be called in any order.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The default bodies return an Unavailable result or null, so an implementer only has to supply
/// AcquireCreateAsync; the other three calls then degrade to "not available" instead of throwing.
/// </summary>
internal interface IHybridEdgePaymentCapabilityLeaseAcquisition
{
    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireCreateAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken);

    /// <summary>
    /// Warmup has no default path to a real lease; it reports a fixed unavailable reason unless an
    /// implementation overrides it.
    /// </summary>
    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireCreateForWarmupAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate activationGate,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Unavailable(
            "payment_capability_lease_warmup_unavailable"));

    Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveCreateAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Unavailable(
            "payment_capability_lease_active_unavailable"));

    /// <summary>
    /// A null result means no exact cached cash-shift snapshot could be produced for this lease and
    /// fence.
    /// </summary>
    Task<HybridEdgeExactCashShiftSnapshotArtifactV2?> TryReadExactCachedCashShiftSnapshotAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence,
        bool requireFresh,
        CancellationToken cancellationToken)
        => Task.FromResult<HybridEdgeExactCashShiftSnapshotArtifactV2?>(null);
}

/// <summary>
/// Only the two payment-creation command types reach the wrapped service through the create calls;
/// any other descriptor is rejected locally.
/// </summary>
internal sealed class HybridEdgePaymentCapabilityLeaseAcquisition
    : IHybridEdgePaymentCapabilityLeaseAcquisition
{
    /// <summary>
    /// The inner service does the real lease work; every public method here ends in one of its
    /// calls, unless the descriptor check rejects the command first.
    /// </summary>
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _paymentCreateLease;
    private readonly ILogger<HybridEdgePaymentCapabilityLeaseAcquisition> _logger;

    public HybridEdgePaymentCapabilityLeaseAcquisition(
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 paymentCreateLease,
        ILogger<HybridEdgePaymentCapabilityLeaseAcquisition> logger)
    {
        _paymentCreateLease = paymentCreateLease
            ?? throw new ArgumentNullException(nameof(paymentCreateLease));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Unlike the other create paths, warmup forwards the descriptor without the command-type check
    /// and without logging.
    /// </summary>
    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireCreateForWarmupAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        IHybridEdgeOfflineCapabilityLeaseRetentionGate activationGate,
        CancellationToken cancellationToken)
        => _paymentCreateLease.AcquireForWarmupAsync(
            request,
            descriptor,
            activationGate,
            cancellationToken);

    public async Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> AcquireCreateAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(descriptor);
        // A non-payment command is rejected without calling the service, so it never takes or
        // waits on a lease.
        var result = IsPaymentCreateDescriptor(descriptor)
            ? await _paymentCreateLease
                .AcquireAsync(request, descriptor, cancellationToken)
                .ConfigureAwait(false)
            : HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(
                "payment_capability_lease_command_invalid");
        // Any kind other than Acquired is logged, covering the local command_invalid rejection as
        // well as service results such as Unavailable.
        if (result.Kind !=
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired)
            _logger.LogWarning(
                "Payment capability lease rejected. CommandType={CommandType}, Kind={Kind}, Reason={Reason}",
                descriptor.CommandType,
                result.Kind,
                result.Reason);
        return result;
    }

    public async Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveCreateAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(descriptor);
        // Same command-type filter as AcquireCreateAsync, but failures are returned without a
        // warning log.
        return IsPaymentCreateDescriptor(descriptor)
            ? await _paymentCreateLease
                .TryAcquireActiveAsync(request, descriptor, cancellationToken)
                .ConfigureAwait(false)
            : HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2.Rejected(
                "payment_capability_lease_command_invalid");
    }

    public Task<HybridEdgeExactCashShiftSnapshotArtifactV2?> TryReadExactCachedCashShiftSnapshotAsync(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence,
        bool requireFresh,
        CancellationToken cancellationToken)
        => _paymentCreateLease.TryReadExactCachedCashShiftSnapshotAsync(
            lease,
            fence,
            requireFresh,
            cancellationToken);

    /// <summary>
    /// The match is exact and case-sensitive, so "Payment.cash-created" or any other payment
    /// command type is rejected.
    /// </summary>
    private static bool IsPaymentCreateDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor)
        => descriptor.CommandType is "payment.manual-created" or "payment.cash-created";
}

internal static class HybridEdgePaymentValueLedgerRuntimeSchemaAttestationV1
{
    private const string GiftCardMarker =
        "payment_value_ledger_gift_card_";
    private const string CustomerMarker =
        "payment_value_ledger_customer_";

    /// <summary>
    /// A runtime ledger object is accepted only if it appears in the reference with identical
    /// catalog text, and each ledger surface is either wholly present or wholly absent. The method
    /// returns the names of the runtime objects that pass, which is an empty set when the database
    /// has none of them.
    /// </summary>
    internal static async Task<IReadOnlySet<string>> ReadValidatedSidecarNamesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // The expected schema comes from running the stores' own schema setup on a throwaway
        // in-memory database, so it follows any change to their DDL; the connection is disposed
        // when the method returns.
        await using var reference = new SqliteConnection("Data Source=:memory:");
        await reference.OpenAsync(cancellationToken).ConfigureAwait(false);
        await HybridEdgePosPaymentValueLedgerStoreV1.EnsureSchemaAsync(
                reference,
                null,
                cancellationToken)
            .ConfigureAwait(false);
        await HybridEdgePosPaymentCustomerValueLedgerStoreV1.EnsureSchemaAsync(
                reference,
                null,
                cancellationToken)
            .ConfigureAwait(false);
        var expected = await ReadCatalogAsync(reference, null, cancellationToken)
            .ConfigureAwait(false);
        // The caller's transaction is passed through so the catalog read sees uncommitted schema
        // changes made in that transaction.
        var runtime = await ReadCatalogAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);

        // Unknown extra objects and objects whose type, table or SQL text differ from the
        // reference both fail here, before completeness is checked.
        foreach (var (name, normalizedSql) in runtime)
        {
            if (!expected.TryGetValue(name, out var expectedSql) ||
                !string.Equals(normalizedSql, expectedSql, StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The payment-value ledger sidecar schema is not attested.");
        }

        // Example: if the reference has three gift-card objects and the runtime has two, present
        // is 2 and the group count is 3, so this throws; a runtime count of 0 or 3 passes.
        foreach (var group in expected.Values.GroupBy(Surface))
        {
            var present = runtime.Values.Count(value => Surface(value) == group.Key);
            if (present != 0 && present != group.Count())
                throw new InvalidDataException(
                    "The payment-value ledger sidecar schema is incomplete.");
        }
        // Refund objects depend on the gift-card debit surface, so refunds without it are rejected
        // even when each group is internally complete.
        if (runtime.Values.Any(value => Surface(value) == "gift-refunds") &&
            !runtime.Values.Any(value => Surface(value) == GiftCardMarker))
            throw new InvalidDataException(
                "The gift-card refund schema has no source debit schema.");
        return runtime.Keys.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Each entry is keyed by object name and holds "type\nname\ntbl_name\nsql"; Dictionary.Add
    /// throws if a name repeats in the result set.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadCatalogAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with an active
        // transaction unless the command is enlisted in it.
        command.Transaction = transaction;
        // Rows with null sql, such as automatic indexes, and sqlite_-prefixed internal objects are
        // skipped, so only explicitly created objects are compared.
        command.CommandText = """
SELECT type, name, tbl_name, sql
FROM sqlite_schema
WHERE sql IS NOT NULL
  AND name NOT LIKE 'sqlite_%'
  AND (name LIKE '%payment_value_ledger%'
       OR tbl_name LIKE '%payment_value_ledger%')
ORDER BY type, name, tbl_name;
""";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = reader.GetString(1);
            result.Add(
                name,
                string.Join(
                    '\n',
                    [
                        reader.GetString(0),
                        name,
                        reader.GetString(2),
                        reader.GetString(3)
                    ]));
        }
        return result;
    }

    /// <summary>
    /// The classification uses field 2, the owning table name, so an index or trigger falls into
    /// the same surface as its table. Any table name without the gift-card marker, including
    /// unrelated ones, is classed as customer.
    /// </summary>
    internal static string Surface(string catalogEntry)
    {
        var fields = catalogEntry.Split('\n', 4);
        var name = fields[2];
        // This exact name also contains the gift-card marker, so it must be checked first or
        // refunds would be counted in the gift-card surface.
        if (name == "hybrid_edge_payment_value_ledger_gift_card_refunds_v1") return "gift-refunds";
        return name.Contains(GiftCardMarker, StringComparison.Ordinal)
            ? GiftCardMarker
            : CustomerMarker;
    }
}

/// <summary>
/// Instances exist only through Available and Unavailable, which keep the reason and the populated
/// fields consistent.
/// </summary>
internal sealed class HybridEdgePosBootstrapKernelSnapshotResult
{
    internal const string AvailableReason = "edge_pos_bootstrap_available";
    internal const string AcquisitionUnavailableReason = "edge_pos_bootstrap_acquisition_unavailable";
    internal const string IntegrityInvalidReason = "edge_pos_bootstrap_integrity_invalid";
    internal const string ScopeInvalidReason = "edge_pos_bootstrap_scope_invalid";
    internal const string PayloadInvalidReason = "edge_pos_bootstrap_payload_invalid";

    /// <summary>
    /// The optional moduleView is the only argument Unavailable omits; all other snapshot fields
    /// stay null on an unavailable result.
    /// </summary>
    private HybridEdgePosBootstrapKernelSnapshotResult(
        bool isAvailable,
        string reason,
        PosBootstrapKernelSnapshot? snapshot,
        HybridEdgeBundleAcquisitionSource? source,
        HybridEdgeBundleFreshness? freshness,
        string? eTag,
        string? snapshotVersion,
        string? generationId,
        HybridEdgePrincipalLeaseRotation? principalLeaseRotation,
        HybridEdgeBootstrapModuleView? moduleView = null)
    {
        ModuleView = moduleView;
        IsAvailable = isAvailable;
        Reason = reason;
        Snapshot = snapshot;
        Source = source;
        Freshness = freshness;
        ETag = eTag;
        SnapshotVersion = snapshotVersion;
        GenerationId = generationId;
        PrincipalLeaseRotation = principalLeaseRotation;
    }

    internal bool IsAvailable { get; }
    internal string Reason { get; }
    internal PosBootstrapKernelSnapshot? Snapshot { get; }
    internal HybridEdgeBundleAcquisitionSource? Source { get; }
    internal HybridEdgeBundleFreshness? Freshness { get; }
    internal string? ETag { get; }
    internal string? SnapshotVersion { get; }
    internal string? GenerationId { get; }
    internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }
    internal HybridEdgeBootstrapModuleView? ModuleView { get; }

    /// <summary>
    /// Invalid arguments throw, but a mismatched integrity pair returns an Unavailable result with
    /// the integrity reason instead of throwing.
    /// </summary>
    internal static HybridEdgePosBootstrapKernelSnapshotResult Available(
        PosBootstrapKernelSnapshot snapshot,
        HybridEdgeBundleAcquisitionSource source,
        HybridEdgeBundleFreshness freshness,
        string eTag,
        string snapshotVersion,
        string generationId,
        HybridEdgePrincipalLeaseRotation principalLeaseRotation,
        HybridEdgeBootstrapModuleView? moduleView = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(eTag);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotVersion);
        // Example: for generationId "ab12…" (64 lowercase hex characters) the eTag must be exactly
        // "\"ab12…\"", quotes included; an uppercase id or an unquoted tag fails.
        if (!IsLowercaseSha256(generationId) ||
            !string.Equals(eTag, $"\"{generationId}\"", StringComparison.Ordinal))
            return Unavailable(IntegrityInvalidReason);

        return new HybridEdgePosBootstrapKernelSnapshotResult(
            true,
            AvailableReason,
            snapshot,
            source,
            freshness,
            eTag,
            snapshotVersion,
            generationId,
            principalLeaseRotation,
            moduleView);
    }

    /// <summary>
    /// AvailableReason and any unlisted string throw, so an unavailable result always carries one
    /// of the four failure constants.
    /// </summary>
    internal static HybridEdgePosBootstrapKernelSnapshotResult Unavailable(string reason)
    {
        if (reason is not
            (AcquisitionUnavailableReason or
             IntegrityInvalidReason or
             ScopeInvalidReason or
             PayloadInvalidReason))
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                "The POS bootstrap provider reason is not allowlisted.");

        return new HybridEdgePosBootstrapKernelSnapshotResult(
            false,
            reason,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// The entity tag, generation id, snapshot and lease rotation are masked so logging the result
    /// does not expose them; ModuleView is left out.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosBootstrapKernelSnapshotResult)} {{ " +
           $"IsAvailable = {IsAvailable}, Reason = {Reason}, " +
           $"Source = {Source}, Freshness = {Freshness}, " +
           $"ETag = [PROTECTED], SnapshotVersion = {SnapshotVersion}, " +
           "GenerationId = [PROTECTED], Snapshot = [PROTECTED], " +
           "PrincipalLeaseRotation = [REDACTED] }";

    /// <summary>
    /// A null value or one not exactly 64 characters long fails; uppercase hex digits are rejected
    /// as well.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } && value.All(character =>
            (character >= '0' && character <= '9') ||
            (character >= 'a' && character <= 'f'));
}
