namespace FavoriteActors.Api;

/// <summary>Rulează sincronizarea Jellyfin → Radarr / Sonarr.</summary>
public sealed class PostSync
{
}
