using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FavoriteActors.Api;

/// <summary>
/// Turns a manual-search box entry into primary-API queries, recognising pasted
/// links and catalogue ids (tmdb.org/movie/578, an imdb tt-number, a prefixed
/// id like tmdb:578) instead of always being a title. A recognised id becomes
/// the only query; otherwise a purely numeric entry is first queried as a tmdb
/// id, and the raw text is always queried as a title.
/// </summary>
public sealed class SearchTerm
{
    private static readonly Regex TmdbUrl = new Regex(
        @"themoviedb\.org/(?:[a-z]{2}(?:-[A-Z]{2})?/)?(movie|tv)/(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ImdbId = new Regex(
        @"(?:^|imdb\.com/(?:[a-z]{2}/)?title/)(tt\d{5,})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex TvdbUrl = new Regex(
        @"thetvdb\.com/.*?(?:series|movies?)/(\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Prefixed = new Regex(
        @"^(tmdb|imdb|tvdb)\s*:\s*(\S+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public string Kind { get; private set; } = "movie";
    public List<string> Queries { get; } = new List<string>();

    public static SearchTerm Parse(string? text, string kind)
    {
        // Any kind other than "series", including null, falls back to "movie".
        SearchTerm term = new SearchTerm { Kind = kind == "series" ? "series" : "movie" };
        string trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            // Empty or whitespace input yields no queries at all.
            return term;
        }

        Match tmdb = TmdbUrl.Match(trimmed);
        if (tmdb.Success)
        {
            // A tv link overrides the requested kind, so a pasted series link works even from the
            // movie search.
            term.Kind = tmdb.Groups[1].Value.Equals("tv", StringComparison.OrdinalIgnoreCase) ? "series" : "movie";
            term.Queries.Add("tmdb:" + tmdb.Groups[2].Value);
            return term;
        }

        Match imdb = ImdbId.Match(trimmed);
        if (imdb.Success)
        {
            // Lowercased so TT0111161 and tt0111161 give the same query.
            term.Queries.Add("imdb:" + imdb.Groups[1].Value.ToLowerInvariant());
            return term;
        }

        Match tvdb = TvdbUrl.Match(trimmed);
        // A tvdb link only counts in series mode; in movie mode it falls through and is searched
        // as plain text.
        if (tvdb.Success && term.Kind == "series")
        {
            term.Queries.Add("tvdb:" + tvdb.Groups[1].Value);
            return term;
        }

        Match prefixed = Prefixed.Match(trimmed);
        if (prefixed.Success)
        {
            term.Queries.Add(prefixed.Groups[1].Value.ToLowerInvariant() + ":" + prefixed.Groups[2].Value);
            return term;
        }

        // A bare numeric id is most often a tmdb id.
        if (trimmed.Length <= 9 && trimmed.All(char.IsDigit))
        {
            // Kept to at most nine digits; "578" queries tmdb:578 and then "578" as a title.
            term.Queries.Add("tmdb:" + trimmed);
        }

        // Always added last, so the title query follows any id guess.
        term.Queries.Add(trimmed);
        return term;
    }
}
