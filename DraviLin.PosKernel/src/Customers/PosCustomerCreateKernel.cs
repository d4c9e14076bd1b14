/*
 * Decides offline whether a customer-creation command may be accepted. The result carries a
 * disposition, an optional refusal code, hashes and, on acceptance, the created contact and one
 * side-effect intent. Evaluate checks in a fixed order: input shape, exact engine and contract
 * versions, and context and snapshot validity. It then checks module and branch, permission, field
 * normalization, version and uniqueness against the snapshot contacts. The command and pre-state
 * hashes are computed only after the inputs prove well formed, so the earliest refusals carry no
 * hashes. The phone and email key functions are public, so stored keys and new commands can be
 * compared on the same normalization.
 */
using System.Collections.Immutable;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Customers;

public static class PosCustomerCreateKernel
{
    public const string EngineVersion = "pos-customer-create-kernel-v1";
    public const string ContractVersion = "pos-customer-create-v1";

    public static PosCustomerCreateResult Evaluate(
        PosKernelExecutionContext context,
        PosCustomerCreateCommand command,
        PosCustomerCreateSnapshot snapshot)
    {
        // A null context, command, snapshot or authority, or a default Contacts array, is refused
        // before any hashing, so NonAccepted leaves every hash null.
        if (!HasStructuralInput(context, command, snapshot))
            return NonAccepted(PosCustomerCreateDisposition.Rejected, null, null,
                "invalid-kernel-input", "Customer kernel input is invalid.");
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal)
            || !string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return Reject(null, null, "kernel-version-mismatch", "Customer kernel version is not exact.");
        if (!HasValidContext(context) || !HasValidSnapshot(snapshot))
            return Reject(null, null, "invalid-snapshot", "Signed customer snapshot is invalid.");

        // Covers the raw fields as submitted, before normalization, so the hash reflects exactly
        // what the caller sent.
        var commandHash = Hash(new
        {
            command.CustomerStableSyncId,
            command.ExpectedCustomerVersion,
            command.Name,
            command.Phone,
            command.Email,
            command.Address,
            command.IsActive
        });
        var preStateHash = Hash(new { context, snapshot });
        if (!context.Policy.PosModuleEnabled || !snapshot.CustomerManagementEnabled)
            return Reject(commandHash, preStateHash, "customer-module-disabled",
                "Customer management is disabled.");
        // Any branch id, even a valid one, defers the decision to online evaluation instead of
        // rejecting it.
        if (context.BranchId != null)
            return NonAccepted(PosCustomerCreateDisposition.RequiresOnlineEvaluation,
                commandHash, preStateHash, "branch-customer-create-unsupported",
                "Branch-scoped customer creation requires online evaluation.");
        if (!snapshot.Authority.CanViewCustomerAccounts)
            return Reject(commandHash, preStateHash, "permission-denied",
                "Principal cannot create customers.");
        // Normalization succeeds only when every field is already canonical, so a non-canonical
        // command is rejected rather than silently rewritten.
        if (!TryNormalizeCommand(command, out var normalized))
            return Reject(commandHash, preStateHash, "invalid-customer",
                "Customer contact fields are invalid.");
        // Checked after normalization, so a command that is both malformed and versioned reports
        // invalid-customer.
        if (command.ExpectedCustomerVersion != 0)
            return Reject(commandHash, preStateHash, "customer-version-mismatch",
                "Customer creation requires aggregate version zero.");
        if (snapshot.Contacts.Any(contact => string.Equals(contact.CustomerStableSyncId,
            normalized.CustomerStableSyncId, StringComparison.Ordinal)))
            return Reject(commandHash, preStateHash, "customer-stable-id-conflict",
                "Customer stable identity already exists.");
        // Conflicts are tested in order: stable id, then phone key, then email key, and the first
        // match decides the code. A command without a phone or email never conflicts on that key.
        var phoneKey = NormalizePhoneSearchKey(normalized.Phone);
        if (phoneKey != null && snapshot.Contacts.Any(contact => string.Equals(contact.PhoneSearchKey,
            phoneKey, StringComparison.Ordinal)))
            return Reject(commandHash, preStateHash, "customer-phone-conflict",
                "Customer phone already exists.");
        var emailKey = NormalizeEmailSearchKey(normalized.Email);
        if (emailKey != null && snapshot.Contacts.Any(contact => string.Equals(contact.EmailSearchKey,
            emailKey, StringComparison.Ordinal)))
            return Reject(commandHash, preStateHash, "customer-email-conflict",
                "Customer email already exists.");

