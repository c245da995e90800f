using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using FavoriteActors.Example;
using FavoriteActors.Licensing;
using FavoriteActors.Stubs;
using FavoriteActors.Sync;
using Jellyfin.Data.Enums;
using MediaBrowser.Controller.Library;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FavoriteActors.Tests;

/// <summary>
/// The example host with the plugin, over its own Radarr and Sonarr stand-ins on free loopback
/// ports; one TMDb stand-in serves the whole run, since TmdbClient reads its address once.
/// </summary>
public sealed class PluginHost : IAsyncDisposable
{
    public const string AdminKey = "test-admin";
    public static readonly string ConfigurationPath = $"Plugins/{Plugin.PluginId}/Configuration";
    public static readonly Guid Maria = Guid.Parse("5b0c1f7e-2a44-4d6e-9b3a-0f1e2d3c4b5a");
    private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    private static int _tmdbPort;
    /// <summary>
    /// Started at most once and awaited by every StartAsync, so all hosts in a run share it.
    /// </summary>
    private static Task<WebApplication>? _tmdb;
    /// <summary>
    /// Radarr sits at index 0, Sonarr at 1 and the example host last, an order that StartAsync and
    /// App rely on.
    /// </summary>
    private readonly List<WebApplication> _apps = [];

    private PluginHost()
    {
    }

    public ArrStandIn Radarr { get; } = new("Radarr", "rk", Path.Combine(Data, "catalogue.json"));

    public ArrStandIn Sonarr { get; } = new("Sonarr", "sk", Path.Combine(Data, "catalogue.json"));

    public HttpClient Http { get; } = new();

    public WebApplication App => _apps[^1];

    public PluginConfiguration Config => Plugin.Instance!.Configuration;

    public ActorSync Sync => ActorSync.Instance;

    [ModuleInitializer]
    internal static void PointTmdbAtStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _tmdbPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // A module initializer runs before other code in the test assembly, so this is set before
        // TmdbClient reads its address.
        Environment.SetEnvironmentVariable("FAVORITEACTORS_TMDB_URL", $"http://127.0.0.1:{_tmdbPort}/3/");
    }

    /// <summary>Starts the host with the gate set by this test, configured for the stand-ins and Maria.</summary>
    public static async Task<PluginHost> StartAsync(LicenseMode mode = LicenseMode.Active)
    {
        // Set before the host starts, so the plugin sees the mode this test asks for.
        LicenseGate.Mode = mode;
        _tmdb ??= StandInServer.StartAsync($"http://127.0.0.1:{_tmdbPort}", new TmdbStandIn("tk", Path.Combine(Data, "tmdb.json")).Map);
        await _tmdb;
        var host = new PluginHost();
        host._apps.Add(await StandInServer.StartAsync("http://127.0.0.1:0", host.Radarr.Map));
        host._apps.Add(await StandInServer.StartAsync("http://127.0.0.1:0", host.Sonarr.Map));
        // A random directory for each host keeps saved plugin data from leaking between tests.
        var data = Path.Combine(Path.GetTempPath(), "favoriteactors-" + Guid.NewGuid().ToString("N"));
        var app = ExampleHost.Build(["--urls=http://127.0.0.1:0", "--DataPath=" + data, "--AdminApiKey=" + AdminKey, "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        host._apps.Add(app);
        host.Http.BaseAddress = new Uri(app.Urls.First());
        host.Http.DefaultRequestHeaders.Add("X-Emby-Token", AdminKey);

        var c = host.Config;
        c.EmbyLocalUrl = app.Urls.First();
        (c.RadarrUrl, c.RadarrApiKey, c.RadarrRootFolder, c.RadarrQualityProfileId) = (host._apps[0].Urls.First(), "rk", "/data/movies", 1);
        (c.SonarrUrl, c.SonarrApiKey, c.SonarrRootFolder, c.SonarrQualityProfileId) = (host._apps[1].Urls.First(), "sk", "/data/tv", 1);
        c.TmdbApiKey = "tk";
        // The user id is stored in N format: 32 hex digits without dashes.
        c.SyncUserIds = [Maria.ToString("N")];
        return host;
    }

    /// <summary>Marks or unmarks a person as Maria's favourite the way the server saves it.</summary>
    public void Favorite(string name, bool favorite)
    {
        var library = App.Services.GetRequiredService<ILibraryManager>();
        // Single throws unless exactly one person in the library has this name.
        var person = library.GetItemList(new() { IncludeItemTypes = [BaseItemKind.Person] }).Single(p => p.Name == name);
        var user = App.Services.GetRequiredService<IUserManager>().GetUserById(Maria);
        ExampleHost.Favorite(user, person, favorite, App.Services.GetRequiredService<IUserDataManager>());
    }

    public async Task<JsonNode> GetAsync(string path)
    {
        var response = await Http.GetAsync(path);
        // The failure message carries the path and response body.
        Assert.True(response.IsSuccessStatusCode, path + ": " + await response.Content.ReadAsStringAsync());
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    public Task<HttpResponseMessage> PostAsync(string path, object body) => Http.PostAsJsonAsync(path, body);

    /// <summary>Waits up to 15 s for the condition, as the debounce delays a sync by 4 s.</summary>
    public static async Task Eventually(Func<bool> condition)
    {
        // 150 checks 100 ms apart give the 15 s budget; the loop ends early once the condition
        // holds.
        for (var i = 0; i < 150 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        // Checked once more, so the assertion reflects the state after the last wait.
        Assert.True(condition());
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var app in _apps)
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
        LicenseGate.Mode = LicenseMode.None;
    }
}
