/*
 * Validates and decodes the signed inputs an edge command is judged against: the command's own
 * JSON payload and the exact signed customer bundle generation it pins. Each Parse*Command method
 * parses the command's canonical UTF-8 payload and checks that the decoded command names the same
 * aggregate id and expected version as the typed envelope. It then wipes the byte buffer.
 * ParseCustomerPayload checks the bundle envelope's scope before unwrapping contacts.
 * CreateCustomerBalanceSnapshot cross-checks contacts, operational evidence and the signed detail
 * and transaction responses, then builds a balance snapshot whose digest covers the same values.
 * RequireGeneration ties a generation to the command pin at a given index.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Customers;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Clears both charge flags only when the state shows an active account charge and a local
    /// settlement candidate, and the order is fully settled. Otherwise the same instance comes back
    /// unchanged. For example, AmountDue 0 with Status "Paid" clears the flags, while AmountDue 0
    /// with Status "Open" returns current as is.
    /// </summary>
    internal static HybridEdgeCurrentOrderCustomerFinancialStateV1 ResolveLocalChargeSettlement(
        HybridEdgeCurrentOrderCustomerFinancialStateV1 current,
        PosOpenOrderSnapshot order)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(order);
        // HasActiveCustomerAccountCharge is compared with true, so a null value counts as no
        // active charge and leaves the state untouched.
        if (current.HasActiveCustomerAccountCharge != true || !current.HasLocalChargeSettlementCandidate) return current;
        // The `is "Paid" or "Completed"` pattern applies to Status only, so this reads as
        // AmountDue == 0 and Status in {Paid, Completed}.
        var orderSettled = order.AmountDue == 0m && order.Status is "Paid" or "Completed";
        if (!orderSettled) return current;

        // The `with` expression yields a new record; current itself is not modified, and every
        // other member carries over.
        return current with
        {
            HasActiveCustomerAccountCharge = false,
            HasLocalChargeSettlementCandidate = false
        };
    }

    /// <summary>
    /// For "order.customer-bound" both the command's previous customer and the order's current
    /// customer must be null, i.e. a first binding. Any other type needs a non-null previous id
    /// that equals the current one ordinally. Previous "A" with current "A" passes; previous "A"
    /// with current null fails.
    /// </summary>
    private static bool MatchesTransition(string commandType, HybridEdgePosOrderCustomerBindingCommandV1 command, string? currentCustomerStableSyncId) =>
        commandType == "order.customer-bound"
            ? command.PreviousCustomerStableSyncId is null && currentCustomerStableSyncId is null
            : command.PreviousCustomerStableSyncId is not null &&
                string.Equals(command.PreviousCustomerStableSyncId, currentCustomerStableSyncId, StringComparison.Ordinal);


    /// <summary>
    /// Throws InvalidDataException when the payload does not parse as a customer update, or when
    /// its customer id or expected revision differs from the envelope's AggregateId or
    /// ExpectedAggregateVersion.
    /// </summary>
    private static HybridEdgePosCustomerUpdateCommandV1 ParseCustomerCommand(HybridEdgeTypedPosCommandV2 typed)
    {
        var bytes = typed.GetCanonicalPayloadJsonUtf8();
        try
        {
            // The using-declared document is disposed when the try block ends, which is before the
            // finally block zeroes the bytes it was parsed from.
            using var document = JsonDocument.Parse(bytes);
            if (!HybridEdgePosCustomerUpdateCommandV1.TryParse(document.RootElement, out var command) ||
                command is null || !string.Equals(command.CustomerStableSyncId, typed.AggregateId, StringComparison.Ordinal) ||
                command.ExpectedCustomerRevision != typed.ExpectedAggregateVersion)
                throw new InvalidDataException("The customer update command binding is invalid.");
            return command;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Same binding rule as ParseCustomerCommand, applied to balance adjustments: customer id must
    /// equal AggregateId and the expected revision must equal ExpectedAggregateVersion.
    /// </summary>
    private static HybridEdgePosCustomerBalanceAdjustmentCommandV1 ParseCustomerBalanceCommand(HybridEdgeTypedPosCommandV2 typed)
    {
        var bytes = typed.GetCanonicalPayloadJsonUtf8();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (!HybridEdgePosCustomerBalanceAdjustmentCommandV1.TryParse(document.RootElement, out var command) ||
                command is null || !string.Equals(command.CustomerStableSyncId, typed.AggregateId, StringComparison.Ordinal) ||
                command.ExpectedCustomerRevision != typed.ExpectedAggregateVersion)
                throw new InvalidDataException("The customer balance command binding is invalid.");
            return command;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Only the source customer is bound to the envelope here. The aggregate id and expected
    /// version must match the source side of the transfer.
    /// </summary>
    private static HybridEdgePosCustomerBalanceTransferCommandV1 ParseCustomerBalanceTransferCommand(HybridEdgeTypedPosCommandV2 typed)
    {
        var bytes = typed.GetCanonicalPayloadJsonUtf8();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (!HybridEdgePosCustomerBalanceTransferCommandV1.TryParse(
                    document.RootElement,
                    out var command) || command is null ||
                !string.Equals(command.SourceCustomerStableSyncId,
                    typed.AggregateId, StringComparison.Ordinal) ||
                command.SourceExpectedCustomerRevision !=
                    typed.ExpectedAggregateVersion)
                throw new InvalidDataException(
                    "The customer transfer command binding is invalid.");
            return command;
        }
        finally
        {
            // Runs on success and on every throw path, so the payload buffer is cleared whether or
            // not parsing succeeded.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Binds on the order rather than a customer: OrderStableSyncId must equal AggregateId and
    /// ExpectedOrderVersion must equal ExpectedAggregateVersion.
    /// </summary>
    private static HybridEdgePosOrderCustomerBindingCommandV1 ParseOrderCommand(HybridEdgeTypedPosCommandV2 typed)
    {
        var bytes = typed.GetCanonicalPayloadJsonUtf8();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (!HybridEdgePosOrderCustomerBindingCommandV1.TryParse(document.RootElement, out var command) ||
                command is null || !string.Equals(command.OrderStableSyncId, typed.AggregateId, StringComparison.Ordinal) ||
                command.ExpectedOrderVersion != typed.ExpectedAggregateVersion)
                throw new InvalidDataException("The order-customer command binding is invalid.");
            return command;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Same order-side binding as ParseOrderCommand, for the customer-account transfer command
    /// shape.
    /// </summary>
    private static HybridEdgePosOrderCustomerAccountTransferCommandV1
        ParseOrderCustomerAccountTransferCommand(
            HybridEdgeTypedPosCommandV2 typed)
    {
        var bytes = typed.GetCanonicalPayloadJsonUtf8();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (!HybridEdgePosOrderCustomerAccountTransferCommandV1
                    .TryParse(
                        document.RootElement,
                        out var command) || command is null ||
                !string.Equals(
                    command.OrderStableSyncId,
                    typed.AggregateId,
                    StringComparison.Ordinal) ||
                command.ExpectedOrderVersion !=
                    typed.ExpectedAggregateVersion)
                throw new InvalidDataException(
                    "The order customer-account-transfer " +
                    "command binding is invalid.");
            return command;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Returns only the contact list after the full envelope and payload checks in
    /// ParseCustomerPayload.
    /// </summary>
    private static IReadOnlyList<PosCustomerContactV1> ParseCustomers(HybridEdgeTypedPosCommandV2 typed, HybridEdgeCommandJournalV2ExactGeneration generation) =>
        ParseCustomerPayload(typed, generation).Contacts;

    private static PosCustomerContactPayloadV1 ParseCustomerPayload(HybridEdgeTypedPosCommandV2 typed, HybridEdgeCommandJournalV2ExactGeneration generation)
    {
        // Reads from the pinned generation's payload, not the command. The envelope must be a
        // customer read bundle for the command's business, role version and user-scope hash, with
        // no branch and exactly one resource named customerContacts.
        var envelope = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(generation.CanonicalPayloadUtf8.Span, Json);
        if (envelope is null || envelope.BundleType != "pos-customer-read-v1" || envelope.Scope.BusinessId != typed.BusinessId ||
            envelope.Scope.BranchId is not null || envelope.Scope.RoleVersion != typed.RoleVersion ||
            !string.Equals(envelope.Scope.UserScopeSha256, typed.UserScopeSha256, StringComparison.Ordinal) || envelope.Resources.Count != 1 ||
            envelope.Resources[0].Name != "customerContacts")
            throw new InvalidDataException("The exact customer contact bundle is invalid.");
        // The inner payload carries its own BusinessId, which is checked again against the
        // command.
        var payload = JsonSerializer.Deserialize<PosCustomerContactPayloadV1>(envelope.Resources[0].Data, Json);
        if (payload is null || payload.BusinessId != typed.BusinessId)
            throw new InvalidDataException("The exact signed customer contacts are invalid.");
        return payload;
    }

    /// <summary>
    /// Finds the signed detail response for the snapshot's customer id and returns its
    /// MaxDebtLimit. It throws InvalidDataException when there is no customer id, no operational
    /// read, no matching response, or a non-object body. SingleOrDefault also throws if two
    /// responses share the key.
    /// </summary>
    private static decimal ReadSignedCustomerDebtLimit(
        PosCustomerContactPayloadV1 payload,
        PosCustomerBalanceAdjustmentSnapshot signed)
    {
        if (signed.CustomerId is not { } customerId ||
            payload.OperationalRead?.Responses.Responses
                .SingleOrDefault(response => string.Equals(
                    response.RequestKey,
                    PosCustomerOperationalReadPayloadV1
                        .CustomerDetailRequestKey(customerId),
                    StringComparison.Ordinal)) is not { } detailResponse ||
            detailResponse.Body.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(
                "The signed customer detail is unavailable for its debt limit.");
        Shared.DTOs.CustomerDto? detail;
        try
        {
            detail = JsonSerializer.Deserialize<Shared.DTOs.CustomerDto>(
                detailResponse.Body,
                Json);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                "The signed customer detail is invalid.",
                error);
        }
        // The detail must name the same numeric id and, in "D" form (hyphenated GUID), the same
        // stable sync id as the snapshot. A null SyncId never matches.
        if (detail?.Id != customerId ||
            detail.SyncId?.ToString("D") != signed.CustomerStableSyncId)
            throw new InvalidDataException(
                "The signed customer debt limit is invalid.");

        return detail.MaxDebtLimit;
    }

    /// <summary>
    /// Builds the balance snapshot for one customer from the signed bundle. It falls back to a
    /// local-create snapshot only when the signed bundle has neither a contact nor operational
    /// evidence for that id.
    /// </summary>
    private static PosCustomerBalanceAdjustmentSnapshot
        CreateCustomerBalanceSnapshot(
            HybridEdgeTypedPosCommandV2 typed,
            HybridEdgeCommandJournalV2ExactGeneration generation,
            PosCustomerContactPayloadV1 payload,
            string customerStableSyncId,
            long expectedCustomerRevision,
            HybridEdgeLocalCustomerContactV1? localCreate = null)
    {
        var contact = payload.Contacts.SingleOrDefault(candidate =>
            string.Equals(candidate.CustomerStableSyncId,
                customerStableSyncId, StringComparison.Ordinal));
        var evidence = payload.OperationalRead?.Customers.SingleOrDefault(
            candidate => string.Equals(
                candidate.CustomerStableSyncId,
                customerStableSyncId,
                StringComparison.Ordinal));
        // A localCreate is ignored as soon as the signed bundle knows the customer in either list,
        // so signed data always wins.
        if (contact is null && evidence is null && localCreate is not null)
            return CreateLocalCustomerBalanceSnapshot(
                typed,
                generation,
                customerStableSyncId,
                expectedCustomerRevision,
                localCreate);
        var operational = payload.OperationalRead;
        if (operational is null || operational.BusinessId != typed.BusinessId ||
            !operational.IsBoundTo(typed.BusinessId, payload.Contacts))
            throw new InvalidDataException(
                "The signed customer bundle lacks bounded account-ledger coverage.");
        var accountEvidence = operational.Customers.SingleOrDefault(candidate =>
            string.Equals(candidate.CustomerStableSyncId,
                customerStableSyncId, StringComparison.Ordinal));
        // Separates the case where the identity lines up but the ledger was left out of the
        // bundle. That case throws the dedicated AccountLedgerNotCoveredMessage before the generic
        // identity check below.
        if (contact is not null && contact.Id is > 0 &&
            contact.HybridEdgeRevision is > 0 &&
            (accountEvidence is null ||
             accountEvidence.CustomerId == contact.Id.Value &&
             accountEvidence.CustomerRevision == contact.HybridEdgeRevision.Value &&
             !accountEvidence.AccountLedgerIncluded))
            throw new InvalidDataException(
                AccountLedgerNotCoveredMessage);
        if (contact is null || contact.Id is null or <= 0 ||
            contact.HybridEdgeRevision is null or <= 0 ||
            accountEvidence is null ||
            accountEvidence.CustomerId != contact.Id.Value ||
            accountEvidence.CustomerRevision != contact.HybridEdgeRevision.Value ||
            !accountEvidence.AccountLedgerIncluded)
            throw new InvalidDataException(
                "The signed customer account-ledger identity is invalid.");

        // ToDictionary throws ArgumentException if two responses share a request key, so duplicate
        // keys stop the build here.
        var responsesByKey = operational.Responses.Responses.ToDictionary(
            response => response.RequestKey,
            StringComparer.Ordinal);
        if (!responsesByKey.TryGetValue(
                PosCustomerOperationalReadPayloadV1
                    .CustomerDetailRequestKey(contact.Id.Value),
                out var detailResponse) ||
            !responsesByKey.TryGetValue(
                PosCustomerOperationalReadPayloadV1
                    .CustomerTransactionsRequestKey(contact.Id.Value),
                out var transactionResponse) ||
            detailResponse.Body.ValueKind != JsonValueKind.Object ||
            transactionResponse.Body.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException(
                "The signed customer account-ledger responses are unavailable.");

        Shared.DTOs.CustomerDto? detail;
        Shared.DTOs.CustomerTransactionDto[]? transactions;
        try
        {
            detail = JsonSerializer.Deserialize<Shared.DTOs.CustomerDto>(
                detailResponse.Body, Json);
            transactions = JsonSerializer.Deserialize<
                Shared.DTOs.CustomerTransactionDto[]>(
                transactionResponse.Body, Json);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                "The signed customer account-ledger responses are invalid.",
                error);
        }
        // The detail's revision must agree with both the evidence and the contact, and must not
        // exceed the command's expected revision. The balance must pass IsCustomerMoney. At most
        // 20 transactions are accepted, each with a positive id and this customer's id.
        if (detail is null || transactions is null ||
            detail.Id != contact.Id.Value ||
            detail.BusinessId != typed.BusinessId ||
            !(detail.SyncId is { } detailSyncId) ||
            !string.Equals(
                detailSyncId.ToString("D"),
                customerStableSyncId,
                StringComparison.Ordinal) ||
            detail.HybridEdgeRevision != accountEvidence.CustomerRevision ||
            detail.HybridEdgeRevision !=
                contact.HybridEdgeRevision.Value ||
            detail.HybridEdgeRevision > expectedCustomerRevision ||
            !IsCustomerMoney(detail.Balance) ||
            transactions.Length > 20 ||
            transactions.Any(transaction =>
                transaction is null || transaction.Id <= 0 ||
                transaction.CustomerId != detail.Id))
            throw new InvalidDataException(
                "The signed customer balance ledger marker is invalid.");
        // OrderByDescending is stable, so this is newest CreatedAt first, then higher Id first on
        // ties. Two entries at the same instant with ids 7 and 9 must appear as 9, 7.
        var signedOrder = transactions
            .OrderByDescending(transaction => transaction.CreatedAt)
            .ThenByDescending(transaction => transaction.Id);
        // SequenceEqual compares against the same instances re-sorted, so it only passes if the
        // signed list is already in that order. The evidence count may exceed the list length,
        // since the list can be a truncated recent page of a longer ledger.
        if (!transactions.SequenceEqual(signedOrder) ||
            accountEvidence.AccountTransactionCount < transactions.Length ||
            !MatchesLedgerMarker(accountEvidence, transactions))
            throw new InvalidDataException(
                "The signed customer balance ledger marker is invalid.");

        var payloadHash = generation.Pin.PayloadSha256;
        var id = detail.Id;
        var sync = customerStableSyncId;
        var revision = detail.HybridEdgeRevision;
        var balance = detail.Balance;
        var open = detail.IsOpenAccount;
        var count = accountEvidence.AccountTransactionCount;
        var latestId = accountEvidence.LatestAccountTransactionId;
        var latestTicks = accountEvidence.LatestAccountTransactionAtUtc?.UtcTicks;
        // The digest is the SHA-256 hex of the serialized anonymous object, built from the same
        // values passed to the constructor after it. Renaming or reordering its properties changes
        // the hash.
        return new PosCustomerBalanceAdjustmentSnapshot(
            DeterministicPayloadV1.Create(
                JsonSerializer.Serialize(new
                {
                    signedBundlePayloadSha256 = payloadHash,
                    customerId = id,
                    customerStableSyncId = sync,
                    revision,
                    balance,
                    isOpenAccount = open,
                    accountTransactionCount = count,
                    latestAccountTransactionId = latestId,
                    latestAccountTransactionAtUtcTicks = latestTicks
                }, Json)).Sha256Hex,
            true, detail.Id, customerStableSyncId, detail.HybridEdgeRevision,
            detail.Balance, detail.IsOpenAccount,
            accountEvidence.AccountTransactionCount,
            accountEvidence.LatestAccountTransactionId,
            accountEvidence.LatestAccountTransactionAtUtc?.UtcTicks,
            true,
            new PosCustomerBalanceAdjustmentAuthoritySnapshot(false));
    }

    /// <summary>
    /// Builds a snapshot for a customer created locally and not yet in the signed bundle. It uses
    /// no customer id, zero balance, not open, zero transactions and no latest marker, with the
    /// revision taken from CreateLocalCustomerState. The digest still includes the pinned bundle's
    /// payload hash.
    /// </summary>
    private static PosCustomerBalanceAdjustmentSnapshot CreateLocalCustomerBalanceSnapshot(HybridEdgeTypedPosCommandV2 typed, HybridEdgeCommandJournalV2ExactGeneration generation, string customerStableSyncId, long expectedCustomerRevision, HybridEdgeLocalCustomerContactV1 localCreate)
    {
        var state = CreateLocalCustomerState(typed, customerStableSyncId, expectedCustomerRevision, localCreate);
        return new PosCustomerBalanceAdjustmentSnapshot(
            DeterministicPayloadV1.Create(
                JsonSerializer.Serialize(new
                {
                    signedBundlePayloadSha256 = generation.Pin.PayloadSha256,
                    customerId = (int?)null,
                    customerStableSyncId,
                    revision = state.Revision,
                    balance = 0m,
                    isOpenAccount = false,
                    accountTransactionCount = 0,
                    latestAccountTransactionId = (long?)null,
                    latestAccountTransactionAtUtcTicks = (long?)null
                }, Json)).Sha256Hex,
            true, null, customerStableSyncId, state.Revision, 0m, false,
            0, null, null, true,
            new PosCustomerBalanceAdjustmentAuthoritySnapshot(false));
    }

    private static bool MatchesLedgerMarker(
        PosCustomerOperationalReadEvidenceV1 evidence,
        IReadOnlyList<Shared.DTOs.CustomerTransactionDto> transactions)
    {
        // With a zero count, the list must be empty and both latest markers must be null.
        if (evidence.AccountTransactionCount == 0)
            return transactions.Count == 0 &&
                evidence.LatestAccountTransactionId is null &&
                evidence.LatestAccountTransactionAtUtc is null;
        // Otherwise the newest listed transaction must be the evidence's latest one. Its CreatedAt
        // must be of UTC kind with ticks equal to the marker's UtcTicks; for a count of 3 and
        // latest id 42, transactions[0].Id must be 42.
        var first = transactions.FirstOrDefault();
        return first is not null &&
            first.Id == evidence.LatestAccountTransactionId &&
            first.CreatedAt.Kind == DateTimeKind.Utc &&
            first.CreatedAt.Ticks == evidence.LatestAccountTransactionAtUtc?.UtcTicks;
    }

    /// <summary>
    /// Accepts values within ±999,999,999.99 whose decimal scale, stored in bits 16–23 of the flags
    /// word, is at most 2. 1.50m passes, 1.005m fails, and 1.500m fails even though it equals 1.5.
    /// </summary>
    private static bool IsCustomerMoney(decimal value) =>
        value is >= -999_999_999.99m and <= 999_999_999.99m &&
        (decimal.GetBits(value)[3] >> 16 & 0xFF) <= 2;

    /// <summary>
    /// Passes the generation's canonical payload and pinned digest together with the command's
    /// business, user-scope hash and role version to the bootstrap mapper; the mapped result is
    /// discarded.
    /// </summary>
    private static void VerifyBootstrap(HybridEdgeTypedPosCommandV2 typed, HybridEdgeCommandJournalV2ExactGeneration generation) =>
        PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(generation.CanonicalPayloadUtf8, generation.Pin.PayloadSha256, typed.BusinessId, typed.UserScopeSha256, typed.RoleVersion);

    /// <summary>
    /// The generation set must be exactly as large as the command's pin list, and the pin at index
    /// must carry the requested bundle type. The generation of that type must then equal that pin.
    /// An index outside the pin list throws before either check completes.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string type,
        int index)
    {
        if (generations.Generations.Length != typed.BundlePins.Length ||
            typed.BundlePins[index].BundleType != type) throw new InvalidDataException("The exact signed bundle pin set is invalid.");
        var generation = generations.Require(type);
        if (!Equals(generation.Pin, typed.BundlePins[index])) throw new InvalidDataException("The exact generation does not match its command pin.");
        return generation;
    }
}
