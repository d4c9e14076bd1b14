using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Bridge.Services;

namespace DraviLin.Tests.Bridge.Update;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class MachineVerbTests
{
    /// <summary>
    /// The machine verbs reach their runner from the service's Main; off Windows each refuses
    /// with its own reason instead of naming another program.
    /// </summary>
    [Theory]
    [InlineData("--machine-install", "--fresh")]
    [InlineData("--machine-uninstall", "--silent")]
    [InlineData("--machine-setup-done", "--silent")]
    public void MachineVerbsReachTheirRunner(string verb, string option)
    {
        // On Windows the verb would really change the machine.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var previous = Console.Error;
        using var error = new StringWriter();
        Console.SetError(error);
        int exitCode;
        try
        {
            exitCode = BridgeServiceProgram.Main([verb, option, "--elevated"]);
        }
        finally
        {
            Console.SetError(previous);
        }

        Assert.Equal(BridgeMachineInstallRunner.FailedExitCode, exitCode);
        Assert.Contains(verb + " runs only on Windows", error.ToString());
        Assert.DoesNotContain("belongs to DraviLin.Bridge.exe", error.ToString());
    }

    /// <summary>
    /// A fresh install records itself committed; a handover records handover-pending until the
    /// desktop's commit; a command line with neither or both is no install.
    /// </summary>
    [Fact]
    public void MachineInstallRecordsTheStageItsCommandLineAsks()
    {
        var fresh = BridgeMachineInstallRunner.ReadHandover(["--machine-install", "--fresh", "--silent", "--elevated"]);
        var handover = BridgeMachineInstallRunner.ReadHandover(["--machine-install", "--handover", "C:\\package", "--silent", "--elevated"]);

        Assert.Equal(string.Empty, fresh);
        Assert.Equal("C:\\package", handover);
        Assert.Equal(BridgeMachineInstallStage.Committed, BridgeMachineInstall.ParseStage(BridgeMachineInstallRunner.StageValue(fresh!)));
        Assert.Equal(BridgeMachineInstallStage.HandoverPending, BridgeMachineInstall.ParseStage(BridgeMachineInstallRunner.StageValue(handover!)));
        Assert.Null(BridgeMachineInstallRunner.ReadHandover(["--machine-install", "--silent"]));
        Assert.Null(BridgeMachineInstallRunner.ReadHandover(["--machine-install", "--fresh", "--handover", "C:\\package"]));
        Assert.Null(BridgeMachineInstallRunner.ReadHandover(["--machine-install", "--handover", "--silent"]));
    }

    /// <summary>
    /// The desktop's handover package becomes the one package the service reads at its start,
    /// replacing what an earlier install left; a package whose files do not match its manifest
    /// stops the install.
    /// </summary>
    [Fact]
    public void HandoverPackageIsStagedWholeForTheService()
    {
        var root = Path.Combine(Path.GetTempPath(), "dravilin-machine-" + Guid.NewGuid().ToString("N"));
        try
        {
            var layout = new BridgeMachineInstallLayout(Path.Combine(root, "program"), Path.Combine(root, "data"));
            Directory.CreateDirectory(Path.Combine(layout.StagedHandoverDirectory, "earlier"));
            var package = WritePackage(Path.Combine(root, "temp"), "Kasa Yazıcısı");

            var manifest = BridgeMachineInstallRunner.StageHandover(layout, package);

            Assert.Equal(Path.GetFileName(package), manifest.HandoverId);
            Assert.Equal("Kasa Yazıcısı", manifest.ReceiptPrinter);
            Assert.Equal(manifest.HandoverId, BridgeServiceHandoverPackage.ReadStagedManifest(layout)?.HandoverId);
            Assert.True(BridgeServiceHandoverPackage.Prepare(layout, manifest.HandoverId).Ready);

            File.AppendAllText(Path.Combine(package, "local-node", "local-node.db"), "changed");
            Assert.Throws<InvalidOperationException>(() => BridgeMachineInstallRunner.StageHandover(layout, package));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>A package as the desktop switch writes it: its files and the manifest with their SHA-256.</summary>
    private static string WritePackage(string parent, string receiptPrinter)
    {
        var handoverId = Guid.NewGuid().ToString("N");
        var package = Path.Combine(parent, handoverId);
        Directory.CreateDirectory(Path.Combine(package, "local-node"));
        var relative = Path.Combine("local-node", "local-node.db");
        File.WriteAllText(Path.Combine(package, relative), "database");
        var manifest = new BridgeHandoverManifest(
            BridgeServiceHandoverPackage.FormatVersion,
            handoverId,
            42,
            Guid.NewGuid().ToString("D"),
            "node-1",
            1,
            parent,
            "S-1-5-21-1-2-3-1001",
            "1.0.0",
            receiptPrinter,
            DateTimeOffset.UtcNow,
            new Dictionary<string, string> { [relative] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(package, relative)))) },
            new BridgeHandoverReviewLeft(0, [], 0, []));
        File.WriteAllText(
            Path.Combine(package, BridgeServiceHandoverPackage.ManifestFileName),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return package;
    }
}
