namespace FavoriteActors.Api;

/// <summary>Cererea pentru serialele unui actor, după ID-ul TMDb.</summary>
public sealed class GetSeries
{
    /// <summary>
    /// The TMDb person id, kept as a string; it is empty until the request sets it.
    /// </summary>
    public string TmdbId { get; set; } = string.Empty;
}
