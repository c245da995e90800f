/*
 * Reduces an actor's TV credits to one entry per show, keeps shows with enough counted episodes
 * and no excluded genre, and orders them by first air date. When ExcludeSelfRoles is set, self,
 * host or guest style roles are removed from the joined character names and from the episode
 * total.
 */
using System.Text.RegularExpressions;

namespace FavoriteActors.Tmdb;

public static class SeriesFilter
{
    /// <summary>
    /// Role regex.
    /// </summary>
    private static readonly Regex SelfRole = new(
        @"^\s*(self|himself|herself|themselves|themself|host|co-host|"
        + @"narrator|presenter|guest|various|(him|her)self\b.*|self\b.*)\s*$"
        + @"|\(uncredited\)\s*$"
        + @"|^\s*(self|himself|herself)\s*[-–(]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keep the main rules and exclude self or gest rules.
    /// </summary>
    public static IEnumerable<TvCredit> MainRoles(
        IEnumerable<TvCredit> credits,
        PluginConfiguration config)
    {
        // A null genre array means no genre is excluded.
        var excluded = new HashSet<int>(config.ExcludedTvGenres ?? []);
        // Zero or negative MinEpisodes is raised to 1, so a show with no counted episodes is
        // always dropped.
        var minEpisodes = Math.Max(1, config.MinEpisodes);

        // Example with defaults: show 10 credited as "Anna" for 2 episodes and "Herself" for 4
        // becomes Character "Anna" with 2 episodes and is dropped below 3; with ExcludeSelfRoles
        // off it counts 6 and is kept. Credits without an id (0) are skipped, and a missing date
        // sorts last through "9999".
        return credits
            .Where(c => c.TmdbId > 0)
            .GroupBy(c => c.TmdbId)
            .Select(g => new TvCredit
            {
                TmdbId = g.Key,
                Name = g.First().Name,
                Character = string.Join(" / ", g
                    .Select(c => c.Character)
                    .Where(c => !string.IsNullOrWhiteSpace(c)
                                && !(config.ExcludeSelfRoles && IsSelf(c)))
                    .Distinct()),
                EpisodeCount = g.Where(c => !config.ExcludeSelfRoles || !IsSelf(c.Character))
                                .Sum(c => c.EpisodeCount),
                GenreIds = g.SelectMany(c => c.GenreIds).Distinct().ToArray(),
                FirstAirDate = g.Select(c => c.FirstAirDate)
                                .FirstOrDefault(d => !string.IsNullOrEmpty(d)),
            })
            .Where(c => c.EpisodeCount >= minEpisodes)
            .Where(c => !c.GenreIds.Any(excluded.Contains))
            .OrderBy(c => c.FirstAirDate ?? "9999");
    }

    /// <summary>
    /// Null or blank roles never count as self; the pattern matches whole roles such as host or
    /// guest, any role ending in "(uncredited)", and roles starting with self, himself or herself
    /// followed by a dash or parenthesis.
    /// </summary>
    public static bool IsSelf(string? character) => !string.IsNullOrWhiteSpace(character) && SelfRole.IsMatch(character);
}
