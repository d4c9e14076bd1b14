/*
 * Checks pairing with the cloud through AuthenticationService.PairWithCodeAsync and through the
 * tray-facing BridgeServiceControl, using a loopback server that records requests. A successful
 * pairing stores the session, and RestartAsync proves the stored values drive the next start.
 * Failed answers, an unreachable server and a local attempt limit store nothing. The control
 * handler refuses bad addresses, blank codes and an already paired service before any request goes
 * out. The static ResolvePairingApiUrl rules decide which addresses pass.
 */
using System.Net;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Host;

[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class PairingTests
{
    /// <summary>
    /// A pairing code sent to the cloud stores the device session it answers with, and the next
    /// start of the service opens that session instead of asking for a pairing.
    /// </summary>
    [Fact]
    public async Task PairingStoresTheCloudSessionThatTheNextStartOpens()
    {
        // Only the pairing path answers, with a device token, a business id and a business name;
        // any other path gets 404.
        await using var cloud = LoopbackCloud.Start(request => request.Path == AuthenticationService.PairingPath
            ? (HttpStatusCode.OK, new { deviceToken = "paired-token", businessId = 7, businessName = "Deniz Kafe" })
            : (HttpStatusCode.NotFound, null));
        await using var host = BridgeTestHost.Start();
        var authentication = host.Services.GetRequiredService<AuthenticationService>();

        // The code carries surrounding spaces and the URL a trailing slash: the recorded body
        // shows the trimmed code, and the stored ApiUrl equals the base URL without the slash.
        var result = await authentication.PairWithCodeAsync(" 482-913 ", cloud.BaseUrl + "/");

        Assert.True(result.Success);
        Assert.Equal(7, result.BusinessId);
        Assert.Equal(BridgeAuthenticationState.Authenticated, authentication.CurrentState);
        // Assert.Single also proves that pairing made exactly one request.
        var pairing = Assert.Single(cloud.Requests);
        Assert.Equal("POST", pairing.Method);
        Assert.Equal("482-913", pairing.Body.GetProperty("pairingCode").GetString());

        // Configuration and services are read again after the restart, so these values come from
        // what the first run stored.
        await host.RestartAsync();
        var configuration = host.Configuration.GetConfiguration();
        Assert.Equal("paired-token", configuration.DeviceToken);
        Assert.Equal(cloud.BaseUrl, configuration.ApiUrl);
        Assert.Equal("Deniz Kafe", configuration.BusinessName);
        // A stored session resolves to opening the main window without an interactive login.
        var start = await host.Services.GetRequiredService<BridgeStartupSessionService>().ResolveAsync();
        Assert.True(start.StartMainWindow);
        Assert.False(start.RequiresInteractiveLogin);
        Assert.Equal(BridgeAuthenticationState.Authenticated, host.Services.GetRequiredService<AuthenticationService>().CurrentState);
    }

    /// <summary>
    /// Refused codes, answers without a session and an unreachable cloud store nothing; after five
    /// attempts in fifteen minutes the next one waits without calling the cloud.
    /// </summary>
    [Fact]
    public async Task FailedPairingsStoreNothingAndTheSixthAttemptWaits()
    {
        // Answers in attempt order: 400 with a message that becomes ErrorMessage as given; 404
        // maps to the invalid-or-expired message; 503 appears in the message with its status code;
        // and 200 without a deviceToken maps to the no-session message.
        var answers = new Queue<(HttpStatusCode, object?)>(
        [
            (HttpStatusCode.BadRequest, new { message = "Kod kullanılmış." }),
            (HttpStatusCode.NotFound, null),
            (HttpStatusCode.ServiceUnavailable, null),
            (HttpStatusCode.OK, new { businessId = 7 }),
        ]);
        // A fifth dequeue would throw, so the sixth attempt passes only if it never reaches this
        // server.
        await using var cloud = LoopbackCloud.Start(_ => answers.Dequeue());
        await using var host = BridgeTestHost.Start();
        var authentication = host.Services.GetRequiredService<AuthenticationService>();

        Assert.Equal("Kod kullanılmış.", (await authentication.PairWithCodeAsync("1", cloud.BaseUrl)).ErrorMessage);
        Assert.Equal("Eşleştirme kodu geçersiz ya da süresi dolmuş.", (await authentication.PairWithCodeAsync("2", cloud.BaseUrl)).ErrorMessage);
        Assert.Equal("Sunucu eşleştirmeyi kabul etmedi (503).", (await authentication.PairWithCodeAsync("3", cloud.BaseUrl)).ErrorMessage);
        Assert.Equal("Sunucu bir cihaz oturumu döndürmedi.", (await authentication.PairWithCodeAsync("4", cloud.BaseUrl)).ErrorMessage);
        // The fifth attempt targets a dead address, so it uses no queued answer yet still counts
        // toward the limit.
        var unreachable = await authentication.PairWithCodeAsync("5", LoopbackCloud.UnreachableUrl());
        Assert.False(unreachable.Success);
        Assert.StartsWith("Sunucuya bağlanılamadı.", unreachable.ErrorMessage);
        Assert.False(host.Configuration.HasStoredDeviceSession());
        // Five failures store nothing and do not yet pause authenticated work.
        Assert.False(authentication.ShouldPauseAuthenticatedWork(out _, out _));

        var sixth = await authentication.PairWithCodeAsync("6", cloud.BaseUrl);

        Assert.False(sixth.Success);
        Assert.StartsWith("Çok fazla eşleştirme denemesi yapıldı.", sixth.ErrorMessage);
        // Four requests: the queued answers only; the unreachable attempt never landed, and the
        // sixth was refused locally.
        Assert.Equal(4, cloud.Requests.Count);
        Assert.Equal(BridgeAuthenticationState.Backoff, authentication.CurrentState);
        Assert.True(authentication.ShouldPauseAuthenticatedWork(out var delay, out _));
        // The attempts were just made, so the remaining wait lies between 14 minutes and the full
        // attempt window.
        Assert.InRange(delay, TimeSpan.FromMinutes(14), AuthenticationService.PairingAttemptWindow);
    }

    /// <summary>
    /// A tray's pairing request reaches the cloud only at an address the service may pair with,
    /// only while unpaired, and returns the cloud's refusal to the tray.
    /// </summary>
    [Fact]
    public async Task TrayPairingRequestIsCheckedBeforeAndAfterTheCloud()
    {
        // Every request is refused with 400 and a message that the control must pass back
        // unchanged.
        await using var cloud = LoopbackCloud.Start(_ => (HttpStatusCode.BadRequest, new { message = "Kod süresi doldu." }));
        await using var host = BridgeTestHost.Start();
        var ended = false;
        // The callback only sets ended; the final assertion shows that no pairing request
        // triggered it.
        await using var control = new BridgeServiceControl(null, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, _ => ended = true, "Development");
        control.AttachServices(host.Services);
        // Off Windows no account id can be read; the pairing rules do not depend on it.
        var caller = new BridgeControlCaller(null!, 1, IsAdministrator: false);

        // Sends a "pairing.pair" envelope as the non-administrator caller and returns only the
        // error part of the answer.
        async Task<BridgeControlError?> PairAsync(string apiUrl, string code) =>
            (await control.HandleAsync(caller, BridgeControlEnvelope.Request("pairing.pair", new BridgeControlPairRequest(code, apiUrl)), CancellationToken.None)).Error;

        // A non-loopback address under Development fails ResolvePairingApiUrl, so the request is
        // refused as bad_request before any call.
        Assert.Equal("bad_request", (await PairAsync("http://192.0.2.10", "482-913"))?.Code);
        // A whitespace-only code is refused the same way.
        Assert.Equal("bad_request", (await PairAsync(cloud.BaseUrl, "  "))?.Code);
        Assert.Empty(cloud.Requests);
        // The server's 400 comes back as bad_request carrying the server's own message, after the
        // code was trimmed.
        Assert.Equal(new BridgeControlError("bad_request", "Kod süresi doldu."), await PairAsync(cloud.BaseUrl, " 482-913 "));
        Assert.Equal("482-913", Assert.Single(cloud.Requests).Body.GetProperty("pairingCode").GetString());

        host.Pair(cloud.BaseUrl);
        host.Services.GetRequiredService<AuthenticationService>().ActivateStoredDeviceTokenSession();
        // Once paired with an active session, the handler answers forbidden, and the request count
        // stays at one.
        Assert.Equal("forbidden", (await PairAsync(cloud.BaseUrl, "482-913"))?.Code);
        Assert.Single(cloud.Requests);
        Assert.False(ended);
    }

    /// <summary>
    /// Production ignores any given address and uses ProductionApiUrl, which is also accepted with
    /// a trailing slash. Under e2e or Development a loopback address is trimmed and cut to its
    /// origin. A loopback address under Production, user info in the URL and a non-HTTP scheme all
    /// yield null.
    /// </summary>
    [Fact]
    public void PairingAddressIsProductionOrALoopbackOfADevelopmentHost()
    {
        Assert.Equal(BridgeServiceControl.ProductionApiUrl, BridgeServiceControl.ResolvePairingApiUrl(null, "Production"));
        Assert.Equal(BridgeServiceControl.ProductionApiUrl, BridgeServiceControl.ResolvePairingApiUrl(BridgeServiceControl.ProductionApiUrl + "/", "Development"));
        Assert.Equal("http://127.0.0.1:5080", BridgeServiceControl.ResolvePairingApiUrl(" http://127.0.0.1:5080/api ", "e2e"));
        Assert.Null(BridgeServiceControl.ResolvePairingApiUrl("http://127.0.0.1:5080", "Production"));
        Assert.Null(BridgeServiceControl.ResolvePairingApiUrl("http://user@127.0.0.1:5080", "Development"));
        Assert.Null(BridgeServiceControl.ResolvePairingApiUrl("ftp://127.0.0.1", "Development"));
    }
}
