/*
 * Checks the writer-authority and dependency-receipt parts of an operational command, and turns a
 * free-form refusal reason plus an optional HTTP status into a fixed disposition. The disposition
 * says whether the caller may retry, whether the outcome may already have committed, and whether
 * the user must act. Resolve tests its rules in a fixed order: exact reason lists, then
 * reason-pattern families, then transport failures, then keyword groups, and finally a
 * retry_bridge fallback. The validators pass fields to HybridEdgePosOrderCommandGuardV1 and
 * discard the results, so they only throw and never return anything.
 */
namespace DraviLin.Edge.Contracts.Commands
{
    public sealed record HybridEdgeOperationalAuthorityBinding(
        string Mode,
        string Writer,
        long AuthorityEpoch,
        string WriterProofSha256
    )
    {
        /// <summary>
        /// Only three mode and writer pairs pass. The epoch must be between 1 and 9007199254740991,
        /// the largest integer a double holds exactly. The actor is only checked for null.
        /// </summary>
        internal void Validate(HybridEdgeOperationalActorBinding actor)
        {
            ArgumentNullException.ThrowIfNull(actor);
            if (!((Mode == "BridgeOperational" && Writer == "Bridge")
                || (Mode == "CloudDirect" && Writer == "Cloud")
                || (Mode == "EmergencyCloud" && Writer == "Cloud"))
                || AuthorityEpoch <= 0
                || AuthorityEpoch > 9007199254740991L)
                throw new ArgumentException("The operational writer authority is invalid.");
            // The normalized value is discarded because the call is made only for its exception on
            // a malformed hash.
            _ = HybridEdgePosOrderCommandGuardV1.NormalizeSha256(WriterProofSha256, nameof(WriterProofSha256));
        }
    }

    public sealed record HybridEdgeOperationalDependencyReceipt(
        string OperationId,
        string ReceiptId,
        string? ResultSha256
    )
    {
        /// <summary>
        /// ResultSha256 is optional and is checked only when it is present, while the operation and
        /// receipt identities must always be valid.
        /// </summary>
        internal void Validate()
        {
            _ = HybridEdgePosOrderCommandGuardV1.NormalizeOperationId(OperationId, nameof(OperationId));
            _ = HybridEdgePosOrderCommandGuardV1.NormalizeDurableIdentity(ReceiptId, nameof(ReceiptId));
            if (ResultSha256 is not null)
                _ = HybridEdgePosOrderCommandGuardV1.NormalizeSha256(ResultSha256, nameof(ResultSha256));
        }
    }

    public sealed record HybridEdgeOperationalDisposition(
        string Code,
        string MessageKey,
        bool MayRetry,
        bool OutcomeMayHaveCommitted,
        bool RequiresUserAction
    );

    public static class HybridEdgeOperationalDispositionCatalog
    {
        /// <summary>
        /// Reasons that start with one of these prefixes keep their underscores in
        /// KernelCodeFromUnderscores, so they are never treated as kernel online-boundary codes.
        /// </summary>
        private static readonly string[] TransportReasonPrefixes =
        [
            "edge_",
            "local_",
            "pos_",
            "inventory_",
            "operational_",
            "hybrid_",
            "bridge_"
        ];

