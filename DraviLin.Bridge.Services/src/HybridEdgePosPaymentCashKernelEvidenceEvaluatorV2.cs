/*
 * Evaluates a "payment.cash-created" command with the shared payment kernel, but only after tying
 * it to the exact persisted offline capability lease, the cash-register fence pinned in the
 * generation set, and the current cash shift. EvaluateAsync and both EvaluateExactAsync overloads
 * all lead into EvaluateExactCoreAsync. That method checks identifiers, loads the lease and then
 * the fence, compares the fence bytes with the pinned generation, resolves the shift (inside the
 * caller's SQLite transaction when one is given), and then passes a one-lease set to the adapter.
 * Expected lookup, parse and contract failures become one generic InvalidDataException, while a
 * kernel refusal becomes a separate InvalidDataException that names the kernel's rejection code.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DraviLin.Bridge.Services;
internal sealed class HybridEdgePosPaymentCashKernelEvidenceEvaluatorV2 : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Web defaults give camelCase names, but matching is case-sensitive, unknown JSON members are
    /// refused, and nesting stops at depth 8. Any JsonException this raises is caught in the core
    /// method and reported as Unavailable.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJson = new(JsonSerializerDefaults.Web){MaxDepth=8,PropertyNameCaseInsensitive=false,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
    private readonly HybridEdgePosPaymentManualKernelAdapterV2 _adapter; private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _leaseStateStore; private readonly HybridEdgeOfflineCashRegisterFenceStateStoreV2 _cashFenceStateStore; private readonly HybridEdgeCurrentCashShiftStateResolver _currentCashShiftResolver;
    public HybridEdgePosPaymentCashKernelEvidenceEvaluatorV2(HybridEdgePosPaymentManualKernelAdapterV2 adapter,HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,HybridEdgeOfflineCashRegisterFenceStateStoreV2 cashFenceStateStore,HybridEdgeCurrentCashShiftStateResolver currentCashShiftResolver){_adapter=adapter??throw new ArgumentNullException(nameof(adapter));_leaseStateStore=leaseStateStore??throw new ArgumentNullException(nameof(leaseStateStore));_cashFenceStateStore=cashFenceStateStore??throw new ArgumentNullException(nameof(cashFenceStateStore));_currentCashShiftResolver=currentCashShiftResolver??throw new ArgumentNullException(nameof(currentCashShiftResolver));}
    /// <summary>
    /// This interface entry point passes no order state and no transaction, so the shift is
    /// resolved outside any caller transaction. Only the evidence is returned.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(HybridEdgeTypedPosCommandV2 command,HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,CancellationToken cancellationToken)
    {
        var evaluation = await EvaluateExactAsync(command,exactGenerations,offlineLeaseBinding,cancellationToken,currentOrderState:null)
            .ConfigureAwait(false);
        // A missing KernelEvidence means the kernel did not accept the command, and the kernel's
        // rejection code is placed in the exception message.
        return evaluation.KernelEvidence
            ?? throw CreateKernelRejection(evaluation.KernelResult);
    }

    /// <summary>
    /// This overload has no connection, so the cash-shift resolver uses its own non-transactional
    /// path.
    /// </summary>
    internal ValueTask<HybridEdgePosPaymentManualKernelEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        PosPaymentManualRuntimeOrderState? currentOrderState = null)
        => EvaluateExactCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken,
            currentOrderState,
            connection: null,
            transaction: null);

    /// <summary>
    /// This overload lets a caller that already holds a SQLite transaction run the shift reads
    /// inside it, so they share that transaction's view of the database.
    /// </summary>
    internal ValueTask<HybridEdgePosPaymentManualKernelEvaluationV2> EvaluateExactAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        PosPaymentManualRuntimeOrderState? currentOrderState = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // The transaction must belong to this exact connection object. A mismatch is reported as
        // the generic unavailability error and nothing is read.
        if (!ReferenceEquals(transaction.Connection,connection))
        {
            throw Unavailable();
        }
        return EvaluateExactCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken,
            currentOrderState,
            connection,
            transaction);
    }

    private async ValueTask<HybridEdgePosPaymentManualKernelEvaluationV2> EvaluateExactCoreAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken,
        PosPaymentManualRuntimeOrderState? currentOrderState,
        Microsoft.Data.Sqlite.SqliteConnection? connection,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction)
    {
        // These guards run before the try block, so a null argument escapes as a raw
        // ArgumentNullException instead of being wrapped as Unavailable.
        ArgumentNullException.ThrowIfNull(command); ArgumentNullException.ThrowIfNull(exactGenerations); ArgumentNullException.ThrowIfNull(offlineLeaseBinding); cancellationToken.ThrowIfCancellationRequested();
        try
        {
        // Any other command type is refused here, so this evaluator serves only cash-payment
        // creation.
        if(!string.Equals(command.CommandType,"payment.cash-created",StringComparison.Ordinal)) throw Unavailable();
        // The lease id must be a non-empty GUID written exactly in lowercase hyphenated "D" form,
        // otherwise the command is refused.
        var identity=CreateIdentity(command,offlineLeaseBinding); var leaseId=ParseCanonicalLeaseId(offlineLeaseBinding.LeaseId);
        // The lookup is exact on identity, lease id, fencing epoch, capability-token hash and
        // parent principal lease, and a missing match is treated as unavailable.
        var lease=await _leaseStateStore.FindExactAsync(identity,leaseId,offlineLeaseBinding.FencingEpoch,offlineLeaseBinding.CapabilityTokenSha256,offlineLeaseBinding.ParentPrincipalLeaseId,cancellationToken).ConfigureAwait(false) ?? throw Unavailable();
        // The fence lookup needs the loaded lease, so this order cannot be swapped.
        var fence=await _cashFenceStateStore.LoadExactAsync(identity,lease,cancellationToken).ConfigureAwait(false) ?? throw Unavailable();
        // The fence is checked against the pinned generation before any shift state is read.
        EnsureExactFenceGeneration(exactGenerations,lease,fence);
        var shift=await ResolveCurrentCashShiftAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            lease,
            fence,
            cancellationToken).ConfigureAwait(false);
        // The set holds only this lease, and its active id and epoch are taken from that same
        // lease.
        var leaseSet=HybridEdgeOfflineCapabilityLeaseStateSetV2.Create(lease.LeaseId,lease.FencingEpoch,[lease]);
        var evaluation=_adapter.MapAndEvaluate(command,exactGenerations,leaseSet,cancellationToken,currentOrderState,shift);
        // The rejection is an InvalidDataException, so the catch below rethrows it unchanged and
        // does not turn it into the generic error.
        return evaluation.KernelEvidence is null ? throw CreateKernelRejection(evaluation.KernelResult) : evaluation;
        }
        catch(OperationCanceledException){throw;}
        catch(InvalidDataException){throw;}
        catch(Exception exception) when(exception is ArgumentException or FormatException or InvalidOperationException or JsonException or HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2 or HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2)
        {
            throw Unavailable(exception);
        }
    }

    /// <summary>
    /// When the kernel gives no rejection code, the message reads "KernelCode=none".
    /// </summary>
    private static InvalidDataException CreateKernelRejection(PosPaymentCreateResult result)
        => new(
            $"The cash-payment shared kernel did not accept the command. KernelCode={result.RejectionCode ?? "none"}.");

    /// <summary>
    /// The lifecycle snapshot pinned in the generation set is parsed and checked against the
    /// command's business, user scope and role version, and then its scope is matched field by
    /// field. The resolver produces a shift state, which is then refined with the durable local
    /// current state for this lease and fence, and finally copied into the kernel's shift shape.
    /// </summary>
    private async Task<PosPaymentManualRuntimeCashShiftState> ResolveCurrentCashShiftAsync(
        Microsoft.Data.Sqlite.SqliteConnection? connection,
        Microsoft.Data.Sqlite.SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence,
        CancellationToken cancellationToken)
    {
        var snapshot=PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(exactGenerations.Require("pos-cash-shift-lifecycle-snapshot-v1").CanonicalPayloadUtf8,command.BusinessId,command.UserScopeSha256,command.RoleVersion);
        RequireExactShiftScope(command,offlineLeaseBinding,snapshot);
        // Both connection and transaction are needed for the transactional path. The public
        // overloads supply both or neither.
        var state=connection is null || transaction is null
            ? await _currentCashShiftResolver.ResolveAsync(
                command.BusinessId,
                command.NodeId,
                snapshot,
                cancellationToken).ConfigureAwait(false)
            : await _currentCashShiftResolver.ResolveAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                snapshot,
                cancellationToken).ConfigureAwait(false);
        // The second pass gets the same connection and transaction, which may both be null.
        state=await _currentCashShiftResolver.ResolveWithDurableLocalCurrentAsync(
                lease,
                fence,
                state,
                cancellationToken,
                connection,
                transaction)
            .ConfigureAwait(false);
        return new PosPaymentManualRuntimeCashShiftState(state.RegisterStableSyncId,state.CashShiftStableSyncId,state.RegisterEpoch,state.Version,state.ExpectedClosingAmount,state.CurrencyCode,state.IsOpen);
    }

    /// <summary>
    /// Every identity field of the snapshot scope must equal the command or binding value. BranchId
    /// must be null, so a branch-scoped snapshot is refused. GUIDs are compared as lowercase "D"
    /// strings with ordinal comparison.
    /// </summary>
    private static void RequireExactShiftScope(HybridEdgeTypedPosCommandV2 command,HybridEdgeOfflineCapabilityLeaseBinding binding,PosCashShiftLifecycleSnapshotPayloadV1 snapshot)
    {
        var scope=snapshot.Scope;
        if(scope.BusinessId!=command.BusinessId
            || scope.BranchId is not null
            || !string.Equals(scope.NodeId,command.NodeId,StringComparison.Ordinal)
            || !string.Equals(scope.LocalDeviceId,command.DeviceId,StringComparison.Ordinal)
            || !string.Equals(scope.CloudBridgeDeviceId,binding.CloudBridgeDeviceId.ToString("D"),StringComparison.Ordinal)
            || !string.Equals(scope.BridgeTokenId,binding.BridgeTokenId.ToString("D"),StringComparison.Ordinal)
            || !string.Equals(scope.UserId,command.UserId,StringComparison.Ordinal)
            || !string.Equals(scope.UserScopeSha256,command.UserScopeSha256,StringComparison.Ordinal)
            || scope.RoleVersion!=command.RoleVersion)throw Unavailable();
    }

    /// <summary>
    /// Three checks must all hold. The fence envelope hash must equal the pin's generation id, the
    /// envelope's payload hash must equal the pin's payload hash, and the decoded payload must
    /// match the pinned canonical bytes byte for byte.
    /// </summary>
    private static void EnsureExactFenceGeneration(
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence)
    {
        HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(fence,lease);
        var expected=generations.Require("pos-cash-register-fence-v2");
        // The buffers start empty so the finally block can wipe them even when reading the
        // envelope throws.
        byte[] fenceUtf8=[];
        byte[] expectedUtf8=[];
        try
        {
            fenceUtf8=fence.GetCanonicalEnvelopeUtf8();
            // A JSON "null" envelope deserializes to null and is refused.
            var envelope=JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(fenceUtf8,EnvelopeJson)
                ?? throw Unavailable();
            expectedUtf8=envelope.DecodeCanonicalPayloadUtf8();
            if(!FixedTimeEqualsSha256(fence.EnvelopeSha256,expected.Pin.GenerationId)
                || !FixedTimeEqualsSha256(envelope.PayloadSha256,expected.Pin.PayloadSha256)
                || !CryptographicOperations.FixedTimeEquals(expectedUtf8,expected.CanonicalPayloadUtf8.Span))throw Unavailable();
        }
        finally
        {
            // Both buffers are zeroed whether the checks pass or throw.
            CryptographicOperations.ZeroMemory(fenceUtf8);
            CryptographicOperations.ZeroMemory(expectedUtf8);
        }
    }

    private static HybridEdgeOfflineCapabilityLeaseStateIdentityV2 CreateIdentity(HybridEdgeTypedPosCommandV2 command,HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        // The round-trip comparison refuses any form other than lowercase hyphenated: an uppercase
        // GUID parses, but ToString("D") gives lowercase text, so the ordinal match fails.
        if(!Guid.TryParseExact(command.UserId,"D",out var userId)||userId==Guid.Empty||!string.Equals(command.UserId,userId.ToString("D"),StringComparison.Ordinal))throw Unavailable();
        // The command's own lease id and fencing epoch must agree with the binding before the
        // binding is used to find the lease.
        if(!string.Equals(command.PermissionLeaseId,binding.LeaseId,StringComparison.Ordinal)||command.FencingEpoch!=binding.FencingEpoch)throw Unavailable();
        // The checked cast throws OverflowException when BranchId is outside the int range.
        return HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(command.Descriptor,command.BusinessId,command.BranchId is null?null:checked((int)command.BranchId.Value),command.NodeId,command.DeviceId,binding.CloudBridgeDeviceId,binding.BridgeTokenId,userId,command.UserScopeSha256,command.RoleVersion);
    }
    /// <summary>
    /// This follows the same canonical rule as the user id: non-empty, "D" format, and an exact
    /// round trip.
    /// </summary>
    private static Guid ParseCanonicalLeaseId(string value){if(!Guid.TryParseExact(value,"D",out var id)||id==Guid.Empty||!string.Equals(value,id.ToString("D"),StringComparison.Ordinal))throw Unavailable();return id;}
    /// <summary>
    /// Both values must be exactly 64 characters. The comparison runs on ASCII bytes in fixed time
    /// and is case-sensitive, so "AB…" does not match "ab…".
    /// </summary>
    private static bool FixedTimeEqualsSha256(string left,string right)=>!string.IsNullOrEmpty(left)&&!string.IsNullOrEmpty(right)&&left.Length==64&&right.Length==64&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(left),Encoding.ASCII.GetBytes(right));
    /// <summary>
    /// Every failure uses this one message. The cause is kept only as the inner exception.
    /// </summary>
    private static InvalidDataException Unavailable(Exception? inner=null)=>new("The exact persisted cash-payment lease and register fence are unavailable.",inner);
}
