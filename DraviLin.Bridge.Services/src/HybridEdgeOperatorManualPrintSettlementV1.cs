/*
 * Bundles values into three init-only records: a print job paired with an operator receipt, a
 * disposition outcome paired with a receipt, and a set of hooks holding a job store, a cloud
 * result reporter and a TimeProvider. Each constructor stores its arguments as given, with no null
 * checks. Each Deconstruct hands them back in constructor order, so positional unpacking mirrors
 * construction. As records, they compare by member values and support `with` copies that change
 * chosen members.
 */
using System;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Both members are reference types, so record equality defers to their own Equals. Two claims are
/// equal only when Job and OperatorReceipt each compare equal.
/// </summary>
internal sealed record HybridEdgeLocalOperationBoundPrintManualReprintClaimV1 {
    public HybridEdgeLocalOperationBoundPrintManualReprintClaimV1(
        HybridEdgeLocalOperationBoundPrintJobV1 Job,
        HybridEdgePrintManualOperatorReceiptV1 OperatorReceipt) {
        this.Job = Job;
        this.OperatorReceipt = OperatorReceipt;
    }

    public HybridEdgeLocalOperationBoundPrintJobV1 Job { get; init; }
    public HybridEdgePrintManualOperatorReceiptV1 OperatorReceipt { get; init; }

    public void Deconstruct(
        out HybridEdgeLocalOperationBoundPrintJobV1 Job,
        out HybridEdgePrintManualOperatorReceiptV1 OperatorReceipt) {
        Job = this.Job;
        OperatorReceipt = this.OperatorReceipt;
    }
}

internal sealed record HybridEdgeLocalOperationBoundPrintManualDispositionResultV1 {
    public HybridEdgeLocalOperationBoundPrintManualDispositionResultV1(
        HybridEdgeLocalOperationBoundPrintManualDispositionOutcomeV1 Outcome,
        HybridEdgePrintManualOperatorReceiptV1 OperatorReceipt) {
        this.Outcome = Outcome;
        this.OperatorReceipt = OperatorReceipt;
    }

    public HybridEdgeLocalOperationBoundPrintManualDispositionOutcomeV1 Outcome { get; init; }
    public HybridEdgePrintManualOperatorReceiptV1 OperatorReceipt { get; init; }

    public void Deconstruct(
        out HybridEdgeLocalOperationBoundPrintManualDispositionOutcomeV1 Outcome,
        out HybridEdgePrintManualOperatorReceiptV1 OperatorReceipt) {
        Outcome = this.Outcome;
        OperatorReceipt = this.OperatorReceipt;
    }
}

/// <summary>
/// TimeProvider is the .NET clock abstraction. Code reading time through these hooks gets it from
/// whichever provider is passed here rather than from the system clock directly, so a substituted
/// provider changes every time it sees.
/// </summary>
internal sealed record HybridEdgeLocalOperationBoundPrintBridgeHooksV1 {
    public HybridEdgeLocalOperationBoundPrintBridgeHooksV1(
        HybridEdgeLocalOperationBoundPrintJobStoreV1 Store,
        IHybridEdgeLocalOperationBoundPrintCloudResultReporterV1 CloudReporter,
        TimeProvider TimeProvider) {
        this.Store = Store;
        this.CloudReporter = CloudReporter;
        this.TimeProvider = TimeProvider;
    }

    public HybridEdgeLocalOperationBoundPrintJobStoreV1 Store { get; init; }
    public IHybridEdgeLocalOperationBoundPrintCloudResultReporterV1 CloudReporter { get; init; }
    public TimeProvider TimeProvider { get; init; }

    public void Deconstruct(
        out HybridEdgeLocalOperationBoundPrintJobStoreV1 Store,
        out IHybridEdgeLocalOperationBoundPrintCloudResultReporterV1 CloudReporter,
        out TimeProvider TimeProvider) {
        Store = this.Store;
        CloudReporter = this.CloudReporter;
        TimeProvider = this.TimeProvider;
    }
}
