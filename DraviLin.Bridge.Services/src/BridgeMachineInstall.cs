using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The machine-scoped install record, readable by the desktop Bridge and by the service it
/// becomes. It lives in HKLM, which is world-readable.
/// </summary>
internal static class BridgeMachineInstall
{
    internal const string RecordKeyPath = @"SOFTWARE\DraviLin\Bridge";
    internal const string StageValueName = "MachineInstallStage";
    internal const string HandoverPendingValue = "handover-pending";
    internal const string CommittedValue = "committed";

    /// <summary>
    /// The receipt printer the operator chose at the machine install.
    /// </summary>
    internal const string ReceiptPrinterValueName = "ReceiptPrinter";

    internal static BridgeMachineInstallStage ReadStage() => ParseStage(ReadValue(StageValueName));

    internal static string? ReadReceiptPrinter()
    {
        var value = ReadValue(ReceiptPrinterValueName);
        // Blank or whitespace-only values read as no printer; others are returned trimmed.
        return value == null || string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    internal static void MarkCommitted()
    {
        // The 64-bit view is forced so a 32-bit process reads the same key as the service.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Throws rather than creating the key: committing needs a record the install already
        // wrote.
        using var key = hive.OpenSubKey(
            RecordKeyPath,
            RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.SetValue | RegistryRights.QueryValues)
            ?? throw new InvalidOperationException("The machine-install record is missing.");

        key.SetValue(StageValueName, CommittedValue);
    }

    /// <summary>Writes the record a machine install leaves: its stage and the chosen receipt printer.</summary>
    internal static void WriteRecord(string stageValue, string? receiptPrinter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stageValue);
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.CreateSubKey(RecordKeyPath, writable: true);
        key.SetValue(StageValueName, stageValue);
        if (string.IsNullOrWhiteSpace(receiptPrinter))
        {
            key.DeleteValue(ReceiptPrinterValueName, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(ReceiptPrinterValueName, receiptPrinter.Trim());
        }
    }

    /// <summary>Removes the record, so the machine reads as having no install stage.</summary>
    internal static void DeleteRecord()
    {
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        hive.DeleteSubKeyTree(RecordKeyPath, throwOnMissingSubKey: false);
    }

    private static string? ReadValue(string name)
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(RecordKeyPath);
            // A non-string value, such as a DWORD, reads as null and so as no stage.
            return key?.GetValue(name) as string;
        }
        catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is System.Security.SecurityException)
        {
            // An unreadable key is no stage.
            return null;
        }
    }

    internal static BridgeMachineInstallStage ParseStage(string? value)
    {
        var normalized = value?.Trim();
        // Matching ignores case and surrounding whitespace, so " COMMITTED " counts as committed.
        if (string.Equals(normalized, CommittedValue, StringComparison.OrdinalIgnoreCase))
        {
            return BridgeMachineInstallStage.Committed;
        }

        return string.Equals(normalized, HandoverPendingValue, StringComparison.OrdinalIgnoreCase)
            ? BridgeMachineInstallStage.HandoverPending
            // Unknown content reads as no stage.
            : BridgeMachineInstallStage.None;
    }

    /// <summary>
    /// True when the Bridge service is present on this machine and the machine install is
    /// committed or the desktop has handed over to it.
    /// </summary>
    /// <param name="environmentName">The configured environment; anything other than Production
    /// never consults a service at all.</param>
    /// <param name="queryService">Queries the named service's state; a Win32 or data failure
    /// counts as present.</param>
    internal static bool ServiceIsThisPcsBridge(
        string? environmentName,
        Func<BridgeMachineInstallStage> readStage,
        Func<string, BridgeWindowsServiceState> queryService,
        Func<bool>? desktopHandedOver = null)
    {
        ArgumentNullException.ThrowIfNull(readStage);
        ArgumentNullException.ThrowIfNull(queryService);

        // Null or blank counts as Production; only a named other environment opts out.
        if (!string.IsNullOrWhiteSpace(environmentName)
            && !string.Equals(environmentName.Trim(), "Production", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Without a committed install, only the desktop's handover marker lets the service count.
        if (readStage() != BridgeMachineInstallStage.Committed
            && (desktopHandedOver == null || !desktopHandedOver()))
        {
            return false;
        }

        try
        {
            // Every state but Absent counts, so a stopped service still owns this PC.
            return queryService("DraviLinBridge") != BridgeWindowsServiceState.NotInstalled;
        }
        catch (Exception x) when (x is Win32Exception || x is InvalidDataException)
        {
            return true;
        }
    }

    internal static bool ServiceIsThisPcsBridgeFromEnvironment() =>
        ServiceIsThisPcsBridge(
            BridgeRuntimeEnvironment.GetEnvironmentName(),
            ReadStage,
            BridgeWindowsServiceControl.QueryState,
            () => File.Exists(Path.Combine(
                BridgeRuntimeEnvironment.ResolveDefaultDataDirectory(
                    BridgeHostMode.Desktop,
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    string.Empty),
                "MIGRATED-TO-SERVICE.json")));
}
