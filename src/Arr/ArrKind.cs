namespace FavoriteActors.Arr;

/// <summary>
/// The download managers an actor list can target.
/// </summary>
public enum ArrKind
{
    /// <summary>
    /// Explicit values keep stored numbers stable if members are reordered.
    /// </summary>
    Radarr = 0,
    Sonarr = 1,
}
