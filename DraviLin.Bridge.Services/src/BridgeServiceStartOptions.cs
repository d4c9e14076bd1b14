/*
 * Holds the bridge service's startup settings, built either as the empty None value or from the
 * machine install state.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeServiceStartOptions(
    bool WaitForHandover,
    string? ReceiptPrinter,
    IReadOnlyCollection<SecurityIdentifier> HandoverUsers)
{
    internal static BridgeServiceStartOptions None { get; } = new(
        false,
        null,
        System.Array.Empty<SecurityIdentifier>());

    /// <summary>
    /// Handover waiting is on only when the install stage is HandoverPending. In that case the
    /// staged manifest's source user SID becomes the single authorized handover user, while a
    /// missing manifest or a malformed SID leaves the list empty. The receipt printer is read in
    /// every case.
    /// </summary>
    internal static BridgeServiceStartOptions FromMachineInstall()
    {
        var waitForHandover = BridgeMachineInstall.ReadStage()
            == BridgeMachineInstallStage.HandoverPending;
        var authorizedUsers = System.Array.Empty<SecurityIdentifier>();
        if (waitForHandover)
        {
            var manifest = BridgeServiceHandoverPackage.ReadStagedManifest(
                BridgeMachineInstallLayout.Default);
            if (manifest is not null)
            {
                try
                {
                    // The string constructor of SecurityIdentifier throws ArgumentException for a
                    // malformed SID, which is caught below.
                    authorizedUsers = new[]
                    {
                        new SecurityIdentifier(manifest.SourceUserSid)
                    };
                }
                catch (ArgumentException)
                {
                    // An invalid staged manifest must not stop the service
                    // from starting; no handover user is authorized then.
                }
            }
        }

        return new BridgeServiceStartOptions(
            waitForHandover,
            BridgeMachineInstall.ReadReceiptPrinter(),
            authorizedUsers);
    }
}
