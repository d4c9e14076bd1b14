namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Pairs the kernel's canonical input hash with its deterministic result hash. This record enforces
/// no format on either value.
/// </summary>
public sealed record HybridEdgeCommandKernelEvidenceV2(
    string KernelCanonicalInputHash,
    string DeterministicResultHash);
