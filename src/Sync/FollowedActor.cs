namespace FavoriteActors.Sync;

public sealed class FollowedActor
{
    public string TmdbId { get; set; } = string.Empty;

    public string? EmbyId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Names of the users who marked this actor as a favourite.
    /// </summary>
    public List<string> Users { get; set; } = [];
}
