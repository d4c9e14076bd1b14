/*
 * Two immutable records describe a lookup of an already accepted payment journal entry: the
 * request carries identity, idempotency and expected order revision with canonical payment JSON
 * bytes, and the result carries the stored receipt.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    internal sealed record HybridEdgeLocalCurrentPaymentJournalAcceptedLookupRequestV1(int BusinessId,
string NodeId,
string DeviceId,
string UserId,
int RoleVersion,
string OperationId,
string IdempotencyKey,
string CommandType,
string OrderStableSyncId,
long ExpectedOrderRevision,
DateTimeOffset CreatedAtUtc,
byte[] CanonicalPaymentJsonUtf8);

    internal sealed record
    HybridEdgeLocalCurrentPaymentJournalAcceptedLookupResultV1(string OperationId,
string IdempotencyKey,
string ReceiptId,
long LocalSequence,
string ResultSha256,
HybridEdgeLocalCurrentPaymentResultEvidenceV1 ResultEvidence,
byte[] CanonicalLocalResultJsonUtf8 = null)

    {
        /// <summary>
        /// The append result keeps only the receipt id, local sequence and result hash, and drops
        /// the evidence and the canonical result JSON.
        /// </summary>
        internal HybridEdgeLocalCurrentPaymentJournalAppendResultV1 AsExactDuplicate()
        {
            return new HybridEdgeLocalCurrentPaymentJournalAppendResultV1(HybridEdgeLocalCurrentPaymentJournalAppendOutcomeV1.ExactDuplicate,
            this.ReceiptId,
            this.LocalSequence,
            this.ResultSha256);
        }
    }
}
