/*
 * Holds up to 100 store-credit customer ledgers that must all belong to one business. The
 * constructor checks the version, business, and size, then checks every ledger. The ledgers are
 * stored in a read-only wrapper, and the constructor throws ArgumentException on any violation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Versioned, tenant-bound, bounded store-credit detail read model.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosStoreCreditOperationalReadPayloadV1
{
    public const int CurrentContractVersion = 1;
    [JsonConstructor]
    public PosStoreCreditOperationalReadPayloadV1(int contractVersion, int businessId,
        IReadOnlyList<PosStoreCreditCustomerLedgerV1> ledgers)
    {
        // Only version 1 is accepted. An empty list is allowed, but more than 100 ledgers is not.
        if (contractVersion != CurrentContractVersion || businessId <= 0 || ledgers is null ||
            ledgers.Count > 100)
        {
            throw new ArgumentException("The store-credit operational read payload is invalid.");
        }
        // The checks and the stored collection share this array copy.
        var values = ledgers.ToArray();
        // A null ledger makes Any true, which short-circuits before the Select dereferences it.
        // Customer ids must be distinct and strictly ascending. For example, ids 2, 5, 9 pass, 5,
        // 2 fails the ordering check, and 2, 2 fails the distinct-count check.
        if (values.Any(ledger => ledger is null || ledger.BusinessId != businessId) ||
            values.Select(ledger => ledger.CustomerId).Distinct().Count() != values.Length ||
            !values.SequenceEqual(values.OrderBy(ledger => ledger.CustomerId)))
        {
            throw new ArgumentException("Store-credit ledgers must be tenant-bound, unique and sorted.",
                nameof(ledgers));
        }
        ContractVersion = contractVersion; BusinessId = businessId;
        // Wrapping the array stops callers from casting Ledgers back to a writable array.
        Ledgers = new System.Collections.ObjectModel.ReadOnlyCollection<PosStoreCreditCustomerLedgerV1>(values);
    }
    public int ContractVersion { get; }
    public int BusinessId { get; }
    public IReadOnlyList<PosStoreCreditCustomerLedgerV1> Ledgers { get; }
}
