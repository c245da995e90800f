namespace FavoriteActors.Arr;

/// <summary>An actor's import list in Radarr or Sonarr, with the TMDb id of the person it follows.</summary>
public sealed class ActorList
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string TmdbId { get; set; } = string.Empty;

    public bool Enabled { get; set; }
}
