// Runs a stand-in's routes on a web server of its own on this machine.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace FavoriteActors.Stubs;

public static class StandInServer
{
    /// <summary>Starts the routes at <paramref name="url"/>; port 0 takes a free port, which app.Urls then gives.</summary>
    public static async Task<WebApplication> StartAsync(string url, Action<IEndpointRouteBuilder> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }
}
