namespace DraviLin.Edge.Contracts.Transport;

/// <summary>High-water sequence for one hybrid-admitted local origin.</summary>
public sealed record HybridEdgeOperationAdmissionDrainFenceEntryV3(
    string LocalDeviceId,
    long LastIssuedSequence);
