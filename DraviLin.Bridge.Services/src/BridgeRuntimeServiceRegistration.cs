using System.Net.Http;
using DraviLin.Bridge.EscPos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The registrations of what the Bridge runtime reaches after pairing: the operation database,
/// its stores and trust, the command journal and its dispatch lanes, the command intakes and
/// reads of the local-node host, the host itself and the runtime workers. A worker whose cycle
/// is handed in is registered once that cycle exists; an interface nothing implements stays
/// unregistered, so a service that requires it fails when it is resolved, naming it.
/// </summary>
internal static class BridgeRuntimeServiceRegistration
{
    /// <summary>The key of the durable trusted clock the operational clock anchors to.</summary>
    internal const string DurableClockKey = "durable";
    internal const string LocalCurrentPaymentsLane = "local-current-payments";
    internal const string LocalCashLane = "local-cash";
    internal const string GuestServiceLane = "guest-service";

    internal static void AddTo(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton(TimeProvider.System);
        AddCloudClients(services);
        AddTrustAndStores(services);
        AddCommandJournal(services);
        AddCommandIntakes(services);
        AddReads(services);
        AddLocalNodeHost(services);
        AddWorkers(services);
    }

    /// <summary>The named cloud clients; like the capability-lease client, none follows a redirect.</summary>
    private static void AddCloudClients(IServiceCollection services)
    {
        HybridEdgeOfflineCapabilityLeaseCloudHttpClientRegistrationV2.AddTo(services);
        HybridEdgeBusinessListClient.AddTo(services);
        foreach (var name in new[]
        {
            HybridEdgeBundleCloudDeliveryClient.HttpClientName,
            HybridEdgeLocalCurrentOrderHistoryCloudClientV1.ClientName,
            HybridEdgeCloudOrderHeadPollerV1.ClientName,
            HybridEdgeCommandStatusInquiryCloudClientV2.HttpClientName,
            "CloudAsync",
        })
        {
            services.AddHttpClient(name)
                .ConfigurePrimaryHttpMessageHandler(static () => new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
                .RedactLoggedHeaders(["Authorization", "X-Bridge-Device-Token"]);
        }
    }

    private static void AddTrustAndStores(IServiceCollection services)
    {
        services.AddSingleton(_ => HybridEdgeBundleTrustProvider.LoadRuntime());
        services.AddSingleton(p => p.GetRequiredService<HybridEdgeBundleTrustProvider>().KeyRing);
        services.AddSingleton(p => p.GetRequiredService<HybridEdgeBundleTrustProvider>().CreateVerifier(p.GetRequiredService<TimeProvider>()));
        services.AddSingleton(_ => HybridEdgeOfflineCapabilityLeaseTrustProvider.LoadRuntime());
        services.AddSingleton(p => new HybridEdgeCommandDispatchResponseVerifierV2(p.GetRequiredService<HybridEdgeBundleTrustKeyRing>()));
        services.AddSingleton(p => new HybridEdgeFullOfflineShiftAuthorityVerifierV1(p.GetRequiredService<HybridEdgeBundleTrustProvider>()));
        services.AddSingleton(p => new HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1(p.GetRequiredService<HybridEdgeBundleTrustProvider>()));
        services.AddSingleton<HybridEdgeOperationAdmissionBundleTrustV3>();
        services.AddSingleton<IHybridEdgeOperationAdmissionServerTrustV3>(p => p.GetRequiredService<HybridEdgeOperationAdmissionBundleTrustV3>());
        services.AddSingleton(p => new HybridEdgeOfflineUserProvisionProofVerifier(p.GetRequiredService<HybridEdgeBundleVerifier>()));
        services.AddSingleton(p => new HybridEdgeOfflineUserSetAuthorityResolver(
            p.GetRequiredService<HybridEdgeBundleAcquisitionRequestFactory>(), p.GetRequiredService<ILocalNodeEdgeBundleAcquisition>()));

        // The operational clock anchors to the durable trusted clock under DurableClockKey.
        services.AddSingleton(p =>
        {
            var configuration = p.GetRequiredService<ConfigurationService>();
            var simpleTrust = p.GetRequiredService<HybridEdgeSimpleTrustPolicy>();
            return new HybridEdgeLocalOperationalClock(
                () =>
                {
                    var current = configuration.GetConfiguration();
                    return new HybridEdgeOperationalClockIdentity(
                        current.BusinessId ?? 0,
                        current.DeviceId ?? Guid.Empty,
                        current.LocalNode?.NodeId ?? string.Empty,
                        configuration.GetLocalNodeDatabasePath());
                },
                p.GetRequiredService<TimeProvider>(),
                p.GetRequiredKeyedService<IHybridEdgeBundleClockHighWater>(DurableClockKey),
                p.GetRequiredKeyedService<IHybridEdgeBundleClockVerifiedTimeObserver>(DurableClockKey),
                isSimpleTrustActive: () => simpleTrust.IsActive);
        });
        services.AddSingleton<IHybridEdgeBundleClockHighWater>(p => p.GetRequiredService<HybridEdgeLocalOperationalClock>());
        services.AddSingleton<IHybridEdgeBundleClockVerifiedTimeObserver>(p => p.GetRequiredService<HybridEdgeLocalOperationalClock>());
        services.AddKeyedSingleton(DurableClockKey, (p, _) => new HybridEdgeDurableBundleClockHighWater(
            p.GetRequiredService<LocalNodeDatabaseService>(), p.GetRequiredService<TimeProvider>()));
        services.AddKeyedSingleton<IHybridEdgeBundleClockHighWater>(DurableClockKey, (p, k) => p.GetRequiredKeyedService<HybridEdgeDurableBundleClockHighWater>(k));
        services.AddKeyedSingleton<IHybridEdgeBundleClockVerifiedTimeObserver>(DurableClockKey, (p, k) => p.GetRequiredKeyedService<HybridEdgeDurableBundleClockHighWater>(k));

        // The operation database and the file stores beside it in the local-node folder.
        services.AddSingleton(p => new LocalNodeDatabaseService(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<ILogger<LocalNodeDatabaseService>>(),
            p.GetRequiredService<HybridEdgeCommandDispatchResponseVerifierV2>()));
        services.AddSingleton(p => new LocalNodeEdgeBundleCacheStore(
            p.GetRequiredService<LocalNodeDatabaseService>(), p.GetRequiredService<ConfigurationService>()));
        services.AddSingleton(p => new HybridEdgeOfflineUserVerifierStore(LocalNodePath(p)));
        services.AddSingleton(p => new HybridEdgeFullOfflineShiftAuthorityStoreV1(
            LocalNodePath(p), p.GetRequiredService<HybridEdgeFullOfflineShiftAuthorityVerifierV1>()));
        services.AddSingleton(p => new HybridEdgeFullOfflineRegisterOpenAuthorityStoreV1(
            LocalNodePath(p), p.GetRequiredService<HybridEdgeFullOfflineRegisterOpenAuthorityVerifierV1>()));
        services.AddSingleton(p => new HybridEdgeOfflineCapabilityLeaseStateStoreV2(
            LocalNodePath(p), p.GetRequiredService<IHybridEdgeBundleClockHighWater>()));
        services.AddSingleton(p => new HybridEdgeOfflineCashRegisterFenceStateStoreV2(
            LocalNodePath(p), p.GetRequiredService<IHybridEdgeBundleClockHighWater>()));
        services.AddSingleton(p => new HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorStoreV1(LocalNodePath(p)));

        services.AddSingleton<HybridEdgeSimpleTrustPolicy>();
        services.AddSingleton<HybridEdgeCloudConnectivityState>();
        services.AddSingleton<BridgeCloudClock>();
        services.AddSingleton<BridgeSubscriptionStanding>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton(p => new BridgeUpdateQuietTime(p.GetRequiredService<TimeProvider>()));
        services.AddSingleton(p => new BridgeUpdateDowntime(
            p.GetRequiredService<LocalNodeDatabaseService>().OpenConnectionAsync,
            p.GetRequiredService<ILogger<BridgeUpdateDowntime>>(),
            p.GetRequiredService<TimeProvider>()));
        services.AddSingleton(_ => BridgeRuntimeEnvironment.ResolveRuntimeDescriptorFromEnvironment());
        services.AddSingleton<IRawPrintTransport>(p => new BridgeUpdateQuietTimePrintTransport(
            RawPrintTransportFactory.CreateFromEnvironment(p.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(RawPrintTransportFactory))),
            p.GetRequiredService<BridgeUpdateQuietTime>()));
        services.AddSingleton<LocalNodeEventBroadcastService>();
        services.AddSingleton<LocalNodeDatabaseAccessGate>();
        services.AddSingleton<HybridEdgeAggregateOverlayProtectorV2>();
        services.AddSingleton<IHybridEdgeAggregateOverlayProtectorV2>(p => p.GetRequiredService<HybridEdgeAggregateOverlayProtectorV2>());
        services.AddSingleton<HybridEdgeAggregateOverlayAuthorityProofProtectorV2>();
        services.AddSingleton<IHybridEdgeAggregateOverlayAuthorityProofProtectorV2>(p => p.GetRequiredService<HybridEdgeAggregateOverlayAuthorityProofProtectorV2>());
        services.AddSingleton<HybridEdgeCommandJournalV2Protector>();
        services.AddSingleton<IHybridEdgeCommandJournalV2Protector>(p => p.GetRequiredService<HybridEdgeCommandJournalV2Protector>());
        services.AddSingleton(p => new HybridEdgeAggregateOverlayStoreV2(
            p.GetRequiredService<LocalNodeDatabaseService>(),
            p.GetRequiredService<IHybridEdgeAggregateOverlayProtectorV2>(),
            p.GetRequiredService<TimeProvider>(),
            p.GetRequiredService<IHybridEdgeCommandJournalV2Protector>(),
            p.GetRequiredService<IHybridEdgeAggregateOverlayAuthorityProofProtectorV2>(),
            p.GetRequiredService<LocalNodeEventBroadcastService>()));
        services.AddSingleton(p => new HybridEdgeExternalOrderProjectionOverlayStoreV1(
            p.GetRequiredService<LocalNodeDatabaseService>(), p.GetRequiredService<IHybridEdgeAggregateOverlayProtectorV2>()));
        services.AddSingleton<HybridEdgePosOrderDiscountOverlayProtectorV2>();
        services.AddSingleton<IHybridEdgePosOrderDiscountOverlayProtectorV2>(p => p.GetRequiredService<HybridEdgePosOrderDiscountOverlayProtectorV2>());
        // One discount store: the ledger artifact provider's observer and the canonicalization
        // worker's cycle, validated by the start-up preflight.
        services.AddSingleton(p => new HybridEdgePosOrderDiscountOverlayStoreV2(
            p.GetRequiredService<LocalNodeDatabaseService>(),
            p.GetRequiredService<IHybridEdgePosOrderDiscountOverlayProtectorV2>(),
            p.GetRequiredService<IHybridEdgeCommandJournalV2Protector>(),
            p.GetRequiredService<TimeProvider>(),
            p.GetRequiredService<LocalNodeEdgeBundleCacheStore>(),
            p.GetRequiredService<HybridEdgeBundleVerifier>()));
        services.AddSingleton<IHybridEdgePosOrderDiscountCanonicalizationObserverV2>(p => p.GetRequiredService<HybridEdgePosOrderDiscountOverlayStoreV2>());
        services.AddSingleton<HybridEdgePosInventoryOrderLifecycleOverlayStoreV2>();
        // Orders applied from cloud history release their cloud-behind marks and reach the stream.
        services.AddSingleton(p =>
        {
            var store = ActivatorUtilities.CreateInstance<LocalCurrentOrderStore>(p);
            store.BindHistoryApplied(p.GetRequiredService<HybridEdgeCloudBehindOrderMarksV1>());
            return store;
        });
        services.AddSingleton<ILocalCurrentOrderStore>(p => p.GetRequiredService<LocalCurrentOrderStore>());
        services.AddSingleton<LocalCashStore>();
        services.AddSingleton<LocalInventoryCountStore>();
        services.AddSingleton<HybridEdgeCustomerContactStore>();
        services.AddSingleton<HybridEdgeCloudBehindOrderMarksV1>();
        services.AddSingleton(p => new HybridEdgeCloudBehindFloorObserverV1(
            p.GetRequiredService<HybridEdgeCloudBehindOrderMarksV1>,
            p.GetRequiredService<LocalCurrentOrderStore>,
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<ILoggerFactory>().CreateLogger<HybridEdgeCloudBehindFloorObserverV1>()));
        services.AddSingleton<HybridEdgePosOrderItemAddCampaignLedgerStoreV1>();
        services.AddSingleton(p => new HybridEdgeLocalOperationBoundPrintJobStoreV1(p.GetRequiredService<LocalNodeDatabaseService>()));
        services.AddSingleton<HybridEdgeLocalOperationBoundPrintDispatcherV1>(p => new(
            p.GetRequiredService<LocalNodeDatabaseService>(),
            p.GetRequiredService<HybridEdgeLocalOperationBoundPrintJobStoreV1>(),
            new HybridEdgeLocalOperationBoundPrintDispatchAdmissionV1(
                p.GetRequiredService<ConfigurationService>(),
                new HybridEdgeLocalOperationBoundPrintShiftAuthorityProofSourceV1(p.GetRequiredService<HybridEdgeFullOfflineShiftAuthorityStoreV1>())),
            new HybridEdgeLocalOperationBoundPrintExecutorV1(p.GetRequiredService<PrintJobService>(), p.GetRequiredService<IRawPrintTransport>()),
            p.GetRequiredService<TimeProvider>()));
        services.AddSingleton(p => new HybridEdgePosPaymentValueLedgerStoreV1(
            p.GetRequiredService<LocalNodeDatabaseService>(),
            p.GetRequiredService<TimeProvider>(),
            p.GetRequiredService<ILocalNodeEdgeBundleAcquisition>()));
        services.AddSingleton<HybridEdgePosPaymentPreparedAuthorityStoreV2>();
        services.AddSingleton<HybridEdgePosOrderPreparedGenerationStoreV2>();
        services.AddSingleton<IHybridEdgePosOrderCreatePrefetchServiceV2, HybridEdgePosOrderCreatePrefetchServiceV2>();
        services.AddSingleton<HybridEdgeFullOfflineRegisterOpenActivationStoreV1>();
        services.AddSingleton<HybridEdgeLanProofReplayStore>();
        services.AddSingleton<HybridEdgeLanSessionStore>();
        services.AddSingleton<IHybridEdgeLanPrincipalSessionResolver>(p => p.GetRequiredService<HybridEdgeLanSessionStore>());
        services.AddSingleton<HybridEdgeManagedLanGatewayEvidenceStore>();
        services.AddSingleton<HybridEdgeManagedLanGatewaySecret>();
        services.AddSingleton(p => new HybridEdgeManagedLanGatewayStatusProvider(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<HybridEdgeManagedLanGatewayEvidenceStore>(),
            p.GetRequiredService<TimeProvider>()));
        services.AddSingleton<HybridEdgeWriterAuthorityEvidenceStore>();
        services.AddSingleton<HybridEdgeVerifiedLeaderResolver>();
        services.AddSingleton<HybridEdgeBranchAuthoritySourceVerifier>();
        services.AddSingleton<HybridEdgeBranchAuthorityStore>();
        services.AddSingleton<HybridEdgeBranchAuthorityRenewalState>();
        services.AddSingleton<HybridEdgeBundleCacheAccess>();
        services.AddSingleton<IHybridEdgeBundleCacheAccess>(p => p.GetRequiredService<HybridEdgeBundleCacheAccess>());
        HybridEdgeBundleRuntimeRegistration.AddTo(services);
        services.AddSingleton<BridgeGuestServiceStore>();
        services.AddSingleton<BridgeGuestServiceFollower>();
        services.AddSingleton<HybridEdgeLegacyOperationDiscardService>(p => new(
            p.GetRequiredService<LocalNodeDatabaseService>(),
            p.GetRequiredService<LocalNodeIdentityDatabaseService>(),
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<HybridEdgePreActivationRecoveryState>(),
            p.GetRequiredService<TimeProvider>(),
            p.GetRequiredService<ILogger<HybridEdgeLegacyOperationDiscardService>>()));
    }

