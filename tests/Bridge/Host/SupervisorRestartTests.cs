/*
 * Covers the static rules of BridgeSupervisorRestart that operate on strings and numbers: reading
 * the restart attempt from the command line, the delay per attempt, which environments and host
 * modes restart a dead main process, and the round trip of the supervised main value.
 */
using DraviLin.Bridge.Services;

namespace DraviLin.Tests.Bridge.Host;

public sealed class SupervisorRestartTests
{
    [Fact]
    public void RestartAttemptIsTheLastValidArgumentAndBacksOffByAttempt()
    {
        Assert.True(BridgeSupervisorRestart.IsSupervisorRestart(["--minimized", "--supervisor-restart=1"]));
        Assert.False(BridgeSupervisorRestart.IsSupervisorRestart(["--minimized"]));
        // With two well-formed values the later one, 3, is read; when the later value is signed,
        // the result is 0 rather than the earlier 2.
        Assert.Equal(3, BridgeSupervisorRestart.ReadAttempt(["--supervisor-restart=1", "--supervisor-restart=3"]));
        Assert.Equal(0, BridgeSupervisorRestart.ReadAttempt(["--supervisor-restart=2", "--supervisor-restart=+4"]));
        Assert.Equal(0, BridgeSupervisorRestart.ReadAttempt(["--supervisor-restart=0"]));

        // Attempt 0 waits 5 seconds, 2 waits 30, 3 waits 2 minutes and 9 waits 5 minutes.
        Assert.Equal(TimeSpan.FromSeconds(5), BridgeSupervisorRestart.RestartDelay(0));
        Assert.Equal(TimeSpan.FromSeconds(30), BridgeSupervisorRestart.RestartDelay(2));
        Assert.Equal(TimeSpan.FromMinutes(2), BridgeSupervisorRestart.RestartDelay(3));
        Assert.Equal(TimeSpan.FromMinutes(5), BridgeSupervisorRestart.RestartDelay(9));
    }

    [Fact]
    public void OnlyAProductionDesktopHostRestartsADeadMain()
    {
        // The environment name is trimmed and compared without case, and an empty name counts as
        // Production; a Windows service host never restarts.
        Assert.True(BridgeSupervisorRestart.RestartsDeadMain(" production "));
        Assert.True(BridgeSupervisorRestart.RestartsDeadMain(""));
        Assert.False(BridgeSupervisorRestart.RestartsDeadMain("Development"));
        Assert.False(BridgeSupervisorRestart.RestartsDeadMain("Production", BridgeHostMode.WindowsService));
    }

    [Fact]
    public void SupervisedMainValueCarriesTheMainAcrossARestart()
    {
        // The value encodes process id, the second identity number and the attempt; parsing it
        // back returns the same identity and attempt 2.
        var value = BridgeSupervisorRestart.FormatSupervisedMain(new BridgeMainProcessIdentity(4120, 638000000000000000), 2);

        Assert.True(BridgeSupervisorRestart.TryParseSupervisedMain(value, out var main, out var attempt));
        Assert.Equal(new BridgeMainProcessIdentity(4120, 638000000000000000), main);
        Assert.Equal(2, attempt);
        // Refused in turn: null, a missing attempt, a zero process id, a zero second field, a
        // negative id and an extra field. Every refusal leaves main null.
        foreach (var refused in new[] { null, "4120:638000000000000000", "0:638000000000000000:1", "4120:0:1", "-4120:638000000000000000:1", "4120:638000000000000000:1:9" })
        {
            Assert.False(BridgeSupervisorRestart.TryParseSupervisedMain(refused, out main, out _));
            Assert.Null(main);
        }
    }
}
