/*
 * Registers the update and licensing services with dependency injection, running the caller's
 * configure action once at registration so every consumer shares that one config instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Quaverix.UpdateClient;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Register QUAVERIX.ONLINE update client and licensing services.
    /// Call from App.axaml.cs or Program.cs.
    /// </summary>
    public static IServiceCollection AddQuaverixUpdateClient(
        this IServiceCollection services,
        Action<UpdateConfig> configure)
    {
        var config = new UpdateConfig();
        configure(config);

        services.AddSingleton<IUpdateConfig>(config);
        services.AddSingleton<UpdateStatusProvider>();
        // Forwards the interface to the concrete singleton, so both registrations resolve to one
        // shared instance.
        services.AddSingleton<IUpdateStatusProvider>(sp => sp.GetRequiredService<UpdateStatusProvider>());
        services.AddSingleton<ILicenseService, LicenseService>();

        services.AddHttpClient<IUpdateService, UpdateService>();
        services.AddHostedService<UpdateCheckBackgroundService>();

        return services;
    }
}
