using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Bridge.EscPos;

namespace DraviLin.Tests.Bridge.Printing;

/// <summary>
/// The file sink that Development and E2E runs print into. The spooler transport (winspool) is
/// Windows-only and not tested here.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class RawPrintTransportTests
{
    /// <summary>
    /// The sink publishes the payload with a manifest naming it, its size and its SHA-256, and
    /// answers with the accepted byte count and no spool job.
    /// </summary>
    [Fact]
    public void SinkPublishesThePayloadWithItsManifest()
    {
        var sink = TempFolder();
        try
        {
            var bytes = EscPosBuilder.BuildTestReceipt();

            var receipt = new AtomicFileRawPrintTransport(sink).PrintRaw("Kasa", bytes, "JOB 7 COPY 1");

            Assert.Equal(new RawPrintSpoolReceipt(null, bytes.Length, "atomic_file_committed"), receipt);
            var payload = Assert.Single(Directory.GetFiles(sink, "*.bin"));
            Assert.Equal(bytes, File.ReadAllBytes(payload));
            using var manifest = JsonDocument.Parse(File.ReadAllBytes(Assert.Single(Directory.GetFiles(sink, "*.manifest.json"))));
            Assert.Equal(Path.GetFileName(payload), manifest.RootElement.GetProperty("printPath").GetString());
            Assert.Equal(bytes.Length, manifest.RootElement.GetProperty("acceptedBytes").GetInt32());
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), manifest.RootElement.GetProperty("sha256").GetString());
            Assert.Equal(2, Directory.GetFiles(sink).Length);
        }
        finally
        {
            Directory.Delete(sink, recursive: true);
        }
    }

    /// <summary>
    /// A payload that cannot be published takes its already published manifest with it and leaves
    /// no temporary file, so a reader never finds a half pair to dispatch.
    /// </summary>
    [Fact]
    public void FailedPublishLeavesNoHalfPair()
    {
        var sink = TempFolder();
        try
        {
            var transport = new PayloadMoveFails(sink);

            Assert.Throws<IOException>(() => transport.PrintRaw("Kasa", EscPosBuilder.BuildTestReceipt()));

            Assert.Empty(Directory.GetFiles(sink));
        }
        finally
        {
            Directory.Delete(sink, recursive: true);
        }
    }

    /// <summary>
    /// An E2E run prints only into an absolute, existing sink folder outside its data folder.
    /// </summary>
    [Fact]
    public async Task E2ESinkMustBeAnExistingAbsoluteFolderOutsideTheDataFolder()
    {
        await using var host = BridgeTestHost.Start("E2E");
        var outside = TempFolder();
        var inside = Directory.CreateDirectory(Path.Combine(host.DataDirectory, "sink")).FullName;
        try
        {
            Assert.IsType<AtomicFileRawPrintTransport>(RawPrintTransportFactory.Create("E2E", outside));
            foreach (var refused in new[] { "sink", Path.Combine(outside, "missing"), inside, null })
            {
                Assert.Throws<InvalidOperationException>(() => RawPrintTransportFactory.Create(" e2e ", refused));
            }
        }
        finally
        {
            Directory.Delete(outside, recursive: true);
        }
    }

    private static string TempFolder()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dravilin-sink-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The disk refuses the payload's final move, after the manifest was published.</summary>
    private sealed class PayloadMoveFails(string sink) : AtomicFileRawPrintTransport(sink)
    {
        protected override void MoveFile(string sourcePath, string destinationPath)
        {
            if (destinationPath.EndsWith(".bin", StringComparison.Ordinal))
            {
                throw new IOException("disk full");
            }

            base.MoveFile(sourcePath, destinationPath);
        }
    }
}
