using MediaBrowser.Model.Plugins;

namespace FavoriteActors;

public class PluginConfiguration : BasePluginConfiguration
{
    public bool Enabled { get; set; } = true;

    public string[] SyncUserIds { get; set; } = [];

    public string EmbyLocalUrl { get; set; } = "http://127.0.0.1:8096";

    /// <summary>
    /// An empty token from the settings page is replaced by the stored one when saved.
    /// </summary>
    public string ListToken { get; set; } = string.Empty;

    public string ListNameFormat { get; set; } = "{name} - {tmdb}";

    // Radarr
    public bool RadarrEnabled { get; set; } = true;
    public string RadarrUrl { get; set; } = "http://127.0.0.1:7878";
    public string RadarrApiKey { get; set; } = string.Empty;
    public string RadarrRootFolder { get; set; } = string.Empty;
    public int RadarrQualityProfileId { get; set; }
    public string RadarrMinimumAvailability { get; set; } = "released";
    public string RadarrMonitor { get; set; } = "movieOnly";
    public bool RadarrSearchOnAdd { get; set; } = true;

    // Sonarr
    public bool SonarrEnabled { get; set; } = true;
    public string SonarrUrl { get; set; } = "http://127.0.0.1:8989";
    public string SonarrApiKey { get; set; } = string.Empty;
    public string SonarrRootFolder { get; set; } = string.Empty;
    public int SonarrQualityProfileId { get; set; }
    public string SonarrMonitor { get; set; } = "all";
    public bool SonarrSearchOnAdd { get; set; } = true;

    // TMDb
    public string TmdbApiKey { get; set; } = string.Empty;

    /// <summary>
    /// The minimal amount of episodes the actor made in the serie 3 is default
    /// because one episode is required, 2 shows its in more than one episode
    /// and 3 its a repeated role. This exclud guest and cameo
    /// </summary>
    public int MinEpisodes { get; set; } = 3;

    /// <summary>
    /// Genres in that it will not serch for the actor, 10767 Talk, 10763 News, 
    /// 10764 Reality, 99 Documentary.
    /// </summary>
    public int[] ExcludedTvGenres { get; set; } = [10767, 10763, 10764, 99];

    /// <summary>
    /// The generic role as "host" it will not be considarated
    /// </summary>
    public bool ExcludeSelfRoles { get; set; } = true;

    /// <summary>
    /// 24 random bytes give a 48-character lowercase hex token.
    /// </summary>
    public static string NewToken()
        => Convert.ToHexString(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
            .ToLowerInvariant();
}