        var created = new PosCustomerCreatedContact(normalized.CustomerStableSyncId, normalized.Name,
            normalized.Phone, normalized.Email, normalized.Address, normalized.IsActive,
            context.CreatedAtUtc);
        var intent = ImmutableArray.Create(new PosSideEffectIntent("customer.created",
            normalized.CustomerStableSyncId));
        // Combines both input hashes with the accepted disposition, the version step from 0 to 1,
        // the created contact and the intent.
        var resultHash = Hash(new
        {
            commandHash,
            preStateHash,
            Disposition = PosCustomerCreateDisposition.Accepted.ToString(),
            PreviousCustomerVersion = 0L,
            NewCustomerVersion = 1L,
            Contact = created,
            SideEffectIntents = intent
        });

        return new PosCustomerCreateResult(PosCustomerCreateDisposition.Accepted, null, null,
            commandHash, preStateHash, resultHash, 0, 1, created, intent);
    }

    /// <summary>
    /// Keeps digits only and, past ten, the last ten: "+90 (532) 123-4567" gives "905321234567",
    /// which becomes "5321234567". Input with no digits yields null.
    /// </summary>
    public static string? NormalizePhoneSearchKey(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        return digits.Length == 0 ? null : digits.Length <= 10 ? digits : digits[^10..];
    }

    /// <summary>
    /// Trims, composes to Unicode form C and lower-cases invariantly, and null or blank gives null.
    /// HasValidSnapshot also applies it to stored keys, which must already equal their own
    /// normalization.
    /// </summary>
    public static string? NormalizeEmailSearchKey(string? email)
        => string.IsNullOrWhiteSpace(email) ? null
            : email.Trim().Normalize(NormalizationForm.FormC).ToLowerInvariant();

    private static bool TryNormalizeCommand(PosCustomerCreateCommand command,
        out PosCustomerCreateCommand normalized)
    {
        normalized = command;
        // Name is the only required field. Each helper fails when the input differs from its
        // trimmed, form C result, so " Ana" is rejected rather than trimmed.
        if (!IsCanonicalGuid(command.CustomerStableSyncId)
            || !TryText(command.Name, 100, required: true, out var name)
            || !TryText(command.Phone, 20, required: false, out var phone)
            || !TryEmail(command.Email, out var email)
            || !TryText(command.Address, 200, required: false, out var address)) return false;
        normalized = command with { Name = name, Phone = phone, Email = email, Address = address };
        return command == normalized;
    }

    private static bool TryEmail(string? value, out string? normalized)
    {
        normalized = null;
        if (!TryText(value, 100, required: false, out var text)) return false;
        if (text == null) return true;
        try
        {
            var address = new MailAddress(text);
            normalized = address.Address.ToLowerInvariant();
            return string.Equals(text, normalized, StringComparison.Ordinal);
        }
        catch (FormatException) { return false; }
    }

    private static bool TryText(string? value, int maximumLength, bool required, out string? normalized)
    {
        normalized = value?.Trim().Normalize(NormalizationForm.FormC);
        // An optional field may be null but not empty or blank: "" or "  " trims to empty, is set
        // to null and returns false because the original was not null.
        if (string.IsNullOrEmpty(normalized))
        {
            normalized = null;
            return !required && value == null;
        }
        // Beyond length and control characters, the original must equal its normalized form, so
        // surrounding spaces or decomposed accents fail.
        return normalized.Length <= maximumLength && !normalized.Any(char.IsControl)
               && string.Equals(value, normalized, StringComparison.Ordinal);
    }

    private static bool HasStructuralInput(PosKernelExecutionContext context,
        PosCustomerCreateCommand command, PosCustomerCreateSnapshot snapshot)
        => context != null && command != null && snapshot?.Authority != null
            && !snapshot.Contacts.IsDefault;

    /// <summary>
    /// The timestamp must have a zero offset, so a local-time value for the same instant still
    /// fails.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context)
        => context.BusinessId > 0 && context.BranchId is null or { Length: > 0 and <= 256 }
            && context.NodeId is { Length: > 0 and <= 128 }
            && PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(context.DeviceId)
            && IsCanonicalGuid(context.UserId) && IsCanonicalGuid(context.OperationId)
            && context.IdempotencyKey is { Length: > 0 and <= 128 }
            && context.CreatedAtUtc != default && context.CreatedAtUtc.Offset == TimeSpan.Zero;

    private static bool HasValidSnapshot(PosCustomerCreateSnapshot snapshot)
    {
        // HashSet.Add returns false on a repeat, so inside All a duplicate id, phone key or email
        // key invalidates the whole snapshot. Null keys are skipped and never collide.
        if (!IsSha(snapshot.SnapshotHash)) return false;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var phones = new HashSet<string>(StringComparer.Ordinal);
        var emails = new HashSet<string>(StringComparer.Ordinal);
        return snapshot.Contacts.All(contact => IsCanonicalGuid(contact.CustomerStableSyncId)
            && ids.Add(contact.CustomerStableSyncId)
            && (contact.PhoneSearchKey == null || (IsCanonicalPhoneKey(contact.PhoneSearchKey)
                && phones.Add(contact.PhoneSearchKey)))
            && (contact.EmailSearchKey == null || (string.Equals(contact.EmailSearchKey,
                NormalizeEmailSearchKey(contact.EmailSearchKey), StringComparison.Ordinal)
                && emails.Add(contact.EmailSearchKey))));
    }

    /// <summary>
    /// Matches the form NormalizePhoneSearchKey emits: one to ten digits.
    /// </summary>
    private static bool IsCanonicalPhoneKey(string value)
        => value.Length is > 0 and <= 10 && value.All(char.IsDigit);

    private static PosCustomerCreateResult Reject(string? commandHash, string? preStateHash,
        string code, string message)
        => NonAccepted(PosCustomerCreateDisposition.Rejected, commandHash, preStateHash, code, message);

    private static PosCustomerCreateResult NonAccepted(PosCustomerCreateDisposition disposition,
        string? commandHash, string? preStateHash, string code, string message)
    {
        var intents = ImmutableArray<PosSideEffectIntent>.Empty;
        // A result hash exists only when both input hashes do, that is, for refusals after the
        // validity checks. The refusal code is hashed and versions stay 0 to 0.
        var resultHash = commandHash == null || preStateHash == null ? null
            : Hash(new
            {
                commandHash, preStateHash, Disposition = disposition.ToString(), code,
                PreviousCustomerVersion = 0L, NewCustomerVersion = 0L, SideEffectIntents = intents
            });
        return new PosCustomerCreateResult(disposition, code, message, commandHash, preStateHash,
            resultHash, 0, 0, null, intents);
    }

    /// <summary>
    /// Serializes the anonymous object to JSON and takes the Sha256Hex of the
    /// DeterministicPayloadV1 built from it, so property names and values in each anonymous object
    /// shape the hash.
    /// </summary>
    private static string Hash(object value)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;

    /// <summary>
    /// Requires the lowercase hyphenated "D" form of a non-empty GUID. An uppercase GUID parses but
    /// fails the round-trip comparison.
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
        => value != null && Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty
            && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters.
    /// </summary>
    private static bool IsSha(string? value)
        => value?.Length == 64 && value.All(character
            => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
