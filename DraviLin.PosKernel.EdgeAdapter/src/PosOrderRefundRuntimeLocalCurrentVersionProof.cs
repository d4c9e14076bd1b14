/*
 * Pairs the previous and resulting order versions with the previous snapshot's hash.
 */
namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderRefundRuntimeLocalCurrentVersionProof(
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string PreviousSnapshotSha256);
