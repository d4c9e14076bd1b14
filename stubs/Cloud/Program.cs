// Stand-in for the DraviLin cloud backend, which is not part of this repository: a small loopback
// (127.0.0.1) program that pairs one Bridge with a one-time code, registers it, answers its
// heartbeat, proves terminal users, serves signed bundles and leases, and keeps what the Bridge's
// senders upload. Its subscription standing answers unpaid (a billing stand-in).
//
//   dotnet run --project stubs/Cloud -- --port 12201 --pairing-code CODE \
//     --users samples/users.json --bundles samples/bundles \
//     --public-key-out /abs/path/cloud-public-key.pem
//
// (dotnet run starts it in stubs/Cloud, so relative paths are read from there.)
using System.Net;
using System.Security.Cryptography;
using DraviLin.Cloud.StandIn;

var options = CloudStandInOptions.Parse(args);
var switches = string.Join(" ", args);
LanRoutes.ManagedLanEnabled = switches.Contains("--managed-lan on", StringComparison.Ordinal);
PrintRoutes.PrinterDispatchEnabled = switches.Contains("--printer-dispatch on", StringComparison.Ordinal);
BridgeRoutes.SimpleTrust = !switches.Contains("--simple-trust off", StringComparison.Ordinal);
if (switches.Contains("--open-shift on", StringComparison.Ordinal))
{
    CashRoutes.OpenShiftAtStart();
}

var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
if (options.PublicKeyOut is { } publicKeyOut)
{
    File.WriteAllText(publicKeyOut, signingKey.ExportSubjectPublicKeyInfoPem());
}

var cloud = CloudState.Load(options.UsersFile, options.PairingCode, options.BundleFolder, signingKey);
var app = CloudStandInApp.Build(cloud, options.Port);
await app.RunAsync();

namespace DraviLin.Cloud.StandIn
{
    internal static class CloudStandInApp
    {
        /// <summary>The stand-in on 127.0.0.1:<paramref name="port"/> (0: a free port) over <paramref name="cloud"/>.</summary>
        internal static WebApplication Build(CloudState cloud, int port)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddSignalR();
            builder.Services.AddSingleton(cloud);
            var app = builder.Build();
            var log = app.Logger;
            app.Use(async (context, next) =>
            {
                await next(context);
                log.LogInformation("{Method} {Path} -> {Status}", context.Request.Method, context.Request.Path, context.Response.StatusCode);
            });

            // Area routes: one line each.
            app.MapBridgeRoutes(cloud);
            app.MapBundleRoutes(cloud);
            app.MapAdmissionRoutes(cloud);
            app.MapUploadRoutes(cloud);
            app.MapPrintRoutes(cloud);
            app.MapOfflineAuthRoutes(cloud);
            app.MapCashRoutes(cloud);
            app.MapShiftAuthorityRoutes(cloud);
            app.MapPaymentHistoryRoutes(cloud);
            app.MapLanRoutes(cloud);
            app.MapReconciliationRoutes(cloud);
            return app;
        }
    }

    internal sealed record CloudStandInOptions(
        int Port, string? PairingCode, string UsersFile, string? BundleFolder, string? PublicKeyOut)
    {
        internal static CloudStandInOptions Parse(string[] args)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var index = 0; index + 1 < args.Length; index += 2)
            {
                values[args[index]] = args[index + 1];
            }

            return new CloudStandInOptions(
                int.Parse(values.GetValueOrDefault("--port", "12201"), System.Globalization.CultureInfo.InvariantCulture),
                values.GetValueOrDefault("--pairing-code"),
                values.GetValueOrDefault("--users") ?? throw new ArgumentException("--users names the users file."),
                values.GetValueOrDefault("--bundles"),
                values.GetValueOrDefault("--public-key-out"));
        }
    }
}
