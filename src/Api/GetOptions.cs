namespace FavoriteActors.Api;

/// <summary>Opțiunile Radarr / Sonarr, pentru o adresă și o cheie API tocmai completate (Detectează).</summary>
public sealed class GetOptions
{
    public string? RadarrUrl { get; set; }
    public string? RadarrApiKey { get; set; }
    public string? SonarrUrl { get; set; }
    public string? SonarrApiKey { get; set; }
    /// <summary>
    /// Filled in by the configuration form before the settings are saved, so connections can be
    /// tested with unsaved values.
    /// </summary>
    public string? TmdbApiKey { get; set; }
}
