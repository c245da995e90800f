/*
 * Adds two hosted services, a license entry point and the actor sync, to the server's dependency
 * injection container, so the host starts and stops both with the server.
 */
using FavoriteActors.Licensing;
using FavoriteActors.Sync;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace FavoriteActors;

/// <summary>
/// The service registration of the plugin.
/// </summary>
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        serviceCollection.AddHostedService<LicenseEntryPoint>();
        serviceCollection.AddHostedService<ActorSync>();
    }
}
