using System.Text;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Host;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class ConfigurationPersistenceTests
{
    /// <summary>
    /// The device session and the cloud's device id, saved in one run, are read back sealed from
    /// config.dat by the next run with the same session revision.
    /// </summary>
    [Fact]
    public async Task SavedDeviceSessionIsReadBackByTheNextRun()
    {
        await using var host = BridgeTestHost.Start();
        host.Pair("http://127.0.0.1:5999", "secret-device-token");
        var deviceId = Guid.NewGuid();
        Assert.True(host.Configuration.TryBindCloudDeviceIdIfSessionMatches(
            BridgeDeviceSessionEvidence.Capture(host.Configuration.GetConfiguration()), deviceId));
        var saved = host.Configuration.GetConfiguration();

        await host.RestartAsync();

        var read = host.Configuration.GetConfiguration();
        Assert.True(host.Configuration.HasStoredDeviceSession());
        Assert.Equal("secret-device-token", read.DeviceToken);
        Assert.Equal(42, read.BusinessId);
        Assert.Equal(deviceId, read.DeviceId);
        Assert.Equal(saved.DeviceSessionRevision, read.DeviceSessionRevision);
        Assert.Null(host.Configuration.GetUnreadableConfigurationNotice());
        var stored = File.ReadAllBytes(Path.Combine(host.DataDirectory, ConfigurationService.ConfigurationFileName));
        Assert.DoesNotContain("secret-device-token", Encoding.UTF8.GetString(stored));
    }

    /// <summary>
    /// A damaged config.dat does not lose the pairing: the run restores the backup copy, keeps the
    /// damaged bytes in an unreadable-copy file and writes a readable config.dat again.
    /// </summary>
    [Fact]
    public async Task DamagedConfigurationIsRecoveredFromItsBackupCopy()
    {
        await using var host = BridgeTestHost.Start();
        host.Pair("http://127.0.0.1:5999");
        var configPath = Path.Combine(host.DataDirectory, ConfigurationService.ConfigurationFileName);
        byte[] damaged = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33];
        File.WriteAllBytes(configPath, damaged);

        await host.RestartAsync();

        Assert.True(host.Configuration.HasStoredDeviceSession());
        Assert.Equal("device-token-1", host.Configuration.GetConfiguration().DeviceToken);
        Assert.Null(host.Configuration.GetUnreadableConfigurationNotice());
        var preserved = Assert.Single(Directory.GetFiles(host.DataDirectory, ConfigurationService.ConfigurationFileName + ConfigurationService.UnreadableCopyInfix + "*"));
        Assert.Equal(damaged, File.ReadAllBytes(preserved));
        Assert.Equal("device-token-1", ConfigurationService.TryReadStoredConfiguration(host.DataDirectory)?.DeviceToken);
    }

    /// <summary>
    /// With config.dat and its backup both damaged the Bridge starts unpaired, says why, and the
    /// start asks for a new pairing with the repairing prompt rather than the first-run one.
    /// </summary>
    [Fact]
    public async Task UnrecoverableConfigurationStartsUnpairedWithTheRepairingPrompt()
    {
        await using var host = BridgeTestHost.Start();
        host.Pair("http://127.0.0.1:5999");
        var configPath = Path.Combine(host.DataDirectory, ConfigurationService.ConfigurationFileName);
        File.WriteAllBytes(configPath, Encoding.UTF8.GetBytes("not sealed"));
        File.WriteAllBytes(configPath + ConfigurationService.BackupCopySuffix, Encoding.UTF8.GetBytes("not sealed either"));

        await host.RestartAsync();

        Assert.False(host.Configuration.HasStoredDeviceSession());
        Assert.Equal("damaged", host.Configuration.GetUnreadableConfigurationNotice()?.Reason);
        var start = await host.Services.GetRequiredService<BridgeStartupSessionService>().ResolveAsync();
        Assert.True(start.RequiresInteractiveLogin);
        Assert.True(start.MessageIsPrompt);
        Assert.Equal(BridgeStartupSessionService.CreateRepairingPrompt("damaged"), start.Message);
        Assert.True(host.Services.GetRequiredService<AuthenticationService>().IsAuthenticationRequired);

        // A new pairing proves a working configuration: the notice goes, the kept copy stays.
        host.Pair("http://127.0.0.1:5999", "device-token-2");
        Assert.Null(host.Configuration.GetUnreadableConfigurationNotice());
        Assert.Single(Directory.GetFiles(host.DataDirectory, ConfigurationService.ConfigurationFileName + ConfigurationService.UnreadableCopyInfix + "*"));
    }

    /// <summary>
    /// A snapshot read before another commit cannot overwrite it, and a cloud device id is bound
    /// only to the session it was registered for.
    /// </summary>
    [Fact]
    public async Task StaleSnapshotsAndEvidenceOfAnEarlierSessionAreRefused()
    {
        await using var host = BridgeTestHost.Start();
        host.Pair("http://127.0.0.1:5999");
        var snapshot = host.Configuration.GetConfiguration();
        var earlierSession = BridgeDeviceSessionEvidence.Capture(snapshot);

        host.Pair("http://127.0.0.1:5999", "device-token-2");

        snapshot.BusinessName = "Eski";
        Assert.Throws<InvalidOperationException>(() => host.Configuration.SaveConfiguration(snapshot));
        Assert.False(host.Configuration.TryBindCloudDeviceIdIfSessionMatches(earlierSession, Guid.NewGuid()));
        Assert.False(host.Configuration.ClearTokensIfDeviceSessionMatches(earlierSession));
        var current = host.Configuration.GetConfiguration();
        Assert.Equal("device-token-2", current.DeviceToken);
        Assert.Null(current.DeviceId);
        Assert.Equal("Test Kafe", current.BusinessName);
    }
}