        public static HybridEdgeOperationalDisposition Resolve(
            string? reason,
            int? statusCode = null,
            bool requestStarted = true
        )
        {
            // A null or blank reason becomes operational_writer_unavailable. With no matching
            // status it reaches the "writer" keyword and resolves to retry_bridge.
            var normalized = string.IsNullOrWhiteSpace(reason)
                ? "operational_writer_unavailable"
                : reason.Trim().ToLowerInvariant();
            if (normalized == "accepted")
                return Create("accepted", false, false, false);

            // Exact refusals that only changed input can resolve map to correct_request, with no
            // retry and user action required.
            if (normalized is
                "customer_operational_no_change"
                or "edge_customer_update_no_change"
                or "edge_customer_update_customer_unavailable"
                or "edge_customer_update_phone_conflict"
                or "edge_customer_update_email_conflict"
                or "edge_order_customer_binding_order_unavailable"
                or "edge_order_customer_binding_order_terminal"
                or "edge_order_customer_binding_customer_unavailable"
                or "edge_order_customer_binding_no_change"
                or "order_customer_binding_delivery_with_courier"
                or "order_customer_account_binding_immutable"
            )
            {
                return Create("correct_request", false, false, true);
            }

            // Numbered POS table merge has refusal-specific stable kernel reasons. They are product
            // authority refusals, not transient operations that may be automatically retried.
            if (normalized.StartsWith("table_merge_refused_", StringComparison.Ordinal)
                || normalized is
                    "qr_table_transfer_requires_access_handoff"
                    or "qr_table_transfer_target_busy"
                    or "target-table-unavailable"
                    or "source-table-unavailable"
                    or "source-order-not-dine-in"
                    or "source-order-inactive"
                    or "dine-in-disabled"
                    or "table_move_table_unavailable"
                    or "table_move_current_state_unavailable"
            )
                return Create("correct_request", false, false, true);

            // This must come before the item_move_ prefix rule below, which would otherwise
            // classify it as correct_request.
            if (normalized == "item_move_order_changed")
                return Create("repair_conflict", false, false, true);

            // Because && binds tighter than ||, the lowercase-and-underscore check applies only to
            // item_move_ reasons. Any reason ending in _bridge_update_required matches whatever
            // its characters are.
            if (normalized.StartsWith("item_move_", StringComparison.Ordinal)
                && normalized.All(c => c is >= 'a' and <= 'z' or '_')
                || normalized.EndsWith("_bridge_update_required", StringComparison.Ordinal))
            {
                return Create("correct_request", false, false, true);
            }

            if (normalized.EndsWith("_subscription_ended", StringComparison.Ordinal))
                return Create("correct_request", false, false, true);

            if (normalized is "source-order-mismatch" or "source-table-mismatch" or "target-table-mismatch")
                return Create("repair_conflict", false, false, true);

            // For example, checkout_online_required becomes checkout-online-required and matches
            // here. pos_checkout_online_required keeps its underscores because of its transport
            // prefix, so it does not match.
            if (IsKernelOnlineBoundary(normalized) || IsKernelOnlineBoundary(KernelCodeFromUnderscores(normalized)))
            {
                return Create("correct_request", false, false, true);
            }

            // When the request was sent, a timeout or a gateway or server status may hide a
            // committed write. So it is reported as outcome_unknown without automatic retry. With
            // requestStarted false, these reasons fall through.
            if (requestStarted && (normalized is "timeout" or "network_error" or "invalid_payload"
                || statusCode is 408 or 425 or 500 or 502 or 503 or 504))
                return Create("outcome_unknown", false, true, true);
            // "authority" is removed first so that authority reasons do not match "auth". For
            // example, writer_authority_stale skips this rule and reaches retry_bridge below.
            if (ContainsAny(normalized.Replace("authority", "", StringComparison.Ordinal), "auth", "session", "lease", "role", "permission", "user_scope", "device_binding"))
                return Create("reauthenticate", true, false, true);
            // Reconciliation and drain states clear without the user, so the caller may retry and
            // needs no user action.
            if (ContainsAny(normalized, "reconcil", "drain", "sync_pending"))
                return Create("wait_for_writer", true, false, false);
            if (ContainsAny(normalized, "conflict", "version", "already_changed"))
                return Create("repair_conflict", false, false, true);
            if (ContainsAny(normalized, "read_only", "expired", "kill_switch", "offline_writes_disabled"))
                return Create("read_only", false, false, true);
            if (ContainsAny(normalized, "authority", "writer", "epoch", "fenc"))
                return Create("retry_bridge", true, false, false);
            // Client-error statuses, any remaining hyphenated kernel code and validation keywords
            // all need a changed request.
            if (statusCode is 400 or 404 or 409 or 415 or 422
                || IsKernelRefusalCode(normalized)
                || ContainsAny(normalized, "invalid", "validation", "unsupported", "not_registered", "not_offline"))
                return Create("correct_request", false, false, true);
            // An unrecognised reason is treated as a transient writer problem that may be retried.
            return Create("retry_bridge", true, false, false);
        }

        /// <summary>
        /// The message key is the code with a fixed prefix. For example, read_only becomes
        /// hybrid_edge.operation.read_only.
        /// </summary>
        private static HybridEdgeOperationalDisposition Create(
            string code,
            bool mayRetry,
            bool outcomeMayHaveCommitted,
            bool requiresUserAction
        ) => new(code, "hybrid_edge.operation." + code, mayRetry, outcomeMayHaveCommitted, requiresUserAction);


        /// <summary>
        /// Accepts only codes made of lowercase letters and hyphens that carry an online-only
        /// suffix, and rejects local- codes.
        /// </summary>
        private static bool IsKernelOnlineBoundary(string value)
        {
            return (value.EndsWith("-online-required", StringComparison.Ordinal)
                || value.EndsWith("-requires-online", StringComparison.Ordinal)
                || value.EndsWith("-online-only", StringComparison.Ordinal))
                    && !value.StartsWith("local-", StringComparison.Ordinal)
                    && value.All(c => c is >= 'a' and <= 'z' or '-');
        }

        /// <summary>
        /// Converts underscores to hyphens only when the reason has no hyphen and no transport
        /// prefix. Otherwise it returns the value unchanged.
        /// </summary>
        private static string KernelCodeFromUnderscores(string value)
        {
            return value.Contains('_', StringComparison.Ordinal)
                && !value.Contains('-', StringComparison.Ordinal)
                && !TransportReasonPrefixes.Any(prefix => value.StartsWith(prefix, StringComparison.Ordinal))
                    ? value.Replace('_', '-')
                    : value;
        }

        /// <summary>
        /// This is reached only after the keyword groups, so a hyphenated code containing
        /// "conflict" has already resolved to repair_conflict.
        /// </summary>
        private static bool IsKernelRefusalCode(string value)
        {
            return value.Contains('-', StringComparison.Ordinal)
                && !value.StartsWith("local-", StringComparison.Ordinal)
                && value.All(character => character is >= 'a' and <= 'z' or '-');
        }
        /// <summary>
        /// Uses ordinal substring matching, so short keywords such as "role" also match inside
        /// longer words.
        /// </summary>
        private static bool ContainsAny(string value, params string[] candidates) =>
            candidates.Any(candidate => value.Contains(candidate, StringComparison.Ordinal));
    }
}
