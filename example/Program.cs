// Example app: registers the update client in a generic host, as an app's Program.cs would, and runs one job.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quaverix.UpdateClient;

var command = args.Where(a => !a.StartsWith('-')).ToArray();
var builder = Host.CreateApplicationBuilder(args);
var settings = builder.Configuration;
builder.Services.AddQuaverixUpdateClient(config =>
{
    config.ServerBaseUrl = settings["ServerBaseUrl"] ?? "http://127.0.0.1:5080";
    config.DataDirectory = settings["DataDirectory"] ?? Path.Combine(Directory.GetCurrentDirectory(), "example-data");
    config.CurrentVersion = settings["CurrentVersion"] ?? "1.0.0";
    config.PublicKeyPem = settings["PublicKeyPem"];
    config.AppName = "Payroll";
    config.AppVariant = "Pro";
    config.Channel = "stable";
    config.GracePeriodDays = 7;
});
using var host = builder.Build();
var license = host.Services.GetRequiredService<ILicenseService>();

switch (command)
{
    case ["update"]:
        var status = host.Services.GetRequiredService<IUpdateStatusProvider>();
        var reported = new TaskCompletionSource();
        status.StatusChanged += (_, _) => reported.TrySetResult();
        await host.StartAsync();
        var answered = await Task.WhenAny(reported.Task, Task.Delay(TimeSpan.FromSeconds(30))) == reported.Task;
        await host.StopAsync();
        Console.WriteLine(!answered ? "No answer from the update server"
            : status.AvailableUpdate is { } update ? $"Update available: {update.Version} at {update.DownloadUrl}"
            : "Up to date");
        return answered ? 0 : 1;
    case ["activate", var key]:
        var activation = await license.ActivateAsync(key);
        Console.WriteLine($"Activation: {activation.Status} ({activation.Message})");
        return 0;
    case ["validate"]:
        var result = await license.ValidateAsync();
        Console.WriteLine(result.Valid
            ? $"Valid: tier {result.Tier}, customer {result.CustomerID}, seats {result.Seats}, max employees {result.MaxEmployees}, " +
              $"features [{string.Join(", ", result.Features)}], expires {result.ExpiresAt?.ToString("u") ?? "never"}, " +
              $"offline {result.IsOffline}, grace days left {result.GraceDaysRemaining}"
            : $"Not valid{(result.GraceExpired ? " (grace period expired)" : "")}");
        return 0;
    case ["deactivate"]:
        await license.DeactivateAsync();
        Console.WriteLine($"Deactivated; token still stored: {license.HasStoredToken()}");
        return 0;
    default:
        Console.Error.WriteLine("usage: Example update | activate KEY | validate | deactivate  [--ServerBaseUrl=URL] [--DataDirectory=DIR] [--CurrentVersion=X.Y.Z] [--PublicKeyPem=PEM]");
        return 1;
}
