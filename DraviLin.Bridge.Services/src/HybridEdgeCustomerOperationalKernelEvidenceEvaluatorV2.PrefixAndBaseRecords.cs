/*
 * Defines private records that the customer evidence evaluator passes between its steps, each
 * pairing a primary customer with an optional target one, or attaching customer account facts to
 * an order state.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    private sealed partial record CustomerCurrentPrefixV2;

    /// <summary>
    /// Target defaults to null, so a plan can be built from the primary prefix alone.
    /// </summary>
    private sealed record CustomerCurrentPrefixPlanV2(
        CustomerCurrentPrefixV2 Primary,
        CustomerCurrentPrefixV2? Target = null);

    /// <summary>
    /// TargetStableSyncId defaults to null, so a primary-only set needs one argument.
    /// </summary>
    private sealed record CustomerStableTargetsV2(
        string PrimaryStableSyncId,
        string? TargetStableSyncId = null);

    private sealed record CustomerLocalCreateBasesV2(
        HybridEdgeLocalCustomerContactV1 Primary,
        HybridEdgeLocalCustomerContactV1 Target)
    {
        /// <summary>
        /// Compares ids ordinally, so case matters; Primary is checked first and wins if both
        /// contacts share the id, and null means neither matches.
        /// </summary>
        internal HybridEdgeLocalCustomerContactV1? For(string customerStableSyncId)
        {
            var primary = Primary;
            if (primary is not null && string.Equals(
                primary.Contact.CustomerStableSyncId,
                customerStableSyncId,
                StringComparison.Ordinal))
            {
                return primary;
            }

            var target = Target;
            return target is not null && string.Equals(
                target.Contact.CustomerStableSyncId,
                customerStableSyncId,
                StringComparison.Ordinal)
                ? target
                : null;
        }
    }

    /// <summary>
    /// Has the same fields as OrderCustomerBaseV2 but is a distinct record type, so the compiler
    /// rejects one where the other is expected and the two never compare equal.
    /// </summary>
    private sealed record OrderCustomerCurrentStateV2(
        HybridEdgeCurrentOrderStateV1 OrderState,
        string CustomerStableSyncId,
        bool? HasActiveCustomerAccountCharge,
        ImmutableHashSet<string> CustomerAccountSettlementPaymentSourceOperationIds);

    private sealed record OrderCustomerBaseV2(
        HybridEdgeCurrentOrderStateV1 OrderState,
        string CustomerStableSyncId,
        bool? HasActiveCustomerAccountCharge,
        ImmutableHashSet<string> CustomerAccountSettlementPaymentSourceOperationIds);

    private sealed partial record OrderCustomerSignedBaseResolutionV2(
        OrderCustomerBaseV2? Base,
        bool HasExactTargetedRead);
}
