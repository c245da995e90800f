// Starts the Radarr, Sonarr and TMDb stand-ins on this machine until stopped. The addresses and
// keys can be changed on the command line, e.g. --RadarrApiKey=other.
using FavoriteActors.Stubs;
using Microsoft.Extensions.Configuration;

var settings = new ConfigurationBuilder().AddCommandLine(args).Build();
string Setting(string name, string fallback) => settings[name] ?? fallback;
var data = Path.Combine(AppContext.BaseDirectory, "data");

var servers = new[]
{
    await StandInServer.StartAsync(Setting("RadarrUrl", "http://127.0.0.1:7878"),
        new ArrStandIn("Radarr", Setting("RadarrApiKey", "radarr-key"), Path.Combine(data, "catalogue.json")).Map),
    await StandInServer.StartAsync(Setting("SonarrUrl", "http://127.0.0.1:8989"),
        new ArrStandIn("Sonarr", Setting("SonarrApiKey", "sonarr-key"), Path.Combine(data, "catalogue.json")).Map),
    await StandInServer.StartAsync(Setting("TmdbUrl", "http://127.0.0.1:8790"),
        new TmdbStandIn(Setting("TmdbApiKey", "tmdb-key"), Path.Combine(data, "tmdb.json")).Map),
};
Console.WriteLine("Stand-ins running: Radarr, Sonarr, TMDb at " + string.Join(", ", servers.SelectMany(s => s.Urls)));
await Task.WhenAny(servers.Select(s => s.WaitForShutdownAsync()));
