using DraviLin.Bridge.Services;

namespace DraviLin.Tests.Bridge.Host;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class ServiceStartRouteTests
{
    /// <summary>
    /// The service program starts nothing it may not: a console run in Production, a tray verb
    /// that belongs to the desktop program, two verbs at once, and the SCM verb off Windows are
    /// all refused with their exit codes.
    /// </summary>
    [Fact]
    public async Task ServiceProgramRefusesTheStartsItMayNotRun()
    {
        await using var host = BridgeTestHost.Start("Production");

        Assert.Equal(BridgeServiceExitCodes.NotStartedByServiceControlManager, BridgeServiceProgram.Main(["--service-console"]));
        Assert.Equal(2, BridgeServiceProgram.Main(["--tray"]));
        Assert.Equal(2, BridgeServiceProgram.Main(["--service-console", "--service"]));
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal(BridgeServiceExitCodes.NotStartedByServiceControlManager, BridgeServiceProgram.Main(["--service"]));
        }
    }

    [Fact]
    public void RouteTakesOneVerbOfAWholeCommandLine()
    {
        Assert.Equal(BridgeHostRoute.Desktop, BridgeServiceProgram.Route(["--minimized"]));
        Assert.Equal(BridgeHostRoute.WindowsServiceConsole, BridgeServiceProgram.Route(["--SERVICE-CONSOLE", "--minimized"]));
        // The same verb twice is still one route; two different verbs are refused.
        Assert.Equal(BridgeHostRoute.WindowsService, BridgeServiceProgram.Route(["--service", "--service"]));
        Assert.Equal(BridgeHostRoute.Refused, BridgeServiceProgram.Route(["--tray", "--service-manage"]));
    }

    [Fact]
    public void ConsoleRunsOnlyForDevelopmentOrE2EWithItsOwnAbsoluteDataFolder()
    {
        var absolute = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "bridge-data"));

        Assert.Null(BridgeServiceProgram.ExplainConsoleRefusal(" development ", absolute));
        Assert.Null(BridgeServiceProgram.ExplainConsoleRefusal("E2E", absolute));
        Assert.Contains("DOTNET_ENVIRONMENT", BridgeServiceProgram.ExplainConsoleRefusal("Production", absolute));
        Assert.Contains(BridgeRuntimeEnvironment.DataDirectoryVariableName, BridgeServiceProgram.ExplainConsoleRefusal("Development", "bridge-data"));
        Assert.Contains(BridgeRuntimeEnvironment.DataDirectoryVariableName, BridgeServiceProgram.ExplainConsoleRefusal("Development", " "));
    }
}