    /// <summary>
    /// The command journal with its evaluators and verified side effects, the cloud dispatch
    /// lanes and their wake signals, and the start-up recoveries that run over them.
    /// </summary>
    private static void AddCommandJournal(IServiceCollection services)
    {
        // Kernel evidence: the transactional evaluator over every command family.
        services.AddSingleton<HybridEdgePosOrderCreateKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderItemAddKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderItemCancelKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderItemQuantityKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderItemNoteKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderItemOptionsKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderItemComplimentaryKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderNoteKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderDiscountRuntimeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderDiscountPriorEvidenceComposerV2>();
        services.AddSingleton<HybridEdgePosOrderDiscountKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderCampaignKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderGuestCountKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderMenuAmendKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderOperationalStateKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderRefundKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosOrderTableTransferKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosTableOperationalStateKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosPaymentManualKernelAdapterV2>();
        services.AddSingleton<HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosPaymentCashKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosPaymentRefundKernelEvidenceEvaluator>();
        services.AddSingleton<HybridEdgePosPaymentAggregateTransitionEvaluatorV2>();
        services.AddSingleton<IHybridEdgePosPaymentAggregateTransitionEvaluatorV2>(p => p.GetRequiredService<HybridEdgePosPaymentAggregateTransitionEvaluatorV2>());
        services.AddSingleton<HybridEdgePosCashShiftLifecycleKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosCashMovementKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosKitchenItemWorkflowKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosInventoryLocalAvailabilityMaterializerV2>();
        services.AddSingleton<HybridEdgePosKitchenLinkedInventoryLifecycleMaterializerV2>();
        services.AddSingleton<HybridEdgePosOrderItemCancelLinkedInventoryLifecycleMaterializerV2>();
        services.AddSingleton<HybridEdgePosOrderItemMutationLinkedInventoryLifecycleMaterializerV2>();
        services.AddSingleton<HybridEdgePosInventoryStockMutationKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePosInventoryOrderLifecycleKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgeCustomerCreateKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2>();
        services.AddSingleton<HybridEdgePurchaseDocumentEvaluator>();
        services.AddSingleton<HybridEdgePosCommandKernelEvidenceEvaluatorV2>();
        services.AddSingleton<IHybridEdgeCommandJournalV2KernelEvidenceEvaluator>(p => p.GetRequiredService<HybridEdgePosCommandKernelEvidenceEvaluatorV2>());

        // Verified side effects, behind the local-current order decorator.
        services.AddSingleton<HybridEdgePosOrderItemCancelAggregateTransitionVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosPaymentAggregateTransitionVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosCashShiftLifecycleVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosDeliveryLifecycleVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosKitchenItemWorkflowVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosInventoryStockMutationVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosOrderCampaignVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosInventoryOrderLifecycleVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosOrderRefundVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosOrderItemOptionsVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosCashMovementVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosOrderItemInventoryLifecycleVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosOrderItemNoteVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosOrderOperationalStateVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosPaymentRefundVerifiedSideEffectFactory>();
        services.AddSingleton<HybridEdgePosOrderMenuAmendVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosOrderItemComplimentaryVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosOrderGuestCountVerifiedSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgePosAggregateTransitionSideEffectFactoryV2>();
        services.AddSingleton<HybridEdgeLocalCurrentOrderVerifiedSideEffectFactoryV1>();
        services.AddSingleton<HybridEdgeLocalCurrentOrderVerifiedSideEffectDecoratorV1>();
        services.AddSingleton<IHybridEdgeCommandJournalV2VerifiedSideEffectFactory>(p => p.GetRequiredService<HybridEdgeLocalCurrentOrderVerifiedSideEffectDecoratorV1>());
        services.AddSingleton(p => new HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1(
            p.GetRequiredService<LocalNodeDatabaseService>(),
            p.GetRequiredService<HybridEdgeCurrentCashShiftStateResolver>(),
            p.GetRequiredService<HybridEdgePosPaymentCashContextServiceV2>(),
            p.GetRequiredService<LocalCashStore>()));
        services.AddSingleton<IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1>(p => p.GetRequiredService<HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1>());
        services.AddSingleton<IHybridEdgeLocalCurrentCashStateReaderV1>(p => p.GetRequiredService<HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1>());

        // Operation admission V3: the gate stays closed until an activation opens it.
        services.AddSingleton<HybridEdgeOperationAdmissionV3FactoryGate>();
        services.AddSingleton<IHybridEdgeOperationAdmissionV3SideEffectFactory>(p => p.GetRequiredService<HybridEdgeOperationAdmissionV3FactoryGate>());
        services.AddSingleton(p => new HybridEdgeOperationAdmissionV3Runtime(
            p.GetRequiredService<IHybridEdgeOperationAdmissionV3SideEffectFactory>(), p.GetRequiredService<HybridEdgeSimpleTrustPolicy>()));

        // Dispatch lanes: the signed commands' wake signal is the unkeyed one the intakes share.
        services.AddSingleton(HybridEdgeCommandDispatchWorkerOptions.Default);
        services.AddSingleton<IHybridEdgeCommandDispatchWakeSignal>(p => new HybridEdgeCommandDispatchWakeSignal(p.GetRequiredService<TimeProvider>()));
        foreach (var lane in new[] { LocalCurrentPaymentsLane, LocalCashLane, GuestServiceLane })
        {
            services.AddKeyedSingleton<IHybridEdgeCommandDispatchWakeSignal>(lane, (p, _) => new HybridEdgeCommandDispatchWakeSignal(p.GetRequiredService<TimeProvider>()));
        }
        services.AddSingleton(p => new BridgeSyncLaneWake(
            p.GetRequiredService<IHybridEdgeCommandDispatchWakeSignal>(),
            p.GetRequiredKeyedService<IHybridEdgeCommandDispatchWakeSignal>(LocalCurrentPaymentsLane),
            p.GetRequiredKeyedService<IHybridEdgeCommandDispatchWakeSignal>(LocalCashLane),
            p.GetRequiredKeyedService<IHybridEdgeCommandDispatchWakeSignal>(GuestServiceLane)));
        services.AddSingleton(p => new BridgeCloudRecoverySignal(
            p.GetRequiredService<BridgeSyncLaneWake>(), p.GetRequiredService<HybridEdgeCloudConnectivityState>()));
        services.AddSingleton<TimeProviderHybridEdgeCommandDispatchDelay>();
        services.AddSingleton<IHybridEdgeCommandDispatchDelay>(p => p.GetRequiredService<TimeProviderHybridEdgeCommandDispatchDelay>());
        services.AddSingleton<SystemHybridEdgeCommandDispatchJitterSource>();
        services.AddSingleton<IHybridEdgeCommandDispatchJitterSource>(p => p.GetRequiredService<SystemHybridEdgeCommandDispatchJitterSource>());
        services.AddSingleton<HybridEdgeCommandDispatchWorkerHealth>();

        services.AddSingleton<HybridEdgeCommandJournalV2ProtectedCashFenceGenerationReader>();
        services.AddSingleton<HybridEdgeCommandJournalV2ExactGenerationReader>();
        services.AddSingleton<IHybridEdgeCommandJournalV2ExactGenerationReader>(p => p.GetRequiredService<HybridEdgeCommandJournalV2ExactGenerationReader>());
        services.AddSingleton<HybridEdgeCommandJournalV2UnresolvedLeaseReader>();
        services.AddSingleton<IHybridEdgeOfflineCapabilityLeaseUnresolvedCommandReaderV2>(p => p.GetRequiredService<HybridEdgeCommandJournalV2UnresolvedLeaseReader>());
        services.AddSingleton<IHybridEdgeCommandJournalV2RuntimePolicyAdmission, HybridEdgeCommandJournalV2RuntimePolicyAdmission>();
        services.AddSingleton(p => new HybridEdgeCommandJournalV2Store(
            p.GetRequiredService<LocalNodeDatabaseService>(),
            p.GetRequiredService<IHybridEdgeCommandJournalV2Protector>(),
            HybridEdgeCommandJournalV2RegistryAdmission.Instance,
            p.GetRequiredService<IHybridEdgeCommandJournalV2ExactGenerationReader>(),
            p.GetRequiredService<IHybridEdgeCommandJournalV2KernelEvidenceEvaluator>(),
            p.GetRequiredService<HybridEdgeOfflineCapabilityLeaseStateStoreV2>(),
            p.GetRequiredService<LocalNodeEventBroadcastService>(),
            p.GetRequiredService<HybridEdgeOperationAdmissionV3Runtime>(),
            p.GetRequiredService<IHybridEdgeCommandJournalV2RuntimePolicyAdmission>(),
            p.GetRequiredService<HybridEdgeBranchAuthorityStore>(),
            p.GetRequiredService<HybridEdgeCommandDispatchWorkerOptions>(),
            p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseUnresolvedCommandReaderV2>(),
            p.GetRequiredService<HybridEdgeSimpleTrustPolicy>(),
            p.GetRequiredService<BridgeSyncLaneWake>(),
            p.GetRequiredService<IHybridEdgeCommandJournalV2VerifiedSideEffectFactory>(),
            timeProvider: p.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IHybridEdgeCommandDispatchStoreV2>(p => p.GetRequiredService<HybridEdgeCommandJournalV2Store>());
        services.AddSingleton<IHybridEdgeCommandDispatchAuthorityResolverV2, HybridEdgeCommandDispatchAuthorityResolverV2>();
        services.AddSingleton<IHybridEdgeLocalCurrentPaymentJournalV1>(p => p.GetRequiredService<HybridEdgeCommandJournalV2Store>());
        services.AddSingleton<HybridEdgeCommandJournalV2CommandStatusService>();
        services.AddSingleton(p => new HybridEdgeDeviceSessionTransitionCoordinator(p.GetRequiredService<HybridEdgeCommandJournalV2Store>()));
        services.AddSingleton(p => new HybridEdgeCommandStatusInquiryCloudClientV2(
            p.GetRequiredService<IHttpClientFactory>(), p.GetRequiredService<HybridEdgeBundleTrustKeyRing>()));
        services.AddSingleton<IHybridEdgeCommandStatusInquiryCloudClientV2>(p => p.GetRequiredService<HybridEdgeCommandStatusInquiryCloudClientV2>());
        services.AddSingleton<IHybridEdgeCommandCloudSenderV2>(p => new HybridEdgeCommandCloudSenderV2(
            p.GetRequiredService<IHttpClientFactory>(), p.GetRequiredService<HybridEdgeCommandDispatchResponseVerifierV2>()));
        services.AddSingleton<IHybridEdgeLocalCurrentPaymentCloudSenderV1>(p => new HybridEdgeLocalCurrentPaymentCloudSenderV1(p.GetRequiredService<IHttpClientFactory>()));
        services.AddSingleton<HybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1>();
        services.AddSingleton<IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1>(p => p.GetRequiredService<HybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1>());
        services.AddSingleton(p => new HybridEdgeCommandDispatcherV2(
            p.GetRequiredService<IHybridEdgeCommandDispatchStoreV2>(),
            p.GetRequiredService<IHybridEdgeCommandDispatchAuthorityResolverV2>(),
            p.GetRequiredService<IHybridEdgeCommandCloudSenderV2>(),
            p.GetRequiredService<IHybridEdgeCommandStatusInquiryCloudClientV2>(),
            p.GetRequiredService<IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1>(),
            paymentValueLedgerStore: p.GetRequiredService<HybridEdgePosPaymentValueLedgerStoreV1>(),
            dispatchWorkerOptions: p.GetRequiredService<HybridEdgeCommandDispatchWorkerOptions>(),
            logger: p.GetRequiredService<ILogger<HybridEdgeCommandDispatcherV2>>(),
            // A command the cloud took moved its copy on: the node's current state is fed again.
            acknowledged: () => p.GetRequiredService<HybridEdgeCloudOrderHeadPollerV1>().RequestFeedRefresh()));
        services.AddSingleton(p => new HybridEdgeLocalCurrentPaymentDispatcherV1(
            p.GetRequiredService<IHybridEdgeLocalCurrentPaymentJournalV1>(),
            p.GetRequiredService<IHybridEdgeLocalCurrentPaymentCloudSenderV1>(),
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<TimeProvider>()));
        services.AddSingleton<HybridEdgeBridgeOperationStartupRecovery>(p => new(
            p.GetRequiredService<HybridEdgeCommandJournalV2Store>(), p.GetRequiredService<HybridEdgeLocalOperationBoundPrintDispatcherV1>()));
        services.AddSingleton<HybridEdgeReceiptAdmissionQuarantineStartupRecoveryV1>();
        services.AddSingleton<HybridEdgeFencedPaymentStartupRecoveryV1>();
    }

    /// <summary>The command intakes of the local-node host, their leases, artifacts and strategies.</summary>
    private static void AddCommandIntakes(IServiceCollection services)
    {
        services.AddSingleton<HybridEdgeOfflineCapabilityLeaseRetentionGate>();
        services.AddSingleton<IHybridEdgeOfflineCapabilityLeaseRetentionGate>(p => p.GetRequiredService<HybridEdgeOfflineCapabilityLeaseRetentionGate>());
        services.AddSingleton(p => new HybridEdgeOfflineCapabilityLeaseRetentionServiceV2(
            p.GetRequiredService<HybridEdgeOfflineCapabilityLeaseStateStoreV2>(),
            p.GetRequiredService<HybridEdgeOfflineCashRegisterFenceStateStoreV2>(),
            p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseUnresolvedCommandReaderV2>(),
            p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseRetentionGate>(),
            logger: p.GetRequiredService<ILogger<HybridEdgeOfflineCapabilityLeaseRetentionServiceV2>>()));
        services.AddSingleton<IHybridEdgeOfflineCapabilityLeaseRetentionServiceV2>(p => p.GetRequiredService<HybridEdgeOfflineCapabilityLeaseRetentionServiceV2>());
        services.AddSingleton<HybridEdgeOfflineCapabilityCurrentParentAuthorityReader>();
        services.AddSingleton<IHybridEdgeOfflineCapabilityCurrentParentAuthorityReader>(p => p.GetRequiredService<HybridEdgeOfflineCapabilityCurrentParentAuthorityReader>());
        services.AddSingleton<IHybridEdgeOfflineCapabilityLeaseCloudClientV2>(p => new HybridEdgeOfflineCapabilityLeaseCloudClientV2(p.GetRequiredService<IHttpClientFactory>()));
        services.AddSingleton(p => new HybridEdgeCapabilityLeaseCallGovernor(moduleFlags: p.GetRequiredService<HybridEdgeBootstrapModuleFlags>()));
        services.AddSingleton(p =>
        {
            var clock = p.GetRequiredService<IHybridEdgeBundleClockHighWater>();
            var trust = p.GetRequiredService<HybridEdgeOfflineCapabilityLeaseTrustProvider>();
            var roster = p.GetRequiredService<HybridEdgeOfflineRosterLeaseService>();
            return new HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2(
                p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseCloudClientV2>(),
                () => trust.CreateTokenVerifierV2(clock),
                p.GetRequiredService<HybridEdgeOfflineCapabilityLeaseStateStoreV2>(),
                clock,
                p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseRetentionServiceV2>(),
                p.GetRequiredService<HybridEdgeBundleVerifier>(),
                p.GetRequiredService<HybridEdgeOfflineCashRegisterFenceStateStoreV2>(),
                p.GetRequiredService<IHybridEdgeBundleCacheAccess>(),
                p.GetRequiredService<IHybridEdgeOfflineCapabilityCurrentParentAuthorityReader>(),
                p.GetRequiredService<HybridEdgeCurrentCashShiftStateResolver>(),
                p.GetRequiredService<ILogger<HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>>(),
                p.GetRequiredService<HybridEdgeSimpleTrustPolicy>(),
                p.GetRequiredService<HybridEdgeCapabilityLeaseCallGovernor>(),
                roster.NotePrincipalRefused);
        });
        services.AddSingleton<IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>(p => p.GetRequiredService<HybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>());
        services.AddSingleton<HybridEdgePaymentCapabilityLeaseAcquisition>();
        services.AddSingleton<IHybridEdgePaymentCapabilityLeaseAcquisition>(p => p.GetRequiredService<HybridEdgePaymentCapabilityLeaseAcquisition>());
        services.AddSingleton<IHybridEdgePosOrderItemCancelCapabilityLeaseAcquisitionV2>(p => new HybridEdgePosOrderItemCancelCapabilityLeaseAcquisitionV2(p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>()));
        services.AddSingleton<IHybridEdgePosOrderItemQuantityCapabilityLeaseAcquisitionV2>(p => new HybridEdgePosOrderItemQuantityCapabilityLeaseAcquisitionV2(p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>()));
        services.AddSingleton<IHybridEdgePosOrderItemNoteCapabilityLeaseAcquisitionV2>(p => new HybridEdgePosOrderItemNoteCapabilityLeaseAcquisitionV2(p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>()));
        services.AddSingleton<HybridEdgeLocalOperationBoundPrintAuthorityResolverV1>();
        services.AddSingleton<IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1>(p => p.GetRequiredService<HybridEdgeLocalOperationBoundPrintAuthorityResolverV1>());
        services.AddSingleton<HybridEdgeFullOfflineShiftPrintAuthorityAdapterV1>();
        services.AddSingleton<HybridEdgeFullOfflineShiftAuthorityAdmissionV1>();
        services.AddSingleton<HybridEdgeShiftAuthorityRefreshCadenceV1>();
        services.AddSingleton<IHybridEdgeFullOfflineShiftAuthorityCloudClientV1, HybridEdgeFullOfflineShiftAuthorityCloudClientV1>();
        services.AddSingleton<HybridEdgeFullOfflineShiftAuthorityRuntimeV1>();
        services.AddSingleton<IHybridEdgeFullOfflineShiftAuthorityRuntimeV1>(p => p.GetRequiredService<HybridEdgeFullOfflineShiftAuthorityRuntimeV1>());
        services.AddSingleton<HybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1>();
        services.AddSingleton<IHybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1>(p => p.GetRequiredService<HybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1>());
        services.AddSingleton<HybridEdgeFullOfflineRegisterOpenPermitBackoffV2>();
        services.AddSingleton<IHybridEdgeFullOfflineRegisterOpenPermitCloudClientV2, HybridEdgeFullOfflineRegisterOpenPermitCloudClientV2>();
        services.AddSingleton(p => new HybridEdgeFullOfflineRegisterOpenPermitPoolV2(
            LocalNodePath(p),
            new HybridEdgeFullOfflineRegisterOpenPermitVerifierV2(p.GetRequiredService<HybridEdgeBundleTrustProvider>()),
            () => p.GetRequiredService<HybridEdgeSimpleTrustPolicy>().IsActive));
        services.AddSingleton<IHybridEdgeFullOfflineRegisterOpenPermitServiceV2, HybridEdgeFullOfflineRegisterOpenPermitServiceV2>();
        services.AddSingleton<HybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1>();
        services.AddSingleton<IHybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1>(p => p.GetRequiredService<HybridEdgeFullOfflineRegisterOpenAuthorityRuntimeV1>());
        services.AddSingleton<HybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1>();
        services.AddSingleton<HybridEdgeFullOfflineAuthorityLeaseResolver>();

        // Artifacts the intakes acquire from the edge bundles.
        services.AddSingleton<HybridEdgePosPaymentArtifactAcquisitionServiceV2>();
        services.AddSingleton<IHybridEdgePosPaymentArtifactAcquisitionServiceV2>(p => p.GetRequiredService<HybridEdgePosPaymentArtifactAcquisitionServiceV2>());
        services.AddSingleton<HybridEdgePosPaymentRefundArtifactAcquisitionService>();
        services.AddSingleton<IHybridEdgePosPaymentRefundArtifactAcquisitionService>(p => p.GetRequiredService<HybridEdgePosPaymentRefundArtifactAcquisitionService>());
        services.AddSingleton<HybridEdgePosCashShiftArtifactAcquisitionServiceV2>();
        services.AddSingleton<IHybridEdgePosCashShiftArtifactAcquisitionServiceV2>(p => p.GetRequiredService<HybridEdgePosCashShiftArtifactAcquisitionServiceV2>());
        services.AddSingleton<HybridEdgePosKitchenItemWorkflowArtifactAcquisitionServiceV2>();
        services.AddSingleton<IHybridEdgePosKitchenItemWorkflowArtifactAcquisitionServiceV2>(p => p.GetRequiredService<HybridEdgePosKitchenItemWorkflowArtifactAcquisitionServiceV2>());
        services.AddSingleton<HybridEdgePosDeliveryLifecycleArtifactAcquisitionServiceV2>();
        services.AddSingleton<IHybridEdgePosDeliveryLifecycleArtifactAcquisitionServiceV2>(p => p.GetRequiredService<HybridEdgePosDeliveryLifecycleArtifactAcquisitionServiceV2>());
        services.AddSingleton<HybridEdgePosInventoryVerifiedAuthorityObserverV2>();
        services.AddSingleton<HybridEdgePosInventoryArtifactAcquisitionServiceV2>();
        services.AddSingleton<IHybridEdgePosInventoryArtifactAcquisitionServiceV2>(p => p.GetRequiredService<HybridEdgePosInventoryArtifactAcquisitionServiceV2>());
        services.AddSingleton<HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionServiceV2>();
        services.AddSingleton<HybridEdgePosOrderRefundArtifactAcquisitionServiceV2>();
        services.AddSingleton<IHybridEdgePosOrderRefundArtifactAcquisitionServiceV2>(p => p.GetRequiredService<HybridEdgePosOrderRefundArtifactAcquisitionServiceV2>());
        services.AddSingleton<HybridEdgePosDiscountArtifactAcquisitionServiceV2>();
        services.AddSingleton<IHybridEdgePosDiscountArtifactAcquisitionServiceV2>(p => p.GetRequiredService<HybridEdgePosDiscountArtifactAcquisitionServiceV2>());
        services.AddSingleton<HybridEdgePosDiscountLedgerArtifactProviderV2>();
        services.AddSingleton<HybridEdgePosOrderItemOptionsArtifactAcquisitionV1>();
        services.AddSingleton<HybridEdgePosOrderOperationalStateArtifactAcquisitionV1>();
        services.AddSingleton<HybridEdgeCustomerOperationalArtifactAcquisitionV1>();
        services.AddSingleton<HybridEdgePosReceiptPrintArtifactProviderV2>();

        // Evidence builders, admission strategies and the shared intake core.
        services.AddSingleton<HybridEdgePosPaymentCommandEvidenceBuilderV2>();
        services.AddSingleton<HybridEdgePosPaymentRefundCommandEvidenceBuilder>();
        services.AddSingleton<HybridEdgePosCashShiftLifecycleCommandEvidenceBuilderV2>();
        services.AddSingleton<HybridEdgePosOrderRefundCommandEvidenceBuilderV2>();
        services.AddSingleton<HybridEdgePosOrderDiscountCommandEvidenceBuilderV2>();
        services.AddSingleton<HybridEdgePosCommandIntakeCoreV2>();
        services.AddSingleton<IHybridEdgePosCommandIntakeCoreV2>(p => p.GetRequiredService<HybridEdgePosCommandIntakeCoreV2>());
        services.AddSingleton<HybridEdgePosOrderCreateAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderNoteAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderCampaignApplyAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderCampaignReverseAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderGuestCountAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderItemComplimentaryAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderItemFireAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderItemMoveAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderMenuAmendAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderItemOptionsAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderTableMergeAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosOrderTableMoveAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosTableOperationalStateAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosReceiptPrintAdmissionStrategyV2>();
        services.AddSingleton<HybridEdgePosInventoryOrderLifecycleAdmissionStrategyV2>();

        // The intakes.
        services.AddSingleton<HybridEdgePosOrderCreateCommandIntakeServiceV2>();
        services.AddSingleton<IHybridEdgePosOrderCreateCommandIntakeService>(p => p.GetRequiredService<HybridEdgePosOrderCreateCommandIntakeServiceV2>());
        services.AddSingleton(p => new HybridEdgePosOrderItemAddCommandIntakeServiceV2(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHybridEdgeBundleClockHighWater>(),
            p.GetRequiredService<HybridEdgePosOrderItemAddRuntimeService>(),
            p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2>(),
            p.GetRequiredService<HybridEdgeCommandJournalV2Store>(),
            p.GetRequiredService<IHybridEdgeCommandDispatchWakeSignal>(),
            p.GetRequiredService<HybridEdgeDeviceSessionTransitionCoordinator>(),
            p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseRetentionGate>(),
            p.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            p.GetRequiredService<HybridEdgeAggregateOverlayStoreV2>(),
            p.GetRequiredService<IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1>(),
            p.GetRequiredService<ILogger<HybridEdgePosOrderItemAddCommandIntakeServiceV2>>(),
            p.GetRequiredService<HybridEdgePosOrderItemAddCampaignLedgerStoreV1>()));
        services.AddSingleton<IHybridEdgePosOrderItemCancelCommandIntakeCoreServiceV2>(p => new HybridEdgePosOrderItemCancelCommandIntakeCoreServiceV2(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHybridEdgeBundleClockHighWater>(),
            p.GetRequiredService<HybridEdgePosOrderItemCancelRuntimeService>(),
            p.GetRequiredService<IHybridEdgePosOrderItemCancelCapabilityLeaseAcquisitionV2>(),
            p.GetRequiredService<HybridEdgeCommandJournalV2Store>(),
            p.GetRequiredService<IHybridEdgeCommandDispatchWakeSignal>(),
            p.GetRequiredService<HybridEdgeDeviceSessionTransitionCoordinator>(),
            p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseRetentionGate>(),
            p.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            p.GetRequiredService<IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1>()));
        services.AddSingleton<IHybridEdgePosOrderItemQuantityCommandIntakeCoreServiceV2>(p => new HybridEdgePosOrderItemQuantityCommandIntakeCoreServiceV2(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHybridEdgeBundleClockHighWater>(),
            p.GetRequiredService<HybridEdgePosOrderItemQuantityRuntimeService>(),
            p.GetRequiredService<IHybridEdgePosOrderItemQuantityCapabilityLeaseAcquisitionV2>(),
            p.GetRequiredService<HybridEdgeCommandJournalV2Store>(),
            p.GetRequiredService<IHybridEdgeCommandDispatchWakeSignal>(),
            p.GetRequiredService<HybridEdgeDeviceSessionTransitionCoordinator>(),
            p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseRetentionGate>(),
            p.GetRequiredService<ILocalNodeEdgeBundleAcquisition>()));
        services.AddSingleton<IHybridEdgePosOrderItemNoteCommandIntakeCoreServiceV2>(p => new HybridEdgePosOrderItemNoteCommandIntakeCoreServiceV2(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHybridEdgeBundleClockHighWater>(),
            p.GetRequiredService<HybridEdgePosOrderItemNoteRuntimeService>(),
            p.GetRequiredService<IHybridEdgePosOrderItemNoteCapabilityLeaseAcquisitionV2>(),
            p.GetRequiredService<HybridEdgeCommandJournalV2Store>(),
            p.GetRequiredService<IHybridEdgeCommandDispatchWakeSignal>(),
            p.GetRequiredService<HybridEdgeDeviceSessionTransitionCoordinator>(),
            p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseRetentionGate>(),
            p.GetRequiredService<ILocalNodeEdgeBundleAcquisition>()));
        services.AddSingleton<HybridEdgePosOrderItemCancelCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderItemQuantityCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderItemNoteCommandIntakeServiceV2>();
        services.AddSingleton(p => new HybridEdgePosOrderNoteCommandIntakeServiceV2(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHybridEdgePosCommandIntakeCoreV2>(),
            p.GetRequiredService<HybridEdgePosOrderNoteAdmissionStrategyV2>()));
        services.AddSingleton(p => new HybridEdgePosPaymentCommandIntakeServiceV2(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHybridEdgeBundleClockHighWater>(),
            p.GetRequiredService<IHybridEdgePosPaymentArtifactAcquisitionServiceV2>(),
            p.GetRequiredService<IHybridEdgePaymentCapabilityLeaseAcquisition>(),
            p.GetRequiredService<HybridEdgePosPaymentCommandEvidenceBuilderV2>(),
            p.GetRequiredService<HybridEdgeCommandJournalV2Store>(),
            p.GetRequiredService<IHybridEdgeCommandDispatchWakeSignal>(),
            p.GetRequiredService<HybridEdgeDeviceSessionTransitionCoordinator>(),
            p.GetRequiredService<IHybridEdgeOfflineCapabilityLeaseRetentionGate>(),
            p.GetRequiredService<HybridEdgePosPaymentPreparedAuthorityStoreV2>(),
            p.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
            p.GetRequiredService<IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1>(),
            p.GetRequiredService<ILogger<HybridEdgePosPaymentCommandIntakePipelineV2>>(),
            p.GetRequiredService<HybridEdgeFullOfflineShiftAuthorityAdmissionV1>(),
            p.GetRequiredService<HybridEdgePosPaymentValueLedgerStoreV1>(),
            p.GetRequiredService<HybridEdgeAggregateOverlayStoreV2>()));
        services.AddSingleton<HybridEdgePosPaymentRefundCommandIntakeService>();
        services.AddSingleton<HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosCashMovementCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosDeliveryLifecycleCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosInventoryStockMutationCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePurchaseDocumentIntake>();
        services.AddSingleton<HybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosProductSoldOutCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderRefundCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderRefundLocalIntentComposerV1>();
        services.AddSingleton<HybridEdgePosOrderRefundReadinessPrefetchServiceV1>();
        services.AddSingleton<HybridEdgePosPaymentRefundLocalIntentComposer>();
        services.AddSingleton<HybridEdgePosPaymentCashContextServiceV2>();
        services.AddSingleton<HybridEdgePosPaymentManualAuthorityContextServiceV2>();
        services.AddSingleton<HybridEdgePosPaymentReturnAuthorityContextServiceV2>();
        services.AddSingleton<HybridEdgeCustomerCreateCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgeCustomerOperationalCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosReceiptPrintCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderDiscountCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderCampaignCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderTableMoveCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderTableMergeCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosTableOperationalStateCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderItemOptionsCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderOperationalStateCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderMenuAmendCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderGuestCountCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderItemMoveCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgePosOrderItemFireCommandIntakeServiceV2>();
        services.AddSingleton<HybridEdgeTechnicalConflictRedispatchServiceV1>();
        services.AddSingleton(p => new HybridEdgeLocalCurrentPaymentHostServiceV1(
            p.GetRequiredService<ILocalCurrentOrderStore>(),
            p.GetRequiredService<IHybridEdgeLocalCurrentPaymentJournalV1>(),
            p.GetRequiredService<IHybridEdgeLocalCurrentCashStateReaderV1>(),
            p.GetRequiredService<IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1>(),
            p.GetRequiredService<LocalManualPrintService>(),
            new HybridEdgeRefundUnitReleaseCapabilityV1(p.GetRequiredService<TimeProvider>()),
            p.GetRequiredService<HybridEdgeOperationalReadOverlayStoreReader>(),
            p.GetRequiredService<LocalCashStore>()));
        services.AddSingleton(p => new HybridEdgeOfflineUserAuthenticationService(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHybridEdgeBundleClockHighWater>(),
            p.GetRequiredService<HybridEdgeOfflineUserVerifierStore>(),
            p.GetRequiredService<HybridEdgeOfflineUserProvisionProofVerifier>(),
            p.GetRequiredService<HybridEdgeOfflineUserSetAuthorityResolver>(),
            p.GetRequiredService<HybridEdgeOfflineRosterLeaseService>()));
        services.AddSingleton<HybridEdgeOfflineRosterLeaseService>();
        services.AddSingleton<HybridEdgeCashShiftSecondApprovalService>();
        services.AddSingleton<LocalManualPrintService>();
        services.AddSingleton(p => new HybridEdgeLocalPrintDisplayContextV1(
            p.GetRequiredService<LocalNodeDatabaseService>(), p.GetRequiredService<HybridEdgeOfflineUserVerifierStore>()));
        services.AddSingleton(p => new PrintJobService(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHttpClientFactory>(),
            p.GetRequiredService<AuthenticationService>(),
            p.GetRequiredService<ILogger<PrintJobService>>(),
            p.GetRequiredService<HybridEdgeLocalOperationBoundPrintJobStoreV1>(),
            p.GetRequiredService<TimeProvider>(),
            rawPrintTransport: p.GetRequiredService<IRawPrintTransport>(),
            runtimeDescriptor: p.GetRequiredService<BridgeRuntimeDescriptor>(),
            printDisplayContext: p.GetRequiredService<HybridEdgeLocalPrintDisplayContextV1>()));
    }

    /// <summary>The reads, resolvers and status sources behind the local-node routes.</summary>
    private static void AddReads(IServiceCollection services)
    {
        services.AddSingleton<HybridEdgeCurrentKitchenOrderStateResolver>();
        services.AddSingleton<HybridEdgeCurrentCashShiftStateResolver>();
        services.AddSingleton<HybridEdgeCurrentInventoryStockStateResolver>();
        services.AddSingleton<HybridEdgeCurrentOrderRefundStateResolverV2>();
        services.AddSingleton<HybridEdgeCurrentPaymentOrderStateResolver>();
        services.AddSingleton<HybridEdgePosLocalPaymentSourceEvidenceResolverV1>();
        services.AddSingleton<HybridEdgePosOrderCampaignCurrentStateResolverV2>();
        services.AddSingleton<HybridEdgeCustomerBundleSnapshotProvider>();
        services.AddSingleton<HybridEdgeReadProjectionQuarantineRegistry>();
        services.AddSingleton<HybridEdgeInventoryAvailabilityIsolationRegistry>();
        services.AddSingleton<HybridEdgeLanReadinessService>();
        services.AddSingleton<HybridEdgeExternalChannelIngressBridgeClient>();
        services.AddSingleton(p => new HybridEdgeOperationalReadOverlayStoreReader(
            p.GetRequiredService<LocalNodeDatabaseService>(),
            p.GetRequiredService<HybridEdgeAggregateOverlayStoreV2>(),
            p.GetRequiredService<HybridEdgePosOrderDiscountOverlayStoreV2>(),
            p.GetRequiredService<LocalNodeEdgeBundleCacheStore>(),
            p.GetRequiredService<HybridEdgeBundleVerifier>(),
            p.GetRequiredService<HybridEdgeCustomerContactStore>(),
            p.GetRequiredService<HybridEdgeCurrentPaymentOrderStateResolver>(),
            p.GetRequiredService<HybridEdgePosLocalPaymentSourceEvidenceResolverV1>(),
            p.GetRequiredService<HybridEdgeCurrentOrderRefundStateResolverV2>()));
        services.AddSingleton<IHybridEdgeOperationalReadOverlayReader>(p => p.GetRequiredService<HybridEdgeOperationalReadOverlayStoreReader>());
        services.AddSingleton<HybridEdgeOperationalReadComposer>();
        services.AddSingleton<HybridEdgePosInventoryAvailabilityProjector>();
        services.AddSingleton<HybridEdgePosInventoryAvailabilityReadComposer>();
        services.AddSingleton<HybridEdgeLocalOperationalTableReadService>();
        services.AddSingleton(p =>
        {
            var configuration = p.GetRequiredService<ConfigurationService>();
            return new HybridEdgeLocalOperationalOrderReadService(
                p.GetRequiredService<HybridEdgeOperationalReadOverlayStoreReader>(),
                () =>
                {
                    var current = configuration.GetConfiguration();
                    return new HybridEdgeLocalOperationalOrderConfiguration(current.BusinessId, current.LocalNode?.NodeId ?? string.Empty);
                },
                p.GetRequiredService<ILocalCurrentOrderStore>(),
                p.GetRequiredService<TimeProvider>(),
                p.GetRequiredService<ILogger<HybridEdgeLocalOperationalOrderReadService>>());
        });
        services.AddSingleton<HybridEdgeFullOfflineCurrentCashShiftV1Reader>();
        services.AddSingleton<IHybridEdgeFullOfflineCurrentCashShiftV1>(p => p.GetRequiredService<HybridEdgeFullOfflineCurrentCashShiftV1Reader>());
        services.AddHybridEdgeShiftReadAuthorization();
        services.AddSingleton<HybridEdgeRuntimeAvailabilityService>();
        services.AddSingleton<IHybridEdgeRuntimeAvailability>(p => p.GetRequiredService<HybridEdgeRuntimeAvailabilityService>());
        services.AddSingleton<LocalNodeDurableRealtimeReader>();
        services.AddSingleton(p => new HybridEdgeOperationalHealthSnapshotReader(
            p.GetRequiredService<LocalNodeDatabaseService>(), p.GetRequiredService<TimeProvider>()));
        services.AddSingleton(p => new HybridEdgeBridgeMonitoringReader(
            p.GetRequiredService<HybridEdgeOperationalHealthSnapshotReader>(),
            p.GetRequiredService<HybridEdgeCommandDispatchWorkerHealth>(),
            p.GetRequiredService<HybridEdgeReadProjectionQuarantineRegistry>(),
            p.GetRequiredService<ILocalNodeEdgeBundleAcquisition>));
        services.AddSingleton(p => new LocalNodeStatusProvider(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<BridgeRuntimeDescriptor>(),
            p.GetRequiredService<HybridEdgeBundleCacheMaintenanceStatus>(),
            p.GetRequiredService<HybridEdgeCommandDispatchWorkerHealth>(),
            p.GetRequiredService<HybridEdgeManagedLanGatewayStatusProvider>(),
            p.GetRequiredService<HybridEdgeCloudConnectivityState>(),
            p.GetRequiredService<HybridEdgeLanReadinessService>(),
            p.GetRequiredService<HybridEdgeExternalChannelIngressBridgeClient>(),
            p.GetRequiredService<HybridEdgeBranchAuthorityRenewalState>(),
            p.GetRequiredService<HybridEdgeBundlePrincipalLeaseRejections>(),
            p.GetRequiredService<HybridEdgeReadProjectionQuarantineRegistry>(),
            p.GetRequiredService<HybridEdgeInventoryAvailabilityIsolationRegistry>(),
            p.GetRequiredService<BridgeCloudClock>()));
        services.AddSingleton<LocalNodeSupportExportService>();
        services.AddSingleton<LocalNodePairingSessionService>();
        services.AddSingleton<ILocalNodePairingIdentityVerifier>(p => new CloudLocalNodePairingIdentityVerifier(
            p.GetRequiredService<IHttpClientFactory>(),
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<ILogger<CloudLocalNodePairingIdentityVerifier>>(),
            p.GetRequiredService<HybridEdgeCloudConnectivityState>(),
            p.GetRequiredService<HybridEdgeLocalOperationalClock>()));
    }

    /// <summary>The local-node host with every route service the node offers.</summary>
    private static void AddLocalNodeHost(IServiceCollection services)
    {
        services.AddSingleton(p =>
        {
            var update = p.GetRequiredService<UpdateService>();
            var downtime = p.GetRequiredService<BridgeUpdateDowntime>();
            return new LocalNodeHostService(
                p.GetRequiredService<ConfigurationService>(),
                p.GetRequiredService<LocalNodeStatusProvider>(),
                p.GetRequiredService<ILogger<LocalNodeHostService>>(),
                supportExportService: p.GetRequiredService<LocalNodeSupportExportService>(),
                deviceLeaseService: p.GetRequiredService<LocalNodeDeviceLeaseService>(),
                pairingSessionService: p.GetRequiredService<LocalNodePairingSessionService>(),
                eventBroadcastService: p.GetRequiredService<LocalNodeEventBroadcastService>(),
                runtimeAvailabilityService: p.GetRequiredService<IHybridEdgeRuntimeAvailability>(),
                realtimePublicationFence: p.GetRequiredService<LocalNodeRealtimePublicationFence>(),
                hybridEdgeBranchReconciliationService: p.GetRequiredService<HybridEdgeBranchReconciliationService>(),
                databaseAccessGate: p.GetRequiredService<LocalNodeDatabaseAccessGate>(),
                localNodeDatabase: p.GetRequiredService<LocalNodeDatabaseService>(),
                edgeBundleAcquisition: p.GetRequiredService<ILocalNodeEdgeBundleAcquisition>(),
                edgeBundleClock: p.GetRequiredService<IHybridEdgeBundleClockHighWater>(),
                hybridEdgePosOrderCreatePrefetchServiceV2: p.GetRequiredService<IHybridEdgePosOrderCreatePrefetchServiceV2>(),
                hybridEdgePosOrderCreateCommandIntakeService: p.GetRequiredService<IHybridEdgePosOrderCreateCommandIntakeService>(),
                hybridEdgePosOrderItemAddCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderItemAddCommandIntakeServiceV2>(),
                hybridEdgePosOrderItemCancelCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderItemCancelCommandIntakeServiceV2>(),
                hybridEdgePosOrderItemQuantityCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderItemQuantityCommandIntakeServiceV2>(),
                hybridEdgePosOrderItemNoteCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderItemNoteCommandIntakeServiceV2>(),
                hybridEdgePosPaymentCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosPaymentCommandIntakeServiceV2>(),
                hybridEdgePosPaymentRefundCommandIntakeService: p.GetRequiredService<HybridEdgePosPaymentRefundCommandIntakeService>(),
                hybridEdgePosCashShiftLifecycleCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosCashShiftLifecycleCommandIntakeServiceV2>(),
                hybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosKitchenItemWorkflowCommandIntakeServiceV2>(),
                hybridEdgePosDeliveryLifecycleCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosDeliveryLifecycleCommandIntakeServiceV2>(),
                hybridEdgePosInventoryStockMutationCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosInventoryStockMutationCommandIntakeServiceV2>(),
                hybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosInventoryOrderLifecycleCommandIntakeServiceV2>(),
                hybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosPurchaseOrderLifecycleCommandIntakeServiceV2>(),
                purchaseDocumentIntake: p.GetRequiredService<HybridEdgePurchaseDocumentIntake>(),
                hybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2>(),
                hybridEdgePosProductSoldOutCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosProductSoldOutCommandIntakeServiceV2>(),
                hybridEdgePosOrderRefundCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderRefundCommandIntakeServiceV2>(),
                hybridEdgePosPaymentCashContextServiceV2: p.GetRequiredService<HybridEdgePosPaymentCashContextServiceV2>(),
                hybridEdgePosPaymentManualAuthorityContextServiceV2: p.GetRequiredService<HybridEdgePosPaymentManualAuthorityContextServiceV2>(),
                hybridEdgePosPaymentReturnAuthorityContextServiceV2: p.GetRequiredService<HybridEdgePosPaymentReturnAuthorityContextServiceV2>(),
                lanPrincipalSessionResolver: p.GetRequiredService<IHybridEdgeLanPrincipalSessionResolver>(),
                managedLanGatewaySecret: p.GetRequiredService<HybridEdgeManagedLanGatewaySecret>(),
                hybridEdgeCommandStatusService: p.GetRequiredService<HybridEdgeCommandJournalV2CommandStatusService>(),
                hybridEdgePosOrderNoteCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderNoteCommandIntakeServiceV2>(),
                hybridEdgeCustomerCreateCommandIntakeServiceV2: p.GetRequiredService<HybridEdgeCustomerCreateCommandIntakeServiceV2>(),
                hybridEdgeCustomerOperationalCommandIntakeServiceV2: p.GetRequiredService<HybridEdgeCustomerOperationalCommandIntakeServiceV2>(),
                hybridEdgeCustomerBundleSnapshotProvider: p.GetRequiredService<HybridEdgeCustomerBundleSnapshotProvider>(),
                hybridEdgePosReceiptPrintCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosReceiptPrintCommandIntakeServiceV2>(),
                hybridEdgePosOrderDiscountCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderDiscountCommandIntakeServiceV2>(),
                hybridEdgePosOrderCampaignCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderCampaignCommandIntakeServiceV2>(),
                hybridEdgePosOrderTableMoveCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderTableMoveCommandIntakeServiceV2>(),
                hybridEdgePosOrderTableMergeCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderTableMergeCommandIntakeServiceV2>(),
                hybridEdgePosTableOperationalStateCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosTableOperationalStateCommandIntakeServiceV2>(),
                durableRealtimeReader: p.GetRequiredService<LocalNodeDurableRealtimeReader>(),
                hybridEdgeLocalOperationalOrderReadService: p.GetRequiredService<HybridEdgeLocalOperationalOrderReadService>(),
                hybridEdgeFullOfflineShiftAuthorityAdmissionV1: p.GetRequiredService<HybridEdgeFullOfflineShiftAuthorityAdmissionV1>(),
                hybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1: p.GetRequiredService<HybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1>(),
                hybridEdgeOperationalReadComposer: p.GetRequiredService<HybridEdgeOperationalReadComposer>(),
                hybridEdgeShiftReadAuthorizationResolver: p.GetRequiredService<IHybridEdgeFullOfflineShiftReadAuthorizationResolverV1>(),
                hybridEdgeOfflineUserAuthenticationService: p.GetRequiredService<HybridEdgeOfflineUserAuthenticationService>(),
                hybridEdgeCashShiftSecondApprovalService: p.GetRequiredService<HybridEdgeCashShiftSecondApprovalService>(),
                hybridEdgePosOrderRefundLocalIntentComposerV1: p.GetRequiredService<HybridEdgePosOrderRefundLocalIntentComposerV1>(),
                hybridEdgePosOrderRefundReadinessPrefetchServiceV1: p.GetRequiredService<HybridEdgePosOrderRefundReadinessPrefetchServiceV1>(),
                hybridEdgePosPaymentRefundLocalIntentComposer: p.GetRequiredService<HybridEdgePosPaymentRefundLocalIntentComposer>(),
                hybridEdgePosOrderItemOptionsCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderItemOptionsCommandIntakeServiceV2>(),
                hybridEdgePosCashMovementCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosCashMovementCommandIntakeServiceV2>(),
                hybridEdgePosOrderOperationalStateCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderOperationalStateCommandIntakeServiceV2>(),
                operationalHealthSnapshotReader: p.GetRequiredService<HybridEdgeOperationalHealthSnapshotReader>(),
                hybridEdgeLocalOperationBoundPrintJobStoreV1: p.GetRequiredService<HybridEdgeLocalOperationBoundPrintJobStoreV1>(),
                hybridEdgeLocalOperationBoundPrintDispatcherV1: p.GetRequiredService<HybridEdgeLocalOperationBoundPrintDispatcherV1>(),
                hybridEdgePosInventoryAvailabilityReadComposer: p.GetRequiredService<HybridEdgePosInventoryAvailabilityReadComposer>(),
                hybridEdgeTechnicalConflictRedispatchService: p.GetRequiredService<HybridEdgeTechnicalConflictRedispatchServiceV1>(),
                hybridEdgePreActivationRecoveryState: p.GetRequiredService<HybridEdgePreActivationRecoveryState>(),
                hybridEdgeLegacyOperationDiscardService: p.GetRequiredService<HybridEdgeLegacyOperationDiscardService>(),
                canonicalOrderHeadRefreshSignal: p.GetRequiredService<IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1>(),
                hybridEdgePosPaymentArtifactAcquisitionServiceV2: p.GetRequiredService<IHybridEdgePosPaymentArtifactAcquisitionServiceV2>(),
                hybridEdgeLocalCurrentPaymentHostServiceV1: p.GetRequiredService<HybridEdgeLocalCurrentPaymentHostServiceV1>(),
                orderItemNoteReadinessRuntime: p.GetRequiredService<HybridEdgePosOrderItemNoteRuntimeService>(),
                hybridEdgeLocalOperationalTableReadService: p.GetRequiredService<HybridEdgeLocalOperationalTableReadService>(),
                requestLocalCurrentHistoryRefresh: () => p.GetRequiredService<HybridEdgeLocalCurrentStateBootstrapWorkerV1>().RequestRefresh(),
                requestLocalCurrentOrderRefresh: _ => p.GetRequiredService<HybridEdgeCloudOrderHeadPollerV1>().RequestFeedRefresh(),
                manualPrint: p.GetRequiredService<LocalManualPrintService>(),
                inventoryCounts: p.GetRequiredService<LocalInventoryCountStore>(),
                updateQuietTime: p.GetRequiredService<BridgeUpdateQuietTime>(),
                hybridEdgePosOrderMenuAmendCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderMenuAmendCommandIntakeServiceV2>(),
                hybridEdgeOfflineRosterLeaseService: p.GetRequiredService<HybridEdgeOfflineRosterLeaseService>(),
                bridgeUpdate: () => update,
                bridgeUpdateDowntimeSeconds: () => downtime.LastSeconds,
                localCash: p.GetRequiredService<LocalCashStore>(),
                localCashWake: p.GetRequiredKeyedService<IHybridEdgeCommandDispatchWakeSignal>(LocalCashLane),
                hybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderItemComplimentaryCommandIntakeServiceV2>(),
                hybridEdgePosOrderGuestCountCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderGuestCountCommandIntakeServiceV2>(),
                subscriptionStanding: p.GetRequiredService<BridgeSubscriptionStanding>(),
                guestServiceStore: p.GetRequiredService<BridgeGuestServiceStore>(),
                guestServiceFollower: p.GetRequiredService<BridgeGuestServiceFollower>(),
                guestServiceWake: p.GetRequiredKeyedService<IHybridEdgeCommandDispatchWakeSignal>(GuestServiceLane),
                hybridEdgePosOrderItemMoveCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderItemMoveCommandIntakeServiceV2>(),
                hybridEdgePosOrderItemFireCommandIntakeServiceV2: p.GetRequiredService<HybridEdgePosOrderItemFireCommandIntakeServiceV2>(),
                bootstrapSnapshotProvider: p.GetRequiredService<HybridEdgePosBootstrapKernelSnapshotProvider>(),
                cloudBehindMarks: p.GetRequiredService<HybridEdgeCloudBehindOrderMarksV1>(),
                cloudBehindTraceStore: p.GetRequiredService<HybridEdgeCommandJournalV2Store>(),
                orderHeadPoller: p.GetRequiredService<HybridEdgeCloudOrderHeadPollerV1>());
        });
    }

    /// <summary>
    /// The runtime workers whose cycle exists: each is handed the cycle method of its area.
    /// </summary>
    private static void AddWorkers(IServiceCollection services)
    {
        services.AddSingleton(p =>
        {
            var authentication = p.GetRequiredService<AuthenticationService>();
            var configuration = p.GetRequiredService<ConfigurationService>();
            var gate = new HybridEdgeCommandDispatchRuntimeGate(
                () => authentication.ShouldPauseAuthenticatedWork(out _, out _),
                () => configuration.GetConfiguration().HybridEdge.SyncPushEnabled,
                p.GetRequiredService<HybridEdgeCommandJournalV2Store>().HasDispatchWorkAsync,
                p.GetRequiredService<HybridEdgeCommandDispatcherV2>().DispatchOnceAsync);
            return new HybridEdgeCommandDispatchWorker(
                gate.DispatchOnceAsync,
                p.GetRequiredService<IHybridEdgeCommandDispatchWakeSignal>(),
                p.GetRequiredService<IHybridEdgeCommandDispatchDelay>(),
                p.GetRequiredService<HybridEdgeCommandDispatchWorkerHealth>(),
                p.GetRequiredService<ILogger<HybridEdgeCommandDispatchWorker>>(),
                p.GetRequiredService<TimeProvider>(),
                p.GetRequiredService<IHybridEdgeCommandDispatchJitterSource>(),
                p.GetRequiredService<HybridEdgeCommandDispatchWorkerOptions>(),
                p.GetRequiredService<BridgeCloudRecoverySignal>(),
                p.GetRequiredService<BridgeSyncLaneWake>());
        });
        services.AddSingleton(p => new HybridEdgeLocalCurrentPaymentDispatchWorkerV1(
            p.GetRequiredService<HybridEdgeLocalCurrentPaymentDispatcherV1>().DispatchPendingOnceAsync,
            p.GetRequiredKeyedService<IHybridEdgeCommandDispatchWakeSignal>(LocalCurrentPaymentsLane),
            p.GetRequiredService<IHybridEdgeCommandDispatchDelay>(),
            p.GetRequiredService<ILogger<HybridEdgeCommandDispatchWorker>>(),
            p.GetRequiredService<TimeProvider>(),
            p.GetRequiredService<IHybridEdgeCommandDispatchJitterSource>(),
            p.GetRequiredService<HybridEdgeCommandDispatchWorkerOptions>(),
            p.GetRequiredService<BridgeCloudRecoverySignal>(),
            p.GetRequiredService<BridgeSyncLaneWake>()));
        services.AddSingleton(p => new BridgeGuestServiceWorker(
            p.GetRequiredService<BridgeGuestServiceFollower>().DispatchOnceAsync,
            p.GetRequiredKeyedService<IHybridEdgeCommandDispatchWakeSignal>(GuestServiceLane),
            p.GetRequiredService<IHybridEdgeCommandDispatchDelay>(),
            p.GetRequiredService<ILogger<HybridEdgeCommandDispatchWorker>>(),
            p.GetRequiredService<TimeProvider>(),
            p.GetRequiredService<IHybridEdgeCommandDispatchJitterSource>(),
            p.GetRequiredService<HybridEdgeCommandDispatchWorkerOptions>(),
            p.GetRequiredService<BridgeCloudRecoverySignal>(),
            p.GetRequiredService<BridgeSyncLaneWake>()));
        services.AddSingleton(p => new HybridEdgePosOrderDiscountCanonicalizationWorkerV2(
            p.GetRequiredService<HybridEdgePosOrderDiscountOverlayStoreV2>().RunCanonicalizationCycleAsync,
            p.GetRequiredService<ILogger<HybridEdgePosOrderDiscountCanonicalizationWorkerV2>>()));
        // The print worker prints the pending local jobs and retries the claims of the print
        // service's own reconciler.
        services.AddSingleton(p => new HybridEdgeLocalOperationBoundPrintWorkerV1(
            p.GetRequiredService<HybridEdgeLocalOperationBoundPrintDispatcherV1>(),
            p.GetRequiredService<PrintJobService>().LocalOperationBoundCloudReconciler,
            p.GetRequiredService<ILogger<HybridEdgeLocalOperationBoundPrintWorkerV1>>()));
        services.AddSingleton<HybridEdgeBridgeOperationMaintenanceService>();
        services.AddSingleton<HybridEdgeLocalOrderNumberService>();
        // Canonical inclusion: acked overlays are confirmed by Cloud and moved into the read base.
        services.AddSingleton(p => new HybridEdgeAggregateOverlayCanonicalInclusionRunnerV1(
            new HybridEdgeAggregateOverlayCanonicalInclusionCandidateStoreV1(
                p.GetRequiredService<LocalNodeDatabaseService>(), p.GetRequiredService<IHybridEdgeCommandJournalV2Protector>()),
            new HybridEdgeAggregateOverlayCanonicalInclusionCloudClientV1(
                p.GetRequiredService<ConfigurationService>(), p.GetRequiredService<IHttpClientFactory>()),
            new HybridEdgeAggregateOverlayCanonicalInclusionCanonicalizerV1(p.GetRequiredService<HybridEdgeAggregateOverlayStoreV2>()),
            new HybridEdgeAggregateOverlayReadBaseCoverageV1(
                p.GetRequiredService<IHybridEdgeBundleCacheAccess>(), p.GetRequiredService<HybridEdgeBundleVerifier>(), p.GetRequiredService<TimeProvider>()),
            p.GetRequiredService<IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1>(),
            p.GetRequiredService<HybridEdgeBundleVerifier>()));
        services.AddSingleton(p => new HybridEdgeAggregateOverlayCanonicalInclusionWorkerV1(
            async cancellationToken => (await p.GetRequiredService<HybridEdgeAggregateOverlayCanonicalInclusionRunnerV1>()
                .RunOnceAsync(cancellationToken).ConfigureAwait(false)).DidWork,
            p.GetRequiredService<ILogger<HybridEdgeAggregateOverlayCanonicalInclusionWorkerV1>>()));
        // Local cash: its lane's cycle sends the local cash outbox to the cloud.
        services.AddSingleton<LocalCashDispatcher>(p => new(
            p.GetRequiredService<LocalCashStore>(),
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHttpClientFactory>(),
            p.GetRequiredService<HybridEdgeCloudConnectivityState>(),
            p.GetRequiredService<ILogger<LocalCashDispatcher>>()));
        services.AddSingleton(p => new LocalCashDispatchWorker(
            p.GetRequiredService<LocalCashDispatcher>().DispatchOnceAsync,
            p.GetRequiredKeyedService<IHybridEdgeCommandDispatchWakeSignal>(LocalCashLane),
            p.GetRequiredService<IHybridEdgeCommandDispatchDelay>(),
            p.GetRequiredService<ILogger<HybridEdgeCommandDispatchWorker>>(),
            p.GetRequiredService<TimeProvider>(),
            p.GetRequiredService<IHybridEdgeCommandDispatchJitterSource>(),
            p.GetRequiredService<HybridEdgeCommandDispatchWorkerOptions>(),
            p.GetRequiredService<BridgeCloudRecoverySignal>(),
            p.GetRequiredService<BridgeSyncLaneWake>()));
        services.AddSingleton(p => new HybridEdgeSettledStockRetirementServiceV1(
            async cancellationToken =>
            {
                var configuration = p.GetRequiredService<ConfigurationService>().GetConfiguration();
                if (configuration.BusinessId is > 0 && configuration.LocalNode?.NodeId is { Length: > 0 } nodeId)
                {
                    await p.GetRequiredService<HybridEdgeAggregateOverlayStoreV2>()
                        .RetireSettledStockLinesAsync(configuration.BusinessId.Value, nodeId, cancellationToken).ConfigureAwait(false);
                }

                return false;
            },
            p.GetRequiredService<ILogger<HybridEdgeSettledStockRetirementServiceV1>>()));
        services.AddSingleton(p => new HybridEdgeOfflineUserNodeVerifierSyncService(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHttpClientFactory>(),
            p.GetRequiredService<HybridEdgeOfflineUserVerifierStore>(),
            p.GetRequiredService<HybridEdgeBundleVerifier>(),
            p.GetRequiredService<TimeProvider>(),
            p.GetRequiredService<ILogger<HybridEdgeOfflineUserNodeVerifierSyncService>>()));
        services.AddSingleton(p => new HybridEdgeOfflineUserNodeVerifierSyncWorker(
            async cancellationToken =>
            {
                await p.GetRequiredService<HybridEdgeOfflineUserNodeVerifierSyncService>().SyncOnceAsync(cancellationToken).ConfigureAwait(false);
                return false;
            },
            p.GetRequiredService<ILogger<HybridEdgeOfflineUserNodeVerifierSyncWorker>>()));
        // Local-current state: the cloud history feeds the bootstrapper; the order-head poller
        // asks it for a refresh and hands changed heads to the observer.
        services.AddSingleton(p => new HybridEdgeLocalCurrentOrderHistoryCloudClientV1(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHttpClientFactory>(),
            p.GetRequiredService<ILocalCurrentOrderStore>(),
            p.GetRequiredService<ILogger<HybridEdgeLocalCurrentOrderHistoryCloudClientV1>>()));
        services.AddSingleton(p => new HybridEdgeLocalCurrentOrderHistoryFeedV1(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<HybridEdgeLocalCurrentOrderHistoryCloudClientV1>(),
            p.GetRequiredService<LocalCurrentOrderStore>(),
            p.GetRequiredService<TimeProvider>()));
        services.AddSingleton(p => new HybridEdgeLocalCurrentStateBootstrapWorkerV1(
            p.GetRequiredService<HybridEdgeLocalCurrentOrderHistoryFeedV1>().CreateBootstrapper(),
            p.GetRequiredService<ILogger<HybridEdgeLocalCurrentStateBootstrapWorkerV1>>(),
            p.GetRequiredService<HybridEdgePaymentHistoryCloudClientV1>()));
        services.AddSingleton(p => new HybridEdgePaymentHistoryCloudClientV1(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHttpClientFactory>(),
            p.GetRequiredService<LocalCurrentOrderStore>(),
            p.GetRequiredService<ILogger<HybridEdgePaymentHistoryCloudClientV1>>()));
        services.AddSingleton(p => new HybridEdgeCloudOrderHeadObserverV1(
            p.GetRequiredService<HybridEdgeCloudBehindOrderMarksV1>(),
            p.GetRequiredService<LocalCurrentOrderStore>(),
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<HybridEdgeLocalCurrentOrderHistoryCloudClientV1>(),
            p.GetRequiredService<ILogger<HybridEdgeCloudOrderHeadObserverV1>>()));
        services.AddSingleton(p => new HybridEdgeCloudOrderHeadPollerV1(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHttpClientFactory>(),
            p.GetRequiredService<HybridEdgeCloudOrderHeadObserverV1>(),
            p.GetRequiredService<HybridEdgeCloudBehindOrderMarksV1>(),
            p.GetRequiredService<HybridEdgeLocalCurrentStateBootstrapWorkerV1>(),
            p.GetRequiredService<BridgeCloudRecoverySignal>(),
            p.GetRequiredService<TimeProvider>(),
            p.GetRequiredService<ILogger<HybridEdgeCloudOrderHeadPollerV1>>()));
        AddBranchAuthorityWorkers(services);
    }

    /// <summary>
    /// The branch authority: the writer grant and its renewal, the managed LAN leader and gateway,
    /// the domain-intake lease of this process and the branch reconciliation. The signing identity
    /// the writer grant binds to is added only where nothing registered it before.
    /// </summary>
    private static void AddBranchAuthorityWorkers(IServiceCollection services)
    {
        services.TryAddSingleton<IHybridEdgeOperationAdmissionActivationRecoveryReaderV3>(p => new HybridEdgeOperationAdmissionActivationRecoveryReaderV3(
            p.GetRequiredService<LocalNodeDatabaseService>(), p.GetRequiredService<IHybridEdgeOperationAdmissionServerTrustV3>()));
        services.TryAddSingleton(p => new HybridEdgeOperationAdmissionDedicatedKeyProviderV3(
            new HybridEdgeOperationAdmissionKeyStateFileStoreV3(LocalNodePath(p)), p.GetRequiredService<IHybridEdgeOperationAdmissionServerTrustV3>()));
        services.TryAddSingleton<IHybridEdgeOperationAdmissionSigningKeyProviderV3>(p => p.GetRequiredService<HybridEdgeOperationAdmissionDedicatedKeyProviderV3>());
        // Operation admission V3 activation: the dedicated key is registered with the cloud through
        // the registration saga, and its verified activation opens the runtime gate.
        services.AddSingleton<HybridEdgeOperationAdmissionStartupReadinessV3>();
        services.AddSingleton(p => new HybridEdgeOperationAdmissionKeyRegistrationCloudClientV3(p.GetRequiredService<IHttpClientFactory>()));
        services.AddSingleton<IHybridEdgeOperationAdmissionBootstrapperV3>(p =>
        {
            var simpleTrust = p.GetRequiredService<HybridEdgeSimpleTrustPolicy>();
            return new HybridEdgeOperationAdmissionBootstrapperV3(
                p.GetRequiredService<ConfigurationService>(),
                p.GetRequiredService<HybridEdgeOperationAdmissionStartupReadinessV3>(),
                p.GetRequiredService<IHybridEdgeOperationAdmissionActivationRecoveryReaderV3>(),
                new HybridEdgeOperationAdmissionDeviceSessionBindingStoreV3(p.GetRequiredService<ConfigurationService>()),
                new HybridEdgeOperationAdmissionDedicatedRegistrationKeyProviderV3(p.GetRequiredService<HybridEdgeOperationAdmissionDedicatedKeyProviderV3>()),
                p.GetRequiredService<IHybridEdgeOperationAdmissionSigningKeyProviderV3>(),
                new HybridEdgeOperationAdmissionActivationStoreAdapterV3(new HybridEdgeOperationAdmissionActivationStoreV3(
                    p.GetRequiredService<LocalNodeDatabaseService>(), p.GetRequiredService<IHybridEdgeOperationAdmissionServerTrustV3>(),
                    p.GetRequiredService<TimeProvider>())),
                new HybridEdgeOperationAdmissionRuntimeGateActivatorV3(
                    p.GetRequiredService<HybridEdgeOperationAdmissionV3FactoryGate>(),
                    p.GetRequiredService<HybridEdgeOfflineCapabilityLeaseStateStoreV2>(),
                    p.GetRequiredService<IHybridEdgeBundleClockHighWater>(),
                    p.GetRequiredService<IHybridEdgeOperationAdmissionSigningKeyProviderV3>(),
                    p.GetRequiredService<IHybridEdgeOperationAdmissionServerTrustV3>(),
                    () => simpleTrust.IsActive),
                new HybridEdgeOperationAdmissionRegistrationSagaStoreV3(
                    p.GetRequiredService<LocalNodeDatabaseService>(), new HybridEdgeOperationAdmissionRegistrationSagaProtectorV3()),
                p.GetRequiredService<HybridEdgeOperationAdmissionKeyRegistrationCloudClientV3>(),
                p.GetRequiredService<ILogger<HybridEdgeOperationAdmissionBootstrapperV3>>());
        });
        services.AddSingleton(p => new HybridEdgeWriterKeyBootstrapRecovery(
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<IHybridEdgeOperationAdmissionBootstrapperV3>(),
            p.GetRequiredService<HybridEdgeOperationAdmissionStartupReadinessV3>(),
            p.GetRequiredService<TimeProvider>()));
        services.AddSingleton(p => new HybridEdgeWriterAuthorityVerifier(p.GetRequiredService<HybridEdgeBundleVerifier>()));
        services.AddSingleton(p => new HybridEdgeWriterAuthorityIdentityVerifier(
            p.GetRequiredService<IHybridEdgeOperationAdmissionActivationRecoveryReaderV3>(),
            p.GetRequiredService<IHybridEdgeOperationAdmissionSigningKeyProviderV3>(),
            p.GetRequiredService<HybridEdgeSimpleTrustPolicy>()));
        services.AddSingleton(p => new HybridEdgeWriterAuthorityContinuityStore(
            p.GetRequiredService<LocalNodeDatabaseService>(), p.GetRequiredService<HybridEdgeWriterAuthorityVerifier>(), p.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IHybridEdgeWriterAuthorityCloudClient>(p => new HybridEdgeWriterAuthorityCloudClient(
            p.GetRequiredService<IHttpClientFactory>(),
            p.GetRequiredService<IHybridEdgeOperationAdmissionActivationRecoveryReaderV3>(),
            p.GetRequiredService<IHybridEdgeOperationAdmissionSigningKeyProviderV3>(),
            p.GetRequiredService<HybridEdgeWriterAuthorityVerifier>(),
            p.GetRequiredService<IHybridEdgeBundleClockHighWater>(),
            p.GetRequiredService<HybridEdgeSimpleTrustPolicy>()));
        services.AddSingleton<HybridEdgeBranchAuthorityRenewalService>();
        services.AddSingleton(p =>
        {
            var configuration = p.GetRequiredService<ConfigurationService>();
            var renewal = p.GetRequiredService<HybridEdgeBranchAuthorityRenewalService>();
            return new HybridEdgeWriterAuthorityWorker(
                token => renewal.RenewWhenDueAsync(configuration.GetConfiguration(), token),
                token => renewal.RestoreContinuityAsync(configuration.GetConfiguration(), token),
                token => renewal.AcquireForFencedReconciliationAsync(configuration.GetConfiguration(), token),
                p.GetRequiredService<ILogger<HybridEdgeWriterAuthorityWorker>>());
        });
        services.AddSingleton(p =>
        {
            Task<bool> PublishKeptLeaderAsync(CancellationToken token) => HybridEdgeManagedLanLeaderWorker.PublishKeptLeaderAsync(
                p.GetRequiredService<ConfigurationService>(),
                p.GetRequiredService<HybridEdgeBranchAuthorityStore>(),
                p.GetRequiredService<HybridEdgeManagedLanGatewayEvidenceStore>(),
                token);
            async Task<bool> AcquireAndPublishAsync(CancellationToken token)
            {
                await p.GetRequiredService<HybridEdgeManagedLanLeaderCloudClient>().AcquireWhenDueAsync(token);
                return await PublishKeptLeaderAsync(token);
            }
            return new HybridEdgeManagedLanLeaderWorker(
                AcquireAndPublishAsync, PublishKeptLeaderAsync, p.GetRequiredService<ILogger<HybridEdgeManagedLanLeaderWorker>>());
        });
        services.AddSingleton(p => new HybridEdgeManagedLanGatewayEnvironment(
            p.GetRequiredService<ConfigurationService>(),
            new HybridEdgeManagedLanFirewallPolicy(p.GetRequiredService<ILogger<HybridEdgeManagedLanFirewallPolicy>>()),
            () => p.GetRequiredService<LocalNodeHostService>().BaseUri));
        services.AddSingleton<HybridEdgeManagedLanLeaderCloudClient>();
        services.AddSingleton(p => new HybridEdgeManagedLanGatewayListener(
            p.GetRequiredService<HybridEdgeManagedLanGatewayEnvironment>(),
            p.GetRequiredService<HybridEdgeLanSessionStore>(),
            p.GetRequiredService<HybridEdgeManagedLanGatewaySecret>(),
            p.GetRequiredService<ILogger<HybridEdgeManagedLanGatewayListener>>()));
        services.AddSingleton(p => new HybridEdgeManagedLanGatewayHost(
            p.GetRequiredService<HybridEdgeManagedLanGatewayStatusProvider>().GetDecision,
            p.GetRequiredService<HybridEdgeManagedLanGatewayListener>().ApplyAsync,
            p.GetRequiredService<ILogger<HybridEdgeManagedLanGatewayHost>>()));
        // One lease owner per process: a restart takes the lease as a new owner.
        services.AddSingleton(p =>
        {
            var store = p.GetRequiredService<HybridEdgeBranchAuthorityStore>();
            var owner = Guid.NewGuid();
            return new HybridEdgeBranchAuthorityDomainIntakeLeaseService(
                token => store.TryFenceDomainIntakeAsync(owner, token),
                token => store.TryAcquireDomainIntakeLeaseAsync(owner, token),
                token => store.ReleaseDomainIntakeLeaseAsync(owner, token),
                p.GetRequiredService<ILogger<HybridEdgeBranchAuthorityDomainIntakeLeaseService>>());
        });
        services.AddSingleton(p => new HybridEdgeBranchReconciliationWorker(
            (sourcePin, token) => HybridEdgeBranchReconciliationWorker.RunFromStoredSourceAsync(
                p.GetRequiredService<ConfigurationService>(), p.GetRequiredService<HybridEdgeBranchAuthorityStore>(), sourcePin, token),
            static _ => false,
            p.GetRequiredService<ILogger<HybridEdgeBranchReconciliationWorker>>()));
        services.AddSingleton<HybridEdgeBranchReconciliationCloudSnapshotClient>();
        services.AddSingleton<IHybridEdgeBranchReconciliationReceiptPublisher, HybridEdgeBranchReconciliationReceiptPublisher>();
        services.AddSingleton(p => new HybridEdgeBranchReconciliationCloudRun(
            p.GetRequiredService<HybridEdgeBranchReconciliationCloudSnapshotClient>(),
            p.GetRequiredService<IHybridEdgeOperationAdmissionActivationRecoveryReaderV3>(),
            p.GetRequiredService<IHybridEdgeOperationAdmissionSigningKeyProviderV3>(),
            p.GetRequiredService<IHybridEdgeBranchReconciliationReceiptPublisher>(),
            p.GetRequiredService<TimeProvider>()));
        services.AddSingleton(p => new HybridEdgeBranchReconciliationService(
            (binding, token) => HybridEdgeBranchReconciliationWorker.RunFromStoredSourceAsync(
                p.GetRequiredService<ConfigurationService>(), p.GetRequiredService<HybridEdgeBranchAuthorityStore>(), null, token,
                binding, p.GetRequiredService<HybridEdgeBranchReconciliationCloudRun>()),
            p.GetRequiredService<ConfigurationService>(),
            p.GetRequiredService<HybridEdgeBundleAcquisitionRequestFactory>()));
    }

    private static string LocalNodePath(IServiceProvider provider) =>
        provider.GetRequiredService<ConfigurationService>().GetLocalNodePath();
}
