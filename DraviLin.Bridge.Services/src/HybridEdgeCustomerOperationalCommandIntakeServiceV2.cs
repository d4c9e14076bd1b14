/*
 * Admits offline customer and order-customer operations by routing each request by its operation
 * type to one of seven admission strategies, then handing it to a shared intake core.
 * TryAcceptAsync checks in a fixed order: a strategy exists and the host adapter matches, offline
 * writes are allowed for the command type, and the body parses. Only then does it call the core. A
 * core result counts as accepted only when it is complete, and any other outcome is turned into a
 * rejection whose reason uses this service's names. The strategies are built once in the
 * constructor and reused on every call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services
{
    /// <summary>
    /// Intake for customer/account operations and order-customer bindings.
    /// </summary>
    internal sealed class HybridEdgeCustomerOperationalCommandIntakeServiceV2
    {
        /// <summary>
        /// Read through GetConfiguration on every request rather than held as a snapshot, so a
        /// change to the offline-write settings affects the next call.
        /// </summary>
        private readonly ConfigurationService _configuration;
        private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
        private readonly HybridEdgeCustomerOperationalAdmissionStrategyV2 _customerUpdated;
        private readonly HybridEdgeCustomerOperationalAdmissionStrategyV2 _customerBalanceAdjusted;
        private readonly HybridEdgeCustomerOperationalAdmissionStrategyV2 _customerBalanceTransferred;
        private readonly HybridEdgeCustomerOperationalAdmissionStrategyV2 _orderCustomerBound;
        private readonly HybridEdgeCustomerOperationalAdmissionStrategyV2 _orderCustomerRebound;
        private readonly HybridEdgeCustomerOperationalAdmissionStrategyV2 _orderCustomerAccountTransferred;
        private readonly HybridEdgeCustomerOperationalAdmissionStrategyV2 _orderCustomerAccountTransferReversed;

        /// <summary>
        /// Each strategy's operation-type string must match its key in TryResolveStrategy, or that
        /// operation can never be reached. The optional stores are passed on as given, even when
        /// null.
        /// </summary>
        public HybridEdgeCustomerOperationalCommandIntakeServiceV2(
            ConfigurationService configuration,
            IHybridEdgePosCommandIntakeCoreV2 core,
            HybridEdgeCustomerOperationalArtifactAcquisitionV1 artifactAcquisition,
            HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 evaluator,
            HybridEdgeAggregateOverlayStoreV2 overlayStore,
            ILogger<HybridEdgeCustomerOperationalCommandIntakeServiceV2> logger,
            LocalCurrentOrderStore? localCurrentStore = null,
            LocalCashStore? localCash = null)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _core = core ?? throw new ArgumentNullException(nameof(core));
            _customerUpdated = new HybridEdgeCustomerOperationalAdmissionStrategyV2("customer.updated", artifactAcquisition, evaluator, overlayStore, logger, localCurrentStore);
            // Only the balance-adjustment strategy is given the cash store and the configuration.
            _customerBalanceAdjusted = new HybridEdgeCustomerOperationalAdmissionStrategyV2("customer.balance-adjusted", artifactAcquisition, evaluator, overlayStore, logger, localCurrentStore, localCash, configuration);
            _customerBalanceTransferred = new HybridEdgeCustomerOperationalAdmissionStrategyV2("customer.balance-transferred", artifactAcquisition, evaluator, overlayStore, logger, localCurrentStore);
            _orderCustomerBound = new HybridEdgeCustomerOperationalAdmissionStrategyV2("order.customer-bound", artifactAcquisition, evaluator, overlayStore, logger, localCurrentStore);
            _orderCustomerRebound = new HybridEdgeCustomerOperationalAdmissionStrategyV2("order.customer-rebound", artifactAcquisition, evaluator, overlayStore, logger, localCurrentStore);
            _orderCustomerAccountTransferred = new HybridEdgeCustomerOperationalAdmissionStrategyV2("order.customer-account-transferred", artifactAcquisition, evaluator, overlayStore, logger, localCurrentStore);
            _orderCustomerAccountTransferReversed = new HybridEdgeCustomerOperationalAdmissionStrategyV2("order.customer-account-transfer-reversed", artifactAcquisition, evaluator, overlayStore, logger, localCurrentStore);
        }

        internal async Task<HybridEdgeCustomerOperationalCommandIntakeResultV2> TryAcceptAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            cancellationToken.ThrowIfCancellationRequested();
            // The null check also settles the nullable out value for the compiler, so strategy can
            // be used safely below.
            if (!TryResolveStrategy(request, out var strategy) || strategy == null)
            {
                return HybridEdgeCustomerOperationalCommandIntakeResultV2.Rejected("customer_operational_operation_unsupported");
            }
            // Two gates must both pass: the configuration must allow the strategy's command type,
            // and the strategy's own descriptor must enable offline admission. Failing either
            // gives the same reason.
            if (!_configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(strategy.Descriptor.CommandType)
                || !strategy.Descriptor.OfflineAdmissionEnabled)
            {
                return HybridEdgeCustomerOperationalCommandIntakeResultV2.Rejected("customer_operational_offline_writes_disabled");
            }
            // The parsed value is thrown away. Parsing here only rejects a malformed body before
            // the core ever sees it.
            if (!HybridEdgeCustomerOperationalRequestParserV2.TryParse(request, out _))
            {
                return HybridEdgeCustomerOperationalCommandIntakeResultV2.Rejected("customer_operational_body_invalid");
            }
            var core = await _core.TryAcceptAsync(request, authenticatedLease, strategy, cancellationToken).ConfigureAwait(false);
            // An Accepted kind is still treated as a rejection unless it has a non-empty receipt
            // id, a positive local sequence and a 64-character hash. For example, Accepted with
            // LocalSequence 0 is rejected, and its reason comes from MapReason.
            if (core.Kind != HybridEdgePosCommandAdmissionKindV2.Accepted
                || string.IsNullOrEmpty(core.ReceiptId)
                || core.LocalSequence is not > 0 || core.ResultSha256 is not { Length: 64 })
            {
                // The core's AfterResponse is copied onto the rejection so the caller still gets
                // it.
                return HybridEdgeCustomerOperationalCommandIntakeResultV2.Rejected(MapReason(core)) with
                { AfterResponse = core.AfterResponse };
            }
            // Reading .Value is safe here because the pattern check above has already shown the
            // sequence is not null and is greater than 0.
            return HybridEdgeCustomerOperationalCommandIntakeResultV2.Accepted(core.ReceiptId, core.LocalSequence.Value, core.ResultSha256);
        }

        private bool TryResolveStrategy(HybridEdgeOperationIntakeRequestV2 request, out HybridEdgeCustomerOperationalAdmissionStrategyV2? strategy)
        {
            strategy = request.OperationType switch
            {
                "customer.updated" => _customerUpdated,
                "customer.balance-adjusted" => _customerBalanceAdjusted,
                "customer.balance-transferred" => _customerBalanceTransferred,
                "order.customer-bound" => _orderCustomerBound,
                "order.customer-rebound" => _orderCustomerRebound,
                "order.customer-account-transferred" => _orderCustomerAccountTransferred,
                "order.customer-account-transfer-reversed" => _orderCustomerAccountTransferReversed,
                _ => null
            };
            // A known operation type still fails when the host adapter does not match the request.
            return strategy != null && HybridEdgeCustomerOperationalHostAdapterV2.Matches(request);
        }

        private static string MapReason(HybridEdgePosCommandIntakeCoreResultV2 result)
        {
            // RequiresOnline takes precedence: this reason is returned whatever the core's Reason
            // says.
            if (result.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline) return "customer_operational_signed_snapshot_unavailable";
            // Only offline_writes_disabled is renamed. journal_conflict and every other reason
            // pass through unchanged, a null reason included.
            return result.Reason switch
            {
                "offline_writes_disabled" => "customer_operational_offline_writes_disabled",
                "journal_conflict" => "journal_conflict",
                _ => result.Reason
            };
        }
    }
}
