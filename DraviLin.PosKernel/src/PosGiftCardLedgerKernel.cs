/*
 * Decides whether a gift-card ledger command (create, load, redeem, refund or deactivate) may be
 * applied against a supplied snapshot, and if so computes the resulting card, a persist intent and
 * an optional transaction intent without changing anything itself. Evaluate runs its checks in a
 * fixed order: transport profile, nulls, length bounds and context, stable ids, snapshot digest
 * pin, history digest, authorization lease and offline fence, receipt replay, ledger version, and
 * finally the per-operation rules in TryResolveMutation. Each failure becomes a Rejected, Conflict
 * or RequiresOnline result built by NonAccepted. Every digest comes from serializing an anonymous
 * object with System.Text.Json and passing it to DeterministicPayloadV1, so the property names and
 * order in those objects are part of each hash.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosGiftCardLedgerKernel
{
    /// <summary>
    /// The three version strings must equal the context's EngineVersion, ContractVersion and
    /// SnapshotVersion exactly (ordinal) in HasValidContext; any mismatch is rejected as
    /// invalid-input.
    /// </summary>
    public const string RequiredEngineVersion = "pos-gift-card-ledger-kernel-v1";
    public const string RequiredContractVersion = "gift-card-ledger-v1";
    public const string RequiredSnapshotVersion = "gift-card-ledger-snapshot-v1";
    /// <summary>
    /// Caps the lengths of both Transactions and OperationReceipts in HasValidBounds, which runs
    /// before any hashing or LINQ scan over them.
    /// </summary>
    public const int MaximumHistoryCount = 256;
    /// <summary>
    /// Upper limit for every amount and balance: IsMoney rejects values above it, and load and
    /// refund reject a resulting balance above it. Example: balance 999999.00 plus a load of 1.00
    /// gives 1000000.00, which fails with balance-limit-exceeded.
    /// </summary>
    public const decimal MaximumMoney = 999999.99m;
    /// <summary>
    /// HasValidWindow rejects a lease whose span from NotBeforeUtc to ExpiresAtUtc exceeds this;
    /// the fence uses the two-minute limit below the same way.
    /// </summary>
    public static readonly TimeSpan MaximumAuthorizationLeaseLifetime = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MaximumOfflineFenceLifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Returns a result object for failures instead of throwing, including null arguments. Results
    /// from the first three checks carry no command digest and therefore no ResultSha256; every
    /// later result carries the command digest computed at the first line after them.
    /// </summary>
    public static PosGiftCardLedgerResult Evaluate(
        PosGiftCardLedgerTransportProfile transportProfile,
        PosKernelExecutionContext context,
        PosGiftCardLedgerCommand command,
        PosGiftCardLedgerSnapshot snapshot)
    {
        // Runs before any other check, and the snapshot is passed through so the result still
        // reports its version and digest.
        if (!PosGiftCardLedgerTransportProfile.IsTrusted(transportProfile))
        {
            return NonAccepted(
                PosGiftCardLedgerDisposition.Rejected,
                "invalid-transport-profile",
                "A trusted registered gift-card profile is required.",
                null,
                snapshot);
        }

        // After this check the context, its Policy, the command, the snapshot and its lease are
        // non-null and both arrays are initialized, so later code can use ! and Length without a
        // default ImmutableArray exception.
        if (!HasStructuralInput(context, command, snapshot))
        {
            return NonAccepted(
                PosGiftCardLedgerDisposition.Rejected,
                "invalid-input",
                "Gift-card ledger input is incomplete.",
                null,
                snapshot);
        }

        // The null-forgiving operators rely on the two checks above.
        var exactTransport = transportProfile!;
        var exactContext = context!;
        var exactCommand = command!;
        var exactSnapshot = snapshot!;

        // Bounds run before the format checks so every later validator and the command hash only
        // see strings of limited length; the operation kind must also be listed in the profile's
        // AllowedOperations.
        if (!HasValidBounds(exactContext, exactCommand, exactSnapshot) ||
            !HasValidContext(exactContext) ||
            !exactTransport.AllowedOperations.Contains(exactCommand.OperationKind))
        {
            return NonAccepted(
                PosGiftCardLedgerDisposition.Rejected,
                "invalid-input",
                "Gift-card ledger input is invalid or unbounded.",
                null,
                exactSnapshot);
        }

        // Computed only once input is bounded, because it serializes the whole command; from here
        // on every result carries it and gets a ResultSha256.
        var commandSha256 = ComputeCommandSha256(exactTransport, exactContext, exactCommand);
        // A non-null branch gives RequiresOnline rather than Rejected: this path only mutates with
        // a null branch scope, and the lease check below also demands a null BranchId.
        if (exactContext.BranchId is not null)
        {
            return RequiresOnline(
                commandSha256,
                exactSnapshot,
                "Gift-card offline mutation reserves branch scope as null.");
        }

        // Format failures here are plain rejections, while missing or unverifiable evidence
        // further down defers to online authority.
        if (!HasValidStableIdentities(exactContext, exactCommand, exactSnapshot))
        {
            return Reject(
                "invalid-stable-id",
                "Gift-card identities must be exact canonical UUID-D values.",
                commandSha256,
                exactSnapshot);
        }

        // Recomputes the snapshot hash from its contents and compares it with SnapshotSha256,
        // after checking every carried hash is 64 lowercase hex characters.
        if (!HasValidSnapshotPin(exactSnapshot))
        {
            return Reject(
                "invalid-ledger-pin",
                "Gift-card snapshot evidence does not match its digest.",
                commandSha256,
                exactSnapshot);
        }

        // History must be flagged verified, match its recomputed digest and hold no duplicate ids
        // or keys; the uniqueness is what lets the receipt and refund lookups below find at most
        // one match per field.
        if (!HasExactTransactionDigest(exactSnapshot))
        {
            return RequiresOnline(
                commandSha256,
                exactSnapshot,
                "Verified, unambiguous prior transaction history is required.");
        }

        // Checks the lease against context and profile and the fence against this card, lease,
        // epoch and ledger version.
        if (!HasExactAuthority(exactTransport, exactContext, exactCommand, exactSnapshot))
        {
            return RequiresOnline(
                commandSha256,
                exactSnapshot,
                "Exact authorization and exclusive offline double-spend fence are required.");
        }

        // Matches on either field so that a reused idempotency key under a new operation id, or a
        // reused operation id under a new key, is still found.
        var receipts = exactSnapshot.OperationReceipts
            .Where(receipt =>
                string.Equals(receipt.SourceOperationId, exactContext.OperationId, StringComparison.Ordinal) ||
                string.Equals(receipt.IdempotencyKey, exactContext.IdempotencyKey, StringComparison.Ordinal))
            .ToArray();
        // Since each field is unique among receipts, two matches mean one receipt holds the
        // operation id and another holds the key, so there is no single receipt to replay.
        if (receipts.Length > 1)
        {
            return RequiresOnline(
                commandSha256,
                exactSnapshot,
                "Gift-card operation receipt history is ambiguous.");
        }

        // A single match must agree on both ids, the command digest and the kind; any difference
        // means the id or key was already used for another payload, reported as Conflict rather
        // than RequiresOnline.
        if (receipts.Length == 1)
        {
            var receipt = receipts[0];
            if (!string.Equals(receipt.SourceOperationId, exactContext.OperationId, StringComparison.Ordinal) ||
                !string.Equals(receipt.IdempotencyKey, exactContext.IdempotencyKey, StringComparison.Ordinal) ||
                !string.Equals(receipt.CommandSha256, commandSha256, StringComparison.Ordinal) ||
                receipt.OperationKind != exactCommand.OperationKind)
            {
                return NonAccepted(
                    PosGiftCardLedgerDisposition.Conflict,
                    "operation-payload-conflict",
                    "The operation or idempotency key is bound to another payload.",
                    commandSha256,
                    exactSnapshot);
            }

            // Even with an exact payload match, the stored resulting card must fit this command
            // and the current card before it is replayed.
            if (!ReceiptResultMatchesCommand(receipt, exactContext, exactCommand, exactSnapshot))
            {
                return RequiresOnline(
                    commandSha256,
                    exactSnapshot,
                    "Gift-card operation receipt result binding is inconsistent.");
            }

            // Replay is checked before the ledger version, because a replayed command's expected
            // version is older once later operations exist. Example: expected 4, receipt card
            // version 5, snapshot now at 7 still replays.
            return ExactReplay(commandSha256, exactSnapshot, receipt);
        }

        // Only a new operation must target the current version exactly; anything else is a
        // Conflict.
        if (exactCommand.ExpectedLedgerVersion != exactSnapshot.LedgerVersion)
        {
            return NonAccepted(
                PosGiftCardLedgerDisposition.Conflict,
                "ledger-version-conflict",
                "Gift-card ledger version changed.",
                commandSha256,
                exactSnapshot);
        }

        // TryResolveMutation reports through its out values both whether it failed and whether the
        // failure should defer to online authority.
        if (!TryResolveMutation(
                exactContext,
                exactCommand,
                exactSnapshot,
                out var mutation,
                out var failureCode,
                out var failureMessage,
                out var requiresOnline))
        {
            // Fail always sets the message and code, so the null-forgiving operators hold whenever
            // the call returns false.
            return requiresOnline
                ? RequiresOnline(commandSha256, exactSnapshot, failureMessage!)
                : Reject(failureCode!, failureMessage!, commandSha256, exactSnapshot);
        }

        return Accept(exactContext, exactCommand, exactSnapshot, commandSha256, mutation!);
    }

    /// <summary>
    /// Rebuilds an Accepted result from the stored receipt: the version moves from the receipt
    /// card's version minus one to that version (card version 5 gives 4 to 5), the replay flag is
    /// true, no intents are emitted and the stored ResultSha256 is reused, not recomputed.
    /// </summary>
    private static PosGiftCardLedgerResult ExactReplay(
        string commandSha256,
        PosGiftCardLedgerSnapshot snapshot,
        PosGiftCardOperationReceiptSnapshot receipt)
        => new(
            PosGiftCardLedgerDisposition.Accepted,
            null,
            null,
            commandSha256,
            snapshot.SnapshotSha256,
            receipt.ResultSha256,
            true,
            receipt.ResultingCard.LedgerVersion - 1L,
            receipt.ResultingCard.LedgerVersion,
            [],
            [],
            receipt.ResultingCard);

    /// <summary>
    /// Builds the accepted result: an optional transaction intent, the history with the new entry
    /// appended, the digest of that history, one persist intent, and a result hash over all of
    /// them.
    /// </summary>
    private static PosGiftCardLedgerResult Accept(
        PosKernelExecutionContext context,
        PosGiftCardLedgerCommand command,
        PosGiftCardLedgerSnapshot snapshot,
        string commandSha256,
        GiftCardMutation mutation)
    {
        // Deactivate yields a null TransactionType, so it emits no transaction intent and leaves
        // history unchanged; HasExactTransactionDigest likewise refuses Deactivate entries in
        // history.
        var transactions = mutation.TransactionType is null
            ? []
            : ImmutableArray.Create(new PosGiftCardTransactionIntent(
                context.OperationId,
                context.IdempotencyKey,
                commandSha256,
                command.OperationKind,
                mutation.TransactionType,
                command.CardStableSyncId,
                command.Amount,
                command.CurrencyCode,
                command.OrderStableSyncId,
                command.RelatedSourceOperationId,
                mutation.Card.CurrentBalance,
                mutation.Card.LedgerVersion,
                context.CreatedAtUtc));
        // The appended entry repeats the intent's fields in history form, so the digest below
        // describes the history as it will be after this operation.
        var nextTransactions = transactions.IsEmpty
            ? snapshot.Transactions
            : snapshot.Transactions.Add(new PosGiftCardLedgerEntrySnapshot(
                context.OperationId,
                context.IdempotencyKey,
                command.OperationKind,
                command.Amount,
                command.CurrencyCode,
                command.OrderStableSyncId,
                command.RelatedSourceOperationId,
                mutation.Card.CurrentBalance,
                mutation.Card.LedgerVersion,
                commandSha256));
        // ComputeTransactionDigest sorts by resulting version then operation id, so the digest
        // does not depend on where the new entry lands in the array.
        var priorTransactionDigest = ComputeTransactionDigest(nextTransactions);
        // Records the expected and resulting ledger version, the post-operation history digest,
        // the balances before and after, and the active flag.
        var persistIntents = ImmutableArray.Create(new PosGiftCardLedgerPersistIntent(
            context.OperationId,
            context.IdempotencyKey,
            commandSha256,
            command.OperationKind,
            command.CardStableSyncId,
            command.ExpectedLedgerVersion,
            mutation.Card.LedgerVersion,
            priorTransactionDigest,
            mutation.PreviousBalance,
            mutation.Card.CurrentBalance,
            mutation.Card.IsActive,
            context.CreatedAtUtc));
        // The property names of this anonymous object are part of the hashed JSON, so renaming or
        // reordering them changes every accepted result digest.
        var resultSha256 = ComputeResultSha256(new
        {
            CommandSha256 = commandSha256,
            SnapshotSha256 = snapshot.SnapshotSha256,
            Card = mutation.Card,
            PriorTransactionDigestSha256 = priorTransactionDigest,
            PersistIntents = persistIntents,
            TransactionIntents = transactions
        });

        // The version moves from the snapshot's version to the card's new one, for example 3 to 4
        // on a load, or 0 to 1 on create.
        return new PosGiftCardLedgerResult(
            PosGiftCardLedgerDisposition.Accepted,
            null,
            null,
            commandSha256,
            snapshot.SnapshotSha256,
            resultSha256,
            false,
            snapshot.LedgerVersion,
            mutation.Card.LedgerVersion,
            persistIntents,
            transactions,
            mutation.Card);
    }

    private static PosGiftCardLedgerResult Reject(
        string code,
        string message,
        string commandSha256,
        PosGiftCardLedgerSnapshot snapshot)
        => NonAccepted(PosGiftCardLedgerDisposition.Rejected, code, message, commandSha256, snapshot);

    /// <summary>
    /// Every RequiresOnline result shares one fixed code; only the message tells the causes apart.
    /// </summary>
    private static PosGiftCardLedgerResult RequiresOnline(
        string commandSha256,
        PosGiftCardLedgerSnapshot snapshot,
        string message)
        => NonAccepted(
            PosGiftCardLedgerDisposition.RequiresOnline,
            "gift-card-authority-online-only",
            message,
            commandSha256,
            snapshot);

    /// <summary>
    /// Both reported versions are the snapshot's version, or 0 when there is no snapshot, and no
    /// intents or card are returned. ResultSha256 is null when the command or snapshot digest is
    /// missing, as in the first three checks of Evaluate.
    /// </summary>
    private static PosGiftCardLedgerResult NonAccepted(
        PosGiftCardLedgerDisposition disposition,
        string? code,
        string? message,
        string? commandSha256,
        PosGiftCardLedgerSnapshot? snapshot)
    {
        var version = snapshot?.LedgerVersion ?? 0L;
        var snapshotSha256 = snapshot?.SnapshotSha256;
        // The disposition is hashed by its enum name, so the digest depends on member names rather
        // than numeric values.
        var resultSha256 = commandSha256 is null || snapshotSha256 is null
            ? null
            : ComputeResultSha256(new
            {
                CommandSha256 = commandSha256,
                SnapshotSha256 = snapshotSha256,
                Disposition = disposition.ToString(),
                Code = code
            });
        return new PosGiftCardLedgerResult(
            disposition,
            code,
            message,
            commandSha256,
            snapshotSha256,
            resultSha256,
            false,
            version,
            version,
            [],
            [],
            null);
    }

    /// <summary>
    /// The receipt card must belong to the same business, card and currency and sit exactly one
    /// version above the command's expected version. For create its code must match the command;
    /// otherwise its code, initial balance and expiry must match the current card, since ToResult
    /// copies those fields unchanged.
    /// </summary>
    private static bool ReceiptResultMatchesCommand(
        PosGiftCardOperationReceiptSnapshot receipt,
        PosKernelExecutionContext context,
        PosGiftCardLedgerCommand command,
        PosGiftCardLedgerSnapshot snapshot)
    {
        var card = receipt.ResultingCard;
        if (card.BusinessId != context.BusinessId ||
            !string.Equals(card.CardStableSyncId, command.CardStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(card.CurrencyCode, command.CurrencyCode, StringComparison.Ordinal) ||
            card.LedgerVersion != command.ExpectedLedgerVersion + 1)
        {
            return false;
        }

        return command.OperationKind == PosGiftCardOperationKind.Create
            ? string.Equals(card.Code, command.CardCode, StringComparison.Ordinal)
            : snapshot.Card is not null &&
              string.Equals(card.Code, snapshot.Card.Code, StringComparison.Ordinal) &&
              card.InitialBalance == snapshot.Card.InitialBalance &&
              card.ExpiryAtUtc == snapshot.Card.ExpiryAtUtc;
    }

    /// <summary>
    /// The null-conditional on context lets a null context fail here instead of throwing on Policy.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext? context,
        PosGiftCardLedgerCommand? command,
        PosGiftCardLedgerSnapshot? snapshot)
        => context?.Policy is not null &&
           command is not null &&
           snapshot is not null &&
           !snapshot.Transactions.IsDefault &&
           !snapshot.OperationReceipts.IsDefault &&
           snapshot.AuthorizationLease is not null;

    /// <summary>
    /// Only limits lengths; null strings pass here and are judged by the format checks that follow.
    /// The lease can be dereferenced because HasStructuralInput ran first.
    /// </summary>
    private static bool HasValidBounds(
        PosKernelExecutionContext context,
        PosGiftCardLedgerCommand command,
        PosGiftCardLedgerSnapshot snapshot)
        => snapshot.Transactions.Length <= MaximumHistoryCount &&
           snapshot.OperationReceipts.Length <= MaximumHistoryCount &&
           IsBounded(context.BranchId, 64) &&
           IsBounded(context.NodeId, 128) &&
           IsBounded(context.DeviceId, 128) &&
           IsBounded(context.UserId, 64) &&
           IsBounded(context.OperationId, 64) &&
           IsBounded(context.IdempotencyKey, 160) &&
           IsBounded(command.CardStableSyncId, 64) &&
           IsBounded(command.CurrencyCode, 8) &&
           IsBounded(command.CardCode, 50) &&
           IsBounded(command.OrderStableSyncId, 64) &&
           IsBounded(command.RelatedSourceOperationId, 64) &&
           IsBounded(command.PermissionLeaseId, 64) &&
           IsBounded(command.OfflineFenceId, 64) &&
           IsBounded(snapshot.SnapshotSha256, 64) &&
           IsBounded(snapshot.PriorTransactionDigestSha256, 64) &&
           (snapshot.Card is null ||
            (IsBounded(snapshot.Card.SnapshotSha256, 64) &&
             IsBounded(snapshot.Card.CardStableSyncId, 64) &&
             IsBounded(snapshot.Card.CurrencyCode, 8) &&
             IsBounded(snapshot.Card.Code, 50))) &&
           snapshot.Transactions.All(entry =>
               IsBounded(entry.SourceOperationId, 64) &&
               IsBounded(entry.IdempotencyKey, 160) &&
               IsBounded(entry.CurrencyCode, 8) &&
               IsBounded(entry.OrderStableSyncId, 64) &&
               IsBounded(entry.RelatedSourceOperationId, 64) &&
               IsBounded(entry.CommandSha256, 64)) &&
           snapshot.OperationReceipts.All(receipt =>
               IsBounded(receipt.SourceOperationId, 64) &&
               IsBounded(receipt.IdempotencyKey, 160) &&
               IsBounded(receipt.CommandSha256, 64) &&
               IsBounded(receipt.ResultSha256, 64) &&
               IsBounded(receipt.ResultingCard.CardStableSyncId, 64) &&
               IsBounded(receipt.ResultingCard.CurrencyCode, 8) &&
               IsBounded(receipt.ResultingCard.Code, 50)) &&
           HasBoundedLease(snapshot.AuthorizationLease!) &&
           (snapshot.OfflineFence is null || HasBoundedFence(snapshot.OfflineFence));

    /// <summary>
    /// The creation time must be set and carry a zero offset, the role version must lie between 1
    /// and int.MaxValue, and the three version strings must match the constants exactly.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context)
        => context.BusinessId > 0 &&
           context.CreatedAtUtc != default &&
           context.CreatedAtUtc.Offset == TimeSpan.Zero &&
           HasCanonicalText(context.NodeId, 128) &&
           HasCanonicalDeviceIdentity(context.DeviceId) &&
           IsCanonicalStableId(context.UserId) &&
           IsCanonicalStableId(context.OperationId) &&
           HasCanonicalText(context.IdempotencyKey, 160) &&
           IsLowercaseSha256(context.UserScopeSha256) &&
           context.RoleVersion is > 0 and <= int.MaxValue &&
           string.Equals(context.EngineVersion, RequiredEngineVersion, StringComparison.Ordinal) &&
           string.Equals(context.ContractVersion, RequiredContractVersion, StringComparison.Ordinal) &&
           string.Equals(context.SnapshotVersion, RequiredSnapshotVersion, StringComparison.Ordinal);

    /// <summary>
    /// Required ids must be canonical GUIDs, optional ones null or canonical, and the related
    /// operation id may not be this operation's own id, so a refund cannot name itself as its
    /// source.
    /// </summary>
    private static bool HasValidStableIdentities(
        PosKernelExecutionContext context,
        PosGiftCardLedgerCommand command,
        PosGiftCardLedgerSnapshot snapshot)
        => IsCanonicalStableId(command.CardStableSyncId) &&
           IsCanonicalStableId(command.PermissionLeaseId) &&
           IsCanonicalStableId(command.OfflineFenceId) &&
           OptionalStableId(command.OrderStableSyncId) &&
           OptionalStableId(command.RelatedSourceOperationId) &&
           !string.Equals(
               command.RelatedSourceOperationId,
               context.OperationId,
               StringComparison.Ordinal) &&
           (snapshot.Card is null || IsCanonicalStableId(snapshot.Card.CardStableSyncId)) &&
           snapshot.Transactions.All(entry =>
               IsCanonicalStableId(entry.SourceOperationId) &&
               OptionalStableId(entry.OrderStableSyncId) &&
               OptionalStableId(entry.RelatedSourceOperationId)) &&
           snapshot.OperationReceipts.All(receipt =>
               IsCanonicalStableId(receipt.SourceOperationId) &&
               IsCanonicalStableId(receipt.ResultingCard.CardStableSyncId));

    /// <summary>
    /// The SnapshotSha256 field is left out of ComputeNormalizedSnapshotSha256's input, which is
    /// what lets the snapshot carry its own digest; any change to any other serialized field makes
    /// the comparison fail.
    /// </summary>
    private static bool HasValidSnapshotPin(PosGiftCardLedgerSnapshot snapshot)
        => IsLowercaseSha256(snapshot.SnapshotSha256) &&
           IsLowercaseSha256(snapshot.PriorTransactionDigestSha256) &&
           (snapshot.Card is null || IsLowercaseSha256(snapshot.Card.SnapshotSha256)) &&
           IsLowercaseSha256(snapshot.AuthorizationLease!.SnapshotSha256) &&
           IsLowercaseSha256(snapshot.AuthorizationLease.UserScopeSha256) &&
           IsLowercaseSha256(snapshot.AuthorizationLease.TokenSha256) &&
           (snapshot.OfflineFence is null ||
            (IsLowercaseSha256(snapshot.OfflineFence.SnapshotSha256) &&
             IsLowercaseSha256(snapshot.OfflineFence.TokenSha256))) &&
            snapshot.OperationReceipts.All(receipt =>
               IsLowercaseSha256(receipt.CommandSha256) &&
               IsLowercaseSha256(receipt.ResultSha256)) &&
           string.Equals(
               snapshot.SnapshotSha256,
               ComputeNormalizedSnapshotSha256(snapshot),
               StringComparison.Ordinal);

    /// <summary>
    /// Also requires every history entry to be a positive whole-cent amount with a valid balance,
    /// currency, key and command hash, with its resulting version between 1 and the snapshot
    /// version; receipt cards face the same version bound.
    /// </summary>
    private static bool HasExactTransactionDigest(PosGiftCardLedgerSnapshot snapshot)
        => snapshot.PriorTransactionDigestVerified &&
           snapshot.LedgerVersion >= 0 &&
           string.Equals(
               snapshot.PriorTransactionDigestSha256,
               ComputeTransactionDigest(snapshot.Transactions),
               StringComparison.Ordinal) &&
           snapshot.Transactions.Select(entry => entry.SourceOperationId)
               .Distinct(StringComparer.Ordinal)
               .Count() == snapshot.Transactions.Length &&
           snapshot.Transactions.Select(entry => entry.IdempotencyKey)
               .Distinct(StringComparer.Ordinal)
               .Count() == snapshot.Transactions.Length &&
           snapshot.OperationReceipts.Select(entry => entry.SourceOperationId)
               .Distinct(StringComparer.Ordinal)
               .Count() == snapshot.OperationReceipts.Length &&
           snapshot.OperationReceipts.Select(entry => entry.IdempotencyKey)
               .Distinct(StringComparer.Ordinal)
               .Count() == snapshot.OperationReceipts.Length &&
           snapshot.Transactions.All(entry =>
               Enum.IsDefined(entry.OperationKind) &&
               entry.OperationKind != PosGiftCardOperationKind.Deactivate &&
               IsMoney(entry.Amount, positive: true) &&
               IsMoney(entry.ResultingBalance) &&
               IsCurrency(entry.CurrencyCode) &&
               HasCanonicalText(entry.IdempotencyKey, 160) &&
               entry.ResultingLedgerVersion > 0 &&
               entry.ResultingLedgerVersion <= snapshot.LedgerVersion &&
               IsLowercaseSha256(entry.CommandSha256)) &&
           snapshot.OperationReceipts.All(receipt =>
               Enum.IsDefined(receipt.OperationKind) &&
               HasCanonicalText(receipt.IdempotencyKey, 160) &&
               HasValidResultingCard(receipt.ResultingCard) &&
               receipt.ResultingCard.LedgerVersion > 0 &&
               receipt.ResultingCard.LedgerVersion <= snapshot.LedgerVersion);

    /// <summary>
    /// The lease must match the context (business, node, device, user, scope hash, role version)
    /// and the profile (permission, scope, capability, command type and versions), be unrevoked,
    /// verified and within its window. The fence must name the same card, lease, epochs and
    /// expected version, be exclusive and unrevoked.
    /// </summary>
    private static bool HasExactAuthority(
        PosGiftCardLedgerTransportProfile profile,
        PosKernelExecutionContext context,
        PosGiftCardLedgerCommand command,
        PosGiftCardLedgerSnapshot snapshot)
    {
        var lease = snapshot.AuthorizationLease!;
        var fence = snapshot.OfflineFence;
        return context.Policy.PosModuleEnabled &&
               string.Equals(context.Policy.CurrencyCode, command.CurrencyCode, StringComparison.Ordinal) &&
               IsCurrency(command.CurrencyCode) &&
               lease.BusinessId == context.BusinessId &&
               lease.BranchId is null &&
               string.Equals(lease.NodeId, context.NodeId, StringComparison.Ordinal) &&
               string.Equals(lease.LocalDeviceId, context.DeviceId, StringComparison.Ordinal) &&
               string.Equals(lease.UserId, context.UserId, StringComparison.Ordinal) &&
               string.Equals(lease.LeaseId, command.PermissionLeaseId, StringComparison.Ordinal) &&
               string.Equals(lease.UserScopeSha256, context.UserScopeSha256, StringComparison.Ordinal) &&
               lease.RoleVersion == context.RoleVersion &&
               lease.IsUserScopeVerified &&
               lease.IsRequiredPermissionVerified &&
               string.Equals(lease.RequiredUserPermission, profile.RequiredUserPermission, StringComparison.Ordinal) &&
               string.Equals(lease.ScopeKey, profile.ScopeKey, StringComparison.Ordinal) &&
               string.Equals(lease.Capability, profile.Capability, StringComparison.Ordinal) &&
               string.Equals(lease.Permission, profile.LeasePermission, StringComparison.Ordinal) &&
               string.Equals(lease.CommandType, profile.CommandType, StringComparison.Ordinal) &&
               lease.CommandContractVersion == profile.CommandContractVersion &&
               string.Equals(lease.EngineVersion, profile.EngineVersion, StringComparison.Ordinal) &&
               !lease.IsRevoked &&
               lease.FencingEpoch == command.AuthorizationFencingEpoch &&
               lease.FencingEpoch is > 0 and < long.MaxValue &&
               lease.MinimumValidFencingEpoch is > 0 and < long.MaxValue &&
               lease.FencingEpoch >= lease.MinimumValidFencingEpoch &&
               lease.IssuedAtUtc == lease.NotBeforeUtc &&
               HasValidWindow(
                   lease.NotBeforeUtc,
                   lease.ExpiresAtUtc,
                   MaximumAuthorizationLeaseLifetime,
                   context.CreatedAtUtc) &&
               IsCanonicalStableId(lease.LeaseId) &&
               IsCanonicalStableId(lease.CloudBridgeDeviceId) &&
               IsCanonicalStableId(lease.BridgeTokenId) &&
               IsCanonicalStableId(lease.ParentPrincipalLeaseId) &&
               fence is not null &&
               fence.BusinessId == context.BusinessId &&
               string.Equals(fence.FenceId, command.OfflineFenceId, StringComparison.Ordinal) &&
               string.Equals(fence.CardStableSyncId, command.CardStableSyncId, StringComparison.Ordinal) &&
               string.Equals(fence.NodeId, context.NodeId, StringComparison.Ordinal) &&
               string.Equals(fence.DeviceId, context.DeviceId, StringComparison.Ordinal) &&
               string.Equals(fence.UserId, context.UserId, StringComparison.Ordinal) &&
               string.Equals(fence.PermissionLeaseId, command.PermissionLeaseId, StringComparison.Ordinal) &&
               fence.AuthorizationFencingEpoch == command.AuthorizationFencingEpoch &&
               fence.FenceEpoch == command.OfflineFenceEpoch &&
               fence.FenceEpoch > 0 &&
               fence.ExpectedLedgerVersion == command.ExpectedLedgerVersion &&
               command.ExpectedLedgerVersion is >= 0 and < long.MaxValue &&
               fence.MaximumResultingLedgerVersion == command.ExpectedLedgerVersion + 1 &&
               fence.IsExclusive &&
               !fence.IsRevoked &&
               HasValidWindow(
                   fence.NotBeforeUtc,
                   fence.ExpiresAtUtc,
                   MaximumOfflineFenceLifetime,
                   context.CreatedAtUtc) &&
               IsCanonicalStableId(fence.FenceId) &&
               IsLowercaseSha256(fence.TokenSha256);
    }

    /// <summary>
    /// Applies the per-kind rules to the current card. On success it returns true with a mutation;
    /// on failure it returns false through Fail with a code, a message and whether the caller
    /// should answer RequiresOnline.
    /// </summary>
    private static bool TryResolveMutation(
        PosKernelExecutionContext context,
        PosGiftCardLedgerCommand command,
        PosGiftCardLedgerSnapshot snapshot,
        out GiftCardMutation? mutation,
        out string? failureCode,
        out string? failureMessage,
        out bool requiresOnline)
    {
        // The out values are given defaults first; every return path after this either overwrites
        // them through Fail or sets the mutation.
        mutation = null;
        failureCode = null;
        failureMessage = null;
        requiresOnline = false;

        // A payload with fields that do not fit its kind is a plain rejection, not an online
        // deferral.
        if (!HasExactCommandShape(command))
        {
            return Fail(
                "invalid-command",
                "Gift-card operation payload is invalid.",
                false,
                out mutation,
                out failureCode,
                out failureMessage,
                out requiresOnline);
        }

        // Create is allowed only on an empty ledger: no card, version 0 and no history. The expiry
        // must carry a zero offset and lie after the creation time. Every failure here defers to
        // online authority.
        if (command.OperationKind == PosGiftCardOperationKind.Create)
        {
            if (snapshot.Card is not null ||
                snapshot.LedgerVersion != 0 ||
                !snapshot.Transactions.IsEmpty ||
                !IsMoney(command.Amount, positive: true) ||
                !IsCanonicalCardCode(command.CardCode) ||
                command.ExpiryAtUtc is not { Offset: var creationOffset } || creationOffset != TimeSpan.Zero ||
                command.ExpiryAtUtc.Value <= context.CreatedAtUtc)
            {
                return Fail(
                    "gift-card-authority-online-only",
                    "Gift-card creation authority is incomplete.",
                    true,
                    out mutation,
                    out failureCode,
                    out failureMessage,
                    out requiresOnline);
            }

            // The new card starts with a previous balance of 0, initial and current balance both
            // equal to the amount, active, at version 1, and is recorded as a Load transaction.
            mutation = new GiftCardMutation(
                0m,
                new PosGiftCardLedgerCardResult(
                    command.CardStableSyncId,
                    context.BusinessId,
                    command.CurrencyCode,
                    command.CardCode!,
                    command.Amount,
                    command.Amount,
                    true,
                    command.ExpiryAtUtc,
                    1),
                "Load");
            return true;
        }

        // Every other kind needs the current card for the same business, id and currency, with a
        // valid code and balances; anything missing or different defers to online.
        var card = snapshot.Card;
        if (card is null ||
            card.BusinessId != context.BusinessId ||
            !string.Equals(card.CardStableSyncId, command.CardStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(card.CurrencyCode, command.CurrencyCode, StringComparison.Ordinal) ||
            !HasValidCard(card))
        {
            return Fail(
                "gift-card-authority-online-only",
                "Exact gift-card state is unavailable.",
                true,
                out mutation,
                out failureCode,
                out failureMessage,
                out requiresOnline);
        }

        // Every accepted non-create mutation advances the version by exactly one, matching the
        // fence's maximum resulting version.
        var nextVersion = snapshot.LedgerVersion + 1;
        switch (command.OperationKind)
        {
            case PosGiftCardOperationKind.Load:
                // IsExpired uses a strict comparison, so a card whose expiry equals the creation
                // time still accepts loads.
                if (!card.IsActive || IsExpired(card, context.CreatedAtUtc))
                {
                    return Fail(
                        "gift-card-authority-online-only",
                        "Inactive or expired gift-card load requires cloud authority.",
                        true,
                        out mutation,
                        out failureCode,
                        out failureMessage,
                        out requiresOnline);
                }

                // Over-limit loads are rejected outright. Example: balance 999990.00 plus 10.00
                // gives 1000000.00, over the limit.
                if (card.CurrentBalance + command.Amount > MaximumMoney)
                {
                    return Fail(
                        "balance-limit-exceeded",
                        "Gift-card balance limit would be exceeded.",
                        false,
                        out mutation,
                        out failureCode,
                        out failureMessage,
                        out requiresOnline);
                }

                mutation = new GiftCardMutation(
                    card.CurrentBalance,
                    ToResult(
                        card,
                        card.CurrentBalance + command.Amount,
                        true,
                        nextVersion),
                    "Load");
                return true;

            // Redeem needs an active, unexpired card and enough balance. Example: balance 20.00
            // allows a redemption of 20.00 down to 0.00, while 20.01 is rejected as
            // insufficient-balance.
            case PosGiftCardOperationKind.Redeem:
                if (!card.IsActive || IsExpired(card, context.CreatedAtUtc))
                {
                    return Fail(
                        "gift-card-authority-online-only",
                        "Inactive or expired gift-card redemption requires cloud authority.",
                        true,
                        out mutation,
                        out failureCode,
                        out failureMessage,
                        out requiresOnline);
                }

                if (command.Amount > card.CurrentBalance)
                {
                    return Fail(
                        "insufficient-balance",
                        "Gift-card balance is insufficient.",
                        false,
                        out mutation,
                        out failureCode,
                        out failureMessage,
                        out requiresOnline);
                }

                mutation = new GiftCardMutation(
                    card.CurrentBalance,
                    ToResult(card, card.CurrentBalance - command.Amount, true, nextVersion),
                    "Redeem");
                return true;

            case PosGiftCardOperationKind.Refund:
                // History ids are unique (HasExactTransactionDigest), so SingleOrDefault sees at
                // most one match; the source redemption must also belong to the same order.
                var original = snapshot.Transactions.SingleOrDefault(entry =>
                    entry.OperationKind == PosGiftCardOperationKind.Redeem &&
                    string.Equals(entry.SourceOperationId, command.RelatedSourceOperationId, StringComparison.Ordinal) &&
                    string.Equals(entry.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal));
                if (original is null)
                {
                    return Fail(
                        "gift-card-authority-online-only",
                        "Exact source redemption evidence is required.",
                        true,
                        out mutation,
                        out failureCode,
                        out failureMessage,
                        out requiresOnline);
                }

                // Sums earlier refunds tied to this redemption. Example: redeemed 50.00 with
                // refunds of 20.00 and 10.00 leaves 20.00, so a new refund of 25.00 defers to
                // online while 20.00 is accepted.
                var refunded = SumMoney(snapshot.Transactions
                    .Where(entry =>
                        entry.OperationKind == PosGiftCardOperationKind.Refund &&
                        string.Equals(
                            entry.RelatedSourceOperationId,
                            original.SourceOperationId,
                            StringComparison.Ordinal))
                    .Select(entry => entry.Amount));
                if (command.Amount > original.Amount - refunded ||
                    card.CurrentBalance + command.Amount > MaximumMoney)
                {
                    return Fail(
                        "gift-card-authority-online-only",
                        "Refund exceeds proven redemption capacity.",
                        true,
                        out mutation,
                        out failureCode,
                        out failureMessage,
                        out requiresOnline);
                }

                // Refund keeps the card's current active flag and is not checked for inactivity or
                // expiry; Load and Redeem set it true only after requiring an active card.
                mutation = new GiftCardMutation(
                    card.CurrentBalance,
                    ToResult(card, card.CurrentBalance + command.Amount, card.IsActive, nextVersion),
                    "Refund");
                return true;

            // Deactivation keeps the balance, sets the card inactive and has a null transaction
            // type, so it adds no history entry.
            case PosGiftCardOperationKind.Deactivate:
                if (!card.IsActive)
                {
                    return Fail(
                        "card-already-inactive",
                        "Gift-card is already inactive.",
                        false,
                        out mutation,
                        out failureCode,
                        out failureMessage,
                        out requiresOnline);
                }

                mutation = new GiftCardMutation(
                    card.CurrentBalance,
                    ToResult(card, card.CurrentBalance, false, nextVersion),
                    null);
                return true;

            // Any kind outside the four handled here, Create having returned above, is rejected as
            // invalid-command.
            default:
                return Fail(
                    "invalid-command",
                    "Unsupported gift-card operation.",
                    false,
                    out mutation,
                    out failureCode,
                    out failureMessage,
                    out requiresOnline);
        }
    }

    /// <summary>
    /// The amount must be positive whole cents for every kind except Deactivate, where IsMoney
    /// allows zero and the Deactivate branch then demands exactly 0. Create needs a code and
    /// expiry, Redeem needs an order id, and Refund needs an order id plus a related operation id;
    /// all other optional fields must be null.
    /// </summary>
    private static bool HasExactCommandShape(PosGiftCardLedgerCommand command)
        => IsMoney(command.Amount, command.OperationKind != PosGiftCardOperationKind.Deactivate) &&
           command.ExpectedLedgerVersion >= 0 &&
           IsCurrency(command.CurrencyCode) &&
           command.OperationKind switch
           {
               PosGiftCardOperationKind.Create => command.ExpectedLedgerVersion == 0 &&
                                                  command.CardCode is not null &&
                                                  command.ExpiryAtUtc is not null &&
                                                  command.OrderStableSyncId is null &&
                                                  command.RelatedSourceOperationId is null,
               PosGiftCardOperationKind.Load or PosGiftCardOperationKind.Deactivate =>
                   command.CardCode is null &&
                   command.ExpiryAtUtc is null &&
                   command.OrderStableSyncId is null &&
                   command.RelatedSourceOperationId is null &&
                   (command.OperationKind != PosGiftCardOperationKind.Deactivate || command.Amount == 0m),
               PosGiftCardOperationKind.Redeem =>
                   command.CardCode is null &&
                   command.ExpiryAtUtc is null &&
                   command.OrderStableSyncId is not null &&
                   command.RelatedSourceOperationId is null,
               PosGiftCardOperationKind.Refund =>
                   command.CardCode is null &&
                   command.ExpiryAtUtc is null &&
                   command.OrderStableSyncId is not null &&
                   command.RelatedSourceOperationId is not null,
               _ => false
           };

    /// <summary>
    /// Copies id, business, currency, code, initial balance and expiry from the current card,
    /// changing only the balance (rounded to cents), the active flag and the version.
    /// </summary>
    private static PosGiftCardLedgerCardResult ToResult(
        PosGiftCardSnapshot card,
        decimal balance,
        bool active,
        long version)
        => new(
            card.CardStableSyncId,
            card.BusinessId,
            card.CurrencyCode,
            card.Code,
            card.InitialBalance,
            RoundMoney(balance),
            active,
            card.ExpiryAtUtc,
            version);

    /// <summary>
    /// Sets all four out values together and always returns false, so callers can write return
    /// Fail(...) in one step.
    /// </summary>
    private static bool Fail(
        string code,
        string message,
        bool online,
        out GiftCardMutation? mutation,
        out string? failureCode,
        out string? failureMessage,
        out bool requiresOnline)
    {
        mutation = null;
        failureCode = code;
        failureMessage = message;
        requiresOnline = online;
        return false;
    }

    /// <summary>
    /// Throws on a null snapshot. The serialized object omits SnapshotSha256 itself, so the same
    /// function can produce the value a snapshot is pinned to and later check it.
    /// </summary>
    public static string ComputeNormalizedSnapshotSha256(
        PosGiftCardLedgerSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            snapshot.LedgerVersion,
            snapshot.Card,
            snapshot.PriorTransactionDigestSha256,
            snapshot.PriorTransactionDigestVerified,
            snapshot.Transactions,
            snapshot.OperationReceipts,
            snapshot.AuthorizationLease,
            snapshot.OfflineFence
        })).Sha256Hex;
    }

    /// <summary>
    /// Throws on a default array. Entries are sorted by resulting version and then ordinal
    /// operation id before serializing, so the same set of entries always gives the same digest
    /// whatever its input order.
    /// </summary>
    public static string ComputeTransactionDigest(
        ImmutableArray<PosGiftCardLedgerEntrySnapshot> transactions)
    {
        if (transactions.IsDefault)
        {
            throw new ArgumentException(
                "Gift-card transactions must be initialized.",
                nameof(transactions));
        }

        // Sorting by version alone would leave ties in input order; the ordinal id tie-break keeps
        // the order fixed.
        var ordered = transactions.OrderBy(entry => entry.ResultingLedgerVersion)
            .ThenBy(entry => entry.SourceOperationId, StringComparer.Ordinal)
            .ToImmutableArray();
        // The object cast makes the serializer use the runtime type of the sorted array.
        return DeterministicPayloadV1.Create(
            JsonSerializer.Serialize((object)ordered)).Sha256Hex;
    }

    /// <summary>
    /// Hashes the context identity fields, the formatted creation time, the currency policy, the
    /// whole transport profile and the whole command, so a retry that differs in any of these fails
    /// the receipt comparison as a payload conflict.
    /// </summary>
    private static string ComputeCommandSha256(
        PosGiftCardLedgerTransportProfile profile,
        PosKernelExecutionContext context,
        PosGiftCardLedgerCommand command)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            context.BusinessId,
            context.BranchId,
            context.NodeId,
            context.DeviceId,
            context.UserId,
            context.UserScopeSha256,
            context.RoleVersion,
            context.OperationId,
            context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            CurrencyPolicy = context.Policy.CurrencyCode,
            Transport = new
            {
                profile.CommandType,
                profile.CommandContractVersion,
                profile.EngineVersion,
                profile.Capability,
                profile.RequiredUserPermission,
                profile.ScopeKey,
                profile.LeasePermission,
                AllowedOperations = profile.AllowedOperations
            },
            Command = command
        })).Sha256Hex;

    private static string ComputeResultSha256(object value)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;

    /// <summary>
    /// Expiry is optional, but when present it must carry a zero offset.
    /// </summary>
    private static bool HasValidCard(PosGiftCardSnapshot card)
        => IsCanonicalCardCode(card.Code) &&
           IsMoney(card.InitialBalance, positive: true) &&
           IsMoney(card.CurrentBalance) &&
           (!card.ExpiryAtUtc.HasValue || card.ExpiryAtUtc.Value.Offset == TimeSpan.Zero);

    /// <summary>
    /// Same checks as HasValidCard plus a canonical id, positive business and valid currency, which
    /// receipt cards do not get elsewhere.
    /// </summary>
    private static bool HasValidResultingCard(PosGiftCardLedgerCardResult card)
        => IsCanonicalStableId(card.CardStableSyncId) &&
           card.BusinessId > 0 &&
           IsCurrency(card.CurrencyCode) &&
           IsCanonicalCardCode(card.Code) &&
           IsMoney(card.InitialBalance, positive: true) &&
           IsMoney(card.CurrentBalance) &&
           (!card.ExpiryAtUtc.HasValue || card.ExpiryAtUtc.Value.Offset == TimeSpan.Zero);

    /// <summary>
    /// A card without an expiry never expires; otherwise it counts as expired only once the expiry
    /// is strictly earlier than the given time.
    /// </summary>
    private static bool IsExpired(PosGiftCardSnapshot card, DateTimeOffset atUtc)
        => card.ExpiryAtUtc.HasValue && card.ExpiryAtUtc.Value < atUtc;

    /// <summary>
    /// The window is half-open: with notBefore T and expires T plus five minutes, times from T up
    /// to just before the expiry pass, and a five-minute span is allowed while a longer one fails.
    /// </summary>
    private static bool HasValidWindow(
        DateTimeOffset notBefore,
        DateTimeOffset expires,
        TimeSpan maximum,
        DateTimeOffset now)
        => notBefore.Offset == TimeSpan.Zero &&
           expires.Offset == TimeSpan.Zero &&
           expires > notBefore &&
           expires - notBefore <= maximum &&
           now >= notBefore &&
           now < expires;

    /// <summary>
    /// Banker's rounding to two places: 0.125 becomes 0.12 and 0.135 becomes 0.14.
    /// </summary>
    private static decimal RoundMoney(decimal value)
        => decimal.Round(value, 2, MidpointRounding.ToEven);

    private static decimal SumMoney(IEnumerable<decimal> values)
        => RoundMoney(values.Sum());

    /// <summary>
    /// Bits 16 to 23 of the flags word hold the decimal scale, so the value may carry at most two
    /// decimal places as stored: 1.50m passes, while 1.005m and even 1.500m fail because their
    /// scale is 3.
    /// </summary>
    private static bool IsMoney(decimal value, bool positive = false)
        => (!positive || value > 0m) &&
           value >= 0m &&
           value <= MaximumMoney &&
           ((decimal.GetBits(value)[3] >> 16) & 0x7F) <= 2;

    /// <summary>
    /// Exactly three uppercase ASCII letters, such as USD; lowercase or longer codes fail.
    /// </summary>
    private static bool IsCurrency(string? value)
        => value is { Length: 3 } &&
           value.All(character => character is >= 'A' and <= 'Z');

    /// <summary>
    /// Between 3 and 50 characters of ASCII letters, digits or hyphens; the Trim comparison adds
    /// nothing beyond that character set.
    /// </summary>
    private static bool IsCanonicalCardCode(string? value)
        => value is not null &&
           value.Length is >= 3 and <= 50 &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
           value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');

    private static bool OptionalStableId(string? value)
        => value is null || IsCanonicalStableId(value);

    /// <summary>
    /// Only the lowercase hyphenated D form round-trips through Guid.ToString("D"), so uppercase or
    /// braced input fails, and the empty GUID is refused.
    /// </summary>
    private static bool IsCanonicalStableId(string? value)
        => value is not null &&
           Guid.TryParseExact(value, "D", out var guid) &&
           guid != Guid.Empty &&
           string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 lowercase hex characters, and not all zeros.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } &&
           value.Any(character => character != '0') &&
           value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Non-empty, within the limit, with no leading or trailing whitespace and no control
    /// characters.
    /// </summary>
    private static bool HasCanonicalText(string? value, int maximumLength)
        => value is not null &&
           value.Length > 0 &&
           value.Length <= maximumLength &&
           string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
           !value.Any(char.IsControl);

    /// <summary>
    /// Allows only ASCII letters, digits and the four listed punctuation marks, up to 128
    /// characters.
    /// </summary>
    private static bool HasCanonicalDeviceIdentity(string? value)
        => value is not null &&
           value.Length is > 0 and <= 128 &&
           value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' or '~');

    /// <summary>
    /// Null counts as bounded; only non-null strings over the limit fail.
    /// </summary>
    private static bool IsBounded(string? value, int maximumLength)
        => value is null || value.Length <= maximumLength;

    /// <summary>
    /// Length limits for every string field of the lease, applied before any of them is compared or
    /// parsed.
    /// </summary>
    private static bool HasBoundedLease(
        PosPaymentAuthorizationLeaseSnapshot lease)
        => IsBounded(lease.SnapshotSha256, 64) &&
           IsBounded(lease.LeaseId, 64) &&
           IsBounded(lease.NodeId, 128) &&
           IsBounded(lease.LocalDeviceId, 128) &&
           IsBounded(lease.CloudBridgeDeviceId, 64) &&
           IsBounded(lease.BridgeTokenId, 64) &&
           IsBounded(lease.UserId, 64) &&
           IsBounded(lease.ParentPrincipalLeaseId, 64) &&
           IsBounded(lease.UserScopeSha256, 64) &&
           IsBounded(lease.RequiredUserPermission, 128) &&
           IsBounded(lease.ScopeKey, 128) &&
           IsBounded(lease.Capability, 128) &&
           IsBounded(lease.Permission, 128) &&
           IsBounded(lease.CommandType, 128) &&
           IsBounded(lease.EngineVersion, 128) &&
           IsBounded(lease.TokenSha256, 64);

    /// <summary>
    /// Length limits for every string field of the fence, applied only when a fence is present.
    /// </summary>
    private static bool HasBoundedFence(
        PosGiftCardOfflineFenceSnapshot fence)
        => IsBounded(fence.SnapshotSha256, 64) &&
           IsBounded(fence.FenceId, 64) &&
           IsBounded(fence.CardStableSyncId, 64) &&
           IsBounded(fence.NodeId, 128) &&
           IsBounded(fence.DeviceId, 128) &&
           IsBounded(fence.UserId, 64) &&
           IsBounded(fence.PermissionLeaseId, 64) &&
           IsBounded(fence.TokenSha256, 64);

    /// <summary>
    /// PreviousBalance is the balance before the operation; a null TransactionType means no
    /// transaction intent and no history entry, as for Deactivate.
    /// </summary>
    private sealed record GiftCardMutation(
        decimal PreviousBalance,
        PosGiftCardLedgerCardResult Card,
        string? TransactionType);
}
