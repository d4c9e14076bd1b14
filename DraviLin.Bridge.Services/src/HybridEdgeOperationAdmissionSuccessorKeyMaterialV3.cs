/*
 * Bundles a key state and its key proof request into one record value.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOperationAdmissionSuccessorKeyMaterialV3(
    HybridEdgeOperationAdmissionKeyStateV3 State,
    HybridEdgeOperationAdmissionKeyProofRequestV3 Proof);
