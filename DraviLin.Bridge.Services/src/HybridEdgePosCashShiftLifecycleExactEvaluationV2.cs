/*
 * Pairs a command's kernel evidence with the POS kernel's cash-shift lifecycle result as one
 * immutable value, plus an optional timestamp that only an initializer or with-expression can set.
 * Equality and hashing compare all three fields, so two values with the same evidence and result
 * but different timestamps are unequal. ToString and Deconstruct expose only the two constructor
 * values.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosCashShiftLifecycleExactEvaluationV2 : IEquatable<HybridEdgePosCashShiftLifecycleExactEvaluationV2>
{
    private readonly HybridEdgeCommandKernelEvidenceV2 evidence;

    private readonly PosCashShiftLifecycleResult kernelResult;

    /// <summary>
    /// The public constructor leaves this null; a value appears only when an initializer or
    /// with-expression supplies one.
    /// </summary>
    private readonly DateTimeOffset? verifiedBusinessWideAbsentAtUtc;

    public HybridEdgePosCashShiftLifecycleExactEvaluationV2(HybridEdgeCommandKernelEvidenceV2 Evidence, PosCashShiftLifecycleResult KernelResult)
    {
        evidence = Evidence;
        kernelResult = KernelResult;
    }

    /// <summary>
    /// Checked in Equals so an instance only equals another of this exact type.
    /// </summary>
    private Type EqualityContract => typeof(HybridEdgePosCashShiftLifecycleExactEvaluationV2);

    public HybridEdgeCommandKernelEvidenceV2 Evidence
    {
        get
        {
            return evidence;
        }
        init
        {
            evidence = value;
        }
    }

    public PosCashShiftLifecycleResult KernelResult
    {
        get
        {
            return kernelResult;
        }
        init
        {
            kernelResult = value;
        }
    }

    internal DateTimeOffset? VerifiedBusinessWideAbsentAtUtc
    {
        get
        {
            return verifiedBusinessWideAbsentAtUtc;
        }
        init
        {
            verifiedBusinessWideAbsentAtUtc = value;
        }
    }

    public override string ToString()
    {
        var stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append("HybridEdgePosCashShiftLifecycleExactEvaluationV2");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack if printed
        // members recursively print each other.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Evidence = ");
        // The timestamp is not appended, so two unequal values can print the same text.
        builder.Append((object?)Evidence);
        builder.Append(", KernelResult = ");
        builder.Append((object?)KernelResult);
        return true;
    }

    public override int GetHashCode()
    {
        // Starts from the type's hash, then for each field multiplies the running total by the
        // same constant and adds that field's hash from its default comparer, which also handles
        // null fields.
        return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<HybridEdgeCommandKernelEvidenceV2>.Default.GetHashCode(evidence)) * -1521134295 + EqualityComparer<PosCashShiftLifecycleResult>.Default.GetHashCode(kernelResult)) * -1521134295 + EqualityComparer<DateTimeOffset?>.Default.GetHashCode(verifiedBusinessWideAbsentAtUtc)));
    }

    public bool Equals(HybridEdgePosCashShiftLifecycleExactEvaluationV2? other)
    {
        // Identical references return true at once; otherwise a null argument, a different type or
        // any differing field makes the result false.
        return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<HybridEdgeCommandKernelEvidenceV2>.Default.Equals(evidence, other.evidence) && EqualityComparer<PosCashShiftLifecycleResult>.Default.Equals(kernelResult, other.kernelResult) && EqualityComparer<DateTimeOffset?>.Default.Equals(verifiedBusinessWideAbsentAtUtc, other.verifiedBusinessWideAbsentAtUtc));
    }

    /// <summary>
    /// Copies all three fields, so a with-expression keeps the timestamp unless the expression
    /// reassigns it.
    /// </summary>
    private HybridEdgePosCashShiftLifecycleExactEvaluationV2(HybridEdgePosCashShiftLifecycleExactEvaluationV2 original)
    {
        evidence = original.evidence;
        kernelResult = original.kernelResult;
        verifiedBusinessWideAbsentAtUtc = original.verifiedBusinessWideAbsentAtUtc;
    }

    /// <summary>
    /// Yields only the two positional values; the timestamp is left out.
    /// </summary>
    public void Deconstruct(out HybridEdgeCommandKernelEvidenceV2 Evidence, out PosCashShiftLifecycleResult KernelResult)
    {
        Evidence = this.Evidence;
        KernelResult = this.KernelResult;
    }
}
