/*
 * Immutable records carry a customer create: the snapshot it reads (state hash, feature flag,
 * existing contacts, authority), the contact it produced, and a result holding the disposition,
 * command and state hashes, version numbers and side-effect intents.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Security.Cryptography;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Customers;

public sealed record PosCustomerCreateSnapshot(
    string SnapshotHash,
    bool CustomerManagementEnabled,
    ImmutableArray<PosCustomerContactSnapshot> Contacts,
    PosCustomerCreateAuthoritySnapshot Authority);

public sealed record PosCustomerCreatedContact(
    string CustomerStableSyncId,
    string Name,
    string? Phone,
    string? Email,
    string? Address,
    bool IsActive,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Rejection fields and Contact are nullable, so one result shape covers both rejected and
/// completed creates.
/// </summary>
public sealed record PosCustomerCreateResult(
    PosCustomerCreateDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    long PreviousCustomerVersion,
    long ResultingCustomerVersion,
    PosCustomerCreatedContact? Contact,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents);
