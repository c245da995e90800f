using System.Collections.Generic;

namespace FavoriteActors.Api;

/// <summary>Un actor favorit, așa cum apare pe pagina plugin-ului.</summary>
public sealed class ActorRow
{
    /// <summary>ID-ul TMDb al persoanei (gol până la căutarea ID-urilor).</summary>
    public string TmdbId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The names of the users who marked this actor as a favourite.
    /// </summary>
    public List<string> Users { get; set; } = new();

    /// <summary>ID-ul Jellyfin al persoanei.</summary>
    public string? EmbyId { get; set; }

    /// <summary>
    /// The name of the actor's Radarr list; null when the actor has none.
    /// </summary>
    public string? RadarrList { get; set; }

    /// <summary>
    /// The name of the actor's Sonarr list; null when the actor has none.
    /// </summary>
    public string? SonarrList { get; set; }

    /// <summary>Actorul e urmărit.</summary>
    public bool Followed { get; set; }
}
