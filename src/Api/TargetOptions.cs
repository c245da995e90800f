using FavoriteActors.Arr;

namespace FavoriteActors.Api;

/// <summary>Opțiunile Radarr și Sonarr luate de la aplicațiile *arr (sau eroarea de conectare).</summary>
public sealed class TargetOptions
{
    public ArrOptions Radarr { get; set; } = new();

    /// <summary>
    /// Each app has its own options, so one app's connection error does not hide the other's
    /// results.
    /// </summary>
    public ArrOptions Sonarr { get; set; } = new();

    /// <summary>Setat când cheia TMDb nu funcționează.</summary>
    public string? TmdbError { get; set; }
}
