using System.Management;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The printers Windows shows this process, and which of them a machine service could not see
/// (per-user printer connections). Outside Windows there is no spooler and the list is empty.
/// </summary>
internal static class BridgePrinterInventory
{
    private static readonly string[] VirtualPrinterMarkers =
    [
        "Microsoft Print to PDF",
        "Microsoft XPS Document Writer",
        "OneNote",
        "Fax",
        "PDF",
        "XPS",
    ];

    internal static IReadOnlyList<BridgeControlPrinter> List()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        var printers = new List<BridgeControlPrinter>();
        using var searcher = new ManagementObjectSearcher("SELECT Name, Default, PortName, Network, Local FROM Win32_Printer");
        using var results = searcher.Get();
        foreach (var item in results)
        {
            using (item)
            {
                var name = item["Name"] as string;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var network = item["Network"] as bool? == true;
                var local = item["Local"] as bool? ?? !network;
                printers.Add(new BridgeControlPrinter(
                    name,
                    item["Default"] as bool? == true,
                    item["PortName"] as string ?? string.Empty,
                    network && !local ? "connection" : network ? "network" : "local"));
            }
        }

        return printers.OrderBy(printer => printer.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    internal static string? DefaultPrinterName() => List().FirstOrDefault(printer => printer.IsDefault)?.Name;

    /// <summary>
    /// Why the machine service would not see <paramref name="printer"/>; null when it would. A
    /// printer connection (\\server\printer added by a user) exists only in that user's profile.
    /// </summary>
    internal static string? WhyServiceCannotSee(BridgeControlPrinter printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        if (printer.ConnectionType == "connection" || printer.Name.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return "it is a printer connection installed for this Windows user only";
        }

        return null;
    }

    /// <summary>
    /// The printer the service prints receipts on: the default route's printer when Windows has
    /// it, else the Windows default printer unless it is virtual; null (with a warning) otherwise.
    /// </summary>
    internal static string? ReceiptPrinterForService(
        IReadOnlyList<BridgeControlPrinter> printers,
        string? defaultRoutePrinter,
        Action<string> warn)
    {
        ArgumentNullException.ThrowIfNull(printers);
        ArgumentNullException.ThrowIfNull(warn);
        if (defaultRoutePrinter is not null)
        {
            var routed = printers.FirstOrDefault(printer => string.Equals(printer.Name, defaultRoutePrinter, StringComparison.OrdinalIgnoreCase));
            if (routed is not null)
            {
                return routed.Name;
            }

            warn($"The default print route names {defaultRoutePrinter}, which Windows does not list.");
        }

        var systemDefault = printers.FirstOrDefault(printer => printer.IsDefault);
        if (systemDefault is not null && !IsVirtual(systemDefault.Name))
        {
            return systemDefault.Name;
        }

        warn("No receipt printer could be chosen for the Bridge service.");
        return null;
    }

    /// <summary>File, PDF, XPS, fax and note drivers: printers that never put paper out.</summary>
    internal static bool IsVirtual(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && VirtualPrinterMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
