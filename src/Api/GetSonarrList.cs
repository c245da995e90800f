namespace FavoriteActors.Api;

/// <summary>Lista Sonarr a unui actor (JSON-ul servit listei <c>CustomImport</c>).</summary>
public sealed class GetSonarrList
{
    public string TmdbId { get; set; } = string.Empty;

    /// <summary>Token-ul listei.</summary>
    public string? Token { get; set; }
}
